// Stand-in for the 32feet.NET 3.x Bluetooth API (InTheHand.Net), which no registry serves: the
// radio is a device, so only the members this project calls, over a simulated radio. The radio
// and the remote devices are records of the text file that BLUETOOTH_SIM names (no file: no
// radio); pairing and service states are written back to it. An RFCOMM connect reaches the TCP
// port of the device's record on 127.0.0.1, where a program can answer like a phone's modem.
//
//   radio;<HardwareStatus>;<RadioMode>;<Manufacturer>
//   device;<address>;<name>;<pin>;paired|unpaired;<service>:<channel>,...;<installed service>,...;<port>
//
// Services are named as the fields of BluetoothService, e.g. Nap, DialupNetworking.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using InTheHand.Net.Bluetooth;
using InTheHand.Net.Sockets;

namespace InTheHand.Net
{
    public class BluetoothAddress
    {
        public static readonly BluetoothAddress None = new BluetoothAddress(0);
        private readonly long address;

        public BluetoothAddress(long address)
        {
            this.address = address;
        }

        public static BluetoothAddress Parse(string bluetoothString)
        {
            return new BluetoothAddress(long.Parse(bluetoothString.Replace(":", ""), NumberStyles.HexNumber, CultureInfo.InvariantCulture));
        }

        public byte[] ToByteArrayBigEndian()
        {
            byte[] bytes = new byte[6];
            for (int i = 0; i < 6; i++)
            {
                bytes[5 - i] = (byte)(address >> (8 * i));
            }
            return bytes;
        }

        public override string ToString()
        {
            return address.ToString("X12", CultureInfo.InvariantCulture);
        }
    }

    internal static class Simulation
    {
        private static string FileName
        {
            get { return Environment.GetEnvironmentVariable("BLUETOOTH_SIM"); }
        }

        public static List<string[]> Load()
        {
            List<string[]> records = new List<string[]>();
            if (FileName != null && File.Exists(FileName))
            {
                foreach (string line in File.ReadAllLines(FileName))
                {
                    if (line.Trim().Length > 0 && !line.StartsWith("#"))
                    {
                        records.Add(line.Split(';'));
                    }
                }
            }
            return records;
        }

        /// <summary>
        /// The radio record for a null address, else the device record of that address.
        /// </summary>
        public static string[] Find(List<string[]> records, BluetoothAddress address)
        {
            return records.FirstOrDefault(r => (address == null) ? (r[0] == "radio") : (r[0] == "device" && BluetoothAddress.Parse(r[1]).ToString() == address.ToString()));
        }

        public static string[] Find(BluetoothAddress address)
        {
            return Find(Load(), address);
        }

        public static void Update(BluetoothAddress address, int field, string value)
        {
            List<string[]> records = Load();
            Find(records, address)[field] = value;
            File.WriteAllLines(FileName, records.Select(r => string.Join(";", r)).ToArray());
        }

        public static Guid ServiceId(string name)
        {
            return (Guid)typeof(BluetoothService).GetField(name).GetValue(null);
        }

        public static string ServiceName(Guid service)
        {
            return typeof(BluetoothService).GetFields().First(f => (Guid)f.GetValue(null) == service).Name;
        }

        public static string[] List(string field)
        {
            return field.Split(new char[] { ',' }, StringSplitOptions.RemoveEmptyEntries);
        }
    }
}

namespace InTheHand.Net.Bluetooth
{
    public enum RadioMode
    {
        PowerOff,
        Connectable,
        Discoverable
    }

    public enum HardwareStatus
    {
        Unknown,
        NotPresent,
        Running,
        Shutdown,
        Error
    }

    public enum Manufacturer
    {
        Unknown,
        Broadcom,
        Microsoft
    }

    public class BluetoothRadio
    {
        private BluetoothRadio()
        {
        }

        public static bool IsSupported
        {
            get { return PrimaryRadio != null; }
        }

        public static BluetoothRadio PrimaryRadio
        {
            get { return (Simulation.Find(null) != null) ? new BluetoothRadio() : null; }
        }

        public HardwareStatus HardwareStatus
        {
            get { return (HardwareStatus)Enum.Parse(typeof(HardwareStatus), Simulation.Find(null)[1]); }
        }

        public RadioMode Mode
        {
            get { return (RadioMode)Enum.Parse(typeof(RadioMode), Simulation.Find(null)[2]); }
            set { Simulation.Update(null, 2, value.ToString()); }
        }

        public Manufacturer Manufacturer
        {
            get { return (Manufacturer)Enum.Parse(typeof(Manufacturer), Simulation.Find(null)[3]); }
        }
    }

    /// <summary>
    /// Service class UUIDs of the Bluetooth assigned numbers.
    /// </summary>
    public static class BluetoothService
    {
        public static readonly Guid RFCommProtocol = new Guid("00000003-0000-1000-8000-00805F9B34FB");
        public static readonly Guid SerialPort = new Guid("00001101-0000-1000-8000-00805F9B34FB");
        public static readonly Guid DialupNetworking = new Guid("00001103-0000-1000-8000-00805F9B34FB");
        public static readonly Guid Nap = new Guid("00001116-0000-1000-8000-00805F9B34FB");
        public static readonly Guid GenericNetworking = new Guid("00001201-0000-1000-8000-00805F9B34FB");
    }

    public class ServiceRecord
    {
        internal ServiceRecord(int channel)
        {
            Channel = channel;
        }

        internal int Channel { get; private set; }
    }

    public static class ServiceRecordHelper
    {
        public static int GetRfcommChannelNumber(ServiceRecord record)
        {
            return record.Channel;
        }
    }

    public static class BluetoothSecurity
    {
        /// <summary>
        /// Pairs when the device is in range and the pin is the device's.
        /// </summary>
        public static bool PairRequest(BluetoothAddress device, string pin)
        {
            string[] record = Simulation.Find(device);
            if (record == null || record[3] != pin)
            {
                return false;
            }
            Simulation.Update(device, 4, "paired");
            return true;
        }
    }

    public class DiscoverDevicesEventArgs : EventArgs
    {
        public DiscoverDevicesEventArgs(BluetoothDeviceInfo[] devices)
        {
            Devices = devices;
        }

        public BluetoothDeviceInfo[] Devices { get; private set; }
    }

    public class BluetoothComponent
    {
        private readonly BluetoothClient client;

        public BluetoothComponent(BluetoothClient client)
        {
            this.client = client;
        }

        public event EventHandler<DiscoverDevicesEventArgs> DiscoverDevicesComplete;

        public void DiscoverDevicesAsync(int maxDevices, bool authenticated, bool remembered, bool unknown, bool discoverableOnly, object state)
        {
            ThreadPool.QueueUserWorkItem(delegate
            {
                BluetoothDeviceInfo[] devices = client.DiscoverDevices(maxDevices, authenticated, remembered, unknown, discoverableOnly);
                EventHandler<DiscoverDevicesEventArgs> handler = DiscoverDevicesComplete;
                if (handler != null)
                {
                    handler(this, new DiscoverDevicesEventArgs(devices));
                }
            });
        }
    }
}

namespace InTheHand.Net.Bluetooth.AttributeIds
{
    /// <summary>
    /// Service record attribute ids; the simulated records need none.
    /// </summary>
    public static class UniversalAttributeId
    {
    }
}

namespace InTheHand.Net.Sockets
{
    public class BluetoothDeviceInfo
    {
        /// <summary>
        /// The name is read once, as a stack reads it on inquiry; the other members ask the radio.
        /// </summary>
        public BluetoothDeviceInfo(BluetoothAddress address)
        {
            DeviceAddress = address;
            string[] record = Simulation.Find(address);
            DeviceName = (record != null) ? record[2] : address.ToString();
        }

        public BluetoothAddress DeviceAddress { get; private set; }
        public string DeviceName { get; private set; }

        public bool Authenticated
        {
            get
            {
                string[] record = Simulation.Find(DeviceAddress);
                return record != null && record[4] == "paired";
            }
        }

        public Guid[] InstalledServices
        {
            get
            {
                string[] record = Simulation.Find(DeviceAddress);
                return (record != null) ? Simulation.List(record[6]).Select(Simulation.ServiceId).ToArray() : new Guid[0];
            }
        }

        /// <summary>
        /// A device out of range times out like an SDP query.
        /// </summary>
        public ServiceRecord[] GetServiceRecords(Guid service)
        {
            string[] record = Simulation.Find(DeviceAddress);
            if (record == null)
            {
                throw new SocketException(10060);
            }
            return Simulation.List(record[5]).Select(s => s.Split(':')).Where(s => Simulation.ServiceId(s[0]) == service).Select(s => new ServiceRecord(int.Parse(s[1]))).ToArray();
        }

        public void SetServiceState(Guid service, bool state)
        {
            List<string> installed = Simulation.List(Simulation.Find(DeviceAddress)[6]).ToList();
            installed.Remove(Simulation.ServiceName(service));
            if (state)
            {
                installed.Add(Simulation.ServiceName(service));
            }
            Simulation.Update(DeviceAddress, 6, string.Join(",", installed.ToArray()));
        }
    }

    public class BluetoothClient : IDisposable
    {
        public bool Authenticate { get; set; }
        public bool Encrypt { get; set; }
        public TimeSpan InquiryLength { get; set; }
        public Socket Client { get; private set; }

        /// <summary>
        /// Paired devices count as authenticated and remembered, the others as unknown.
        /// </summary>
        public BluetoothDeviceInfo[] DiscoverDevices(int maxDevices, bool authenticated, bool remembered, bool unknown, bool discoverableOnly)
        {
            if (BluetoothRadio.PrimaryRadio == null)
            {
                throw new PlatformNotSupportedException("No supported Bluetooth radio");
            }
            return Simulation.Load().Where(r => r[0] == "device" && ((r[4] == "paired") ? (authenticated || remembered) : unknown))
                .Take(maxDevices).Select(r => new BluetoothDeviceInfo(BluetoothAddress.Parse(r[1]))).ToArray();
        }

        public void Connect(BluetoothAddress address, Guid service)
        {
            string[] record = Simulation.Find(address);
            if (record == null || new BluetoothDeviceInfo(address).GetServiceRecords(service).Length == 0)
            {
                throw new SocketException(10061);
            }
            Client = new Socket(AddressFamily.InterNetwork, SocketType.Stream, ProtocolType.Tcp);
            Client.Connect(IPAddress.Loopback, int.Parse(record[7]));
        }

        public void Close()
        {
            Dispose();
        }

        public void Dispose()
        {
            if (Client != null)
            {
                Client.Close();
            }
        }
    }
}
