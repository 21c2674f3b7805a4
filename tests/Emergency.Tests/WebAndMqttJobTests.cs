/*
 * Tests the w: web request steps against an HttpListener on a free local port, and the
 * m:PublishFile step against the mosquitto broker. The web test's server thread records method,
 * path, Snr header and body for each request. It answers with a fixed payload, a Content-Crc
 * header and a status chosen by path and method. The MQTT test subscribes to a unique topic and
 * runs the publish steps through a JobHandler with an MqttJob registered for the m: namespace. It
 * then waits for both messages.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using System.Threading;
using MQTTnet.Client;
using MQTTnet.Protocol;
using Prisatro.Data;
using Prisatro.Job;
using Xunit;

namespace Emergency.Tests
{
    public class WebAndMqttJobTests
    {
        [Fact]
        public void WebrequestStepsGetAndPutFiles()
        {
            int port = Local.FreePort();
            HttpListener server = new HttpListener();
            server.Prefixes.Add("http://127.0.0.1:" + port + "/");
            server.Start();
            List<string> received = new List<string>();
            Thread serving = new Thread(() =>
            {
                // Serves exactly three requests: two from the first job and one from the failing
                // Get. serving.Join would hang if fewer arrived.
                for (int i = 0; i < 3; i++)
                {
                    HttpListenerContext context = server.GetContext();
                    string body = new StreamReader(context.Request.InputStream).ReadToEnd();
                    received.Add(context.Request.HttpMethod + " " + context.Request.Url.AbsolutePath + " " + context.Request.Headers["Snr"] + " " + body);
                    byte[] answer = Encoding.ASCII.GetBytes("payload");
                    // /missing gets 404, PUT gets 201 and anything else 200. The log shows them as
                    // the HttpStatusCode names OK and Created.
                    context.Response.StatusCode = context.Request.Url.AbsolutePath == "/missing" ? 404 : context.Request.HttpMethod == "PUT" ? 201 : 200;
                    context.Response.Headers["Content-Crc"] = "abc";
                    context.Response.OutputStream.Write(answer, 0, answer.Length);
                    context.Response.Close();
                }
            });
            serving.Start();
            string url = "http://127.0.0.1:" + port;
            DataObject workspace = new DataObject("Root", null, null);
            RecordingLog log = new RecordingLog();

            using (TempFolder tmp = new TempFolder())
            {
                tmp.File("up.txt", "upload body");
                // The Get writes the payload to got.txt and records StatusCode and ContentCrc on
                // its node. The Put sends up.txt's text as the request body.
                Jobs.Run(
                    ("<w:Get Name='download' Url='" + url + "/file' Path='{tmp}/got.txt'><w:Header Name='Snr' Value='SN1' /></w:Get>" +
                    "<w:Put Name='upload' Url='" + url + "/upload'><w:Header Name='Snr' Value='SN2' /><w:File Path='{tmp}/up.txt' /></w:Put>" +
                    "<Log Format='{1} {2} {3}' A1='xs:/download/@StatusCode' A2='xs:/download/@ContentCrc' A3='xs:/upload/@StatusCode' />").Replace("{tmp}", tmp.Path),
                    workspace, log);
                // The 404 makes the job throw WebException and write no never.txt. The missing
                // node still ends up last in the workspace with StatusCode NotFound.
                WebException e = Assert.Throws<WebException>(() => Jobs.Run(
                    "<w:Get Name='missing' Url='" + url + "/missing' Path='" + tmp.Path + "/never.txt'><w:Header Name='Snr' Value='SN3' /></w:Get>",
                    workspace, log));
                // received is filled on the serving thread, so the thread must finish before the
                // list is compared.
                serving.Join();
                server.Stop();

                Assert.Equal("payload", File.ReadAllText(Path.Combine(tmp.Path, "got.txt")));
                Assert.False(File.Exists(Path.Combine(tmp.Path, "never.txt")));
            }
            Assert.Equal(new[] { "GET /file SN1 ", "PUT /upload SN2 upload body", "GET /missing SN3 " }, received);
            Assert.Equal(new[] { "OK abc Created" }, log.Lines);
            Assert.Equal("NotFound", ((DataElement)workspace.Children.Last()).GetAttribute("StatusCode").StringValue);
        }

        [Fact]
        public void MqttStepPublishesFilesToTheBroker()
        {
            string topic = "test/" + Guid.NewGuid().ToString("N");
            List<string> messages = new List<string>();
            // Client ids are derived from the unique topic so the two clients do not clash on the
            // broker.
            IMqttClient subscriber = Local.ConnectToBroker("sub" + topic.GetHashCode());
            IMqttClient publisher = Local.ConnectToBroker("pub" + topic.GetHashCode());
            subscriber.ApplicationMessageReceivedAsync += e =>
            {
                lock (messages)
                {
                    messages.Add(e.ApplicationMessage.Topic + " " + Encoding.ASCII.GetString(e.ApplicationMessage.Payload));
                }
                return System.Threading.Tasks.Task.CompletedTask;
            };
            subscriber.SubscribeAsync(topic, MqttQualityOfServiceLevel.AtMostOnce).Wait();

            JobHandler handler = new JobHandler(new RecordingLog());
            // The m: handler is registered by hand with the publisher client, and the job goes
            // through the handler overload of Jobs.Run.
            handler.Handler.Add("urn:rensatro:mqtt.v1", new MqttJob(publisher));
            using (TempFolder tmp = new TempFolder())
            {
                tmp.File("a.txt", "from path");
                tmp.File("b.txt", "from stream");
                // The first publish reads the file by Path; the second reads the stream of the
                // file opened by f:Open.
                Jobs.Run(
                    ("<m:PublishFile Topic='" + topic + "' Path='{tmp}/a.txt' />" +
                    "<f:Open Name='b' Path='{tmp}/b.txt'><m:PublishFile Topic='" + topic + "' Stream='xs:/b' /></f:Open>").Replace("{tmp}", tmp.Path),
                    new DataObject("Root", null, null), handler);
            }

            // Waits at most 50 × 100 ms, five seconds, for both messages, in publish order.
            for (int i = 0; i < 50 && messages.Count < 2; i++)
            {
                Thread.Sleep(100);
            }
            publisher.DisconnectAsync().Wait();
            subscriber.DisconnectAsync().Wait();
            Assert.Equal(new[] { topic + " from path", topic + " from stream" }, messages);
        }
    }
}
