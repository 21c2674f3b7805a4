using System;
using System.Globalization;
using System.Threading;
using System.Windows.Forms;
using System.Xml.XPath;
using Device;
using MQTTnet;
using MQTTnet.Client;
using Prisatro.Application;
using Prisatro.Application.Config;
using Prisatro.Data;
using DataObject = Prisatro.Data.DataObject;
using Prisatro.Job;

namespace Emergency {
   /// <summary>
   /// The program's start: creates the device's data tree, the network control and the form, and
   /// runs the function the user selects off the UI thread.
   /// </summary>
   static class Client {
      public static Form1 MainForm;
      public static bool _keepalive;

      public static int HandleMain() {
         _keepalive = true;
         Emergency emergency = CreateEmergency();

         MainForm = new Form1();
         Emergency.StatusUpdate += MainForm.UpdateLog;
         MainForm.AddFunction("Internet Upload");
         MainForm.AddFunction("Internet Download");
         MainForm.AddFunction("USB");
         MainForm.AddFunction("Remote Job");
         MainForm.FunctionSelected += (sender, e) => {
            MainForm.SwitchToActivity(true);
            Thread function = new Thread(() => Run(emergency, e.Action));
            function.IsBackground = true;
            function.Start();
         };

         Application.Run(MainForm);
         emergency.Network.Stop();
         return 0;
      }

      /// <summary>
      /// The workspace of remote jobs: a root holding the Device, the Network and the Services.
      /// </summary>
      internal static Emergency CreateEmergency() {
         DataObject root = new DataObject("Root", null, null);
         Emergency emergency = new Emergency();
         emergency.Device = new DataObject("Device", null, root);
         emergency.Device.SetAttribute("Serialnumber", DeviceInfo.Serialnumber);
         emergency.Device.SetAttribute("Company", DeviceInfo.Company);
         emergency.Device.SetAttribute("CustomerId", DeviceInfo.CustomerId);
         emergency.Device.SetAttribute("ImageDate", DeviceInfo.OSBuildDateTime.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture));
         root.AddChild(emergency.Device);
         emergency.Network = new NetworkElement("Network", root);
         root.AddChild(emergency.Network);
         DataObject services = new DataObject("Services", null, root);
         Service.AddRensatroServices(services);
         root.AddChild(services);
         return emergency;
      }

      private static void Run(Emergency emergency, string function) {
         switch (function) {
         case "Internet Upload":
            emergency.DoInternetUpload();
            break;
         case "Internet Download":
            emergency.DoInternetDownload();
            break;
         case "USB":
            if (emergency.DoUsb()) {
               emergency.WaitForDisk(@"\RamDisk");
               emergency.DoUpdate();
            }
            MainForm.CloseForm();
            break;
         case "Remote Job":
            int result = 0;
            try {
               result = RunRemoteJob(emergency, MainForm);
            } catch (Exception e) {
               MainForm.Error(e, "Remote Job failed");
            }
            if (result == 999888) {
               MainForm.Invoke(new MethodInvoker(MainForm.SwitchToSelection));
            } else {
               MessageBox.Show("Remote Job ended\r\n\r\nShutdown next\r\nPress ENTER");
               MainForm.CloseForm();
            }
            break;
         }
      }

      /// <summary>
      /// Runs the job that the job server serves for this device over MQTT, on the broker of the
      /// program's config, and returns RunJob's result.
      /// </summary>
      internal static int RunRemoteJob(Emergency emergency, ILog log) {
         XmlConfig config = new XmlConfig();
         config.Load(new Uri(typeof(Client).Assembly.CodeBase).LocalPath + ".config");
         IMqttClient mqttClient = new MqttFactory().CreateMqttClient();
         MqttClientOptions options = new MqttClientOptionsBuilder()
            .WithTcpServer(config.Get("emergency/remoteJob/BrokerHost"), config.GetInt("emergency/remoteJob/BrokerPort"))
            .WithClientId(emergency.Device.GetAttribute("Serialnumber").StringValue)
            .Build();
         mqttClient.ConnectAsync(options, CancellationToken.None).Wait();
         try {
            JobHandler jobHandler = new JobHandler(log);
            jobHandler.Handler.Add("urn:rensatro:service.v1", new ServiceJob());
            jobHandler.Handler.Add("urn:rensatro:mqtt.v1", new MqttJob(mqttClient));
            MqttSubscriberNavigator remoteJob = new MqttSubscriberNavigator(mqttClient);
            try {
               // The first move seeds the cache at the job's root, the next ones reach its top element.
               CachedNavigator job = new CachedNavigator(remoteJob);
               job.MoveToParent();
               job.MoveToFirstChild();
               while (job.NodeType != XPathNodeType.Element && job.MoveToNext()) {
               }
               return jobHandler.RunJob(new DataNavigator(emergency.Device.Parent), job);
            } finally {
               remoteJob.End();
            }
         } finally {
            mqttClient.DisconnectAsync().Wait();
         }
      }
   }
}
