/*
 * Wraps a Bluetooth device's info together with one chosen service and the RFCOMM channel used to
 * reach it. The constructor asks the device for its service records for that service. When any
 * records exist, it stores the service and, for dial-up networking or serial port, reads the
 * channel from the first record. BluetoothService re-exports the InTheHand library's service
 * GUIDs, which the constructor and ServiceShort compare against.
 */
using System;

namespace Device {
   public class BluetoothDevice : INetworkDevice {
      public BluetoothDevice(string address, System.Guid service)
         : this(new InTheHand.Net.Sockets.BluetoothDeviceInfo(InTheHand.Net.BluetoothAddress.Parse(address)), service) { }

      public BluetoothDevice(InTheHand.Net.Sockets.BluetoothDeviceInfo info, System.Guid service) {
         btInfo = info;
         try {
            // An empty result leaves Service as Guid.Empty and Channel at its default of 1.
            InTheHand.Net.Bluetooth.ServiceRecord[] pans = info.GetServiceRecords(service);
            if (pans.Length > 0) {
               if (service == BluetoothService.DialupNetworking) {
                  btChannel = InTheHand.Net.Bluetooth.ServiceRecordHelper.GetRfcommChannelNumber(pans[0]);
               }
               if (service == BluetoothService.SerialPort) {
                  btChannel = InTheHand.Net.Bluetooth.ServiceRecordHelper.GetRfcommChannelNumber(pans[0]);
               }
               // Set only when at least one record was found; for Nap or any other service the
               // channel keeps its default of 1.
               btService = service;
            }
         } catch (System.Net.Sockets.SocketException) {
            // A socket error during the record query is swallowed, and the device is still
            // constructed, with Service as Guid.Empty.
            btService = Guid.Empty;
         }
      }

      public InTheHand.Net.BluetoothAddress DeviceAddress { get { return btInfo.DeviceAddress; } }
      public string DeviceName { get { return btInfo.DeviceName; } }
      public string Name { get { return btInfo.DeviceName; } }
      public Guid Service { get { return btService; } }
      /// <summary>
      /// Maps the found service to a short label; Guid.Empty or any service not listed,
      /// GenericNetworking included, yields "???".
      /// </summary>
      public string ServiceShort {
         get {
            if (btService == BluetoothService.DialupNetworking) return "DUN";
            if (btService == BluetoothService.Nap) return "PAN";
            if (btService == BluetoothService.SerialPort) return "SPP";
            if (btService == BluetoothService.RFCommProtocol) return "RFC";
            return "???";
         }
      }
      public int Channel { get { return btChannel; } }

      InTheHand.Net.Sockets.BluetoothDeviceInfo btInfo;
      Guid btService = Guid.Empty;
      /// <summary>
      /// Default channel used when no channel was read from a record.
      /// </summary>
      int btChannel = 1;
   }

   public static class BluetoothService {
      public static Guid GenericNetworking { get { return InTheHand.Net.Bluetooth.BluetoothService.GenericNetworking; } }
      public static Guid Nap { get { return InTheHand.Net.Bluetooth.BluetoothService.Nap; } }
      public static Guid DialupNetworking { get { return InTheHand.Net.Bluetooth.BluetoothService.DialupNetworking; } }
      public static Guid SerialPort { get { return InTheHand.Net.Bluetooth.BluetoothService.SerialPort; } }
      public static Guid RFCommProtocol { get { return InTheHand.Net.Bluetooth.BluetoothService.RFCommProtocol; } }
   }
}
