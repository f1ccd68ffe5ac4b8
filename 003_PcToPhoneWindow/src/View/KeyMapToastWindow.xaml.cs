/*
 * Shows a key-map prompt window centred on the main view and reused through GetInstance until it
 * is closed. PopShow shows it, sets the check box from the ToastFirstIsShow registry value, and
 * can skip straight to the second page. NextAction shows the second page for two seconds, then
 * restores the first page, applies the key map and hides the window. Clicking the check box writes
 * its new state back under the same registry path.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using PcToPhoneWindow.Common;
using PcToPhoneWindow.Control;
using NLog;
using ZalreFen.Common;
using Microsoft.Win32;

namespace PcToPhoneWindow.View
{
    /// <summary>
    /// KeyMapToastWindow.xaml 的交互逻辑
    /// </summary>
    public partial class KeyMapToastWindow : Window
    {
        static Logger _logger = LogManager.GetCurrentClassLogger();
        public KeyMapToastWindow()
        {
            InitializeComponent();
            this.Owner = AppManager.Instance.MainView;
            this.WindowStartupLocation = WindowStartupLocation.CenterOwner;
            // Clears the shared instance only when it still points to this window, so a closed
            // window is never handed out again.
            this.Closed += (s, e) => { if (instance == this) instance = null; };
        }

        #region 单例

        static KeyMapToastWindow instance;

        public static KeyMapToastWindow GetInstance()
        {
            if (instance == null)
            {
                instance = new KeyMapToastWindow();
            }
            return instance;
        }

        #endregion


        #region 注册表部分

        /// <summary>
        /// Registry path used by both the read in PopShow and the write in SaveToRegedit.
        /// </summary>
        string _KeyPath = @"Software\Evritra\ZalreFenLite";

        #endregion

        #region 暴露给全屏访问的属性和方法

        public void PopShow(string packageName, bool isFirstPage)
        {
            Show();
            SetLocation();
            // The third argument, 1, is the value passed to the read helper; the box is checked
            // only when the stored or returned value is 1.
            bool isFirstClick = (int)RegeditReadHelper.GetCurrentUserRegValue(_KeyPath, "ToastFirstIsShow", 1) == 1;
            checkBox.IsChecked = isFirstClick;
            if(!isFirstPage)
            {
                NextAction();
            }
        }

        private void SetLocation()
        {
        }

        /// <summary>
        /// The delayed action runs after 2000 ms. If the key UI is showing, it first clears setting
        /// mode on the key map control and re-enters the key map UI; it then applies the map and
        /// hides the window in every case.
        /// </summary>
        public void NextAction()
        {
            firstPage.Visibility = Visibility.Hidden;
            secondPage.Visibility = Visibility.Visible;
            // 2秒
            Communication.Common.DelayWorker.DelayInvoke(2000, new Action(() =>
            {
                firstPage.Visibility = Visibility.Visible;
                secondPage.Visibility = Visibility.Hidden;
                if (AppManager.Instance.IsShowKeyUI())
                {
                    AppManager.Instance.KeyMapControl.isSettingModel = false;
                    AppManager.Instance.MainViewModel.IntoKeyMapUI(true);
                }
                AppManager.Instance.KeyMapControl.ApplyMap();
                Hide();
            }));
        }
        #endregion

        #region toast

        private void cancelButton_Click(object sender, RoutedEventArgs e)
        {
            // Hides rather than closes, so the same instance is returned by the next GetInstance.
            Hide();
        }

        private void okButton_Click(object sender, RoutedEventArgs e)
        {
            NextAction();
        }

        #endregion

        #region 功能键位详细说明Toast

        private void CheckBox_Click(object sender, RoutedEventArgs e)
        {
            CheckBox checkBox = sender as CheckBox;
            var check = checkBox.IsChecked.Value;
            SaveToRegedit("ToastFirstIsShow", check);
        }


        /// <summary>
        /// Writes the flag as the string "1" or "0", with the value kind defaulting to DWord.
        /// </summary>
        private void SaveToRegedit(string keyName, bool value, RegistryValueKind kind = RegistryValueKind.DWord)
        {
            string val = value ? "1" : "0";
            _logger.Info($"change keyName={keyName};_KeyPath={_KeyPath},value={value}");
            RegeditReadHelper.SetOrCreateCurrentUser(_KeyPath, keyName, val, kind);
        }
        #endregion
    }
}
