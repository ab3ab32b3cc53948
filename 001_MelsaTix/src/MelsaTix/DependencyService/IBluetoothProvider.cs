namespace MelsaTix.DependencyService
{
    /// <summary>
    /// Called with each barcode read from the scanner, and with the scanner's state ("CONNECTED", "UNABLE_TO_CONNECT").
    /// </summary>
    public delegate void BluetoothTalkScannerDelegate(string data);

    /// <summary>
    /// Bluetooth barcode scanner provider.
    /// </summary>
    public interface IBluetoothProvider
    {
        event BluetoothTalkScannerDelegate ReadDelegate;

        bool IsConnected { get; }

        bool Initialize(string deviceName);

        void AsyncConnect();

        void Disconnect();
    }
}
