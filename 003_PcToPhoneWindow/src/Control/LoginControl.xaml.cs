/*
 * Drives the device-selection login screen: it binds to the shared LoginVM, keeps the device list
 * sorted by UserState, and sets the view-model flags that choose which screen to show. On Loaded,
 * firstInto runs after 500 ms and picks the home page, the retest page or the device list from the
 * device count and a registry flag; the key-map timer starts after 5 s. Connect, reconnect and
 * disconnect clicks share two timestamps, so a connect within 3 s of the last disconnect is
 * dropped, and a disconnect within 3 s of the last connect is dropped. While a connect is under
 * way, a 92-frame image sequence plays on the atow element.
 */
using Communication;
using Communication.Common;
using Communication.Model;
using NLog;
using PcToPhoneWindow;
using PcToPhoneWindow.Common;
using PcToPhoneWindow.View;
using PcToPhoneWindow.ViewModel;
using System;
using System.ComponentModel;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Media.Imaging;
using System.Windows.Shapes;

namespace PcToPhoneWindow.Control
{
    /// <summary>
    /// LoginControl.xaml 的交互逻辑
    /// </summary>
    public partial class LoginControl : UserControl
    {
        /// <summary>
        /// The main view model's LoginVM, set as this control's DataContext: the device list and
        /// the state flags it shows are the ones the program updates.
        /// </summary>
        private LoginViewModel loginViewModel;
        /// <summary>
        /// Built lazily on the first connect from AToWAnimationSource. It stays null until then, so
        /// the pause and resume requests in LoginVM_DoAnimationAgainEvent do nothing before that.
        /// </summary>
        private Storyboard storyboard;
        /// <summary>
        /// One single-keyframe animation per image frame, filled once in the constructor by
        /// GetAnimation.
        /// </summary>
        private ObjectAnimationUsingKeyFrames[] AToWAnimationSource;

        private static Logger _logger = LogManager.GetCurrentClassLogger();
        /// <summary>
        /// Time of the last accepted connect. connectAction sets it, and Btn_breaklink_Click reads
        /// it to throttle disconnects. MinValue means no throttling at first.
        /// </summary>
        private DateTime dtLastConn = DateTime.MinValue;
        /// <summary>
        /// Time of the last disconnect that passed the throttle. connectAction reads it to refuse
        /// reconnects within 3 s.
        /// </summary>
        private DateTime dtLastDis = DateTime.MinValue;

        public LoginControl()
        {
            InitializeComponent();

            // Returns before touching AppManager, so the designer can render the control without
            // the running application.
            if (IsInDesignMode) return;

            loginViewModel = AppManager.Instance.MainViewModel.LoginVM;
            this.DataContext = loginViewModel;

            // Must run before any connect, because connectAction builds the storyboard from
            // AToWAnimationSource.
            GetAnimation();
            // Sorting descending by UserState puts devices with higher enum values above the rest.
            // LoginVM_UpdateSourceEvent rebuilds this same description.
            LBX_DeviceList.Items.SortDescriptions.Add(
              new System.ComponentModel.SortDescription("UserState",
                ListSortDirection.Descending));

            // Removing the handler before adding it keeps this instance subscribed only once to
            // the shared view model's events.
            AppManager.Instance.MainViewModel.LoginVM.UpdateSourceEvent -= LoginVM_UpdateSourceEvent;
            AppManager.Instance.MainViewModel.LoginVM.UpdateSourceEvent += LoginVM_UpdateSourceEvent;
            AppManager.Instance.MainViewModel.LoginVM.DoAnimationAgainEvent -= LoginVM_DoAnimationAgainEvent;
            AppManager.Instance.MainViewModel.LoginVM.DoAnimationAgainEvent += LoginVM_DoAnimationAgainEvent;
            // Sets the checking-in-progress state before Loaded. firstInto later clears IsChecking
            // and picks the real screen.
            Loging_init();
            this.Loaded += LoginControl_Loaded;
        }

        private void Loging_init()
        {
            AppManager.Instance.MainViewModel.LoginVM.IsChecking = true;
            AppManager.Instance.MainViewModel.LoginVM.IsFind = false;
            AppManager.Instance.MainViewModel.LoginVM.IsCancel = false;
            AppManager.Instance.MainViewModel.LoginVM.IsHomePage = false;
            AppManager.Instance.MainViewModel.LoginVM.IsBottomBtn = false;
            AppManager.Instance.MainViewModel.LoginVM.NetErrorTips = false;
        }

        private void LoginControl_Loaded(object sender, RoutedEventArgs e)
        {
            // The 500 ms delay lets the view model gather devices before firstInto reads
            // ShareEndUsers.Count.
            DelayWorker.DelayInvoke(500, () =>
            {
                firstInto();

            });
            DelayWorker.DelayInvoke(5000, () =>
            {
                AppManager.Instance.MainViewModel.LoginVM.StartKeyMapTimer();
            });
        }

        private void Timer_Tick(object sender, EventArgs e)
        {
            // Skips package checks while the window is being dragged.
            if (AppManager.Instance.IsDragging) return;

            // When connected, it checks the package name in full-screen mode only if the
            // full-screen key map is not showing. In other layouts it checks only while the
            // mirrored screen is showing.
            if (AppManager.Instance.MainViewModel.IsConnect)
            {
                if (AppManager.Instance.LayoutMode == EmLayoutMode.FullScreen)
                {
                    if (!AppManager.Instance.MainViewModel.IsFullScreenKeyMapShow())
                    {
                        AppManager.Instance.checkPackageName();
                    }
                }
                else
                {
                    if (AppManager.Instance.IsScrcpyShowing())
                    {
                        AppManager.Instance.checkPackageName();
                    }
                }
            }
        }

        /// <summary>
        /// 是否处于设计模式
        /// </summary>
        private bool IsInDesignMode
        {
            get
            {
                // Reads the default value of the designer-mode property's metadata. Design tools
                // set that to true, and at runtime it is false.
                return (bool)System.ComponentModel.DesignerProperties.IsInDesignModeProperty.GetMetadata(typeof(DependencyObject)).DefaultValue;
            }
        }

        private void LoginVM_DoAnimationAgainEvent(bool end)
        {
            // true resumes or restarts the connect animation and false pauses it. Both are skipped
            // if no connect has created the storyboard yet.
            if (end)
            {
                storyboard?.Begin();
            }
            else
            {
                storyboard?.Pause();
            }
        }

        private void GetAnimation()
        {
            if (AToWAnimationSource == null)
            {
                AToWAnimationSource = new ObjectAnimationUsingKeyFrames[92];
            }

            for (int i = 0; i < 92; i++)
            {
                // Frame names are zero-padded to two digits, for example i = 7 gives AToW_07.png,
                // and i runs from 0 to 91.
                string imageFileName = @"pack://application:,,,/Images/AToW/AToW_" + string.Format("{0:00}", i) + ".png";
                ObjectAnimationUsingKeyFrames animation = new ObjectAnimationUsingKeyFrames();
                ImageBrush imageBrush = new ImageBrush();
                BitmapImage bitmapImage = new BitmapImage(new Uri(imageFileName));

                imageBrush.ImageSource = bitmapImage;

                // Frame i is keyed at i × 40 ms. The last frame, i = 91, lands at 3640 ms, inside
                // the storyboard's 3.7 s duration.
                DiscreteObjectKeyFrame keyFrame = new DiscreteObjectKeyFrame
                {
                    KeyTime = KeyTime.FromTimeSpan(
                        TimeSpan.FromMilliseconds(i * 40)),
                    Value = imageBrush
                };

                animation.KeyFrames.Add(keyFrame);
                AToWAnimationSource[i] = animation;
            }
        }

        /// <summary>
        /// 动画创建
        /// </summary>
        /// <param name="keyFramesArray"></param>
        /// <param name="control"></param>
        /// <param name="storyboard"></param>
        private void CreateLoadingAnimation(ObjectAnimationUsingKeyFrames[] keyFramesArray, UIElement control, Storyboard storyboard)
        {
            // Any null argument leaves the storyboard empty, so Begin shows nothing.
            if (storyboard == null || keyFramesArray == null || control == null)
            {
                return;
            }

            foreach (ObjectAnimationUsingKeyFrames animation in keyFramesArray)
            {
                // Every frame animation targets the same Rectangle.Fill on the given element, so
                // the element must be a Rectangle or derive from one.
                Storyboard.SetTargetProperty(animation, new PropertyPath("(Rectangle.Fill)"));
                Storyboard.SetTarget(animation, control);
                storyboard.Children.Add(animation);
            }
            storyboard.Duration = TimeSpan.FromSeconds(3.7);
            // Unsubscribing before subscribing keeps a single Completed handler on this
            // storyboard.
            storyboard.Completed -= Storyboard_Completed;
            storyboard.Completed += Storyboard_Completed;
        }

        private void Storyboard_Completed(object sender, EventArgs e)
        {
            _logger.Info("动画结束以后");
        }

        private void LoginVM_UpdateSourceEvent()
        {
            // Clearing and re-adding the description makes the list re-sort after the view model
            // changes its source.
            LBX_DeviceList.Items.SortDescriptions.Clear();
            LBX_DeviceList.Items.SortDescriptions.Add(
              new System.ComponentModel.SortDescription("UserState",
                ListSortDirection.Descending));
        }

        private void Btn_connect_Click(object sender, RoutedEventArgs e)
        {
            AppManager.Instance.IsReconn = false;
            // The button's DataContext is the list item, so the clicked row supplies the user.
            ShareEndUser usr = (sender as Button).DataContext as ShareEndUser;
            if (usr == null)
            {
                _logger.Info("未选中用户！");
                return;
            }
            connectAction(usr);
        }

        private void Btn_breaklink_Click(object sender, RoutedEventArgs e)
        {
            AppManager.Instance.MainViewModel.LoginVM.EnableRefresh = true;
            BigDataMethod.clickEvent("AW1008");

            ShareEndUser usr = (sender as Button).DataContext as ShareEndUser;
            if (usr != null)
            {
                // The state changes to ReConnecting before the throttle check. A disconnect
                // refused by the throttle therefore still leaves the row in ReConnecting.
                usr.UserState = EmUserUIState.ReConnecting;
                _logger.Info(string.Format("连接 {0} 断开 ", dtLastConn));
                // Example: a connect at 10:00:00 followed by a disconnect click at 10:00:02 is
                // refused, because 10:00:02 is earlier than 10:00:03.
                if (DateTime.Now < dtLastConn.AddSeconds(3))
                {
                    _logger.Warn(string.Format("断开过于频繁 [{0}] lastdis:{1} conn:{2}  constate:{3} ustate:{4} ",
                        AppManager.Instance.SessionId, dtLastDis, dtLastConn, usr.ConntionState, usr.UserState));
                    return;
                }
                dtLastDis = DateTime.Now;
            }

            // While a download is running, the link is kept. dtLastDis has already been updated,
            // so reconnects are still throttled for 3 s.
            if (CodecHelper.Instance.IsDownloading)
            {
                return;
            }
            // false is passed through to the main view model's BreakLink, the same value the
            // connect path passes to ConnectingClick.
            AppManager.Instance.MainViewModel.BreakLink(false);
        }



        private void LBX_DeviceList_IsVisibleChanged(object sender, DependencyPropertyChangedEventArgs e)
        {
            if (IsInDesignMode)
            {
                return;
            }
            if (this.Visibility == Visibility.Visible)
            {
                bool flag = AppManager.Instance.MainViewModel.LoginVM.ShareEndUsers?.Count > 0;
            }


        }

        private void Btn_reconnect_to_Click(object sender, RoutedEventArgs e)
        {
            ShareEndUser usr = (sender as Button).DataContext as ShareEndUser;
            if (usr == null)
            {
                _logger.Info("未选中用户！");
                return;
            }
            connectAction(usr);
        }

        private bool firstInto()
        {
            // IntoSign under the current user's key defaults to 1 when absent. Any value other
            // than 1 takes the branch that goes to the home page.
            int value = (int)RegeditReadHelper.GetCurrentUserRegValue("Software\\Evritra\\ZalreFenLite", "IntoSign", 1);
            bool hasBeenInto = value == 1;
            AppManager.Instance.MainViewModel.LoginVM.IsChecking = false;
            _logger.Debug($"Login control load 设备数量 {AppManager.Instance.MainViewModel.LoginVM.ShareEndUsers.Count} intosign:{hasBeenInto}");
            // No devices: it shows the retest home page, hides the main UI and returns false.
            if (AppManager.Instance.MainViewModel.LoginVM.ShareEndUsers.Count == 0)
            {
                AppManager.Instance.MainViewModel.LoginVM.IsRetestUI = true;
                AppManager.Instance.MainViewModel.LoginVM.IsMainUI = false;
                AppManager.Instance.MainViewModel.LoginVM.IsHomePage = true;
                AppManager.Instance.MainViewModel.LoginVM.IsHomePageOrSearch = true;
                AppManager.Instance.MainViewModel.LoginVM.IsBottomBtn = true;
                return false;
            }

            // Devices are found but the flag is not 1: it shows the home page with the main UI
            // instead of the list.
            if (!hasBeenInto)
            {
                _logger.Debug($"firstInto 不显示连接列表");
                AppManager.Instance.MainViewModel.LoginVM.IsHomePage = true;
                AppManager.Instance.MainViewModel.LoginVM.IsBottomBtn = true;
                AppManager.Instance.MainViewModel.LoginVM.IsRetestUI = false;
                AppManager.Instance.MainViewModel.LoginVM.IsHomePageOrSearch = true;
                AppManager.Instance.MainViewModel.LoginVM.IsMainUI = true;
            }
            else
            {
                _logger.Debug("firstInto 找到列表");
                // Devices are found and the flag is 1: it shows the found-device list and turns
                // off the home-or-search mode.
                AppManager.Instance.MainViewModel.LoginVM.IsFind = true;
                AppManager.Instance.MainViewModel.LoginVM.IsBottomBtn = true;
                AppManager.Instance.MainViewModel.LoginVM.IsHomePageOrSearch = false;
            }
            return hasBeenInto;
        }

        private void connectAction(ShareEndUser user)
        {
            // Refuses a connect within 3 s of the last accepted disconnect. In that case the
            // timestamp is not updated and no animation starts.
            if (DateTime.Now < dtLastDis.AddSeconds(3))
            {
                _logger.Warn(string.Format("连接过于频繁 [{0}] lastdis:{1} conn:{2}  constate:{3} ustate:{4} ",
                        AppManager.Instance.SessionId, dtLastDis, dtLastConn, user.ConntionState, user.UserState));
                return;
            }
            dtLastConn = DateTime.Now;

            // The storyboard is built only once. Every later connect reuses it and restarts it
            // with Begin.
            if (storyboard == null)
            {
                storyboard = new Storyboard();
                CreateLoadingAnimation(AToWAnimationSource, atow, storyboard);
            }
            storyboard.Begin();


            BigDataMethod.clickEvent("AU1012");
            AppManager.Instance.IsReconn = false;
            user.UserState = EmUserUIState.Connecting;

            // Refresh stays disabled during a connect. Btn_breaklink_Click turns it back on.
            AppManager.Instance.MainViewModel.LoginVM.EnableRefresh = false;
            // The 300 ms delay lets the animation and the Connecting state show before
            // ConnectingClick runs.
            DelayWorker.DelayInvoke(300, () =>
            {
                AppManager.Instance.MainViewModel.ConnectingClick(user, false);
            });
        }

        private void BtnAdb_Click(object sender, RoutedEventArgs e)
        {
        }

        private void BtnMove_Click(object sender, RoutedEventArgs e)
        {
            var hWnd = AppManager.Instance.MainViewModel.PhoneHandle;
            WindowsHelper.MoveWindow(hWnd, 200, 200);
        }

        private void Button_Click(object sender, RoutedEventArgs e)
        {
            AppManager.Instance.MainViewModel.LoginVM.IsHomePage = false;
            AppManager.Instance.MainViewModel.LoginVM.IsHomePageOrSearch = false;
            AppManager.Instance.MainViewModel.LoginVM.IsNotFoundEquipment = false;
            AppManager.Instance.MainViewModel.LoginVM.IsChecking = true;
            // Hides the list and sets IsChecking, returning the screen to the searching state.
            LBX_DeviceList.Visibility = Visibility.Hidden;
        }

        private void IPhone_Click(object sender, RoutedEventArgs e)
        {
            BigDataMethod.clickEvent("AU1006");

            // In home or search mode, the click switches to iPhone-over-LAN: it registers device
            // callbacks and starts the iPhone server instead of showing the dialog.
            if (AppManager.Instance.MainViewModel.LoginVM.IsHomePageOrSearch)
            {
                AppManager.Instance.MainViewModel.IPhoneChecked = true;
                AppManager.Instance.MainViewModel.IPhoneBtnClick();
                AppManager.Instance.DeviceConnWay = EmDeviceConnWay.IPhonebyLan;
                AppManager.Instance.MainViewModel.Device_RegistCallback();
                IPhoneWraper.Instance.StartServer();
                AppManager.Instance.MainViewModel.IsConnectIPhone = true;
                _logger.Info("IPhoneBtnClick");
                return;
            }

            bool userStateFlag = true;
            // Each pass overwrites the flag, so only the last user's state decides. An empty list
            // leaves the flag true.
            foreach (var aa in AppManager.Instance.MainViewModel.LoginVM.ShareEndUsers)
            {
                switch (aa.UserState)
                {
                    case EmUserUIState.UnConnected:
                    case EmUserUIState.Connected:
                    case EmUserUIState.DisConnecting:
                    case EmUserUIState.FullScreen:
                    case EmUserUIState.ReConnecting:
                    case EmUserUIState.Recording:
                    case EmUserUIState.Red:
                    case EmUserUIState.Black:
                        userStateFlag = true;
                        break;
                    default:
                        userStateFlag = false;
                        break;
                }
            }
            if (!userStateFlag)
            {
                _logger.Info("UserState is not conform");
                return;
            }

            bool? booContinue = UMessageBox.GetInstance().Show("找不到我的设备");
            // A true result only logs and returns. false or null (the dialog closed) starts a
            // device retest.
            if (booContinue != null && (bool)booContinue)
            {
                _logger.Info("ConfirmClick_NoFindEquipment");

                return;
            }
            AppManager.Instance.MainViewModel.LoginVM.RetestCheckClick();
            _logger.Info("Redetect");
        }


        private void rssi_MouseDown(object sender, MouseButtonEventArgs e)
        {
            // Responds only when the row's status text is the connection-failed text.
            if ((sender as TextBlock).Text.Equals("连接失败"))
            {
                bool? booContinue = UMessageBox.GetInstance().Show("连接失败");
                // Here a false result, not true, triggers the reconnect. A null result does
                // nothing.
                if (booContinue != null && !(bool)booContinue)
                {
                    _logger.Info("Reconnect");
                    Console.WriteLine("重新连接");
                    ShareEndUser usr = (sender as TextBlock).DataContext as ShareEndUser;
                    if (usr == null)
                    {
                        _logger.Info("未选中用户！");
                        return;
                    }
                    connectAction(usr);
                }
            }
        }
    }
}
