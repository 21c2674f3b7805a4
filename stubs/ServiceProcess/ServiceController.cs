// Stand-in for System.ServiceProcess.ServiceController on non-Windows builds, where Mono's class
// throws NotImplementedException: the Windows service manager is a host program. Its services are
// the lines "name;status;start type" of the text file that SERVICES_FILE names (no file: no
// services); Start and Stop change the status there.
using System.IO;
using System.Linq;

namespace System.ServiceProcess {
   public enum ServiceControllerStatus { Stopped = 1, StartPending = 2, StopPending = 3, Running = 4, ContinuePending = 5, PausePending = 6, Paused = 7 }

   public enum ServiceStartMode { Boot = 0, System = 1, Automatic = 2, Manual = 3, Disabled = 4 }

   public class ServiceController {
      private ServiceController(string name) {
         ServiceName = name;
         Refresh();
      }

      public string ServiceName { get; private set; }
      public ServiceControllerStatus Status { get; private set; }
      public ServiceStartMode StartType { get; private set; }

      private static string FileName {
         get { return Environment.GetEnvironmentVariable("SERVICES_FILE"); }
      }

      private static string[][] Records() {
         if (FileName == null || !File.Exists(FileName)) { return new string[0][]; }
         return File.ReadAllLines(FileName).Where(l => l.Trim().Length > 0).Select(l => l.Split(';')).ToArray();
      }

      public static ServiceController[] GetServices() {
         return Records().Select(r => new ServiceController(r[0])).ToArray();
      }

      public void Refresh() {
         string[] record = Records().First(r => r[0] == ServiceName);
         Status = (ServiceControllerStatus)Enum.Parse(typeof(ServiceControllerStatus), record[1]);
         StartType = (ServiceStartMode)Enum.Parse(typeof(ServiceStartMode), record[2]);
      }

      public void Start() {
         SetStatus(ServiceControllerStatus.Running);
      }

      public void Stop() {
         SetStatus(ServiceControllerStatus.Stopped);
      }

      private void SetStatus(ServiceControllerStatus status) {
         string[][] records = Records();
         records.First(r => r[0] == ServiceName)[1] = status.ToString();
         File.WriteAllLines(FileName, records.Select(r => string.Join(";", r)).ToArray());
         Status = status;
      }
   }
}
