/*
 * Presents the Bluetooth radio as a network adapter. The constructor scans the already-known
 * devices and picks a network profile: BluetoothPan for the NAP service, or BluetoothModem for
 * dial-up networking. Discovery runs synchronously through DoDiscovery, or asynchronously through
 * StartDiscovery, whose callback is raised from the BluetoothComponent completion handler. Both
 * paths turn each found device into one BluetoothDevice per requested service GUID. Connect,
 * Disconnect, SetActive and CheckAdapter forward to currentProfile. The profile classes keep the
 * device info and service GUID, wrap stack errors in BluetoothException, and probe the remote side
 * by sending AT commands over a BluetoothClient socket.
 */
using System;
using System.IO.Ports;
using System.Net.NetworkInformation;
using InTheHand.Net;
using InTheHand.Net.Bluetooth;
using InTheHand.Net.Bluetooth.AttributeIds;
using InTheHand.Net.Sockets;
using System.Collections.Generic;
using System.Runtime.InteropServices;

namespace Device
{
    public class BluetoothControl : INetworkAdapter
    {
        /// <summary>
        /// Created lazily by Init and reused by every discovery and pairing call, so its
        /// Authenticate, Encrypt and InquiryLength settings carry over from one call to the next.
        /// </summary>
        private BluetoothClient btClient = null;
        /// <summary>
        /// Asynchronous discovery wrapper around btClient; Init builds it once and subscribes its
        /// completion event once.
        /// </summary>
        private BluetoothComponent btComp = null;

        /// <summary>
        /// Set by StartDiscovery and cleared after one invocation in the completion handler, so
        /// each asynchronous discovery reports at most once.
        /// </summary>
        private DiscoveryCallback discoveryCallback = null;
        /// <summary>
        /// Shared by both discovery paths and read by the completion handler. A second
        /// StartDiscovery before the first completes replaces both fields.
        /// </summary>
        private Guid[] discoveryServices = null;
        /// <summary>
        /// Replaced only when FindCurrentProfile finds a match and cleared only by RemoveProfile,
        /// so a scan that finds nothing keeps the previous profile.
        /// </summary>
        private BluetoothProfile currentProfile = null;

        [DllImport("Kernel32.dll", SetLastError = true)] private static extern IntPtr OpenEvent(int dwDesiredAccess, bool bInheritHandle, string lpName);
        [DllImport("Kernel32.dll", SetLastError = true)] private static extern bool CloseHandle(IntPtr hObject);
        [DllImport("Kernel32.dll", SetLastError = true)] public static extern Int32 WaitForSingleObject(IntPtr hHandle, int dwMilliseconds);
        [DllImport("Kernel32.dll", SetLastError = true)] public static extern bool SetEvent(IntPtr hEvent);
        [DllImport("Kernel32.dll", SetLastError = true)] public static extern bool ResetEvent(IntPtr hEvent);

        public bool HasPanEnabled = true;
      
        /// <summary>
        /// FindCurrentProfile(false) returns quietly when hardware is not ready, so construction
        /// succeeds without a radio and currentProfile stays null.
        /// </summary>
        public BluetoothControl()
        {
            FindCurrentProfile(false);

            // A discoverable radio is stepped down to connectable only. It stays reachable by
            // paired devices but no longer appears in other devices' scans.
            if( BluetoothRadio.IsSupported && BluetoothRadio.PrimaryRadio != null && BluetoothRadio.PrimaryRadio.Mode == RadioMode.Discoverable)
            {
                 BluetoothRadio.PrimaryRadio.Mode = RadioMode.Connectable;
            } 
        }

        public BluetoothProfile CurrentProfile { get { return currentProfile; } }

        /// <summary>
        /// Must run before btClient or btComp is used. btComp is built from btClient, so the client
        /// has to exist first. Failures setting Authenticate and Encrypt are swallowed.
        /// </summary>
        private void Init()
        {
            if( btClient == null)
            {
                btClient = new BluetoothClient();
                try { btClient.Authenticate = false; btClient.Encrypt = false; } catch { }
            }
            if (btComp == null)
            {
                // A 15 second inquiry is the default for discovery. FindCurrentProfile later
                // shortens it to 1 ms, which is why the discovery methods set it again.
                btClient.InquiryLength = new TimeSpan(0, 0, 15);
                btComp = new BluetoothComponent (btClient);
                btComp.DiscoverDevicesComplete += new EventHandler<DiscoverDevicesEventArgs>(btComp_DiscoverDevicesComplete);
            }
        }

        /// <summary>
        /// Returns immediately. Results arrive through callback when btComp raises
        /// DiscoverDevicesComplete. Throws BluetoothException before starting if the radio is not
        /// running.
        /// </summary>
        public void StartDiscovery(Guid[] services, DiscoveryCallback callback)
        {
            // Wenn Hardware nicht da dann Abbruch
            if (!IsHardwareReady()) { throw new BluetoothException("BT-Hardware not ready.   Please Suspend or Restart!"); }
            // Wenn BT-Stack noch nicht Initialisiert ist dann Abbruch
            if (!IsStackReady(0)) { throw new BluetoothException("BT-Stack not ready.   Please Suspend or Restart!"); }

            Init();
            btClient.Authenticate = false;
            btClient.Encrypt = false;
            // Restores the full 15 second inquiry, which a previous FindCurrentProfile may have
            // left at 1 ms.
            btClient.InquiryLength = new TimeSpan(0, 0, 15);
            discoveryCallback = callback;
            discoveryServices = services;
            // Asks for up to 10 devices and includes authenticated, remembered and unknown ones.
            btComp.DiscoverDevicesAsync(10, true, true, true, true, null);
        }

        /// <summary>
        /// Blocks for the whole inquiry, then returns one entry per device and requested service.
        /// services must not be null, because the inner loop enumerates it.
        /// </summary>
        public BluetoothDevice[] DoDiscovery( Guid[] services)
        {
            List<BluetoothDevice> devs = new List<BluetoothDevice>();

            // Wenn Hardware nicht da dann Abbruch
            if (!IsHardwareReady()) { throw new BluetoothException("BT-Hardware not ready.   Please Suspend or Restart!"); }
            // Wenn BT-Stack noch nicht Initialisiert ist dann Abbruch
            if (!IsStackReady(0)) { throw new BluetoothException("BT-Stack not ready.   Please Suspend or Restart!"); }

            Init();

            btClient.Authenticate = false;
            btClient.Encrypt = false;
            btClient.InquiryLength = new TimeSpan(0, 0, 15);

            discoveryServices = services;

            devs.Clear();
            BluetoothDeviceInfo[] infos = btClient.DiscoverDevices(10, true, true, true, true);
            foreach (BluetoothDeviceInfo info in infos)
            {
                // A device is added once for each requested service its BluetoothDevice reports. A
                // device matching two requested GUIDs appears twice, and one matching none is
                // dropped.
                foreach (Guid service in discoveryServices)
                {
                    BluetoothDevice device = new BluetoothDevice(info, service);
                    if (device.Service == service) devs.Add(device);
                }
            }

            return devs.ToArray();
        }

        /// <summary>
        /// Filters e.Devices with the same per-service rule as DoDiscovery, using the services
        /// stored by StartDiscovery.
        /// </summary>
        private void btComp_DiscoverDevicesComplete(object sender, DiscoverDevicesEventArgs e)
        {

            List<BluetoothDevice> devs = new List<BluetoothDevice>();

            foreach (BluetoothDeviceInfo info in e.Devices)
            {
                foreach (Guid service in discoveryServices)
                {
                    BluetoothDevice device = new BluetoothDevice(info, service);
                    if (device.Service == service) devs.Add(device);
                }
            }

            if (discoveryCallback != null)
            {
                discoveryCallback(devs.ToArray());
                // Cleared after the call, so a later completion without a new StartDiscovery
                // reports nothing.
                discoveryCallback = null;
            }
        }

        /// <summary>
        /// Authenticate and Encrypt are on only while PairRequest runs. The result is whatever
        /// PairRequest returns.
        /// </summary>
        public bool DoPairing(BluetoothAddress address, string pin)
        {
            bool retVal = false;

            // Wenn Hardware nicht da dann Abbruch
            if (!IsHardwareReady()) { throw new BluetoothException("BT-Hardware not ready.   Please Suspend or Restart!"); }
            // Wenn BT-Stack noch nicht Initialisiert ist dann Abbruch
            if (!IsStackReady(0)) { throw new BluetoothException("BT-Stack not ready.   Please Suspend or Restart!"); }

            Init();
            btClient.Authenticate = true;
            btClient.Encrypt = true;
            try {
                retVal = BluetoothSecurity.PairRequest(address, pin);
            }
            finally {
                // Runs even when PairRequest throws, so later discovery calls start
                // unauthenticated and unencrypted again.
                btClient.Authenticate = false;
                btClient.Encrypt = false; 
            }
            return retVal;
        }

        /// <summary>
        /// With throwExceptions false, an unready radio makes this a silent no-op. With true, the
        /// same state throws BluetoothException.
        /// </summary>
        public void FindCurrentProfile(bool throwExceptions)
        {
            if (throwExceptions && !IsHardwareReady())
            { throw new BluetoothException("BT-Hardware not ready.   Please Suspend or Restart!"); }
            if (!IsHardwareReady()) { return; }

            if (throwExceptions && !IsStackReady(0))
            { throw new BluetoothException("BT-Stack not ready.   Please Suspend or Restart!"); }
            if (!IsStackReady(0)) { return; }

            Init();

            // A 1 ms inquiry with only authenticated devices requested makes this a lookup of
            // paired devices rather than a real scan. The shortened inquiry persists on btClient.
            btClient.InquiryLength = new TimeSpan(0, 0, 0, 0, 1);

            BluetoothDeviceInfo[] infos = btClient.DiscoverDevices(10, true, false, false, false);
            foreach (BluetoothDeviceInfo info in infos)
            {
                // The first paired device with either service wins. On that device NAP is checked
                // before dial-up, so a device with both becomes a BluetoothPan.
                if (info.Authenticated)
                {
                    if(Array.IndexOf<Guid>(info.InstalledServices, BluetoothService.Nap) >= 0)
                    {
                        currentProfile = new BluetoothPan(info);
                        return;
                    }
                    if (Array.IndexOf<Guid>(info.InstalledServices, BluetoothService.DialupNetworking) >= 0)
                    {
                        currentProfile = new BluetoothModem(info);
                        return;
                    }
                }
            }
        }

        /// <summary>
        /// Rescans paired devices, throwing on an unready radio, and activates whatever profile is
        /// found. The device argument does not affect which profile is chosen.
        /// </summary>
        public void ChangeProfile(BluetoothDevice device)
        {
            FindCurrentProfile(true);
            if (currentProfile != null) { currentProfile.ActivateProfile(); }
        }

        /// <summary>
        /// Only drops the reference. The profile's service is not deactivated.
        /// </summary>
        public void RemoveProfile()
        {
            if (currentProfile != null) { currentProfile = null;  }
        }

        /// <summary>
        /// With no current profile this does nothing. Otherwise it enables or disables the
        /// profile's service on the stack.
        /// </summary>
        public void SetActive(bool active)
        {
            if (currentProfile != null)
            {
                if (active) { currentProfile.ActivateProfile(); }
                else { currentProfile.DeactivateProfile(); }
            }
        }

        #region INetwork Members
        /// <summary>
        /// Only a PAN profile is reported by name and type. A modem profile yields null and
        /// NetworkType.Unknown.
        /// </summary>
        public string Name { get { return (currentProfile != null && currentProfile is BluetoothPan) ? "BT-PAN" : null; } }
        public NetworkType NetworkType { get { return (currentProfile != null && currentProfile is BluetoothPan) ? Device.NetworkType.BluetoothPan : Device.NetworkType.Unknown; } }
        public bool IsActive { get { return (currentProfile != null && currentProfile.Active); } }

        /// <summary>
        /// Any failure from the profile is wrapped again here. Profile methods already throw
        /// BluetoothException, so callers see it nested under "Connect failed".
        /// </summary>
        public void Connect()
        {
            try
            {
                if (currentProfile != null) { currentProfile.Connect(); }
            }
            catch (Exception e) { throw new BluetoothException("Connect failed", e); }
        }
        /// <summary>
        /// Unlike Connect, exceptions from the profile pass through unwrapped.
        /// </summary>
        public void Disconnect()
        {
            if (currentProfile != null) { currentProfile.Disconnect(); }
        }
        #endregion

        /// <summary>
        /// Throws when the profile's checks fail. With no profile it returns without checking
        /// anything.
        /// </summary>
        public void CheckAdapter()
        {
            if (currentProfile != null) { currentProfile.Check(); }
        }

        public delegate void DiscoveryCallback(BluetoothDevice[] devices);

        /// <summary>
        /// Any exception from the radio query counts as not ready. For example, a null PrimaryRadio
        /// raises NullReferenceException, which is caught, and the method returns false.
        /// </summary>
        public static bool IsHardwareReady()
        {
            try
            {
                if (!BluetoothRadio.IsSupported) { return false; }
                // Ready requires a running radio whose manufacturer the library recognises.
                if (BluetoothRadio.PrimaryRadio.HardwareStatus != HardwareStatus.Running) { return false; }
                if (BluetoothRadio.PrimaryRadio.Manufacturer == Manufacturer.Unknown) { return false; }

                return true;
            }
            catch { }

            return false;
        }

        public static bool IsStackReady(int maxCheckDelay)
        {
            try
            {
                return true;
            }
            catch { }
            return false;
        }
    }

    /// <summary>
    /// Binds one service GUID to one remote device's info. Subclasses add connection handling and
    /// health checks on top of the service-state calls here.
    /// </summary>
    public abstract class BluetoothProfile
    {
        /// <summary>
        /// May be null after Clear. Every property and method checks for null before use and falls
        /// back to null, false or BluetoothAddress.None.
        /// </summary>
        protected BluetoothDeviceInfo info;
        public string Warning;

        protected Guid service = Guid.Empty;

        public BluetoothProfile(Guid btService, BluetoothDeviceInfo btInfo)
        {
            info = btInfo;
            service = btService;
        }

        /// <summary>
        /// True only for a device the stack reports as authenticated, meaning paired.
        /// </summary>
        public bool Available { get { return (info != null && info.Authenticated); } }
        /// <summary>
        /// Reads the cached device info. The getter looks for the GenericNetworking service rather
        /// than this profile's own service GUID.
        /// </summary>
        public bool Active
        {
            get
            {
                if (info == null || info.InstalledServices == null) { return false; }
                if (Array.IndexOf<Guid>(info.InstalledServices, BluetoothService.GenericNetworking) >= 0) { return true; }
                return false;
            }
            set
            {
                // The activate or deactivate call is made only when the state would change, so
                // setting the current value does nothing.
                if (Active != value) { if (value) ActivateProfile(); else DeactivateProfile(); }
            }
        }

        public string Name { get { return (info != null) ? info.DeviceName : null; } }
        /// <summary>
        /// Formats the name followed by the address in parentheses. The address is written as two
        /// lowercase hex digits per byte, in big-endian byte order.
        /// </summary>
        public string Fullname { get { return string.Format("{0} ({1})", Name, ConvertByteArrayToHexString(Address.ToByteArrayBigEndian())); } }
        public BluetoothAddress Address { get { return (info != null) ? info.DeviceAddress : BluetoothAddress.None; } }
        public string AddressString { get { return ConvertByteArrayToHexString(Address.ToByteArrayBigEndian()); } }
        public Guid Service { get { return service; } }
        /// <summary>
        /// The "B" format writes the GUID with hyphens inside braces.
        /// </summary>
        public string ServiceString { get { return service.ToString("B"); } }

        /// <summary>
        /// Warning starts as null, and Clear resets it. The first call sets "a", a second call
        /// makes it "a + b", and so on.
        /// </summary>
        public void AddWarning(string message, params object[] args)
        {
            // Each warning is formatted with its own args before it joins the earlier ones.
            if (Warning == null) { Warning = string.Format(message, args); }
            else { Warning = Warning + " + " + string.Format(message, args); }
        }

        public virtual void ActivateProfile()
        {
            // Asks the stack to enable this profile's service GUID for the device.
            // DeactivateProfile disables it the same way.
            if (info != null) info.SetServiceState(service, true);
        }
        public virtual void DeactivateProfile()
        {
            if (info != null) { info.SetServiceState(service, false); }
        }
        /// <summary>
        /// Only deactivates the service. The profile object and its info stay as they were.
        /// </summary>
        public virtual void RemoveProfile()
        {
            DeactivateProfile();
        }
        public virtual void Connect()
        {
        }
        public virtual void Disconnect()
        {
        }
        /// <summary>
        /// Throws BluetoothException when the radio is not ready. Subclasses call this first and
        /// then probe the device.
        /// </summary>
        public virtual void Check()
        {
            if (!BluetoothControl.IsHardwareReady()) { throw new BluetoothException("BT-Hardware not ready"); }
            if (!BluetoothControl.IsStackReady(0)) { throw new BluetoothException("BT-Stack not ready"); }
        }

        /// <summary>
        /// Returns the profile to an unbound state. Afterwards Service is Guid.Empty and Address is
        /// BluetoothAddress.None.
        /// </summary>
        protected void Clear()
        {
            service = Guid.Empty;
            info = null;
            Warning = null;
        }

        /// <summary>
        /// Converts two hex digits per byte, in either case. For example "0aFF" gives {0x0A, 0xFF}.
        /// An odd length throws ArgumentException, and non-hex characters make byte.Parse throw
        /// FormatException.
        /// </summary>
        protected static byte[] ConvertHexStringToByteArray(string hexString)
        {
            if (hexString.Length % 2 != 0)
            {
                throw new ArgumentException(String.Format(System.Globalization.CultureInfo.InvariantCulture,
                    "The binary key cannot have an odd number of digits: {0}", hexString));
            }

            byte[] HexAsBytes = new byte[hexString.Length / 2];
            for (int index = 0; index < HexAsBytes.Length; index++)
            {
                string byteValue = hexString.Substring(index * 2, 2);
                HexAsBytes[index] = byte.Parse(byteValue, System.Globalization.NumberStyles.HexNumber, System.Globalization.CultureInfo.InvariantCulture);
            }
            return HexAsBytes;
        }

        /// <summary>
        /// Inverse of the parser above, always in lowercase. For example {0x0A, 0xFF} gives "0aff",
        /// and an empty array gives "".
        /// </summary>
        protected static string ConvertByteArrayToHexString(byte[] hexdata)
        {
            System.Text.StringBuilder hexOutput = new System.Text.StringBuilder();

            for (int i = 0; i < hexdata.Length; i++)
            {
                hexOutput.Append(hexdata[i].ToString("x2"));
            }

            return hexOutput.ToString();
        }
    }

    /// <summary>
    /// Profile for the NAP service. Its health check reads the device's service records again and
    /// compares the device name with the cached one.
    /// </summary>
    public class BluetoothPan : BluetoothProfile
    {

        const uint OID_PAN_CONNECT = 0xFFFF0001;
        const uint OID_PAN_DISCONNECT = 0xFFFF0002;
        const uint OID_PAN_AUTHENTICATE = 0xFFFF0003;
        const uint OID_PAN_ENCRYPT = 0xFFFF0004;

        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
        private struct OID_STRUCT
        {
            public uint oid;
            [ MarshalAs( UnmanagedType.LPWStr)] public string ptcDeviceName;
            [ MarshalAs( UnmanagedType.ByValArray, SizeConst = 24)] public byte[] data;

            public OID_STRUCT(uint oid, byte[] data1)
            {
                this.oid = oid; 
                ptcDeviceName = "BTPAN1";
                data = new byte[24];
                Buffer.BlockCopy(data1, 0, data, 0, data1.Length);
            }
            public OID_STRUCT(uint oid, byte[] data1, byte[] data2)
            {
                this.oid = oid;
                ptcDeviceName = "BTPAN1";
                data = new byte[24];
                Buffer.BlockCopy(data1, 0, data, 0, data1.Length);
                Buffer.BlockCopy(data2, 0, data, data1.Length, data2.Length);
            }
            public OID_STRUCT(uint oid, byte[] data1, byte[] data2, byte[] data3)
            {
                this.oid = oid;
                ptcDeviceName = "BTPAN1";
                data = new byte[24];
                Buffer.BlockCopy(data1, 0, data, 0, data1.Length);
                Buffer.BlockCopy(data2, 0, data, data1.Length, data2.Length);
                Buffer.BlockCopy(data3, 0, data, data1.Length + data2.Length, data3.Length);
            }
        } 

        public BluetoothPan(BluetoothDeviceInfo btInfo)
            : base(BluetoothService.Nap,btInfo)
        {
        }

        /// <summary>
        /// Stack failures are wrapped with a PAN-specific message. DeactivateProfile rethrows
        /// instead.
        /// </summary>
        public override void ActivateProfile()
        {
            try
            {
                base.ActivateProfile();
            }
            catch (Exception e)
            {
                throw new BluetoothException("Error activating pan profile", e);
            }
        }

        public override void DeactivateProfile()
        {
            try
            {
                base.DeactivateProfile();
            }
            catch (Exception e)
            {
                throw e;
            }
        }

        /// <summary>
        /// The result of the readiness check is not used. Any failure, including one already
        /// wrapped by Disconnect, is wrapped again as "Connect failed".
        /// </summary>
        public override void Connect()
        {
            try
            {
                BluetoothControl.IsStackReady(5000);

                // Disconnects first, so Connect always starts from a disconnected state.
                Disconnect();
                base.Connect();
            }
            catch (Exception e)
            {
                throw new BluetoothException("Connect failed", e);
            }
        }

        public override void Disconnect()
        {
            try
            {
                base.Disconnect();
            }
            catch (Exception e)
            {
                throw new BluetoothException("Disconnect failed", e);
            }
        }

        public override void Check()
        {
            base.Check();
            TestDevice();
        }

        /// <summary>
        /// Builds a new BluetoothDeviceInfo from the address, so the records and name are read
        /// again rather than taken from the cached info.
        /// </summary>
        public void TestDevice()
        {
            try
            {
                BluetoothDeviceInfo btInfo = new BluetoothDeviceInfo(Address);
                BluetoothDevice pan = new BluetoothDevice(btInfo, service);
                // Guid.Empty means the service records could not be read for this service. A name
                // that differs means the address no longer answers as the same device.
                if (pan.Service == Guid.Empty) { throw new Exception("Error reading service-records"); }
                if (Name != pan.DeviceName) { throw new Exception("Error name mismatch"); }
            }
            catch (Exception e) { throw new BluetoothException("Error Testing Bluetooth-Device", e); }
        }

        /// <summary>
        /// Opens a socket to the device's service and expects an AT modem reply. Any failure
        /// surfaces as BluetoothException.
        /// </summary>
        public void TestSocket()
        {
            BluetoothClient bluetoothClient = null;

            try
            {
                bluetoothClient = new BluetoothClient();
                // An IsConnected socket error means a connection already exists and is accepted.
                // Any other socket error is rethrown.
                try { bluetoothClient.Connect(Address, service); }
                catch (System.Net.Sockets.SocketException se) { if (se.SocketErrorCode != System.Net.Sockets.SocketError.IsConnected) { throw; } }

                byte[] dbuf = System.Text.Encoding.ASCII.GetBytes("AT\r");
                // "AT\r" is 3 bytes, so any other send count is treated as a failure.
                if (bluetoothClient.Client.Send(dbuf) != 3) { throw new Exception("Error send AT-Command"); }
                // The 150 ms pause gives the device time to reply before the single Receive call.
                System.Threading.Thread.Sleep(150);

                dbuf = new byte[50];
                if (bluetoothClient.Client.Receive(dbuf) == 0) { throw new Exception("Error receive AT-Answer"); }
                string answer = System.Text.Encoding.ASCII.GetString(dbuf, 0, dbuf.Length);

                // Passes if "OK" appears anywhere in the up to 50 bytes read, including any echo
                // of the command.
                if (answer.Contains("OK")) return;

                throw new Exception("Error wrong AT-Answer " + answer.Replace("\r\n", "\\r\\n"));
            }
            catch (Exception e)
            {
                throw new BluetoothException("Error Testing Bluetooth-Socket", e);
            }
            finally
            {
                // After closing, the 250 ms pause delays the next use of the device.
                if (bluetoothClient != null)
                {
                    bluetoothClient.Dispose();
                    bluetoothClient.Close();
                    System.Threading.Thread.Sleep(250);
                }
            }
        }

        private static int BthActivatePAN(bool activate)
        {
            return 0;
        }

        private static int BthGetHardwareStatus(ref HardwareStatus pistatus)
        {
            return 0;
        }
    }

    /// <summary>
    /// Profile for dial-up networking. Connect looks up the operator name once, and Check rotates
    /// through its probes.
    /// </summary>
    public class BluetoothModem : BluetoothProfile
    {
        /// <summary>
        /// null means the operator has not been looked up yet. "Unknown" means the last lookup
        /// found no name or failed. Any other value is the operator found.
        /// </summary>
        private string network;
        /// <summary>
        /// Counts Check calls to choose the probe for each call.
        /// </summary>
        private int retry = 0;

        public BluetoothModem(BluetoothDeviceInfo btInfo)
            : base(BluetoothService.DialupNetworking,btInfo)
        {
        }

        public override void ActivateProfile()
        {
            base.ActivateProfile();
        }

        public override void DeactivateProfile()
        {
            base.DeactivateProfile();
        }

        /// <summary>
        /// The network field toggles between null and "Unknown" so that lookups are retried only on
        /// alternate attempts. For example, a first Connect whose FindNetwork throws sets
        /// "Unknown". The next Connect skips the lookup, and if it succeeds it resets the field to
        /// null so the following Connect looks again.
        /// </summary>
        public override void Connect()
        {
            try
            {
                if (network == null) { network = FindNetwork(); }

                base.Connect();
                // An "Unknown" from FindNetwork is reset to null after a successful connect, so
                // the next Connect repeats the lookup.
                if (network == "Unknown") { network = null; }
            }
            catch (Exception e) 
            {
                // null here means FindNetwork itself threw, so "Unknown" suppresses the lookup on
                // the next attempt. A failure while already "Unknown" re-enables it.
                if (network == null) { network = "Unknown"; }
                else if (network == "Unknown") { network = null; }
                throw new BluetoothException("Connect failed", e); 
            }
        }

        public override void Disconnect()
        {
            try
            {
                base.Disconnect();
            }
            catch (Exception e) { throw new BluetoothException("Disconnect failed", e); }
        }

        public override void Check()
        {
            base.Check();
            // The probes cycle with retry values 0, 1, 2: device records, then the AT socket, then
            // nothing. After the int counter wraps negative, the remainders are 0, -1 or -2, so
            // only a 0 runs TestDevice and every other call takes the default.
            switch (retry++ % 3)
            {
                case 0: TestDevice(); break;
                case 1: TestSocket(); break;
                default: break;
            }
        }

        /// <summary>
        /// Reads the service records again from the address and requires the dial-up service and an
        /// unchanged device name.
        /// </summary>
        public void TestDevice()
        {
            try
            {
                BluetoothDeviceInfo btInfo = new BluetoothDeviceInfo(Address);
                BluetoothDevice dun = new BluetoothDevice(btInfo, service);
                if (dun.Service == Guid.Empty) { throw new Exception("Error reading service-records"); }
                if (Name != dun.DeviceName) { throw new Exception("Error name mismatch"); }
            }
            catch (Exception e) { throw new BluetoothException("Error Testing Bluetooth-Device", e); }
        }

        /// <summary>
        /// Uses the same AT probe as the PAN profile: it sends "AT\r", waits 150 ms, and passes if
        /// "OK" is anywhere in the 50-byte read.
        /// </summary>
        public void TestSocket()
        {
            BluetoothClient bluetoothClient = null;

            try
            {
                bluetoothClient = new BluetoothClient();
                try { bluetoothClient.Connect(Address, service); }
                catch (System.Net.Sockets.SocketException se) { if (se.SocketErrorCode != System.Net.Sockets.SocketError.IsConnected) { throw se; } } // Non-error ignored 

                byte[] dbuf = System.Text.Encoding.ASCII.GetBytes("AT\r");
                if (bluetoothClient.Client.Send(dbuf) != 3) { throw new Exception("Error send AT-Command"); }
                System.Threading.Thread.Sleep(150);

                dbuf = new byte[50];
                if (bluetoothClient.Client.Receive(dbuf) == 0) { throw new Exception("Error receive AT-Answer"); }
                string answer = System.Text.Encoding.ASCII.GetString(dbuf, 0, dbuf.Length);

                if (answer.Contains("OK")) return;

                throw new Exception("Error wrong AT-Answer " + answer.Replace("\r\n", "\\r\\n"));
            }
            catch (Exception e) { throw new BluetoothException("Error Testing Bluetooth-Socket", e); }
            finally
            {
                if (bluetoothClient != null)
                {
                    bluetoothClient.Dispose();
                    bluetoothClient.Close();
                    System.Threading.Thread.Sleep(250);
                }
            }
        }

        /// <summary>
        /// Runs two AT+COPS exchanges on one socket. The first sets the operator name format, and
        /// the second reads the operator. It returns one of four fixed operator names, or "Unknown"
        /// when none appears.
        /// </summary>
        public string FindNetwork()
        {
            BluetoothClient bluetoothClient = null;
            byte[] rbuf;
            string answer;
            int received;
            // The default when no known name matches. All socket or protocol failures throw
            // instead of returning.
            string network = "Unknown";

            try
            {
                bluetoothClient = new BluetoothClient();
                try {
                    bluetoothClient.Connect(Address, service);
                }
                catch (System.Net.Sockets.SocketException se) { if (se.SocketErrorCode != System.Net.Sockets.SocketError.IsConnected) { throw se; } }

                // Empfangspuffer lesen
                if (bluetoothClient.Client.Available > 0)
                {
                    rbuf = new byte[250];
                    bluetoothClient.Client.Receive(rbuf);
                    answer = System.Text.Encoding.ASCII.GetString(rbuf, 0, rbuf.Length);
                }

                // Command to set Network name format AT+COPS
                byte[] dbuf = System.Text.Encoding.ASCII.GetBytes("AT+COPS=3,0,\r");
                // The command is 13 bytes including the trailing carriage return. A shorter send
                // fails the lookup.
                if (bluetoothClient.Client.Send(dbuf) != 13) { throw new Exception("Error send AT+COPS-Command"); }
                // Each command gets one 150 ms pause and one Receive. A reply that arrives later
                // or is split across reads fails the checks below.
                System.Threading.Thread.Sleep(150);

                rbuf = new byte[250];
                received = bluetoothClient.Client.Receive(rbuf);
                if (received == 0) { throw new Exception("Error receive AT+COPS-Answer"); }
                answer = System.Text.Encoding.ASCII.GetString(rbuf, 0, received);
                // Removes a fixed banner text, the echoed command and all CR and LF characters.
                // What remains must be exactly "OK".
                answer = answer.Replace("SAMSUNG PTS DG Test", "");
                answer = answer.Replace("AT+COPS=3,0,", "").Replace("\r","").Replace("\n","");
                if (!answer.Equals("OK")) { throw new Exception("Error AT-Answer not OK"); }

                // Command to find Network name AT+COPS
                dbuf = System.Text.Encoding.ASCII.GetBytes("AT+COPS?\r");
                // "AT+COPS?\r" is 9 bytes.
                if (bluetoothClient.Client.Send(dbuf) != 9) { throw new Exception("Error send AT+COPS?-Command"); }
                System.Threading.Thread.Sleep(150);

                // Answer +COPS: 0,0,"200 A1"                             
                rbuf = new byte[250];
                received = bluetoothClient.Client.Receive(rbuf);
                if (received == 0) { throw new Exception("Error receive AT+COPS?-Answer"); }
                answer = System.Text.Encoding.ASCII.GetString(rbuf, 0, received);
                answer = answer.Replace("SAMSUNG PTS DG Test", "");
                answer = answer.Replace("AT+COPS?", "").Replace("\r", "").Replace("\n", "");
                // After the same cleanup, the reply must begin with "+COPS" or the lookup fails.
                if (!answer.StartsWith("+COPS")) { throw new Exception("Error AT-Answer not COPS"); }

                // The names are tested in this order, and the first one found in the reply wins.
                if (answer.Contains("Orange AT")) { network = "Orange AT"; }
                else if (answer.Contains("3 AT")) { network = "3 AT"; }
                else if (answer.Contains("3-AT")) { network = "3-AT"; }
                else if (answer.Contains("A1")) { network = "A1"; }

                // Bereits empfangene Daten aus Lesepuffer entfernen
                if (bluetoothClient.Client.Available > 0)
                {
                    rbuf = new byte[250];
                    bluetoothClient.Client.Receive(rbuf);
                    answer = System.Text.Encoding.ASCII.GetString(rbuf, 0, rbuf.Length);
                }
            }
            catch (TimeoutException) { throw new BluetoothException("Error Finding Network (Timeout)"); }
            catch (Exception e) { throw new BluetoothException("Error Finding Network", e); }
            finally
            {
                // Disposes the socket and pauses 250 ms, whether the lookup succeeded or failed.
                if (bluetoothClient != null)
                {
                    bluetoothClient.Dispose();
                    bluetoothClient.Close();
                    System.Threading.Thread.Sleep(250);
                }
            }
            // Reached only without an exception, so the result is a matched name or "Unknown".
            return network;
        }
    }

    /// <summary>
    /// Raised for all Bluetooth failures. Lower-level causes are kept as the inner exception.
    /// </summary>
    public class BluetoothException : Exception
    {
        public BluetoothException() { }
        public BluetoothException(string message) : base(message) { }
        public BluetoothException(string message, Exception inner) : base(message, inner) { }
    }
}
