// Stand-in for the remote job server, the other end of the program's MqttSubscriberNavigator. That
// server commands other machines, so this is only what lets the program run a job: it serves one
// job XML file node by node over the broker, walking it with an XPathNavigator per device.
//
//   mono JobServer.exe JOBFILE [HOST [PORT]]        (the broker, 127.0.0.1:1883 when not given)
//
// A request "<id>|<action>" on em/<device>/reqjob moves that device's navigator and is answered on
// em/<device>/job with "<id>|<action>|True" (moved) or "<id>|<action>|False" (stayed), then the
// node's type, name and value, "+" or "-" for children, the attribute count and the attributes as
// name=value (at the root: the job's namespace declarations as prefix=uri). InnerXml and OuterXml
// are answered "<id>|<action>|Xml|<xml>". A run's first request (ID00000001) starts the device at
// the root of the job, read anew from the file.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Xml;
using System.Xml.XPath;
using MQTTnet;
using MQTTnet.Client;
using MQTTnet.Protocol;

namespace JobServer
{
    public class Server
    {
        private readonly string jobFile;
        private readonly IMqttClient client = new MqttFactory().CreateMqttClient();
        private readonly Dictionary<string, XPathNavigator> devices = new Dictionary<string, XPathNavigator>();

        public Server(string jobFile)
        {
            this.jobFile = jobFile;
        }

        public static void Main(string[] args)
        {
            string host = (args.Length > 1) ? args[1] : "127.0.0.1";
            int port = (args.Length > 2) ? int.Parse(args[2]) : 1883;
            new Server(args[0]).Start(host, port);
            Console.WriteLine("Job server: {0} on {1}:{2}", args[0], host, port);
            Thread.Sleep(Timeout.Infinite);
        }

        public void Start(string host, int port)
        {
            client.ApplicationMessageReceivedAsync += Request;
            client.ConnectAsync(new MqttClientOptionsBuilder().WithTcpServer(host, port).WithClientId("jobserver-" + Guid.NewGuid().ToString("N")).Build(), CancellationToken.None).Wait();
            client.SubscribeAsync("em/+/reqjob", MqttQualityOfServiceLevel.AtMostOnce).Wait();
        }

        public void Stop()
        {
            client.DisconnectAsync().Wait();
        }

        private Task Request(MqttApplicationMessageReceivedEventArgs e)
        {
            string device = e.ApplicationMessage.Topic.Split('/')[1];
            string[] request = Encoding.UTF8.GetString(e.ApplicationMessage.Payload).Split('|');
            string answer = Answer(device, request[0], request[1]);
            Console.WriteLine("{0}: {1}", device, answer);
            return client.PublishBinaryAsync("em/" + device + "/job", Encoding.UTF8.GetBytes(answer), MqttQualityOfServiceLevel.AtMostOnce);
        }

        private string Answer(string device, string id, string action)
        {
            XPathNavigator navigator;
            if (id == "ID00000001" || !devices.TryGetValue(device, out navigator))
            {
                XmlDocument job = new XmlDocument();
                job.Load(jobFile);
                navigator = job.CreateNavigator();
                devices[device] = navigator;
            }
            string head = id + "|" + action + "|";
            if (action == "InnerXml" || action == "OuterXml")
            {
                return head + "Xml|" + ((action == "InnerXml") ? navigator.InnerXml : navigator.OuterXml);
            }
            // The moves are the navigator's own: MoveToFirstChild, MoveToNext, MoveToParent, ...
            bool moved = (bool)typeof(XPathNavigator).GetMethod(action, Type.EmptyTypes).Invoke(navigator, null);
            return head + moved + "|" + Describe(navigator);
        }

        private static string Describe(XPathNavigator navigator)
        {
            List<string> items = new List<string>();
            if (navigator.NodeType == XPathNodeType.Root)
            {
                items.AddRange(navigator.SelectSingleNode("*").GetNamespacesInScope(XmlNamespaceScope.Local).Select(n => n.Key + "=" + n.Value));
            }
            else
            {
                XPathNavigator attribute = navigator.Clone();
                for (bool more = attribute.MoveToFirstAttribute(); more; more = attribute.MoveToNextAttribute())
                {
                    items.Add(attribute.Name + "=" + attribute.Value);
                }
            }
            bool element = navigator.NodeType == XPathNodeType.Root || navigator.NodeType == XPathNodeType.Element;
            return string.Join("|", new[] { navigator.NodeType.ToString(), navigator.Name, element ? "" : navigator.Value, navigator.HasChildren ? "+" : "-", items.Count.ToString() }.Concat(items));
        }
    }
}
