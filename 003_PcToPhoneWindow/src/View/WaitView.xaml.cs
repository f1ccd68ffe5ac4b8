/*
 * Always-on-top edge window used as a hover trigger: Left is set to the screen width minus 1, so
 * only its leftmost pixel column lies on the current screen. ViewShow and ViewStop show or
 * collapse it and start or stop a 3 second timer that re-asserts Topmost. When the mouse enters
 * and the app state allows it, the window sends AToW_SHOW_MESSAGE to the main form. In edge-hide
 * mode, IsFullScreen suppresses this while a full-screen foreground window is up.
 */
using PcToPhoneWindow.Common;
using System;
using System.Text;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Threading;
using System.Windows.Interop;
using NLog;

namespace PcToPhoneWindow.View
{
    /// <summary>
    /// Interaction logic for WaitView.xaml
    /// </summary>
    public partial class WaitView : Window
    {
        private static Logger _logger = LogManager.GetCurrentClassLogger();

        /// <summary>
        /// Single instance, created on first access to Instance; the private constructor also
        /// stores itself here.
        /// </summary>
        private static WaitView _instance = null;
        public static WaitView Instance
        {
            get
            {
                if (_instance == null)
                {
                    _instance = new WaitView();
                }
                return _instance;
            }
        }
        DispatcherTimer timer;

        #region 判断前台是不是全屏
        /// <summary>
        /// Reused 1024-character buffers that IsFullScreen fills with the foreground window's title
        /// and class name.
        /// </summary>
        StringBuilder text = new StringBuilder(1024);
        StringBuilder text1 = new StringBuilder(1024);
        #endregion
        private WaitView()
        {
            _instance = this;
            InitializeComponent();

            // On a 1080-high screen, ShowHotKey gives Top 540 and a final Height of 490; otherwise
            // Top 100 and Height 880, leaving 100 pixels at the top and bottom.
            if (AppManager.Instance.MainViewModel.TestStatus.ShowHotKey)
            {
                double half = AppManager.currentScreen.Height / 2;
                Height = half;
                Height = half - 50;
                this.Top = half;
            }
            else
            {
                this.Height = AppManager.currentScreen.Height - 200;
                this.Top = 100;
            }
            Left = AppManager.currentScreen.Width - 1;
            timer = new DispatcherTimer();
            timer.Tick += Timer_Tick;
            timer.Interval = TimeSpan.FromSeconds(3);
        }

        public void ViewShow()
        {
            if (!timer.IsEnabled)
            {
                timer.Start();
            }
            if (Visibility != Visibility.Visible)
            {
                Visibility = Visibility.Visible;
            }
        }

        public void ViewStop()
        {
            if (timer.IsEnabled)
            {
                timer.Stop();
            }
            if (Visibility != Visibility.Collapsed)
            {
                Visibility = Visibility.Collapsed;
            }
        }

        private void Timer_Tick(object sender, EventArgs e)
        {
            this.Dispatcher.BeginInvoke(new Action(() =>
            {
                // Clearing and then setting Topmost moves the window back to the front of the
                // topmost group, so windows that became topmost later do not stay above it.
                Topmost = false;
                Topmost = true;
            }), null);
        }

        private bool IsFullScreen()
        {
            RECT screen_rect = new RECT();
            RECT win_rect = new RECT();

            // The desktop window's rectangle stands for the whole screen; the foreground window
            // counts only if its rectangle fully contains that one.
            WindowsHelper.GetWindowRect(WindowsHelper.GetDesktopWindow(), out win_rect);

            var win = WindowsHelper.GetForegroundWindow();
            WindowsHelper.GetWindowRect(win, out screen_rect);

            if (!(screen_rect.Top <= win_rect.Top && screen_rect.Left <= win_rect.Left && screen_rect.Right >= win_rect.Right && screen_rect.Bottom >= win_rect.Bottom))
            {
                return false;
            }

            WindowsHelper.GetWindowText(win, text, 1024);
            WindowsHelper.GetClassName(win, text1, 1024);
            var w1 = text.ToString();
            var w2 = text1.ToString();

            // A screen-covering window is not treated as full screen when it is the desktop
            // itself: an untitled WorkerW window, the Progman window titled "Program Manager", or
            // a window titled "LVA".
            bool bDesktopPanel = false;
            if ((w1 == ""
                && w2 == "WorkerW"
                || (w1 == "Program Manager" && w2 == "Progman"
                    || w1 == "LVA")))
            {
                bDesktopPanel = true;
            }

            if (bDesktopPanel)
            {
                return false;
            }

            return true;
        }

        private void Window_MouseEnter(object sender, MouseEventArgs e)
        {
            // Each guard below returns without showing anything, so the message is sent only when
            // every check passes.
            if (AppManager.Instance.IsLayoutChanging)
            {
                return;
            }
            //最小化状态 不显示透明窗口
            if (AppManager.Instance.MainView.WindowState == WindowState.Minimized)
            {
                return;
            }
            //不显示透明窗口
            if (AppManager.Instance.LayoutMode == EmLayoutMode.EdgeHide && this.IsFullScreen())
            {
                return;
            }
            //固定模式下 不显示透明窗口
            if (AppManager.Instance.LayoutMode == EmLayoutMode.Fixed)
            {
                return;
            }
            //不显示透明窗口
            if (AppManager.Instance.IsFullScreenHidden)
            {
                return;
            }
            App.SendMsgToMainForm(App.AToW_SHOW_MESSAGE, "AToWWindow47");
        }
    }
}
