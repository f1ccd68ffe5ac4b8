using Communication.Model;
using NLog;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;

namespace Communication.USBDevice
{
    /// <summary>
    /// The phones attached over USB, as the adb found on PATH lists them, with whether each one
    /// has allowed USB debugging.
    /// </summary>
    public class USBEquipment
    {
        private static readonly Logger _logger = LogManager.GetCurrentClassLogger();
        private static readonly USBEquipment _instance = new USBEquipment();

        private USBEquipment()
        {
        }

        public static USBEquipment GetInstance()
        {
            return _instance;
        }

        public ObservableCollection<ShareEndUser> UIDeviceList { get; } = new ObservableCollection<ShareEndUser>();

        /// <summary>
        /// Runs a command line through cmd and returns its standard output.
        /// </summary>
        public static string RunResult(string command)
        {
            return Common.EvritraBusiness.Run("cmd.exe", "/c " + command);
        }

        /// <summary>
        /// Starts the adb server if it is not running.
        /// </summary>
        public static void MakeSureServerExist()
        {
            Adb("start-server");
        }

        /// <summary>
        /// Brings UIDeviceList in line with adb's list: new phones are added and gone ones
        /// removed, each change reported through USBCommLayer.OnDeviceListChanged.
        /// </summary>
        public void ScanAdbDevice()
        {
            Dictionary<string, bool> found = ListDevices();
            foreach (ShareEndUser gone in UIDeviceList.Where(u => !found.ContainsKey(u.DeviceId)).ToList())
            {
                UIDeviceList.Remove(gone);
                _logger.Info("usb phone gone " + gone);
                USBCommLayer.Instance.FireOnDeviceListChanged(gone, false);
            }
            foreach (KeyValuePair<string, bool> d in found)
            {
                ShareEndUser user = UIDeviceList.FirstOrDefault(u => u.DeviceId == d.Key);
                if (user != null)
                {
                    UpdateAuth(user, d.Value);
                    continue;
                }
                user = new ShareEndUser
                {
                    DeviceId = d.Key,
                    UserName = d.Key,
                    EmChannelType = EmChannelType.USB,
                    EndType = EmEndType.Phone,
                    LastActiveTime = DateTime.Now
                };
                UpdateAuth(user, d.Value);
                UIDeviceList.Add(user);
                _logger.Info("usb phone found " + user + " authorised " + user.IsUSBAuth);
                USBCommLayer.Instance.FireOnDeviceListChanged(user, true);
            }
        }

        /// <summary>
        /// Refreshes whether each listed phone allows USB debugging.
        /// </summary>
        public static void RefreshAuthorizingWholeGroup()
        {
            Dictionary<string, bool> found = ListDevices();
            foreach (ShareEndUser user in _instance.UIDeviceList.ToList())
            {
                bool auth;
                if (found.TryGetValue(user.DeviceId, out auth))
                    _instance.UpdateAuth(user, auth);
            }
        }

        /// <summary>
        /// Refreshes one phone; null when adb no longer lists it or it is not in the list.
        /// </summary>
        public static ShareEndUser RefreshAuthorizingDeviceId(string serial)
        {
            bool auth;
            if (!ListDevices().TryGetValue(serial ?? string.Empty, out auth))
                return null;
            ShareEndUser user = _instance.UIDeviceList.FirstOrDefault(u => u.DeviceId == serial);
            if (user != null)
                _instance.UpdateAuth(user, auth);
            return user;
        }

        /// <summary>
        /// The phone's model name.
        /// </summary>
        public string GetPhoneName(string serial)
        {
            return Adb("-s " + Common.USBTransManager.QuoteProcessArgument(serial) + " shell getprop ro.product.model").Trim();
        }

        private void UpdateAuth(ShareEndUser user, bool auth)
        {
            bool newly = auth && !user.IsUSBAuth;
            user.IsUSBAuth = auth;
            if (!newly)
                return;
            // Names can be read only once the phone allows debugging.
            string name = GetPhoneName(user.DeviceId);
            if (!string.IsNullOrEmpty(name))
                user.UserName = name;
            user.PhoneTypeName = Adb("-s " + Common.USBTransManager.QuoteProcessArgument(user.DeviceId) + " shell getprop ro.product.brand").Trim();
        }

        /// <summary>
        /// Serial → authorised, from "adb devices".
        /// </summary>
        private static Dictionary<string, bool> ListDevices()
        {
            Dictionary<string, bool> devices = new Dictionary<string, bool>();
            foreach (string raw in Adb("devices").Split('\n'))
            {
                string line = raw.Trim();
                if (line.Length == 0 || line.StartsWith("*") || line.StartsWith("List of devices"))
                    continue;
                string[] parts = line.Split(new[] { '\t', ' ' }, StringSplitOptions.RemoveEmptyEntries);
                if (parts.Length < 2)
                    continue;
                devices[parts[0]] = parts[1] == "device";
            }
            return devices;
        }

        private static string Adb(string arguments)
        {
            return Common.EvritraBusiness.Run("adb", arguments);
        }
    }
}
