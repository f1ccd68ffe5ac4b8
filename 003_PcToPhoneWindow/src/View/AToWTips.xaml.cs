/*
 * Shows a small tip window near the bottom-right of the current screen that checks every two
 * seconds whether it should close. It closes itself once the main view model has no share end
 * users or a main view exists. If hot-key display is active, it stops checking instead and stays
 * open. Every button path saves a registry value through the main view model before closing.
 */
using PcToPhoneWindow.Common;
using System;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Threading;

namespace PcToPhoneWindow.View
{
    /// <summary>
    /// AToWTips.xaml 的交互逻辑
    /// </summary>
    public partial class AToWTips: Window
    {
        DispatcherTimer timer;
        public AToWTips()
        {
            InitializeComponent();
            Loaded += AToWTips_Loaded;
            // The window sits 30 units from the right edge of the screen and 60 above the bottom
            // of the work area, using its designed Width and Height.
            this.Left = AppManager.currentScreen.Width - this.Width - 30;
            this.Top = AppManager.currentScreen.WorkAreaHeight - this.Height - 60;
            timer = new DispatcherTimer();
            timer.Interval = TimeSpan.FromSeconds(2);
            timer.Tick -= Timer_Tick;
            timer.Tick += Timer_Tick;
            timer.Start();
        }

        private void Timer_Tick(object sender, EventArgs e)
        {
            // Stopping without closing leaves the tip on screen with no further automatic checks.
            if (AppManager.Instance.MainViewModel.TestStatus.ShowHotKey)
            {
                timer.Stop();
                return;
            }
            if (AppManager.Instance.MainViewModel.LoginVM.ShareEndUsers.Count <= 0 || AppManager.Instance.MainView != null)
            {
                this.Close();
                timer.Stop();
            }
        }

        private void AToWTips_Loaded(object sender, RoutedEventArgs e)
        {
        }

        /// <summary>
        /// Called before every Close in the click handlers below, so any dismissal by the user is
        /// recorded, whichever button was used.
        /// </summary>
        private void SetRegeditData()
        {
            AppManager.Instance.MainViewModel.SetRegeditValue();
        }

        private void Setting_Click(object sender, RoutedEventArgs e)
        {
            PcToPhoneWindow.Common.AppManager.Instance.MainViewModel.ShowSettingControl();
            SetRegeditData();
            Close();
        }

        private void Close_Click(object sender, RoutedEventArgs e)
        {
            SetRegeditData();
            Close();
        }

        private void Border_MouseLeftButtonUp(object sender, MouseButtonEventArgs e)
        {
            // Clicking the body also sends the show message to the main form before the tip
            // closes.
            PcToPhoneWindow.App.SendMsgToMainForm(PcToPhoneWindow.App.AToW_SHOW_MESSAGE, "AToWWindow47");
            SetRegeditData();
            Close();
        }
    }
}
