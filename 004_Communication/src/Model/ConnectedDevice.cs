using Windows.Devices.WiFiDirect;
using Windows.Devices.Enumeration;
using System.ComponentModel;

namespace Communication.Model
{
    /// <summary>
    /// Simple wrapper around a WIFI direct device object.
    /// </summary>
    public class ConnectedDevice : System.IDisposable
    {
        /// <summary>
        /// Constructor
        /// </summary>
        /// <param name="displayName"></param>
        /// <param name="wfdDevice"></param>
        public ConnectedDevice(string displayName, WiFiDirectDevice wfdDevice)
        {
            DisplayName = displayName;
            // The device is stored without a null check; a null here makes Dispose throw.
            WfdDevice = wfdDevice;
        }

        /// <summary>
        /// Gets the associated WIFI direct device instance
        /// </summary>
        public WiFiDirectDevice WfdDevice { get; }

        /// <summary>
        /// Gets the display name of the device.
        /// </summary>
        public string DisplayName { get; }

        /// <summary>
        /// Returns the display name.
        /// </summary>
        /// <returns></returns>
        public override string ToString() => DisplayName;
        
        /// <summary>
        /// Dispose the WiFiDirectDevice
        /// </summary>
        public void Dispose()
        {
            // This wrapper owns the WiFiDirectDevice, so the device must not be used after this
            // call.
            WfdDevice.Dispose();
        }

    }
}
