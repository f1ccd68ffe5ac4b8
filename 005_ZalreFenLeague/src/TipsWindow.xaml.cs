/*
 * A singleton WPF popup that asks the user whether to accept an incoming connection from a remote
 * device. It then shows connecting, refused, failed or disconnected states in the same window.
 * PopShow picks a panel through ChangeUI, shows the window and schedules a 60-second auto-hide
 * that cancels the connection if the user never answered. The accept and cancel buttons pass the
 * decision to TransManager and AppManager. They also write popup preferences as 0/1 values under a
 * current-user registry key. On load and on every display-settings change, the window's size is
 * rescaled from a ratio of screen width to DPI, and the window is moved to the bottom-right corner
 * of the screen.
 */
using System;
using System.Windows;
using System.Windows.Media.Animation;
using System.Windows.Threading;
using System.Windows.Input;
using System.Windows.Media.Imaging;
using Microsoft.Win32;
using NLog;
using System.Timers;
using System.Windows.Media;
using System.Management;
using Communication.Common;

namespace ZalreFen.League
{
    /// <summary>
    /// TipsWindow.xaml 的交互逻辑
    /// </summary>
    public partial class TipsWindow : Window
    {
        /// <summary>
        /// Backing field for GetInstance: the window is created on the first call and the same
        /// object is returned afterwards, so it is hidden and shown again rather than closed.
        /// </summary>
        static TipsWindow instance;
        private Communication.Model.ShareEndUser currentUser;
        Storyboard story = new Storyboard();
        /// <summary>
        /// Set as side effects of GetWinScaleSize; only the scale it returns is used for layout.
        /// </summary>
        double appDpiScale = 1.0;
        double appDpiScaleByBase = 1.0;
        double startBaseScale = 1.0;
        double resolutionScale = 1.0;


        /// <summary>
        /// Cleared whenever the user dismisses or answers the popup; nothing in this class reads it
        /// back.
        /// </summary>
        private bool isshow =true;
        private static Logger _logger = LogManager.GetCurrentClassLogger();
        /// <summary>
        /// Registry subkey, relative to the current user, that holds the PopUpAuto and AToWPopup
        /// flags.
        /// </summary>
        private string _KeyPath = "Software\\Evritra\\ZalreFenEngine";
        /// <summary>
        /// Scale measured when the window loads; SetLocation compares later scales against it to
        /// choose a positioning formula.
        /// </summary>
        private double initScale = 1.0;
        LeagueCommunication icomm = LeagueCommunication.GetInstance();
        /// <summary>
        /// Set true by the connect and cancel buttons so that the 60-second timeout in PopShow does
        /// not also cancel the connection.
        /// </summary>
        bool isReceive = false;
        /// <summary>
        /// Incremented by every PopShow call; each scheduled timeout captures its own value and
        /// acts only if no newer popup has been shown since.
        /// </summary>
        private int popShowSeq = 0;
        private AppManager.EmPopUpType currentType = AppManager.EmPopUpType.POPUP_NORMAL;
        private Action cancelaction = null;
        private int dis_time = 30000;
        private bool isdialog = false;
        public TipsWindow()
        {
            this.InitializeComponent();
            // SystemEvents is static, so the handler stays subscribed for the life of the process;
            // the handler itself skips the work while the window has no presentation source.
            Microsoft.Win32.SystemEvents.DisplaySettingsChanged += new EventHandler(SystemEvents_DisplaySettingsChanged);
        }

        public static TipsWindow GetInstance()
        {
            if (instance == null)
                instance = new TipsWindow();
            return instance;
        }

        public Communication.Model.ShareEndUser User { get; internal set; }
        public Communication.Model.ConnectionTask Info { get; internal set; }

        /// <summary>
        /// Loaded is the first point where a PresentationSource and window handle exist, which
        /// GetWinScaleSize needs.
        /// </summary>
        private void Window_Loaded(object sender, RoutedEventArgs e)
        {
            this.icomm.Initilize(0);
            MouseEnter += PhonePluginWindow_MouseEnter;
            MouseLeave += PhonePluginWindow_MouseLeave;
            var scale = GetWinScaleSize();
            initScale = scale;
            // The window is kept hidden while it is resized and moved, so it does not appear at
            // the wrong size or place first.
            this.Visibility = System.Windows.Visibility.Hidden;
            SetLocation(scale);
            this.Visibility = System.Windows.Visibility.Visible;
            // The rotation storyboard is built only once, here; the button handlers begin it
            // later.
            InitStoryBoard();
        }

        private void PhonePluginWindow_MouseLeave(object sender, MouseEventArgs e)
        {
        }

        private void PhonePluginWindow_MouseEnter(object sender, MouseEventArgs e)
        {
        }

        public void updatePopUp(string phoneModel, string phoneType,AppManager.EmPopUpType tppe,int outType)
        {
            SetImageSource(phoneType);
            currentType = tppe;
        }

        /// <summary>
        /// Example: the first call captures seq 1, and a second call within a minute makes
        /// popShowSeq 2. When the first timeout fires, 1 != 2, so it does nothing, and only the
        /// second timeout can hide the window.
        /// </summary>
        public void PopShow(AppManager.EmPopUpType type, int popType = 0)
        {
            this.ChangeUI(type);
            Show();
            isReceive = false;
            int seq = ++popShowSeq;

            DelayWorker.DelayInvoke(60000, new Action(() =>
            {
                if (seq == popShowSeq && this.Visibility == Visibility.Visible)
                {
                    this.Hide();
                    TransStateHolder.Instance.WorkState = EmWorkState.None;
                    // If the user has not answered after 60000 ms, the pending connection is
                    // cancelled as well as the popup being hidden.
                    if (!isReceive)
                    {
                        TransManager.Instance.CancelConnection();
                    }

                }
            }));
        }

        /// <summary>
        /// Every size, font and margin is a fixed base value multiplied by one factor. For example,
        /// scale 0.8889 turns the 420x308 window into about 373x274.
        /// </summary>
        private void UpdateViewSize(double scale)
        {
            this.Height = 308 * scale;
            this.Width = 420 * scale;

            this.TipsRootView.RowDefinitions[0].Height = new GridLength(70 * scale, GridUnitType.Pixel);
            this.txt_title.FontSize = 16 * scale;
            this.txt_title.Height = 22 * scale;
            this.txt_title.Margin = new Thickness(10 * scale, 0, 0, 0);
            this.icon.Width = 32 * scale;
            this.icon.Height = 20 * scale;
            this.icon.Margin = new Thickness(30 * scale, 0, 0, 0);
            this.close.Width = this.close.Height = 20 * scale;
            this.close.Margin = new Thickness(10 * scale, 0, 30 * scale, 0);

            this.title.FontSize = 16 * scale;
            this.title.Margin = new Thickness(0, 20 * scale, 0, 0);
            this.phone_icon.Width = 50 * scale;
            this.phone_icon.Height = 50 * scale;
            this.phone_icon.Margin = new Thickness(0, 84 * scale, 0, 0);
            this.content.Margin = new Thickness(15 * scale, 62 * scale, 15 * scale, 62 * scale);
            this.NameTitle.Height = this.VersionTitle.Height = 20 * scale;
            this.NameText.Height = this.VersionText.Height = 22 * scale;
            this.NameText.FontSize = this.VersionText.FontSize = 16 * scale;
            this.NameTitle.FontSize = this.VersionTitle.FontSize = 14 * scale;
            this.VersionTitle.Margin = new Thickness(0, 10 * scale, 0, 0);
            this.grid_btn.Height = this.grid_btn_fail.Height = 50 * scale;
            this.connectButton.Width = this.cancelButton.Width = 210 * scale;
            this.connectButton.Height = this.cancelButton.Height = 50 * scale;
            this.connectButton.FontSize = 14 * scale;
            this.cancelButton.FontSize = 14 * scale;
            this.gd_connecting.Margin = this.gd_refuse.Margin = this.gd_fail.Margin = new Thickness(0, 75 * scale, 0, 0);
            this.image.Width = this.image.Height = this.image_refuse.Height = this.image_refuse.Width = this.image_fail.Width = this.image_fail.Height = 30 * scale;
            this.ConnectingText.FontSize = 14 * scale;
            this.ConnectingText.Margin = new Thickness(0, 48 * scale, 0, 0);
            this.CancelConnecting.Width = this.refuse_btn.Width = 420 * scale;
            this.CancelConnecting.Height = this.refuse_btn.Height = 50 * scale;
            this.CancelConnecting.FontSize = 14 * scale;
            this.refuse_txt.FontSize = this.fali_text.FontSize = 14 * scale;
            this.fail_connect_btn.Width = this.fail_cancel_btn.Width = 210 * scale;
            this.fail_connect_btn.Height = this.fail_cancel_btn.Height = 50 * scale;
            this.fail_connect_btn.FontSize = this.CancelConnecting.FontSize = this.fail_cancel_btn.FontSize = 14 * scale;
            this.fali_text.Margin = new Thickness(0, 42 * scale, 0, 0);
        }

        private void RefuseConnect()
        {
            this.ChangeUI(AppManager.EmPopUpType.POPUP_REFUSE);
        }

        private void ConnectFail()
        {
            this.ChangeUI(AppManager.EmPopUpType.POPUP_FAIL);
        }

        private void Delay_Hide()
        {
            Hide();
        }

        private void Delay_Connect()
        {
            // PopUpAuto is read with a default of 0 when missing, so only a stored 1 counts as
            // auto-connect.
            int autoPopUp = (int)RegeditReadHelper.GetCurrentUserRegValue(_KeyPath, "PopUpAuto", 0);
            bool isAutoConnect = autoPopUp == 1;
            if (isAutoConnect)
            {

            }
            DelayWorker.DelayInvoke(0, new Action(Delay_Hide));
        }

        /// <summary>
        /// The view is resized first, because the position is computed from the window's actual
        /// size.
        /// </summary>
        private void SetLocation(double scale)
        {
            UpdateViewSize(scale);
            if (initScale == scale)
            {
                // With an unchanged scale, the window sits 60 units in from the right edge and
                // from the bottom of the work area of AppManager.currentScreen.
                this.Top = AppManager.currentScreen.WorkAreaHeight - this.ActualHeight - 60;
                this.Left = AppManager.currentScreen.Width - this.ActualWidth - 60;
            }
            else {
                if (initScale == 1.0)
                {//初始1.0 需要缩放
                    // If the window loaded at 1.0 and the scale has since changed, the screen
                    // dimensions are multiplied by the new scale before the offset is subtracted.
                    this.Top = AppManager.currentScreen.WorkAreaHeight * scale - this.ActualHeight - 60;
                    this.Left = AppManager.currentScreen.Width * scale - this.ActualWidth - 60;
                }
                else
                { //初始非1.0，不需要缩放
                    // Otherwise, WPF's primary-screen size in device-independent units is used
                    // directly.
                    double x = System.Windows.SystemParameters.PrimaryScreenWidth;
                    double y = System.Windows.SystemParameters.PrimaryScreenHeight;
                    this.Top = y - this.ActualHeight - 60;
                    this.Left = x - this.ActualWidth - 60;
                }
            }

        }

        private void InitStoryBoard()
        {
            // A RotateTransform must be in place before the animation starts, because the property
            // path "RenderTransform.Angle" resolves through it.
            this.image.RenderTransform = new RotateTransform(0);
            // One full turn every 7 seconds, repeated forever, until cancelButton_Click stops it.
            DoubleAnimation circleAnimation = new DoubleAnimation(0, 360, new Duration(TimeSpan.FromSeconds(7)));
            story.RepeatBehavior = RepeatBehavior.Forever;
            story.Children.Add(circleAnimation);
            Storyboard.SetTarget(circleAnimation, image);
            Storyboard.SetTargetProperty(circleAnimation, new PropertyPath("RenderTransform.Angle"));
        }

        #region 窗口拖动

        private void Close_Click(object sender, RoutedEventArgs e)
        {
            // The registry flag is cleared only when the cancel button currently carries the
            // cancel-connection caption.
            if (this.cancelButton.Content.Equals("取消连接"))
            {
                SaveToRegedit("PopUpAuto", false);
            }
            Hide();
            isshow = false;

        }

        private void Pop_MouseDown(object sender, RoutedEventArgs e)
        {
        }
        #endregion


        private void Remind_Click(object sender, RoutedEventArgs e)
        {
            SaveToRegedit("AToWPopup", false);
            Hide();
            isshow = false;
        }

        /// <summary>
        /// A bool is stored as the string "1" or "0", written with a DWord value kind by default.
        /// </summary>
        private void SaveToRegedit(string keyName, bool value, RegistryValueKind kind = RegistryValueKind.DWord)
        {
            string currentValue = "0";
            if (value)
            {
                currentValue = "1";
            }
            RegeditReadHelper.SetOrCreateCurrentUser(_KeyPath, keyName, currentValue, kind);
        }

        private void connectButton_Click(object sender, RoutedEventArgs e)
        {
            isshow = false;
            isReceive = true;
            TransManager.Instance.isAutoConnect = false;
            // Accepting needs the ConnectionTask in Info. Without it, the handler shows the
            // connecting animation and switches to the failure panel after 5000 ms.
            if (this.Info != null && icomm != null)
            {
                // Order: notify the local server, copy the remote name onto the current user,
                // register the connection, accept it, and then switch from this popup to the small
                // window.
                MyServer.GetInstance().PushMessage("connected");
                TransManager.Instance.CurrentUser.UserName = Info.RemoteDeviceName;
                _logger.Info($"====NewConnectedUserEnder userName:{Info.RemoteDeviceName}, endUser:{Info.EndUser}");
                AppManager.Instance.NewConnectedUserEnder(this.Info);
                TransManager.Instance.AcceptConnection();
                Hide();
                AppManager.Instance.ShowSmallWindow(Info);
            }
            else
            {
                this.ChangeUI(AppManager.EmPopUpType.POPUP_CONNECT);
                if (this.story != null)
                {
                    story.Begin();
                    DelayWorker.DelayInvoke(5000, new Action(() =>
                    {
                        ConnectFail();
                    }));
                }
            }
        }

        /// <summary>
        /// This has the same flow as the fallback branch of connectButton_Click: spin for 5000 ms,
        /// then show the failure panel.
        /// </summary>
        private void reconnect_Click(object sender, RoutedEventArgs e)
        {
            TransManager.Instance.isAutoConnect = false;
            this.ChangeUI(AppManager.EmPopUpType.POPUP_CONNECT);
            if (this.story != null)
            {
                story.Begin();
                DelayWorker.DelayInvoke(5000, new Action(() =>
                {
                    ConnectFail();
                }));
            }
        }

        /// <summary>
        /// Each state shows exactly one of the four panels, gd_normal, gd_connecting, gd_refuse and
        /// gd_fail, and collapses the others. An unknown type changes nothing.
        /// </summary>
        private void ChangeUI(AppManager.EmPopUpType type)
        {
            switch (type)
            {
                case AppManager.EmPopUpType.POPUP_NORMAL:
                    this.gd_normal.Visibility = Visibility.Visible;
                    this.gd_connecting.Visibility = Visibility.Collapsed;
                    this.gd_refuse.Visibility = Visibility.Collapsed;
                    this.gd_fail.Visibility = Visibility.Collapsed;
                    if (Info != null)
                    {
                        // The device name and model fall back to an empty string and a placeholder
                        // caption when Info lacks them.
                        NameText.Text = Info.RemoteDeviceName ?? "";
                        if (Info.RemoteModel != null)
                        {
                            this.VersionText.Text = Info.RemoteModel;
                        }
                        else
                        {
                            this.VersionText.Text = "未知";
                        }
                    }
                    // Domestic_TH devices get a different heading and a tablet icon loaded from a
                    // pack URI inside the ZalreFen.League assembly.
                    if (Info != null && Info.RemoteDeviceType == Communication.Model.EmDeviceType.Domestic_TH)
                    {
                        title.Text = "连接后可在平板端查看电脑性能数据";
                        string imag = "pack://application:,,,/ZalreFen.League;component/Images/pad_icon.png";
                        BitmapImage bitmap = new BitmapImage(new Uri(imag));
                        phone_icon.Source = bitmap;
                    }
                    break;
                case AppManager.EmPopUpType.POPUP_CONNECT:
                    this.gd_normal.Visibility = Visibility.Collapsed;
                    this.gd_connecting.Visibility = Visibility.Visible;
                    this.gd_refuse.Visibility = Visibility.Collapsed;
                    this.gd_fail.Visibility = Visibility.Collapsed;
                    if (this.Info!=null)
                    {
                         this.ConnectingText.Text = "正在连接 " + this.Info.RemoteDeviceName;
                    }
                    break;
                case AppManager.EmPopUpType.POPUP_REFUSE:
                    this.gd_normal.Visibility = Visibility.Collapsed;
                    this.gd_connecting.Visibility = Visibility.Collapsed;
                    this.gd_refuse.Visibility = Visibility.Visible;
                    this.gd_fail.Visibility = Visibility.Collapsed;
                    break;
                case AppManager.EmPopUpType.POPUP_FAIL:
                    this.gd_normal.Visibility = Visibility.Collapsed;
                    this.gd_connecting.Visibility = Visibility.Collapsed;
                    this.gd_refuse.Visibility = Visibility.Collapsed;
                    this.gd_fail.Visibility = Visibility.Visible;
                    break;
                // The disconnect state reuses the connecting panel and replaces only its text.
                case AppManager.EmPopUpType.POPUP_QUIT:
                        this.gd_normal.Visibility = Visibility.Collapsed;
                        this.gd_connecting.Visibility = Visibility.Visible;
                        this.gd_refuse.Visibility = Visibility.Collapsed;
                        this.gd_fail.Visibility = Visibility.Collapsed;
                        if (this.Info!=null)
                        {
                            this.ConnectingText.Text = "对方已断开连接 " + this.Info.RemoteDeviceName;
                       }
                       break;
                default:
                    break;
            }
        }

        /// <summary>
        /// Setting isReceive first means a pending PopShow timeout will not cancel the connection a
        /// second time.
        /// </summary>
        private void cancelButton_Click(object sender, RoutedEventArgs e)
        {
            isReceive= true;
            TransManager.Instance.isAutoConnect = false;
            if (story != null)
            {
                story.Stop();
            }
            // An optional callback runs before the connection is refused and the shared state is
            // reset.
            cancelaction?.Invoke();
            if (this.cancelButton.Content.Equals("取消连接"))
            {
                SaveToRegedit("PopUpAuto", false);
            }
            if (this.Info != null && icomm != null)
            {
                // A connection is refused only when Info exists; the cleanup steps below run
                // either way.
                TransManager.Instance.RefuseConnection();
            }
            // A fresh delegate to Delay_Hide is passed, so this relies on DelayWorker matching it
            // to the earlier scheduled one.
            DelayWorker.CancelInvoke(new Action(this.Delay_Hide));
            // After cancelling, all WebSocket clients are dropped and AppManager's user and
            // connection state is reset and refreshed, before the popup hides.
            WebSocketPorter.Instance.RemoveAllClients(true);
            AppManager.Instance.ResetUserState();
            AppManager.Instance.RefreshConnectStatus();
            Hide();
            isshow = false;
        }

        private void SetImageSource(string typeName)
        {
            
            Console.WriteLine("ImgPopconvert记录："+ typeName);
        }

        #region 鼠标事件

        private void Grid_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            if (e.LeftButton == MouseButtonState.Pressed)
            {
            }
        }

        /// <summary>
        /// Releasing the left mouse button on the grid hides the popup without answering the
        /// connection.
        /// </summary>
        private void Grid_MouseLeftButtonUp(object sender, MouseButtonEventArgs e)
        {
            Hide();
        }
        #endregion

        #region 当用户窗口发生变化时，重新计算Win 坐标位置
        /// <summary>
        /// 当用户窗口发生变化时，重新计算Win 坐标位置
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void SystemEvents_DisplaySettingsChanged(object sender, EventArgs e)
        {
            // Display changes can arrive before the window is loaded or after it loses its source,
            // and GetWinScaleSize needs a live source.
            if (System.Windows.PresentationSource.FromVisual(this) == null)
            {
                return;
            }
            double scale = GetWinScaleSize();
            _logger.Info($"xyz  DisplaySettingsChanged ======= scale = {scale}");
            SetLocation(scale);
        }

        /// <summary>
        /// Returns primary-screen width divided by 1920, divided by the DPI factor WPF applies to
        /// this window. Example: a 2560-wide screen at 150% gives 1.3333 / 1.5, which is about
        /// 0.889.
        /// </summary>
        public double GetWinScaleSize()
        {
            //获取系统显示设备缩放比例
            System.Windows.Interop.HwndSource source = (System.Windows.Interop.HwndSource)System.Windows.PresentationSource.FromVisual(this);
            // M11 is the horizontal device-pixels-per-unit factor, for example 1.5 at 144 DPI.
            startBaseScale = source.CompositionTarget.TransformToDevice.M11;
            double systemDpi = WindowDPI.GetSystemDPI();

            System.IntPtr Handle = new System.Windows.Interop.WindowInteropHelper(this).Handle;
            var dpi = WindowDPI.GetDpiForWindow(Handle);
            // GetDpiForWindow reports the window's DPI, and 96 DPI corresponds to a factor of 1.0.
            appDpiScale = dpi / 96.0;
            appDpiScaleByBase = appDpiScale / startBaseScale;

            // Screen.PrimaryScreen.Bounds is in physical pixels, so the 1920 divisor treats a
            // 1920-wide screen as the baseline.
            double currentResolution = System.Windows.Forms.Screen.PrimaryScreen.Bounds.Width;

            resolutionScale = currentResolution / 1920.0;
            double currentScale = resolutionScale / startBaseScale;

            return currentScale;
        }
        #endregion

    }
}
