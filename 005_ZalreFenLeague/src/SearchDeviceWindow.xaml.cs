/*
 * Drives a WPF pop-up window that lists nearby Bluetooth share devices, lets the user connect,
 * cancel, disconnect or reconnect them, and sizes and places itself by a screen scale factor. The
 * window is a lazily created singleton bound to the shared search view model from AppManager, and
 * its list is that view model's ShareEndUsers collection, whose changes update user states and
 * sort order. Showing the search page starts a 30-second timer and, unless isSpecialShow is set,
 * reloads the list and starts a scan. The timer tick or a hide ends that search state. Connecting
 * narrows the list to the chosen device, shrinks the window to a small form, and hands the
 * connection to AppManager after a short delay. GetWinScaleSize needs the window to have a handle
 * and returns 1 until it does.
 */
using Communication.Common;
using Communication.Model;
using NLog;
using System;
using System.Collections.ObjectModel;
using System.Collections.Specialized;
using System.Diagnostics;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Media.Imaging;
using System.Windows.Threading;
using Point = System.Windows.Point;
using Application = System.Windows.Application;
using System.Windows.Interop;

namespace ZalreFen.League
{
    /// <summary>
    /// SearchDeviceWindow.xaml 的交互逻辑
    /// </summary>
    public partial class SearchDeviceWindow : Window
    {

        private static NLog.Logger _logger = LogManager.GetCurrentClassLogger();

        /// <summary>
        /// Shared view model from AppManager, also set as DataContext, so XAML bindings and this
        /// code read and write the same state.
        /// </summary>
        private SearchDeviceViewModel seachVM;
        /// <summary>
        /// Search timeout timer, created when the search page becomes visible and set back to null
        /// whenever it stops, so a non-null value means a search is being timed.
        /// </summary>
        private DispatcherTimer timer = null;
        /// <summary>
        /// Single window returned by GetInstance.
        /// </summary>
        private static SearchDeviceWindow instance;
        /// <summary>
        /// Frame animations built by GetAnimation, one per search image.
        /// </summary>
        private ObjectAnimationUsingKeyFrames[] SearchAnimationSource;
        private Storyboard animationTrans;
        
        private double appDpiScale = 1;      //DPI缩放系数
        private double appDpiScaleByBase = 1;            //应用程序由于DPi系数与系统基础系数的差值，作用为应用/基础
        private double startBaseScale = 1;  //系统的系统的基础系数
        private double resolutionScale = 1;  //用户设置分辨率的缩放系数
        /// <summary>
        /// Captured once in Window_Loaded; SetLocation compares later scales against it to choose a
        /// placement rule.
        /// </summary>
        private double initScale = 1;         //搜索框初始窗口系数

        /// <summary>
        /// While true, the search page visibility handler still starts the timer but does not
        /// reload the list or scan, so the code can hide and re-show the window without starting a
        /// new search.
        /// </summary>
        private bool isSpecialShow = false;     //强制显示搜索界面，当断开连接时或者其他问题造成搜索框自动关闭的时候
        private bool isSmallWindow = false;     //判断是否是小窗口
        /// <summary>
        /// Set by the cancel and disconnect buttons and cleared by connect and reconnect; PopShow
        /// with type 1 does not auto-reconnect while it is true.
        /// </summary>
        private bool clickDisconnect = false;       //用来判断有没有点击 断开连接、取消连接，防止js通知重连的时候没有用户者中断重连

        /// <summary>
        /// In tips-window mode the current list is kept and the first display is marked special so
        /// it does not rescan; otherwise the list is replaced with AppManager's device list before
        /// the XAML loads.
        /// </summary>
        public SearchDeviceWindow()
        {
            seachVM = AppManager.Instance.SearchViewModel;
            DataContext = seachVM;
            _logger.Info($"Init - > SearchDeviceWindow = {seachVM.TipsWindowAction}");
            if (seachVM.TipsWindowAction)
            {
                isSpecialShow = true;
            }
            else
            {
                AppManager.Instance.SearchViewModel.ShareEndUsers = AppManager.Instance.GetLeagueDeviceList();
            }
            InitializeComponent();

            SearchPage.IsVisibleChanged += SearchPhoneControl_IsVisibleChanged;

            // Static system event; the handler re-places the window without resizing its layout
            // when display settings change.
            Microsoft.Win32.SystemEvents.DisplaySettingsChanged += SystemEvents_DisplaySettingsChanged;

            // Sorts the list view by UserState with the highest enum value first, so state changes
            // decide item order.
            DeviceList.Items.SortDescriptions.Add(new System.ComponentModel.SortDescription("UserState", System.ComponentModel.ListSortDirection.Descending));
        }

        /// <summary>
        /// Creates the window on the first call and returns the same one afterward; like any WPF
        /// window it has to be created on the UI thread.
        /// </summary>
        public static SearchDeviceWindow GetInstance()
        {
            if (instance == null)
                instance = new SearchDeviceWindow();
            return instance;
        }

        /// <summary>
        /// Returns the view model's selected user, or null when there is no view model.
        /// </summary>
        public ShareEndUser GetSelectedShareEndUser()
        {
            if(seachVM != null)
            {
                return seachVM.SelectEndUser;
            }
            return null;
        }

        /// <summary>
        /// Puts the selected user back to Default; does nothing when nothing is selected.
        /// </summary>
        public void ResetSelectedShareEndUser()
        {
            if(seachVM != null && seachVM.SelectEndUser != null)
            {
                seachVM.SelectEndUser.UserState = EmUserUIState.Default;
            }
        }

        /// <summary>
        /// Runs once the window has a handle, which GetWinScaleSize needs to read DPI.
        /// </summary>
        private void Window_Loaded(object sender, RoutedEventArgs e)
        {
            _logger.Info("=== Window_Loaded ====");

            InitList();
 
            // The scale measured here becomes initScale, the reference SetLocation compares
            // against.
            double initscale = GetWinScaleSize();
            initScale = initscale;
            // A child's IsVisible follows the window's, so marking the display special keeps the
            // hide and show below from triggering a reload and scan through the search page
            // visibility handler.
            isSpecialShow = true;
            Visibility = Visibility.Hidden;
            SetLocation(initscale);
            Visibility = Visibility.Visible;
            isSpecialShow = false;
        }

        /// <summary>
        /// Refreshes the list outside tips mode, hooks the collection change handler and picks the
        /// empty-list state: with Bluetooth on only refresh is disabled, with it off the
        /// Bluetooth-disabled animation runs.
        /// </summary>
        private void InitList()
        {
            _logger.Info($"InitList - > isTipsWindowAction = {seachVM.TipsWindowAction}");
            if (!seachVM.TipsWindowAction)
            {
                AppManager.Instance.SearchViewModel.ShareEndUsers = AppManager.Instance.GetLeagueDeviceList();
            }
            DeviceList.Items.SortDescriptions.Add(new System.ComponentModel.SortDescription("UserState", System.ComponentModel.ListSortDirection.Descending));

            // Removing before adding keeps a single subscription when InitList runs more than
            // once, as it does from Btn_breaklink_Click; the handler goes on whatever collection
            // ShareEndUsers holds at that moment.
            AppManager.Instance.SearchViewModel.ShareEndUsers.CollectionChanged -= ShareEndUsers_CollectionChanged;
            AppManager.Instance.SearchViewModel.ShareEndUsers.CollectionChanged += ShareEndUsers_CollectionChanged;

            if (seachVM.ShareEndUsers != null && seachVM.ShareEndUsers.Count == 0)
            {
                if (seachVM.BlueToothStart)
                {
                    seachVM.EnableRefresh = false;
                }
                else
                {
                    ShowBlueDisableAnimation();
                }
            }

            DeviceList.Items.SortDescriptions.Add(new System.ComponentModel.SortDescription("UserState", System.ComponentModel.ListSortDirection.Descending));
        }

        private void ScanDevices()
        {
            AppManager.Instance.LeagueScanDevices();
        }

        /// <summary>
        /// On every list change, user states are recomputed, and a non-empty list hides the search
        /// and Bluetooth pages and re-enables refresh. It then looks for the first Default user
        /// whose Bluetooth address string equals the address AppManager derives from ConnetedData;
        /// that user is marked ConnectSucess, the sort is rebuilt, the item is scrolled into view
        /// and the method returns at once, skipping the no-devices check.
        /// </summary>
        private void ShareEndUsers_CollectionChanged(object sender, NotifyCollectionChangedEventArgs e)
        {
            _logger.Info("zhj === ShareEndUsers_CollectionChanged ==");
            AppManager.Instance.UpdateUserState();
            if (seachVM.ShareEndUsers != null)
            {
                if (seachVM.ShareEndUsers.Count > 0)
                {
                    //1 清除搜索UI
                    if (SearchPage.Visibility == Visibility.Visible)
                    {
                        SearchPage.Visibility = Visibility.Collapsed;
                    }
                    if (BlueToothPage.Visibility == Visibility.Visible)
                    {
                        BlueToothPage.Visibility = Visibility.Collapsed;
                    }
                    seachVM.EnableRefresh = true;
                    //2 连接状态排序
                    try
                    {
                        foreach (ShareEndUser user in seachVM.ShareEndUsers)
                        {
                            if (user.UserState == EmUserUIState.Default)
                            {
                                _logger.Info("==== lst user.BluetoothAddr.ToString()==== " + user.BluetoothAddr.ToString());
                                _logger.Info("==== lst AppManager.Instance.getBluetoothaddr(seachVM.ConnetedData)==== " + AppManager.Instance.getBluetoothaddr(seachVM.ConnetedData));
                                if (user.BluetoothAddr.ToString().Equals(AppManager.Instance.getBluetoothaddr(seachVM.ConnetedData)))
                                {
                                    user.UserState = EmUserUIState.ConnectSucess;
                                    // Clearing and re-adding the sort description makes the view
                                    // re-sort with the changed state.
                                    DeviceList.Items.SortDescriptions.Clear();
                                    DeviceList.Items.SortDescriptions.Add(new System.ComponentModel.SortDescription("UserState", System.ComponentModel.ListSortDirection.Descending));
                                    DeviceList.ScrollIntoView(user);
                                    _logger.Info("==== sort  succeed ====");
                                    return;
                                }
                            }
                        }
                    }
                    catch (Exception ex)
                    {
                        _logger.Error(ex);
                    }
                }

                // Also reached for an empty list, so the refresh button comes back while the
                // no-devices page is shown.
                if (NoDevicesPage.Visibility == Visibility.Visible)
                {
                    seachVM.EnableRefresh = true;
                }
            }
        }

        /// 没有打开蓝牙，显示动画
        private void ShowBlueDisableAnimation()
        {
            // Shows the search page with refresh disabled, then a delayed action switches to the
            // Bluetooth page and re-enables refresh; isSpecialShow is held true meanwhile so
            // showing the search page does not start a scan.
            seachVM.EnableRefresh = false;
            isSpecialShow = true;
            SearchPage.Visibility = Visibility.Visible;
            BlueToothPage.Visibility = Visibility.Collapsed;
            DelayWorker.DelayInvoke(1000, new Action(() =>
            {
                seachVM.EnableRefresh = true;
                SearchPage.Visibility = Visibility.Collapsed;
                isSpecialShow = false;
                BlueToothPage.Visibility = Visibility.Visible;
            }));
        }

        /// <summary>
        /// Clears the old collection, which raises its CollectionChanged, then swaps in the new
        /// one; the window attaches its change handler only in InitList, so changes to the new
        /// collection reach ShareEndUsers_CollectionChanged only after InitList runs again.
        /// </summary>
        private void SaveConnectingDevice(ObservableCollection<ShareEndUser> user)
        {
            seachVM.ShareEndUsers.Clear();
            seachVM.ShareEndUsers = user;
        }

        /// <summary>
        /// Small mode hides the window, sets its height to 200 scaled units, places it without the
        /// full resize and shows it again; at scale 1.25 the height becomes 250. Full mode re-runs
        /// SetLocation with the 460 by 470 base size. A transfer in progress keeps refresh disabled
        /// in small mode.
        /// </summary>
        public void UpdateUIWindow(bool isSmall)
        {
            double initscale = GetWinScaleSize();
            if (isSmall)
            {
                Hide();
                this.Height = 200 * initscale;
                SetLocation(initscale, true);
                Show();
                if (seachVM.SelectEndUser != null && seachVM.SelectEndUser.UserState == EmUserUIState.Transferring) {
                    seachVM.EnableRefresh = false;
                }
                isSmallWindow = true;
            }
            else
            {
                SetLocation(initscale);
                isSmallWindow = false;
            }
        }

        public bool IsSmallWindow()
        {
            return isSmallWindow;
        }

        /// <summary>
        /// Sets the flag only; the window size is not changed.
        /// </summary>
        public void SetSmallWindow(bool isSmall)
        {
            isSmallWindow = isSmall;
        }

        /// <summary>
        /// Same small layout as UpdateUIWindow(true), but isSpecialShow is raised around the hide
        /// and show so the visibility handler does not reload and scan, and IsShow is set on the
        /// view model.
        /// </summary>
        public void ShowSmallWindow()
        {
            double initscale = GetWinScaleSize();
            isSpecialShow = true;
            Hide();
            this.Height = 200 * initscale;
            SetLocation(initscale, true);
            Show();
            isSpecialShow = false;
            if (seachVM.SelectEndUser != null && seachVM.SelectEndUser.UserState == EmUserUIState.Transferring)
            {
                seachVM.EnableRefresh = false;
            }
            isSmallWindow = true;
            // IsShow on the view model tracks whether the window is shown; PopShow, PopClose and
            // Close_Click keep it in step.
            seachVM.IsShow = true;
        }

        /// <summary>
        /// Builds 50 one-frame animations from search_00.png to search_49.png, frame i set to
        /// appear at i times 40 ms; frame 7 loads search_07.png at 280 ms and the last frame sits
        /// at 1960 ms. The array is allocated once and its entries are rebuilt on every call.
        /// </summary>
        private void GetAnimation()
        {
            if (SearchAnimationSource == null)
                SearchAnimationSource = new ObjectAnimationUsingKeyFrames[50];
            for (int i = 0; i < SearchAnimationSource.Length; i++)
            {
                // The {0:00} format pads the index to two digits, so 5 becomes 05.
                string path = "pack://application:,,,/ZalreFen.League;component/Images/Search/search_" + string.Format("{0:00}", i) + ".png";
                ObjectAnimationUsingKeyFrames animation = new ObjectAnimationUsingKeyFrames();
                ImageBrush image = new ImageBrush();
                BitmapImage bitimage = new BitmapImage(new Uri(path));
                image.ImageSource = bitimage;
                DiscreteObjectKeyFrame kf = new DiscreteObjectKeyFrame();
                kf.KeyTime = KeyTime.FromTimeSpan(TimeSpan.FromMilliseconds(i * 40));
                kf.Value = image;
                animation.KeyFrames.Add(kf);
                SearchAnimationSource[i] = animation;
            }
        }

        /// <summary>
        /// Binds each frame animation to the Rectangle.Fill of the search element and adds it to
        /// the storyboard, which then repeats forever; nothing happens if any argument is null.
        /// </summary>
        private void CreateLoadingAnimation(ObjectAnimationUsingKeyFrames[] keyFramesArray, UIElement control, Storyboard storyboard)
        {
            if (storyboard == null || keyFramesArray == null || control == null)
            {
                return;
            }
            foreach (var anima in keyFramesArray)
            {
                Storyboard.SetTargetProperty(anima, new PropertyPath("(Rectangle.Fill)"));
                Storyboard.SetTarget(anima, search);
                storyboard.Children.Add(anima);
            }
            storyboard.RepeatBehavior = RepeatBehavior.Forever;
        }

        /// <summary>
        /// When the search page becomes visible, including when the window is shown while the page
        /// is visible, a 30-second timer starts and refresh is disabled; unless isSpecialShow is
        /// set, the list is reloaded from AppManager and a scan begins. When the page becomes
        /// hidden the timer is stopped and dropped, so the next show starts a fresh timer.
        /// </summary>
        private void SearchPhoneControl_IsVisibleChanged(object sender, DependencyPropertyChangedEventArgs e)
        {
            if ((bool)e.NewValue)
            {
                // A timer is created only when none exists, so repeated visible events reuse the
                // same one.
                if(timer == null)
                {
                    timer = new DispatcherTimer();
                    timer.Tick += new EventHandler(Timer_Tick);
                    timer.Interval = TimeSpan.FromSeconds(30);
                }
                timer.Start();                
                _logger.Info($"start search phone to monitor 30 seconds, isSpecialShow = {isSpecialShow}");
                if (!isSpecialShow)
                {
                    AppManager.Instance.SearchViewModel.ShareEndUsers = AppManager.Instance.GetLeagueDeviceList();
                    ScanDevices();
                }
                if (seachVM != null)
                {
                    seachVM.EnableRefresh = false;
                }
            }
            else
            {
                if (timer != null)
                {
                    timer.Stop();
                    timer = null;
                    _logger.Info("stop search phone to monitor 20 seconds");
                }
            }
        }

        /// <summary>
        /// Ends the search after 30 seconds. The timer is discarded first, so the hidden branch of
        /// the visibility handler, fired by collapsing the page, finds no timer to stop; then
        /// refresh is enabled.
        /// </summary>
        private void Timer_Tick(Object sender, EventArgs e)
        {
            timer?.Stop();
            timer = null;  
            SearchPage.Visibility = Visibility.Collapsed;
            seachVM.EnableRefresh = true;
        }

        /// <summary>
        ///  打开搜索界面
        /// </summary>
        public void PopShow(int type = 0,int source = 0)
        {
            // Records source on TransManager and always shows the window. Only in small mode with
            // a selected user: type 1 auto-reconnects that user unless it is failed, broken,
            // updating, connected or updated, or the user clicked cancel or disconnect; any other
            // type turns auto-connect off and refreshes the list when the user is in
            // TransferUpdate, ConnectFail, TransferUpdateSuccess or InMultiBreakLink.
            _logger.Info($"zhj PopShow -> isSmallWindow = {isSmallWindow}");
            TransManager.Instance.source = source;
            if (isSmallWindow)
            {
                if (seachVM != null && seachVM.SelectEndUser != null)
                {
                    _logger.Info($"PopShow type ....{type}");
                    _logger.Info($"zhj PopShow -> UserState = {seachVM.SelectEndUser.UserState}");
                    if (type == 1)
                    {
                        if (seachVM.SelectEndUser.UserState != EmUserUIState.ConnectFail
                            && seachVM.SelectEndUser.UserState != EmUserUIState.InMultiBreakLink
                            && seachVM.SelectEndUser.UserState != EmUserUIState.TransferUpdateUser
                            && seachVM.SelectEndUser.UserState != EmUserUIState.ConnectSucess
                            && !clickDisconnect
                            && seachVM.SelectEndUser.UserState != EmUserUIState.TransferUpdateSuccess)
                        {
                            // Same steps as Btn_reconnect_to_Click, but flagged as automatic on
                            // TransManager.
                            seachVM.EnableRefresh = false;
                            TransManager.Instance.isAutoConnect = true;
                            seachVM.CheckTimerStop();
                            AppManager.Instance.ResetDevices();
                            connectAction(seachVM.SelectEndUser);
                            seachVM.ConnectingCount++;
                        }
                    }
                    else
                    {
                        TransManager.Instance.isAutoConnect = false;
                        if (seachVM.SelectEndUser.UserState == EmUserUIState.TransferUpdate
                            || seachVM.SelectEndUser.UserState == EmUserUIState.ConnectFail
                            || seachVM.SelectEndUser.UserState == EmUserUIState.TransferUpdateSuccess
                            || seachVM.SelectEndUser.UserState == EmUserUIState.InMultiBreakLink)
                        {
                            RefreshAction();
                        }
                    }
                }
            }
            Show();
            seachVM.IsShow = true;

        }

        /// <summary>
        /// 关闭并隐藏搜索框
        /// </summary>
        public void PopClose()
        {
            // Hides without stopping the Bluetooth scan, unlike Close_Click, and clears
            // isSpecialShow so the next show can start a search.
            Hide();
            isSpecialShow = false;
            seachVM.IsShow = false;
        }

        private void rssi_MouseDown(object sender, MouseButtonEventArgs e)
        {
            var block = sender as TextBlock;
            if (block.Text.Equals("连接失败"))
            {
            }
        }

        /// <summary>
        /// 开启搜索动画
        /// </summary>
        public void ShowSearchAnimation()
        {
            // Only switches pages; once the page is visible the visibility handler starts the
            // timer and, unless isSpecialShow is set, a scan.
            SearchPage.Visibility = Visibility.Visible;
            BlueToothPage.Visibility = Visibility.Collapsed;
        }

        /// <summary>
        /// 关闭搜索动画
        /// </summary>
        public void HideSearchAnimation()
        {
            if (seachVM != null)
            {
                seachVM.EnableRefresh = true;
            }
            SearchPage.Visibility = Visibility.Collapsed;
            BlueToothPage.Visibility = Visibility.Visible;
        }      

        /// <summary>
        /// 连接设备
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void Btn_connect_Click(object sender, RoutedEventArgs e)
        {
            // The clicked button's DataContext is the list item, so the user comes from the row
            // that was clicked; refresh stays disabled while connecting.
            seachVM.EnableRefresh = false;
            clickDisconnect = false;
            TransManager.Instance.isAutoConnect = false;
            ShareEndUser user = (sender as Button).DataContext as ShareEndUser;
            
            if (user == null)
            {
                _logger.Info("未选中用户！");
                return;
            }
            user.UserState = EmUserUIState.Connecting;
            connectAction(user);
        }

        /// <summary>
        /// 取消连接
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void Btn_Cancel_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                // Setting clickDisconnect stops PopShow(type 1) from auto-reconnecting after this
                // cancel.
                clickDisconnect = true;
                ShareEndUser user = (sender as Button).DataContext as ShareEndUser;
                if (user != null)
                {
                    user.UserState = EmUserUIState.InMultiBreakLink;
                    TransManager.Instance.isAutoConnect = false;
                    _logger.Info("zhj Btn_breaklink_Click 取消连接 ");
                }
                // BeginInvoke from the UI thread queues this work, so CancelConnection below runs
                // before the link is broken, the phone is notified and the list is refreshed.
                Application.Current.Dispatcher.BeginInvoke(new Action(() =>
                {
                    AppManager.Instance.BreakLink();
                    AppManager.Instance.NotifyPhoneAction(NotifyAction.InMultiBreakLink);
                    RefreshAction();
                }));
                TransManager.Instance.CancelConnection();
            }
            catch (Exception ex)
            {
                _logger.Error(ex);
            }
        }

        /// <summary>
        /// 断开连接
        /// </summary>
        /// <param name="ser"></param>
        /// <param name="e"></param>
        private void Btn_breaklink_Click(object ser, RoutedEventArgs e)
        {
            // In tips-window mode the connection is torn down and the window is hidden and reset
            // to a fresh search through InitList and RefreshAction. Otherwise the row is marked
            // TransferUpdateUser with refresh enabled, the connection and web socket clients are
            // dropped, and breaking the link and notifying the phone are queued to run after this
            // handler.
            TransManager.Instance.isAutoConnect = false;
            clickDisconnect = true;
            if (seachVM.TipsWindowAction)
            {
                seachVM.TipsWindowAction = false;
                isSpecialShow = false;
                TransManager.Instance.DisconnectConnection();
                WebSocketPorter.Instance.RemoveAllClients(true);
                Hide();
                InitList();
                RefreshAction();
                seachVM.IsShow = false;
            }
            else
            {
                ShareEndUser user = (ser as Button).DataContext as ShareEndUser;
                if (user != null)
                {
                    user.UserState = EmUserUIState.TransferUpdateUser;
                    SetEnableRefresh(true);
                    _logger.Info("zhj Btn_breaklink_Click 连接断开 ");
                }
                TransManager.Instance.DisconnectConnection();
                WebSocketPorter.Instance.RemoveAllClients(true);

                Application.Current.Dispatcher.BeginInvoke(new Action(() =>
                {
                    AppManager.Instance.BreakLink();
                    AppManager.Instance.NotifyPhoneAction(NotifyAction.TransferUpdateUser);
                }));
            }
        }

        /// <summary>
        /// 重连
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void Btn_reconnect_to_Click(object sender, RoutedEventArgs e)
        {
            // Manual reconnect: stops the view model's check timer, resets AppManager's devices,
            // starts connecting the row's user and counts the attempt in ConnectingCount.
            _logger.Info("zhj Btn_reconnect_to_Click step 1 ");
            seachVM.EnableRefresh = false;
            TransManager.Instance.isAutoConnect = false;
            clickDisconnect = false;
            ShareEndUser user = (sender as Button).DataContext as ShareEndUser;
            if (user == null)
            {
                _logger.Info("未选中用户！");
                return;
            }
            _logger.Info("zhj Btn_reconnect_to_Click step 2 ");
            seachVM.CheckTimerStop();
            _logger.Info("zhj Btn_reconnect_to_Click step 3 ");
            AppManager.Instance.ResetDevices();
            _logger.Info("zhj Btn_reconnect_to_Click step 4 ");
            connectAction(user);
            _logger.Info("zhj Btn_reconnect_to_Click step 5 ");
            seachVM.ConnectingCount++;
        }

        private void OpenBlueTooth_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                // Runs the Windows control panel with the Bluetooth applet so the user can turn
                // Bluetooth on; a failure to start is only logged.
                Process p = new Process
                {
                    StartInfo = new ProcessStartInfo("control", "bthprops.cpl")
                };
                p.Start();
            }
            catch(Exception ex)
            {
                _logger.Error(ex);
            }
        }

        /// <summary>
        /// 点击连接
        /// </summary>
        /// <param name="user"></param>
        private void connectAction(ShareEndUser user)
        {
            // The user is marked Connecting before ResetConnectUI, so that reset leaves it alone
            // while every other user not Connected or Connecting goes back to Default.
            user.UserState = EmUserUIState.Connecting;
            _logger.Info("zhj connectAction step 1 ");

            ResetConnectUI();
            _logger.Info("zhj connectAction step 2 ");

            // The list is narrowed to a one-item collection holding only the chosen user.
            ObservableCollection<ShareEndUser> ShareCurrentUsers = new ObservableCollection<ShareEndUser>();
            ShareEndUser currentUser = user;
            ShareCurrentUsers.Add(currentUser);
            _logger.Info("zhj connectAction step 3 ");
            _logger.Info($"zhj connectAction -> isSmallWindow = {isSmallWindow}");

            // From the full window the swap is queued together with the switch to small mode; in
            // small mode only the swap is queued. Both run after this method returns, so
            // TopingUIState below still works on the full list.
            if (!isSmallWindow)
            {
                Application.Current.Dispatcher.BeginInvoke(new Action(() =>
                {
                    _logger.Info("zhj connectAction step 3.1 ");
                    SaveConnectingDevice(ShareCurrentUsers);
                    _logger.Info("zhj connectAction step 3.2 ");
                    UpdateUIWindow(true);
                    _logger.Info("zhj connectAction step 3.3 ");
                }));
            }
            else
            {
                Application.Current.Dispatcher.BeginInvoke(new Action(() =>
                {
                    SaveConnectingDevice(ShareCurrentUsers);
                    _logger.Info("zhj connectAction step 5.1 ");
                }));
            }
            _logger.Info("zhj connectAction step 4 ");
            TopingUIState(currentUser);
            _logger.Info("zhj connectAction step 5 ");
            // After the delay, stale web socket clients and the work state are cleared before
            // AppManager starts the connection.
            DelayWorker.DelayInvoke(300, new Action(() =>
            {
                _logger.Info("zhj connectAction step 6 ");
                //断线重连清理
                WebSocketPorter.Instance.ClearAllClients();//清除客户端缓存
                TransStateHolder.Instance.WorkState = EmWorkState.None;
                AppManager.Instance.ConnectingClick(currentUser);
                _logger.Info("zhj connectAction step 7 ");
            }));
        }

        /// <summary>
        /// Users already Connected or Connecting keep their state; all others, failed ones
        /// included, show as Default.
        /// </summary>
        private void ResetConnectUI()
        {
            if (seachVM.ShareEndUsers != null)
            {
                foreach (ShareEndUser user in seachVM.ShareEndUsers)
                {
                    if (user.UserState != EmUserUIState.Connected && user.UserState != EmUserUIState.Connecting)
                    {
                        user.UserState = EmUserUIState.Default;
                    }
                }
            }
        }

        /// <summary>
        /// Shows the Wi-Fi toast and hides it again through a delayed action.
        /// </summary>
        private void ShowWifiToast()
        {
            WifiToast.Visibility = Visibility.Visible;
            DelayWorker.DelayInvoke(2000, new Action(() =>
            {
                WifiToast.Visibility = Visibility.Collapsed;
            }));
        }

        /// <summary>
        /// Moves the last Connected or Connecting user in the list to the top and scrolls to it.
        /// For states [Default, Connecting, Default] topIndex is 1 and that user moves to index 0;
        /// when the match is already first or there is none, topIndex stays 0 and nothing moves.
        /// The argument is only checked for null.
        /// </summary>
        private void TopingUIState(ShareEndUser user)
        {
            try
            {
                if (user != null)
                {
                    int topIndex = 0;
                    foreach (ShareEndUser item in seachVM.ShareEndUsers)
                    {
                        if (item.UserState == EmUserUIState.Connected || item.UserState == EmUserUIState.Connecting)
                        {
                            topIndex = seachVM.ShareEndUsers.IndexOf(item);
                        }
                    }
                    if (topIndex > 0)
                    {
                        seachVM.ShareEndUsers.Move(topIndex, 0);
                        DeviceList.ScrollIntoView(seachVM.ShareEndUsers[0]);
                    }
                }
            }
            catch (Exception ex)
            {
                _logger.Error(ex);
            }
        }

        /// <summary>
        /// Unlike PopClose, closing from the button also stops the Bluetooth scan and leaves
        /// isSpecialShow as it is.
        /// </summary>
        private void Close_Click(object sender, RoutedEventArgs e)
        {
            Hide();
            seachVM.IsShow = false;
            BlueToothDevice.GetInstance().ScanStop();  //关闭搜索框则停止扫描
        }

        public void SetSelectedEndUser(ShareEndUser endUser)
        {
            seachVM.SelectEndUser = endUser;
        }

        /// <summary>
        /// Starts a new search: leaves tips mode and disables refresh; with Bluetooth on it resets
        /// devices, shows the search page and restores the full-size window, and with it off it
        /// runs the disabled animation. The list and the selection are cleared in both cases, and
        /// any error is logged.
        /// </summary>
        public void RefreshAction()
        {
            try
            {
                seachVM.TipsWindowAction = false;
                seachVM.EnableRefresh = false;
                if (seachVM.BlueToothStart)
                {
                    AppManager.Instance.ResetDevices();
                    BlueToothPage.Visibility = Visibility.Collapsed;
                    SearchPage.Visibility = Visibility.Visible;
                    UpdateUIWindow(false);
                }
                else
                {
                    ShowBlueDisableAnimation();
                }
                seachVM.ShareEndUsers.Clear();
                seachVM.SelectEndUser = null;
            }
            catch (Exception e)
            {
                _logger.Error(e);
            }
        }

        public void SetEnableRefresh(bool enable)
        {
            if (seachVM != null)
            {
                seachVM.EnableRefresh = enable;
            }
        }

        private void RefreshClick(object sender, RoutedEventArgs e)
        {
            RefreshAction();
        }

        /// <summary>
        /// Resizes the layout to the scale unless isSpecialWindow is set, then pins the window 60
        /// units from the right and bottom. Equal scales use currentScreen's work area height and
        /// width as they are; if they differ and initScale is 1, both are multiplied by scale, so a
        /// 1040 work area height at scale 1.25 with ActualHeight 470 gives Top 1300 - 470 - 60 =
        /// 770; otherwise the primary screen size from SystemParameters is used.
        /// </summary>
        private void SetLocation(double scale, bool isSpecialWindow = false)
        {
            if (!isSpecialWindow) UpdateViewSize(scale);
            // Exact double equality, so any change in the computed factor takes the other branch.
            if (initScale == scale)
            {
                Top = (AppManager.currentScreen.WorkAreaHeight - ActualHeight) - 60;
                Left = (AppManager.currentScreen.Width - ActualWidth) - 60;
            }
            else
            {
                if(initScale == 1){
                    Top = (AppManager.currentScreen.WorkAreaHeight * scale - ActualHeight - 60);
                    Left = (AppManager.currentScreen.Width * scale - ActualWidth - 60);
                }
                else
                {
                    double width = SystemParameters.PrimaryScreenWidth;
                    double height = SystemParameters.PrimaryScreenHeight;
                    Top = height - ActualHeight - 60;
                    Left = width - ActualWidth - 60;
                }
               
            }
        }
        
        /// <summary>
        /// Repositions the window for the new display settings without resizing its layout.
        /// </summary>
        private void SystemEvents_DisplaySettingsChanged(object sender, EventArgs e)
        {
            double initscale = GetWinScaleSize();
            SetLocation(initscale, true);
        }
      
        /// <summary>
        /// 根据缩放调整界面
        /// </summary>
        /// <param name="scale"></param>
        private void UpdateViewSize(double scale)
        {
            // Every size, margin and font is a base value times scale, so scale 1.25 makes the
            // window 575 by 587.5 and the title font 20. List item sizes are set on the view model
            // instead of on elements and are skipped when there is no view model.
            Height = 470 * scale;
            Width = 460 * scale;
            TopGrid.RowDefinitions[0].Height = new GridLength(70 * scale, GridUnitType.Pixel);
            TopGrid.RowDefinitions[1].Height = new GridLength(30 * scale, GridUnitType.Pixel);
            top.Margin = new Thickness(0, 0, 0, 10 * scale);
            title.FontSize = 16 * scale;
            title.Margin = new Thickness(30 * scale, 0, 0, 0);
            info_icon.Height = info_icon.Width = 20 * scale;
            info_icon.Margin = new Thickness(6 * scale, 2 * scale, 0 * scale, 0);
            toast.Margin = new Thickness(0, 10 * scale, 0, 0);
            icon.Width = 32 * scale;
            icon.Height = 30 * scale;
            icon.Margin = new Thickness(30 * scale, 0, 0, 0);
            txt_title.FontSize = 14 * scale;
            txt_title.Margin = new Thickness(10 * scale, 0, 0, 0);
            Tips_bg.Width = 290 * scale;
            Tips_bg.Height = 65 * scale;
            tips.FontSize = 14 * scale;
            tips.Margin = new Thickness(14 * scale, 6 * scale, 14 * scale, 0);
            TipsLayout.Margin = new Thickness(-60 * scale, 2 * scale, 0, 0);
            refresh_btn.Width = refresh_btn.Height = close_btn.Width = close_btn.Height = 20 * scale;
            refresh_btn.Margin = new Thickness(0, 0, 80 * scale, 0);
            close_btn.Margin = new Thickness(0, 0, 28 * scale, 0);
            DeviceList.Margin = new Thickness(20 * scale, 0, 20 * scale, 0);
            loding_bg.Height = loding_bg.Width = 32 * scale;
            loding_bg.Margin = new Thickness(0, 0, 0, 10 * scale);
            search_text1.FontSize = noDevice_text1.FontSize = 16 * scale;
            search_text2.FontSize = noDevice_text2.FontSize = 14 * scale;
            noDevice_icon.Width = noDevice_icon.Height = blue_icon.Width = blue_icon.Height = 100 * scale;
            blue_text.Margin = new Thickness(0, 2 * scale, 0, 16 * scale);
            blue_title.Margin = new Thickness(0, 2 * scale, 0, 2 * scale);
            blue_title.FontSize = 16 * scale;
            blue_text.FontSize = 14 * scale;
            OpenBlueTooth.Width = 80 * scale;
            OpenBlueTooth.Height = 30 * scale;
            OpenBlueTooth.FontSize = 14 * scale;
            if (seachVM != null)
            {
                seachVM.BlueItemMargin = new Thickness(1 * scale, 1 * scale, 24 * scale, 1 * scale);
                seachVM.ItemContentGridHeight = 85 * scale;
                seachVM.ItemContentColumn1 = 56 * scale;
                seachVM.ItemContentColumn2 = 252 * scale;
                seachVM.ItemContentColumn3 = 100 * scale;
                seachVM.ImageSize = 50 * scale;
                seachVM.NameFontSize = 16 * scale;
                seachVM.NameMargin = new Thickness(10 * scale, 5 * scale, 0, 2 * scale);
                seachVM.LayoutMargin = new Thickness(10 * scale, 4 * scale, 0, 0);
                seachVM.ContentHeight = 22 * scale;
                seachVM.SmallIconMargin = new Thickness(0, 0, 5 * scale, 0);
                seachVM.SmallIconSize = 16 * scale;
                seachVM.RssiFontSize = 14 * scale;
                seachVM.ButtonHight = 36 * scale;
                seachVM.ButtonWidth = 85 * scale;
                seachVM.ScrollBarWidth = 8 * scale;
                seachVM.ScrollBarMargin = new Thickness(8 * scale, 0, 0, 0);
                seachVM.ScrollBarThumbWidth = 6 * scale;
                seachVM.ScrollBarThumbMargin = new Thickness(-2 * scale, 2 * scale, 2 * scale, 2 * scale);
                seachVM.ButtonNormalMargin = new Thickness(5 * scale, 0, 5 * scale, 0);
                seachVM.ButtonBigMargin = new Thickness(3 * scale, 0, 3 * scale, 0);
            }
        }

        /// <summary>
        /// 找到可见的搜索界面
        /// </summary>
        private static T GetFrameworkElementByName<T>(FrameworkElement referenceElement) where T : FrameworkElement
        {
            // Depth-first search of the visual tree for the first descendant whose exact type is
            // T; subclasses do not match, each visited child is written to debug output, and null
            // comes back when nothing matches.
            FrameworkElement child = null;
            for (Int32 i = 0; i < VisualTreeHelper.GetChildrenCount(referenceElement); i++)
            {
                child = VisualTreeHelper.GetChild(referenceElement, i) as FrameworkElement;
                System.Diagnostics.Debug.WriteLine(child);
                if (child != null && child.GetType() == typeof(T))
                {
                    break;
                }
                else if (child != null)
                {
                    child = GetFrameworkElementByName<T>(child);
                    if (child != null && child.GetType() == typeof(T))
                    {
                        break;
                    }
                }
            }
            return child as T;
        }

        /// <summary>
        /// Returns the primary screen width in units of 1920 divided by the system DPI factor: 3840
        /// wide at 150 percent gives 2 / 1.5 = 1.33, and 1920 at 100 percent gives 1. It also
        /// stores startBaseScale, appDpiScale, appDpiScaleByBase and resolutionScale along the way.
        /// Before the window has a presentation source, or on any error, it returns 1.
        /// </summary>
        public double GetWinScaleSize()
        {
            try
            {
                HwndSource hwndSource = (HwndSource)PresentationSource.FromVisual(this);//从当前窗体获取句柄，放在loaded之后执行
                if (hwndSource == null || hwndSource.CompositionTarget == null)
                {
                    return 1;
                }
                // M11 of the device transform is the horizontal DPI factor, for example 1.5 at 144
                // DPI.
                startBaseScale = hwndSource.CompositionTarget.TransformToDevice.M11;     // 系统DPI
                double DPI = WindowDPI.GetSystemDPI();
                IntPtr screenHandle = new WindowInteropHelper(this).Handle; //窗体句柄
                double dpiScale = WindowDPI.GetDpiForWindow(screenHandle); //应用程序DPI
                // 96 DPI is the 100 percent baseline, so 120 DPI gives 1.25.
                appDpiScale = dpiScale / 96.0;   //缩放
                appDpiScaleByBase = appDpiScale / startBaseScale;      //应用dpi缩放

                double res = System.Windows.Forms.Screen.PrimaryScreen.Bounds.Width;  //设置的分辨率
                resolutionScale = res / 1920.0;        //本机分辨单位
                double scalesize = resolutionScale / startBaseScale;  //应用程序根据DPI变化而变化的系数

                return scalesize;
            }
            catch (Exception e)
            {
                _logger.Error(e);
                return 1;
            }
        }
        

        /// <summary>
        /// Shows the tips panel while the pointer is over the info icon; MouseLeave hides it again.
        /// </summary>
        private void info_icon_MouseEnter(object sender, MouseEventArgs e)
        {
            if (TipsLayout.Visibility == Visibility.Collapsed)
            {
                TipsLayout.Visibility = Visibility.Visible;
            }
        }

        private void info_icon_MouseLeave(object sender, MouseEventArgs e)
        {
            if (TipsLayout.Visibility == Visibility.Visible)
            {
                TipsLayout.Visibility = Visibility.Collapsed;
            }
        }
    }
}
