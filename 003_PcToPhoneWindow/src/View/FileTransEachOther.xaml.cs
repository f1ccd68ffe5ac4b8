using Communication.Common;
using Communication.Model;
using NLog;
using PcToPhoneWindow.Common;
using System.ComponentModel;
using System.Windows;
using System.Windows.Controls;

namespace PcToPhoneWindow.View
{
    /// <summary>
    /// Sends one PC file to a device found by the league search ("send file wirelessly"): the
    /// list is the league device list, a click on a device's button sends the file to it.
    /// </summary>
    public partial class FileTransEachOther : Window
    {
        private static Logger _logger = LogManager.GetCurrentClassLogger();

        private static FileTransEachOther instance;

        private string filePath = "";

        public static FileTransEachOther GetInstance()
        {
            if (instance == null)
            {
                instance = new FileTransEachOther();
            }
            return instance;
        }

        private FileTransEachOther()
        {
            InitializeComponent();
            lbUsers.ItemsSource = AppManager.Instance.GetLeagueDeviceList();
        }

        /// <summary>
        /// Takes the file to send (empty: none, only the list) and searches for devices again.
        /// </summary>
        public void UpDataList(string path)
        {
            filePath = path ?? "";
            fileText.Text = filePath;
            lbUsers.ItemsSource = AppManager.Instance.GetLeagueDeviceList();
            AppManager.Instance.LeagueScanDevices();
        }

        private void Send_Click(object sender, RoutedEventArgs e)
        {
            ShareEndUser user = (sender as Button)?.DataContext as ShareEndUser;
            if (user == null || filePath.Length == 0)
            {
                return;
            }
            _logger.Info($"each other: send {filePath} to {user.UserName}");
            PackageBase data = EvritraBusiness.PacketLoadFiles(new[] { filePath }, false);
            AppManager.Instance.LeagueSendFile(user, data);
        }

        private void Refresh_Click(object sender, RoutedEventArgs e)
        {
            AppManager.Instance.LeagueScanDevices();
        }

        /// <summary>
        /// The window is kept for the next file: closing only hides it.
        /// </summary>
        private void Window_Closing(object sender, CancelEventArgs e)
        {
            e.Cancel = true;
            Hide();
        }
    }
}
