using System;
using System.Linq;
using System.Net.NetworkInformation;
using System.Threading;
using Prisatro.Application;

namespace Device
{
    /// <summary>
    /// Keeps the device online. A running interface other than loopback with an address counts as
    /// WiFi; without one, the Bluetooth adapter is connected while AllowConnect is set and its
    /// profile is active, and disconnected when it is cleared.
    /// </summary>
    public class Network
    {
        private readonly ILog log;
        private readonly AutoResetEvent wakeUp = new AutoResetEvent(false);
        private Thread controlThread;
        private volatile bool running;
        private volatile bool allowConnect;
        private volatile NetworkStatus status = NetworkStatus.NotConnected;
        private bool adapterConnected;

        public Network(ILog log)
        {
            this.log = log;
        }

        public INetworkAdapter BluetoothAdapter { get; set; }

        public bool AllowConnect
        {
            get { return allowConnect; }
            set
            {
                allowConnect = value;
                wakeUp.Set();
            }
        }

        public NetworkStatus Status
        {
            get { return status; }
        }

        public void StartControl()
        {
            running = true;
            controlThread = new Thread(Control);
            controlThread.IsBackground = true;
            controlThread.Start();
        }

        public void StopControl()
        {
            running = false;
            wakeUp.Set();
            controlThread.Join();
        }

        private void Control()
        {
            while (running)
            {
                try
                {
                    status = Check();
                }
                catch (Exception e)
                {
                    // The adapter is connected again on the next round.
                    log.Error(e, "Network control failed");
                    adapterConnected = false;
                    status = NetworkStatus.NotConnected;
                }
                wakeUp.WaitOne(1000);
            }
            try
            {
                Disconnect();
            }
            catch (Exception e)
            {
                log.Error(e, "Network disconnect failed");
            }
            status = NetworkStatus.NotConnected;
        }

        private NetworkStatus Check()
        {
            if (NetworkInterface.GetAllNetworkInterfaces().Any(n => n.OperationalStatus == OperationalStatus.Up
                && n.NetworkInterfaceType != NetworkInterfaceType.Loopback && n.GetIPProperties().UnicastAddresses.Count > 0))
            {
                return NetworkStatus.WiFiInternetProtocolRunning;
            }
            if (!allowConnect || BluetoothAdapter == null || !BluetoothAdapter.IsActive)
            {
                Disconnect();
                return NetworkStatus.NotConnected;
            }
            if (!adapterConnected)
            {
                BluetoothAdapter.Connect();
                adapterConnected = true;
            }
            return (BluetoothAdapter.NetworkType == NetworkType.BluetoothPan) ? NetworkStatus.BluetoothPanInternetProtocolRunning : NetworkStatus.BluetoothServicePortRequested;
        }

        private void Disconnect()
        {
            if (adapterConnected)
            {
                adapterConnected = false;
                BluetoothAdapter.Disconnect();
            }
        }
    }
}
