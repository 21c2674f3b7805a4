using System;
using System.IO;
using System.Text;
using MQTTnet.Client;
using MQTTnet.Protocol;
using Xunit;

namespace Emergency.Tests
{
    /// <summary>
    /// Remote jobs through mosquitto on 127.0.0.1:1883 and the job server's stand-in.
    /// </summary>
    public class RemoteJobTests
    {
        [Fact]
        public void RemoteJobRunsAgainstTheDevice()
        {
            using (TempFolder tmp = new TempFolder())
            {
                // Each line holds a service name, state and start type. SERVICES_FILE points the
                // program at this file, and s:Start must change ITSyncTest to Running.
                string services = tmp.File("services.txt", "ITSyncTest;Stopped;Manual\nOther;Stopped;Manual\n");
                // The While body runs once: its Set adds Round, so the count is no longer zero.
                // Quit UI then ends the job with 999888.
                tmp.File("job.xml",
                    "<Job " + Jobs.Namespaces + " xmlns:s='urn:rensatro:service.v1'>" +
                    "<Log Format='serial {1}' A1='xs:/Device/@Serialnumber' />" +
                    "<While Test='xe:count(/Device[@Round]) = 0'><Log Format='round' /><Set Source='xs:/Device' Name='Round' Value='1' /></While>" +
                    "<s:Start Base='xs:/Services/ITSyncTest' />" +
                    "<Quit UI='true' />" +
                    "</Job>");
                Environment.SetEnvironmentVariable("SERVICES_FILE", services);
                JobServer.Server server = new JobServer.Server(Path.Combine(tmp.Path, "job.xml"));
                server.Start("127.0.0.1", 1883);
                Emergency emergency = Client.CreateEmergency();
                RecordingLog log = new RecordingLog();
                try
                {
                    Assert.Equal(999888, Client.RunRemoteJob(emergency, log));
                }
                finally
                {
                    emergency.Network.Stop();
                    server.Stop();
                    Environment.SetEnvironmentVariable("SERVICES_FILE", null);
                }

                // Only two lines are logged: the serial read through the remote job, and a single
                // round.
                Assert.Equal(new[] { "serial Server", "round" }, log.Lines);
                Assert.Equal("ITSyncTest;Running;Manual", File.ReadAllLines(services)[0]);
            }
        }

        /// <summary>
        /// A navigator for a device of its own, with a responder that answers every request with
        /// the given text, or not at all for null; the test also gets a way to send the device
        /// an answer of its own.
        /// </summary>
        private static void WithNavigator(Func<string, string> answer, Action<MqttSubscriberNavigator, Action<string>> test)
        {
            // A new id per call keeps these topics apart from other clients on the shared broker.
            string device = "test" + Guid.NewGuid().ToString("N");
            IMqttClient deviceClient = Local.ConnectToBroker(device);
            IMqttClient responder = Local.ConnectToBroker(device + "-server");
            // Answers go to the device's job topic with AtMostOnce, so the broker does not resend
            // them.
            Func<string, System.Threading.Tasks.Task> send = reply => responder.PublishBinaryAsync("em/" + device + "/job", Encoding.UTF8.GetBytes(reply), MqttQualityOfServiceLevel.AtMostOnce);
            responder.ApplicationMessageReceivedAsync += e =>
            {
                string reply = answer(Encoding.UTF8.GetString(e.ApplicationMessage.Payload));
                // A null reply publishes nothing, which leaves the navigator to time out.
                return (reply == null) ? System.Threading.Tasks.Task.CompletedTask : send(reply);
            };
            // Subscribing waits for completion, so the responder is listening before the navigator
            // sends a request.
            responder.SubscribeAsync("em/" + device + "/reqjob", MqttQualityOfServiceLevel.AtMostOnce).Wait();
            MqttSubscriberNavigator navigator = new MqttSubscriberNavigator(deviceClient);
            try
            {
                test(navigator, reply => send(reply).Wait());
            }
            finally
            {
                // The navigator is ended before the device client it uses is disconnected.
                navigator.End();
                deviceClient.DisconnectAsync().Wait();
                responder.DisconnectAsync().Wait();
            }
        }

        private static Exception FirstMoveFails(Func<string, string> answer)
        {
            Exception failure = null;
            WithNavigator(answer, (navigator, send) => failure = Assert.ThrowsAny<Exception>(() => navigator.MoveToParent()));
            return failure;
        }

        [Fact]
        public void NavigatorRefusesMissingAndForeignAnswers()
        {
            // No answer gives a timeout. An answer carrying a different id is refused. An answer
            // echoing the request but ending in Maybe has the right id yet a result field that
            // cannot be read.
            Assert.Equal("MQTT timeout", FirstMoveFails(request => null).Message);
            Assert.Equal("MQTT changedMsg has wrong id", FirstMoveFails(request => "ID0000FFFF|MoveToParent|False|Root||-|0").Message);
            Assert.Equal("MQTT result has wrong format", FirstMoveFails(request => request + "|Maybe").Message);
        }

        [Fact]
        public void AnAnswerAfterItsTimeoutIsDroppedAndTheNextMoveGetsItsOwn()
        {
            // A valid answer echoes the request and appends the result fields. The test first
            // sends an answer for id ID000000FF before any request. After 500 ms, the next move
            // fails with "MQTT other request active". The one after that returns False and leaves
            // the navigator on Root.
            WithNavigator(request => request + "|False|Root|||+|0", (navigator, send) =>
            {
                send("ID000000FF|MoveToParent|False|Root|||+|0");
                System.Threading.Thread.Sleep(500);
                Assert.Equal("MQTT other request active", Assert.ThrowsAny<Exception>(() => navigator.MoveToParent()).Message);
                Assert.False(navigator.MoveToParent());
                Assert.Equal(System.Xml.XPath.XPathNodeType.Root, navigator.NodeType);
            });
        }
    }
}
