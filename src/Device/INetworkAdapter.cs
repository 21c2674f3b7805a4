namespace Device
{
    /// <summary>
    /// A way into the internet that Network can connect and disconnect.
    /// </summary>
    public interface INetworkAdapter
    {
        NetworkType NetworkType { get; }
        bool IsActive { get; }

        void Connect();
        void Disconnect();
    }

    /// <summary>
    /// A remote device found by an adapter.
    /// </summary>
    public interface INetworkDevice
    {
    }

    public enum NetworkType
    {
        Unknown,
        BluetoothPan
    }

    /// <summary>
    /// The states from BluetoothPanInternetProtocolRunning to BluetoothServicePortRequested count as
    /// internet over Bluetooth.
    /// </summary>
    public enum NetworkStatus
    {
        NotConnected,
        WiFiInternetProtocolRunning,
        BluetoothPanInternetProtocolRunning,
        BluetoothServicePortRequested
    }
}
