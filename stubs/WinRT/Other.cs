// Stand-in for the remaining WinRT namespaces the code imports: Bluetooth LE advertisement
// (watcher and publisher that only start and stop), storage buffers, and the password credential
// the Wi-Fi Direct legacy settings carry.
using System;
using Windows.Foundation;

namespace Windows.Devices.Bluetooth.Advertisement
{
    public enum BluetoothLEAdvertisementWatcherStatus
    {
        Created,
        Started,
        Stopping,
        Stopped,
        Aborted
    }

    public class BluetoothLEAdvertisementWatcher
    {
        public BluetoothLEAdvertisementWatcherStatus Status { get; private set; }

        public void Start()
        {
            Status = BluetoothLEAdvertisementWatcherStatus.Started;
        }

        public void Stop()
        {
            Status = BluetoothLEAdvertisementWatcherStatus.Stopped;
        }
    }

    public enum BluetoothLEAdvertisementPublisherStatus
    {
        Created,
        Waiting,
        Started,
        Stopping,
        Stopped,
        Aborted
    }

    public class BluetoothLEAdvertisementPublisher
    {
        public BluetoothLEAdvertisementPublisherStatus Status { get; private set; }

        public void Start()
        {
            Status = BluetoothLEAdvertisementPublisherStatus.Started;
        }

        public void Stop()
        {
            Status = BluetoothLEAdvertisementPublisherStatus.Stopped;
        }
    }
}

namespace Windows.Storage.Streams
{
    public interface IBuffer
    {
        uint Capacity { get; }
        uint Length { get; set; }
    }

    public sealed class Buffer : IBuffer
    {
        public Buffer(uint capacity)
        {
            Capacity = capacity;
        }

        public uint Capacity { get; }

        public uint Length { get; set; }
    }
}

namespace Windows.Security.Credentials
{
    public sealed class PasswordCredential
    {
        public string Password { get; set; }
    }
}
