// Stand-in for the in-house device enumeration library (EvleRent.Devices). ZalreFen.exe asks it
// for the devices of one setup class ("WPD": phones and players attached over USB) and reads
// their maker. This lists the Plug and Play devices of that class through WMI; where WMI is
// missing it lists none.
using System;
using System.Collections.Generic;
using System.Management;

namespace EvleRent.Devices
{
    public class DeviceInfo
    {
        public string Manufacturer { get; set; }
    }

    public static class DeviceInfoHelper
    {
        /// <summary>
        /// Adds to devices every present device whose setup class is deviceClass (e.g. "WPD").
        /// </summary>
        public static void EnumerateDevices(string deviceClass, List<DeviceInfo> devices)
        {
            try
            {
                string query = "SELECT Manufacturer, PNPClass FROM Win32_PnPEntity";
                using (var searcher = new ManagementObjectSearcher(query))
                using (ManagementObjectCollection found = searcher.Get())
                {
                    foreach (ManagementBaseObject device in found)
                    {
                        if (!string.Equals(device["PNPClass"] as string, deviceClass, StringComparison.OrdinalIgnoreCase))
                        {
                            continue;
                        }
                        devices.Add(new DeviceInfo { Manufacturer = device["Manufacturer"] as string ?? string.Empty });
                    }
                }
            }
            catch (Exception ex) when (ex is ManagementException || ex is PlatformNotSupportedException || ex is TypeInitializationException || ex is NotImplementedException || ex is System.Runtime.InteropServices.COMException)
            {
                // No WMI here: no device is listed.
            }
        }
    }
}
