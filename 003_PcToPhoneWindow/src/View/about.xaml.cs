/*
 * Shows an about dialog: on load it reads the installed version from the machine's uninstall
 * registry entry and appends it to the version label, and it opens the service and website links
 * through language keys. It also lets the user drag the window and can start an upgrade executable
 * next to the program before closing itself.
 */
using Communication.Common;
using Microsoft.Win32;
using NLog;
using System;
using System.Diagnostics;
using System.IO;
using System.Windows;
using System.Windows.Input;

namespace PcToPhoneWindow.View
{
    /// <summary>
    /// about.xaml 的交互逻辑
    /// </summary>
    public partial class About : Window
    {
        /// <summary>
        /// Uninstall key under HKEY_LOCAL_MACHINE, read first through the default registry view and
        /// then through the 64-bit view.
        /// </summary>
        private const string subkey = @"SOFTWARE\Microsoft\Windows\CurrentVersion\Uninstall\ZalreFenLite";
        public About()
        {
            InitializeComponent();
        }
        private static Logger _logger = LogManager.GetCurrentClassLogger();
        /// <summary>
        /// Returns the parsed DisplayVersion, or 0.0 when nothing usable is found; any exception is
        /// logged and 0.0 returned, so callers never see a throw.
        /// </summary>
        private static Version GetAppExeVersion()
        {
            //应用程序版本信息
            Version result = new Version();
            try
            {
                using (RegistryKey rk = Registry.LocalMachine.OpenSubKey(subkey))
                {
                    if (rk != null)
                    {
                        result = new Version(rk.GetValue("DisplayVersion").ToString());
                        rk.Close();
                    }
                    // Retries in the 64-bit view when the first read gave 0.0: the key was absent,
                    // or DisplayVersion began with 0.0 (for example "0.0.5").
                    if (result.Major == 0 && result.Minor == 0)
                    {
                        using (RegistryKey software = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry64).OpenSubKey(subkey))
                        {
                            object version = software.GetValue("DisplayVersion");
                            software.Close();
                            // A value such as "2.1.3" parses to Version 2.1.3; text Version cannot
                            // parse throws and falls to the catch.
                            result = new Version(version.ToString());
                        }
                    }
                    return result;
                }
            }
            catch (Exception e)
            {
                _logger.Error(string.Format("GetAppExeVersion error {0}; {1}", e.Message, e.StackTrace));
            }
            return result;
        }
        private void Window_Loaded(object sender, RoutedEventArgs e)
        {
            // Appends to the text already set in the label, so a failed lookup shows "0.0" after
            // that text.
            this.version.Text += GetAppExeVersion().ToString();
        }
        private void btnClose_Click(object sender, RoutedEventArgs e)
        {
            this.Close();
        }
        /// <summary>
        /// 关于界面拖动
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void Grid_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            // DragMove is valid only while the left button is down; this check guards that call.
            if (e.ButtonState == MouseButtonState.Pressed)
            {
                this.DragMove();
            }
        }
        /// <summary>
        /// 生活服务热线
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void TextBlock_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            EvritraBusiness.OpenUrlOnDefaultbrowser(MultiLanguage.Languages.KEY_evritra_service_me);
        }
        /// <summary>
        /// 官网
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void TextBlock_MouseLeftButtonDown_1(object sender, MouseButtonEventArgs e)
        {
            EvritraBusiness.OpenUrlOnDefaultbrowser(MultiLanguage.Languages.KEY_evritra_website);
        }

        private void Button_Click_1(object sender, RoutedEventArgs e)
        {
            var newPath = AppDomain.CurrentDomain.BaseDirectory + @"ZalreFen.Upgrade\ZalreFen.Upgrade.exe";

            var oldPath = AppDomain.CurrentDomain.BaseDirectory + @"LanneLin\ZalreFen.Upgrade.exe";
            // The "ZalreFen.Upgrade" folder is tried before "LanneLin". If neither exists,
            // this is only logged.
            if (File.Exists(newPath))
            {
                Process.Start(newPath);
            }
            else if(File.Exists(oldPath))
            {
                Process.Start(oldPath);
            }
            else
            {
                _logger.Info(string.Format("不存在路径 {0}", newPath));
            }
            // Runs in all three branches; Process.Start does not wait, so the dialog closes right
            // after launching the upgrader.
            this.Close();
        }
    }
}
