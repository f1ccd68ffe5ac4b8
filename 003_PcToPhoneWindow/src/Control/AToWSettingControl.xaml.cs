/*
 * Settings panel code-behind that shows the app version, starts iPhone LAN connection mode,
 * launches the upgrade program, and opens the help, user agreement and privacy pages in the
 * default browser. Each link reports a click code through BigDataMethod.clickEvent before it acts.
 * The iPhone switch drives the shared AppManager main view model, so it depends on that model's
 * connection state.
 */
using Communication.Common;
using NLog;
using PcToPhoneWindow.Common;
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;

namespace PcToPhoneWindow.Control
{
    /// <summary>
    /// AToWSettingControl.xaml 的交互逻辑
    /// </summary>
    public partial class AToWSettingControl : UserControl
    {
        private StackPanel lastpanel;

        private static NLog.Logger _logger = LogManager.GetCurrentClassLogger();

        public AToWSettingControl()
        {
            InitializeComponent();
        }

        private void UserControl_Loaded(object sender, RoutedEventArgs e)
        {
            // Appends the version to the text the XAML already gives this block, so any label
            // prefix stays in front of the number.
            this.version.Text += EvritraBusiness.GetAppExeVersion().ToString();
        }

        private void TextBlock_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            // While a device is connected, none of the switching steps below run.
            if (AppManager.Instance.MainViewModel.IsConnect)
            {
                return;
            }
            // Closes the settings view, marks the iPhone option and runs its click handler. Then
            // it sets the LAN connection way, registers callbacks and starts the server. That last
            // part is the same sequence btnStartIphone_Click in IPhoneControl uses.
            AppManager.Instance.MainViewModel.ShowSetting = false;
            AppManager.Instance.MainViewModel.SettingClick();
            AppManager.Instance.MainViewModel.IPhoneChecked = true;
            AppManager.Instance.MainViewModel.IPhoneBtnClick();
            AppManager.Instance.DeviceConnWay = EmDeviceConnWay.IPhonebyLan;
            AppManager.Instance.MainViewModel.Device_RegistCallback();
            IPhoneWraper.Instance.StartServer();
            // The flag is set only after StartServer has been called.
            AppManager.Instance.MainViewModel.IsConnectIPhone = true;
            _logger.Info("IPhoneBtnClick");

        }

        /// <summary>
        /// 帮助
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void TextBlock_MouseLeftButtonDown_1(object sender, MouseButtonEventArgs e)
        {
            // Page index 1 is the same help page that the home page's help link opens.
            BigDataMethod.clickEvent("AU5010");
            EvritraBusiness.OpenUrlOnDefaultbrowser(1);//帮助
        }

        /// <summary>
        /// 问题反馈
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void TextBlock_MouseLeftButtonDown_2(object sender, MouseButtonEventArgs e)
        {
            return;
        }

        /// <summary>
        /// 免责声明
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void exText1_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            return;
        }

        private void Button_Click_1(object sender, RoutedEventArgs e)
        {
            // The click event carries the running version as its "data" value.
            BigDataMethod.clickEvent("AU5011", "data", EvritraBusiness.GetAppExeVersion().ToString());

            // Both candidates are under the application base directory. The first one that exists
            // is started. If neither exists, only the log entry is written, and it names only the
            // first path.
            string path = AppDomain.CurrentDomain.BaseDirectory + "ZalreFen.Upgrade\\ZalreFen.Upgrade.exe";
            string path2 = AppDomain.CurrentDomain.BaseDirectory + "LanneLin\\ZalreFen.Upgrade.exe";
            if (System.IO.File.Exists(path))
            {
                System.Diagnostics.Process.Start(path);
            }
            else if (System.IO.File.Exists(path2))
            {
                System.Diagnostics.Process.Start(path2);
            }
            else
            {
                _logger.Info($"不存在路径 {path}");
            }
        }

        /// <summary>
        /// 用户协议
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void TextBlock_XKXI(object sender, MouseButtonEventArgs e)
        {
            BigDataMethod.clickEvent("AU5013");
            // Index 2 selects the user agreement page, next to 1 for help and 3 for privacy.
            EvritraBusiness.OpenUrlOnDefaultbrowser(2);//用户协议
        }

        private void TextBlock_Private(object sender, MouseButtonEventArgs e)
        {
            BigDataMethod.clickEvent("AU5014");
            EvritraBusiness.OpenUrlOnDefaultbrowser(3);//隐私政策
        }
    }
}
