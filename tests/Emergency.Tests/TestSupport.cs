using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Windows.Forms;
using System.Xml;
using Prisatro.Application;
using Prisatro.Data;
using Prisatro.Job;

// The tests share the machine's folders, the broker and static state of the program.
[assembly: Xunit.CollectionBehavior(DisableTestParallelization = true)]

namespace Emergency.Tests
{
    /// <summary>
    /// An ILog that keeps the formatted lines.
    /// </summary>
    class RecordingLog : ILog
    {
        public readonly List<string> Lines = new List<string>();

        public void Log(LogLevel sourceLevel, Exception exception, string logText, params object[] args)
        {
            lock (Lines)
            {
                Lines.Add((args != null && args.Length > 0) ? string.Format(logText, args) : logText);
            }
        }
    }

    /// <summary>
    /// Runs job steps the way the program does: a job document whose top element holds the steps.
    /// </summary>
    static class Jobs
    {
        public const string Namespaces = "xmlns='urn:rensatro:job.v1' xmlns:f='urn:rensatro:genericfile.v1' xmlns:d='urn:rensatro:genericfolder.v1' " +
            "xmlns:z='urn:rensatro:ziparchive.v1' xmlns:c='urn:rensatro:cryptfile.v1' xmlns:w='urn:rensatro:webrequest.v1' xmlns:m='urn:rensatro:mqtt.v1'";

        public static int Run(string steps, IDataElement workspace, JobHandler handler)
        {
            XmlDocument job = new XmlDocument();
            job.LoadXml("<Job " + Namespaces + ">" + steps + "</Job>");
            return handler.RunJob(new DataNavigator(workspace), job.DocumentElement.CreateNavigator());
        }

        public static int Run(string steps, IDataElement workspace, RecordingLog log)
        {
            return Run(steps, workspace, new JobHandler(log));
        }
    }

    /// <summary>
    /// This machine's services: a free TCP port, and clients of mosquitto on 127.0.0.1:1883.
    /// </summary>
    static class Local
    {
        public static int FreePort()
        {
            System.Net.Sockets.TcpListener listener = new System.Net.Sockets.TcpListener(System.Net.IPAddress.Loopback, 0);
            listener.Start();
            int port = ((System.Net.IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            return port;
        }

        public static MQTTnet.Client.IMqttClient ConnectToBroker(string clientId)
        {
            MQTTnet.Client.IMqttClient client = new MQTTnet.MqttFactory().CreateMqttClient();
            client.ConnectAsync(new MQTTnet.Client.MqttClientOptionsBuilder().WithTcpServer("127.0.0.1", 1883).WithClientId(clientId).Build(), CancellationToken.None).Wait();
            return client;
        }
    }

    /// <summary>
    /// A fresh folder under the system's temp folder, removed afterwards.
    /// </summary>
    class TempFolder : IDisposable
    {
        public readonly string Path = System.IO.Path.Combine(System.IO.Path.GetTempPath(), "emergency-test-" + Guid.NewGuid().ToString("N"));

        public TempFolder()
        {
            Directory.CreateDirectory(Path);
        }

        public string File(string name, string content)
        {
            string path = System.IO.Path.Combine(Path, name);
            Directory.CreateDirectory(System.IO.Path.GetDirectoryName(path));
            System.IO.File.WriteAllText(path, content);
            return path;
        }

        public void Dispose()
        {
            Directory.Delete(Path, true);
        }
    }

    /// <summary>
    /// Answers the program's message boxes with Yes (OK where that is the only button), and keeps
    /// their texts.
    /// </summary>
    class MessageBoxes : IDisposable
    {
        public readonly List<string> Texts = new List<string>();
        private readonly Thread answering;
        private volatile bool running = true;

        public MessageBoxes()
        {
            answering = new Thread(Answer);
            answering.IsBackground = true;
            answering.Start();
        }

        private void Answer()
        {
            while (running)
            {
                Thread.Sleep(100);
                Form[] boxes;
                try
                {
                    boxes = Application.OpenForms.Cast<Form>().Where(f => f.GetType().Name == "MessageBoxForm" && f.Visible).ToArray();
                }
                catch (InvalidOperationException)
                {
                    // The program opened or closed a form meanwhile; look again.
                    continue;
                }
                foreach (Form box in boxes)
                {
                    box.Invoke(new MethodInvoker(() =>
                    {
                        Texts.Add((string)box.GetType().GetField("msgbox_text", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(box));
                        box.DialogResult = DialogResult.Yes;
                    }));
                }
            }
        }

        public void Dispose()
        {
            running = false;
            answering.Join();
        }
    }
}
