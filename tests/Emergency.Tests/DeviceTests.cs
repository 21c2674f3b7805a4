/*
 * xUnit makes a new instance for each test, so every test gets its own radio file, BLUETOOTH_SIM
 * pointing at it, and a loopback listener that answers AT commands like a modem. Dispose clears
 * the variable, stops the listener and deletes the folder. The tests drive BluetoothControl
 * through discovery, pairing, profile changes and connection checks, run Network's control loop,
 * and read the licence from the registry with DeviceInfo's cached values cleared by reflection.
 * Several tests rewrite the radio file mid-test to change what the device code sees.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Text;
using System.Threading;
using Device;
using InTheHand.Net;
using InTheHand.Net.Sockets;
using Microsoft.Win32;
using Xunit;

namespace Emergency.Tests
{
    /// <summary>
    /// Runs the device code against the Bluetooth stand-in's radio file, with a phone's modem on
    /// a TCP port of this machine.
    /// </summary>
    public class DeviceTests : IDisposable
    {
        private const string Phone = "00:11:22:33:44:55";
        private const string Modem = "AA:BB:CC:DD:EE:FF";
        private readonly TempFolder tmp = new TempFolder();
        /// <summary>
        /// Port 0 lets the system pick a free port. The port is read back after Start and written
        /// into both device lines of the radio file.
        /// </summary>
        private readonly TcpListener modem = new TcpListener(IPAddress.Loopback, 0);
        private string simulation;
        /// <summary>
        /// Volatile because a test changes the answer while the answering thread reads it.
        /// </summary>
        private volatile string operatorAnswer = "+COPS: 0,0,\"A1\"\r\n\r\nOK\r\n";

        public DeviceTests()
        {
            modem.Start();
            new Thread(AnswerLikeAModem) { IsBackground = true }.Start();
            int port = ((IPEndPoint)modem.LocalEndpoint).Port;
            // The Phone line starts unpaired with PIN 1234 and lists Nap and DialupNetworking; the
            // Modem line is paired and lists DialupNetworking. Both end with the listener's port.
            simulation = tmp.File("radio.txt",
                "radio;Running;Discoverable;Broadcom\n" +
                "device;" + Phone + ";Phone;1234;unpaired;Nap:5,DialupNetworking:2;Nap,DialupNetworking;" + port + "\n" +
                "device;" + Modem + ";Modem;0000;paired;DialupNetworking:3,SerialPort:4;DialupNetworking,GenericNetworking;" + port + "\n");
            // The variable applies to the whole process. It is also inherited by the child process
            // that NetworkStatusWithoutInterfaces starts.
            Environment.SetEnvironmentVariable("BLUETOOTH_SIM", simulation);
        }

        public void Dispose()
        {
            Environment.SetEnvironmentVariable("BLUETOOTH_SIM", null);
            modem.Stop();
            tmp.Dispose();
        }

        /// <summary>
        /// Serves one connection after another. Each chunk received, at most 100 bytes, is taken as
        /// one command and echoed back, followed by OK. A chunk that starts with AT+COPS? gets
        /// operatorAnswer after the echo instead of OK. A connection ends when Receive returns 0.
        /// </summary>
        private void AnswerLikeAModem()
        {
            while (true)
            {
                Socket client = modem.AcceptSocket();
                byte[] buffer = new byte[100];
                int read;
                while ((read = client.Receive(buffer)) > 0)
                {
                    string command = Encoding.ASCII.GetString(buffer, 0, read);
                    string answer = command.StartsWith("AT+COPS?") ? command + operatorAnswer : command + "\r\nOK\r\n";
                    client.Send(Encoding.ASCII.GetBytes(answer));
                }
                client.Close();
            }
        }

        [Fact]
        public void DiscoveryListsEachDeviceOncePerOfferedService()
        {
            BluetoothControl control = new BluetoothControl();
            Guid[] services = { BluetoothService.Nap, BluetoothService.DialupNetworking };
            // Phone offers both requested services, so it is listed once for each; Modem offers
            // only dial-up, so it is listed once.
            string[] expected = { "Phone PAN 1", "Phone DUN 2", "Modem DUN 3" };

            Assert.Equal(expected, control.DoDiscovery(services).Select(d => d.Name + " " + d.ServiceShort + " " + d.Channel));
            BluetoothDevice[] found = null;
            int calls = 0;
            ManualResetEvent done = new ManualResetEvent(false);
            // The callback has to run exactly once with the same list the synchronous call gave.
            // The wait is limited to 5 s.
            control.StartDiscovery(services, devices => { found = devices; calls++; done.Set(); });
            Assert.True(done.WaitOne(5000));
            Assert.Equal(expected, found.Select(d => d.Name + " " + d.ServiceShort + " " + d.Channel));
            Assert.Equal(1, calls);
        }

        [Fact]
        public void DiscoveryNeedsARunningRadio()
        {
            BluetoothControl control = new BluetoothControl();
            // A radio in the Shutdown state makes discovery throw with exactly this message. A
            // radio file that does not exist makes pairing throw.
            File.WriteAllText(simulation, "radio;Shutdown;Connectable;Broadcom\n");
            Assert.Equal("BT-Hardware not ready.   Please Suspend or Restart!", Assert.Throws<BluetoothException>(() => control.DoDiscovery(new[] { BluetoothService.Nap })).Message);
            Environment.SetEnvironmentVariable("BLUETOOTH_SIM", Path.Combine(tmp.Path, "none.txt"));
            Assert.Throws<BluetoothException>(() => control.DoPairing(BluetoothAddress.Parse(Phone), "1234"));
        }

        [Fact]
        public void PairingAndProfiles()
        {
            BluetoothControl control = new BluetoothControl();
            // A wrong PIN returns false instead of throwing.
            Assert.False(control.DoPairing(BluetoothAddress.Parse(Phone), "9999"));
            Assert.True(control.DoPairing(BluetoothAddress.Parse(Phone), "1234"));
            // Reflection reads the private btClient to check that pairing left both Authenticate
            // and Encrypt off.
            BluetoothClient client = (BluetoothClient)typeof(BluetoothControl).GetField("btClient", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(control);
            Assert.False(client.Authenticate || client.Encrypt);
            control.ChangeProfile(null);
            Assert.IsType<BluetoothPan>(control.CurrentProfile);
            control.CurrentProfile.AddWarning("{0} lost", "PAN");
            control.CurrentProfile.AddWarning("no {0} after {1} s", "IP", 5);
            // Each warning is formatted with its arguments, and they are joined with " + ".
            Assert.Equal("PAN lost + no IP after 5 s", control.CurrentProfile.Warning);
            Assert.Equal("BT-PAN", control.Name);
            Assert.Equal(NetworkType.BluetoothPan, control.NetworkType);
            Assert.False(control.IsActive);

            // SetActive(false) has to remove Nap from the Phone's installed services in the radio
            // file, and SetActive(true) restores it. RemoveProfile leaves the control with no
            // profile and inactive.
            control.SetActive(false);
            Assert.DoesNotContain(BluetoothService.Nap, new BluetoothDeviceInfo(BluetoothAddress.Parse(Phone)).InstalledServices);
            control.SetActive(true);
            Assert.Contains(BluetoothService.Nap, new BluetoothDeviceInfo(BluetoothAddress.Parse(Phone)).InstalledServices);
            control.RemoveProfile();
            Assert.Null(control.CurrentProfile);
            Assert.False(control.IsActive);
        }

        [Fact]
        public void ProfilesConnectAndCheckTheirDevice()
        {
            BluetoothControl control = new BluetoothControl();
            // A fresh control is expected to start on a BluetoothModem profile. FindNetwork reads
            // the operator name from the listener's +COPS answer.
            BluetoothModem dialUp = (BluetoothModem)control.CurrentProfile;
            Assert.Equal("A1", dialUp.FindNetwork());
            control.Connect();
            control.CheckAdapter();
            control.CheckAdapter();
            control.CheckAdapter();

            // From here on, +COPS gets ERROR. FindNetwork throws, and so does Connect on a fresh
            // control.
            operatorAnswer = "ERROR\r\n";
            Assert.Throws<BluetoothException>(() => dialUp.FindNetwork());
            Assert.Throws<BluetoothException>(() => new BluetoothControl().Connect());

            control.DoPairing(BluetoothAddress.Parse(Phone), "1234");
            control.ChangeProfile(null);
            control.Connect();
            control.CheckAdapter();
            // Renaming the paired Phone in the radio file makes CheckAdapter on the connected
            // profile throw.
            File.WriteAllText(simulation, File.ReadAllText(simulation).Replace(";Phone;", ";Other;"));
            Assert.Throws<BluetoothException>(() => control.CheckAdapter());
        }

        /// <summary>
        /// Runs Network in a process that sees no network interface but loopback, and prints its
        /// status with AllowConnect set and then cleared.
        /// </summary>
        private string NetworkStatusWithoutInterfaces()
        {
            string bin = AppDomain.CurrentDomain.BaseDirectory;
            // unshare -n runs the csharp interpreter in a new network namespace that has only
            // loopback. The script waits 2.5 s after allowing connections and 0.5 s after
            // forbidding them, printing the status after each wait.
            ProcessStartInfo start = new ProcessStartInfo("unshare", "-n csharp -r:./Device.dll -r:./Prisatro.dll -r:./InTheHand.Net.dll -e \"" +
                "var network = new Device.Network(new Prisatro.Application.NullLog()); network.BluetoothAdapter = new Device.BluetoothControl(); network.StartControl(); " +
                "network.AllowConnect = true; System.Threading.Thread.Sleep(2500); print(network.Status); " +
                "network.AllowConnect = false; System.Threading.Thread.Sleep(500); print(network.Status); network.StopControl();\"");
            start.WorkingDirectory = bin;
            start.UseShellExecute = false;
            start.RedirectStandardOutput = true;
            start.RedirectStandardError = true;
            Process process = Process.Start(start);
            string output = process.StandardOutput.ReadToEnd() + process.StandardError.ReadToEnd();
            process.WaitForExit();
            // Joining the two printed lines gives "first second" in one string, as the assertions
            // compare.
            return output.Replace("\n", " ").Trim();
        }

        [Fact]
        public void NetworkControlKeepsTheDeviceOnline()
        {
            Network network = new Network(new RecordingLog());
            network.BluetoothAdapter = new BluetoothControl();
            network.StartControl();
            network.AllowConnect = true;
            // Polls for at most 50 × 100 ms = 5 s while the status is still NotConnected.
            for (int i = 0; i < 50 && network.Status == NetworkStatus.NotConnected; i++)
            {
                Thread.Sleep(100);
            }
            Assert.Equal(NetworkStatus.WiFiInternetProtocolRunning, network.Status);
            network.StopControl();
            Assert.Equal(NetworkStatus.NotConnected, network.Status);

            // Without an interface: a PAN profile connects; a dial-up modem whose carrier lookup
            // fails (nothing answers in that process) connects on the retry, which skips the lookup.
            File.WriteAllText(simulation, File.ReadAllText(simulation).Replace("unpaired", "paired").Replace("Nap,DialupNetworking;", "Nap,GenericNetworking;"));
            Assert.Equal("BluetoothPanInternetProtocolRunning NotConnected", NetworkStatusWithoutInterfaces());
            // ";paired;Nap" only matches the Phone line, so only the Modem remains paired.
            File.WriteAllText(simulation, File.ReadAllText(simulation).Replace(";paired;Nap", ";unpaired;Nap"));
            Assert.Equal("BluetoothServicePortRequested NotConnected", NetworkStatusWithoutInterfaces());
        }

        /// <summary>
        /// DeviceInfo keeps the licence and customer id in static fields. Nulling them makes the
        /// next read go back to the registry.
        /// </summary>
        private static void ForgetLicence()
        {
            typeof(DeviceInfo).GetField("_license", BindingFlags.NonPublic | BindingFlags.Static).SetValue(null, null);
            typeof(DeviceInfo).GetField("_customerId", BindingFlags.NonPublic | BindingFlags.Static).SetValue(null, null);
        }

        /// <summary>
        /// Sets the licence key and customer id in the registry and reads them as the program
        /// does, past the values DeviceInfo keeps for the process.
        /// </summary>
        private static void ReadLicence(string licenseKey)
        {
            RegistryKey key = Registry.LocalMachine.CreateSubKey("Software\\rensaTro\\AllPrograms");
            try
            {
                key.SetValue("LicenseKey", licenseKey);
                key.SetValue("CustomerId", "C1");
                ForgetLicence();
                // A refused key is expected to give the Unknown company and the customer id
                // INVALID.
                Assert.Equal("Unknown", DeviceInfo.Company.ToString());
                Assert.Equal("INVALID", DeviceInfo.CustomerId);
            }
            finally
            {
                key.DeleteValue("LicenseKey");
                key.DeleteValue("CustomerId");
                ForgetLicence();
            }
        }

        [Fact]
        public void AnUnprovenLicenceKeyRefusesTheCustomer()
        {
            // Both strings name ACME and C1. The last field is 256 bytes in Base64 in the first
            // string and empty in the second; each must be refused.
            ReadLicence("ACME;C1;" + Convert.ToBase64String(new byte[256]));
            ReadLicence("ACME;C1;");
        }
    }
}
