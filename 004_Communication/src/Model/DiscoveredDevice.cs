using System.ComponentModel;
using Windows.Devices.Enumeration;

namespace Communication.Model
{
    /// <summary>
    /// Wrapper around a Windows.Devices.Enumeration DeviceInformation object suitable for Data binding.
    /// </summary>
    public class DiscoveredDevice : INotifyPropertyChanged
    {
        /// <summary>
        /// Constructor
        /// </summary>
        /// <param name="deviceInfo"></param>
        public DiscoveredDevice(DeviceInformation deviceInfo)
        {
            DeviceInfo = deviceInfo;
        }

        /// <summary>
        /// Gets the DeviceInformation for this device.
        /// </summary>
        public DeviceInformation DeviceInfo
        {
            get;
            private set;
        }

        /// <summary>
        /// Display name of the device
        /// </summary>
        public string DisplayName
        {
            get
            {
                // The name is read through DeviceInfo each time, so it reflects later updates.
                return DeviceInfo.Name;
            }
        }

        /// <summary>
        /// Returns the display name of the device.
        /// </summary>
        /// <returns></returns>
        public override string ToString() => DisplayName;

        /// <summary>
        /// Update the associated DeviceInformation instance and emit a PropertyChanged event.
        /// </summary>
        /// <param name="update"></param>
        public void UpdateDeviceInfo(DeviceInformationUpdate update)
        {
            // Update changes the existing DeviceInformation in place, so DeviceInfo keeps the same
            // instance and is only assigned in the constructor.
            DeviceInfo.Update(update);

            // Notify the UI that the device's display name may be updated
            if (PropertyChanged != null)
            {
                // The event is raised only after the update, so bound views read the new name. The
                // string must match the property name, or bindings will not refresh.
                PropertyChanged(this, new PropertyChangedEventArgs("DisplayName"));
            }
        }

        public event PropertyChangedEventHandler PropertyChanged;
    }
}
