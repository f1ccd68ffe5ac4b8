using Microsoft.Win32;
using NLog;
using PcToPhoneWindow.Common;
using System;
using System.Windows;
using System.Windows.Controls;

namespace PcToPhoneWindow.Control
{
    /// <summary>
    /// Key-map tip shown over the phone (in the phone window, and in the full-screen bar):
    /// the offer to turn key mapping on for the current game (main page), the first-time guide
    /// (first page), and the note shown before the key editor opens (edit page).
    /// </summary>
    public partial class ToastControl : UserControl
    {
        private static Logger _logger = LogManager.GetCurrentClassLogger();

        private const double PanelWidth = 280;

        string _KeyPath = @"Software\Evritra\ZalreFenLite";

        public ToastControl()
        {
            InitializeComponent();
        }

        /// <summary>
        /// Shows one page: the first-time guide, else the key-map offer, else the editor note.
        /// </summary>
        public void ShowMainToastUI(bool showMainUIToast, bool showFirstToast)
        {
            FullScreenHideAll();
            if (showFirstToast)
            {
                firstCheckBox.IsChecked = (int)RegeditReadHelper.GetCurrentUserRegValue(_KeyPath, "ToastFirstIsShow", 0) == 1;
                firstPage.Visibility = Visibility.Visible;
            }
            else if (showMainUIToast)
            {
                mainPage.Visibility = Visibility.Visible;
            }
            else
            {
                editCheckBox.IsChecked = (int)RegeditReadHelper.GetCurrentUserRegValue(_KeyPath, "ToastContralIsShow", 0) == 1;
                editPage.Visibility = Visibility.Visible;
            }
            panel.Visibility = Visibility.Visible;
        }

        public void FullScreenHideAll()
        {
            mainPage.Visibility = Visibility.Collapsed;
            firstPage.Visibility = Visibility.Collapsed;
            editPage.Visibility = Visibility.Collapsed;
            panel.Visibility = Visibility.Collapsed;
        }

        /// <summary>
        /// Fits the tip to the area of the phone picture it covers (w x h), never enlarging it.
        /// </summary>
        public void UpdateToastSize(double w, double h)
        {
            double scale = Math.Min(1.0, w / (PanelWidth + 40));
            if (double.IsNaN(scale) || scale <= 0)
            {
                scale = 1.0;
            }
            panelScale.ScaleX = scale;
            panelScale.ScaleY = scale;
        }

        private bool IsFullScreen
        {
            get { return AppManager.Instance.LayoutMode == EmLayoutMode.FullScreen; }
        }

        private void HideToast()
        {
            if (IsFullScreen)
            {
                AppManager.Instance.MainViewModel.quitFullScreenKeyMapUI(true);
            }
            else
            {
                AppManager.Instance.MainViewModel.ShowKeyMapToastUI(false, false);
                WindowsHelper.SetWindowToFront_PCM(AppManager.Instance.MainViewModel.PhoneHandle);
            }
        }

        private void Close_Click(object sender, RoutedEventArgs e)
        {
            if (editPage.Visibility == Visibility.Visible)
            {
                AppManager.Instance.KeyMapControl.isSettingModel = false;
                AppManager.Instance.MainViewModel.IsShowBackground_Screenshots = false;
            }
            HideToast();
        }

        /// <summary>
        /// Turns key mapping on: sets the master switch, then applies the current game's map as the tip window does.
        /// </summary>
        private void Open_Click(object sender, RoutedEventArgs e)
        {
            AppManager.Instance.UpdateSettingConfig();
            HideToast();
            if (AppManager.Instance.IsShowKeyUI())
            {
                AppManager.Instance.KeyMapControl.isSettingModel = false;
                AppManager.Instance.MainViewModel.IntoKeyMapUI(true);
            }
            AppManager.Instance.KeyMapControl.ApplyMap();
        }

        /// <summary>
        /// Opens the key editor, the way KeyMapControl.ShowSetting does once the note was seen.
        /// </summary>
        private void Edit_Click(object sender, RoutedEventArgs e)
        {
            HideToast();
            if (IsFullScreen)
            {
                AppManager.Instance.MainViewModel.intoKeyMapEdit();
            }
            else
            {
                AppManager.Instance.MainViewModel.IntoKeyMapUI(false);
            }
        }

        private void FirstCheckBox_Click(object sender, RoutedEventArgs e)
        {
            SaveToRegedit("ToastFirstIsShow", firstCheckBox.IsChecked == true);
        }

        /// <summary>
        /// "Don't show again": KeyMapControl.ShowSetting skips this note when the value is 1.
        /// </summary>
        private void EditCheckBox_Click(object sender, RoutedEventArgs e)
        {
            SaveToRegedit("ToastContralIsShow", editCheckBox.IsChecked == true);
        }

        private void SaveToRegedit(string keyName, bool value)
        {
            _logger.Info($"change keyName={keyName};_KeyPath={_KeyPath},value={value}");
            RegeditReadHelper.SetOrCreateCurrentUser(_KeyPath, keyName, value ? "1" : "0", RegistryValueKind.DWord);
        }
    }
}
