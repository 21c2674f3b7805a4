/*
 * A data element that owns a Bluetooth control and a network manager. It starts network control as
 * soon as it is constructed and stops it on Stop. It exposes whether connecting is allowed, the
 * network status as text, and whether that status counts as having internet.
 */
namespace Emergency {
   public class NetworkElement : Prisatro.Data.DataElement {
      public NetworkElement(string name, Prisatro.Data.IDataElement parent)
         : base(name, null, parent) {
            bluetooth = new Device.BluetoothControl();
            network = new Device.Network(new Prisatro.Application.NullLog());
            // The adapter is assigned before StartControl, so control starts with this element's
            // Bluetooth control attached; the network logs to a NullLog.
            network.BluetoothAdapter = bluetooth;
            network.StartControl();
      }

      public void Stop() {
         network.StopControl();
      }

      public bool AllowConnect {
         get { return network.AllowConnect; }
         set { network.AllowConnect = value; }
      }
      public bool HasInternet {
         get {
            Device.NetworkStatus status = network.Status;
            // Internet counts as available for WiFi with IP running, or for any status from
            // BluetoothPanInternetProtocolRunning through BluetoothServicePortRequested, relying
            // on the declared order of those enum values.
            if ((status == Device.NetworkStatus.WiFiInternetProtocolRunning) 
              || (status >= Device.NetworkStatus.BluetoothPanInternetProtocolRunning  && status <= Device.NetworkStatus.BluetoothServicePortRequested)) {
               return true;
            } else {
               return false;
            }
         }
      }
      public string Status {
         get { return network.Status.ToString(); }
      }

      private Device.BluetoothControl bluetooth;
      private Device.Network network;
   }
}
