/*
 * Wi-Fi start notice that closes itself about half a second after it becomes visible. Showing it
 * creates and starts a 0.5-second timer if none exists, and the first tick sets
 * LoginVM.IsWiFiStart to false and discards the timer, so it fires once. Hiding the control before
 * then stops and discards the timer, so nothing fires.
 */
namespace PcToPhoneWindow.Control
{
    using NLog;
    using PcToPhoneWindow.Common;
    using System;
    using System.Windows;
    using System.Windows.Controls;
    using System.Windows.Threading;

    /// <summary>
    /// WifiStartControl.xaml 的交互逻辑
    /// </summary>
    public partial class WifiStartControl : UserControl
    {
        private static Logger _logger = LogManager.GetCurrentClassLogger();

        private DispatcherTimer timer = null;

        public WifiStartControl()
        {
            this.InitializeComponent();
            this.IsVisibleChanged += WifiStartControl_IsVisibleChanged;
        }

        private void WifiStartControl_IsVisibleChanged(object sender, DependencyPropertyChangedEventArgs e)
        {
            if (this.Visibility == Visibility.Visible)
            {
                // The null check keeps a repeated visibility event from starting a second timer.
                if (timer == null)
                {
                    timer = new DispatcherTimer();
                    timer.Interval = TimeSpan.FromSeconds(0.5);
                    timer.Tick += Timer_Tick; ;
                    timer.Start();
                }
            }
            else
            {
                if (timer != null)
                {
                    timer?.Stop();
                    timer = null;
                }
            }
        }

        private void Timer_Tick(object sender, EventArgs e)
        {
            try
            {
                _logger.Info("close wifi start control");
                AppManager.Instance.MainViewModel.LoginVM.IsWiFiStart = false;

                if (timer != null)
                {
                    timer?.Stop();
                    timer = null;
                }
            }
            catch (Exception er)
            {
                // The exception is logged and swallowed; if it came from the view model update,
                // the timer was not stopped, so the next tick tries again.
                _logger.Error(er);
            }
        }
    }
}
