// Stand-in for the operating system's Bluetooth audio playback host, through which the PC plays
// the sound of a paired phone (ZalreFen.exe, phone window "sound" switch). A build machine has no
// such host and no paired phone: the version check reads the real Windows build number, and the
// query finds no paired audio source, so the phone window asks the user to pair first.
using Communication.Model;
using Microsoft.Win32;
using System.Threading.Tasks;

namespace Communication.Margin
{
    /// <summary>
    /// A phone paired as a Bluetooth audio source.
    /// </summary>
    public class BluePlayDevice
    {
        public string Id { get; set; }

        public EmConnState State { get; set; }
    }

    public class BluetoothPlayer
    {
        /// <summary>
        /// Playing a phone's audio on the PC needs Windows 10 version 2004 (build 19041) or later.
        /// </summary>
        private const int FirstSupportedBuild = 19041;

        public static BluetoothPlayer Instance { get; } = new BluetoothPlayer();

        public static bool IsSystemVersionSupport()
        {
            using (RegistryKey key = Registry.LocalMachine.OpenSubKey(@"SOFTWARE\Microsoft\Windows NT\CurrentVersion"))
            {
                int build;
                return key != null && int.TryParse(key.GetValue("CurrentBuildNumber") as string, out build) && build >= FirstSupportedBuild;
            }
        }

        /// <summary>
        /// The paired phone, or null when none is paired (always, here).
        /// </summary>
        public static Task<BluePlayDevice> QueryDeviceByName()
        {
            return Task.FromResult<BluePlayDevice>(null);
        }

        /// <summary>
        /// Starts playing the device's audio. With no host, there is nothing to start.
        /// </summary>
        public void Open(string id)
        {
        }

        public void Stop(string id)
        {
        }
    }
}
