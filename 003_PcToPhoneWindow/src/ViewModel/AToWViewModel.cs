using Communication;
using Communication.Common;
using Communication.Model;
using Newtonsoft.Json.Linq;
using NLog;
using PcToPhoneWindow.Common;
using PcToPhoneWindow.View;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Data;
using System.Windows.Input;

namespace PcToPhoneWindow.ViewModel
{
    /// <summary>
    /// The main program's view model (AppManager.MainViewModel, DataContext of AToWView and
    /// FullScreenBar). It holds the connection state and the selected phone, the visible page and
    /// the panel switches, the phone picture's place, and drives the native mirroring bridge:
    /// its callback turns the bridge's reports into connection states and layout changes.
    /// </summary>
    public class AToWViewModel : ViewModelBase
    {
        private static Logger _logger = LogManager.GetCurrentClassLogger();

        public event ConnectWindow VMConnectWindow;
        public event ShowTrayMenu VMShowTrayMenu;
        public event HotKeyClick VMHotKeyClick;

        /// <summary>Where the phone picture should go on the screen, in pixels.</summary>
        public RectN PhoneDesireRect_S;
        /// <summary>Where the main window should go, in WPF units.</summary>
        public RectD WndDesireRect;

        /// <summary>Held here so the native side's callback is never collected.</summary>
        private WraperAPI.fp_scr_callback scrCallback;
        /// <summary>Pages entered on top of the base page (home, or the phone picture while connected).</summary>
        private readonly List<EmBusinessPage> pageStack = new List<EmBusinessPage>();

        public AToWViewModel()
        {
            TestStatus = new TestStatus();
            SettingVM = new SettingViewModel();
            ViewSettings = new ViewSetting();
            LoginVM = new LoginViewModel();
            LoginVM.ShareEndUsers = AppManager.Instance.GetDeviceList();
            DebugHelpVM = new DebugHelpViewModel();
            TransferInfoList = CommunicationLayer.Instance.GetTransferList();
            // Transfers are also registered on pool threads: the list's bindings take those
            // changes, reading it under the lock they are made under.
            BindingOperations.EnableCollectionSynchronization(TransferInfoList, ((ICollection)TransferInfoList).SyncRoot);
            CurrentTransferInfoList = new List<string>();
            QuitFullScreenBtnCommand = new CommandBase(QuitFullScreenMode);
        }

        #region view models and settings
        public TestStatus TestStatus { get; }
        public SettingViewModel SettingVM { get; }
        public ViewSetting ViewSettings { get; }
        public LoginViewModel LoginVM { get; }
        /// <summary>DataContext of the USB-debugging help page.</summary>
        public DebugHelpViewModel DebugHelpVM { get; }

        public string KeyPath
        {
            get { return AppManager.Instance._KeyPath; }
        }

        /// <summary>Day ("yyyy-MM-dd") the "phone found" tip was last dealt with; it shows once a day.</summary>
        public string ShowAToWTips
        {
            get { return (string)RegeditReadHelper.GetCurrentUserRegValue(KeyPath, "ShowAToWTips", string.Empty, Microsoft.Win32.RegistryValueKind.String); }
        }

        /// <summary>Name of the phone connected last; it is preferred when several are found.</summary>
        public string AToWLastBlue
        {
            get { return (string)RegeditReadHelper.GetCurrentUserRegValue(KeyPath, "AToWLastBlue", string.Empty, Microsoft.Win32.RegistryValueKind.String); }
            set { RegeditReadHelper.SetOrCreateCurrentUser(KeyPath, "AToWLastBlue", value ?? string.Empty, Microsoft.Win32.RegistryValueKind.String); }
        }

        /// <summary>Marks today's tip as dealt with.</summary>
        public void SetRegeditValue()
        {
            RegeditReadHelper.SetOrCreateCurrentUser(KeyPath, "ShowAToWTips", DateTime.Now.ToString("yyyy-MM-dd"), Microsoft.Win32.RegistryValueKind.String);
        }
        #endregion

        #region connection
        private ShareEndUser _SelectEndUser;
        private bool _IsConnect;
        private bool _IsConnectIPhone;
        private bool _IPhoneChecked;

        /// <summary>The phone being connected or connected.</summary>
        public ShareEndUser SelectEndUser
        {
            get { return _SelectEndUser; }
            set { _SelectEndUser = value; RaisePropertyChanged(nameof(SelectEndUser)); }
        }

        /// <summary>A phone is mirrored; a change is reported through VMConnectWindow.</summary>
        public bool IsConnect
        {
            get { return _IsConnect; }
            set
            {
                bool changed = _IsConnect != value;
                _IsConnect = value;
                RaisePropertyChanged(nameof(IsConnect));
                if (changed)
                {
                    VMConnectWindow?.Invoke(value);
                }
            }
        }

        /// <summary>The second-platform server runs.</summary>
        public bool IsConnectIPhone
        {
            get { return _IsConnectIPhone; }
            set { _IsConnectIPhone = value; RaisePropertyChanged(nameof(IsConnectIPhone)); }
        }

        /// <summary>The second-platform page is chosen.</summary>
        public bool IPhoneChecked
        {
            get { return _IPhoneChecked; }
            set { _IPhoneChecked = value; RaisePropertyChanged(nameof(IPhoneChecked)); }
        }

        public void ConnectingClick(ShareEndUser user, bool isRetry)
        {
            if (user == null)
            {
                return;
            }
            _logger.Info($"connect {user} retry={isRetry}");
            _ = AppManager.Instance.Connect(user, isRetry);
        }

        /// <summary>
        /// true: tries the lost phone again; returns whether an attempt started. false: gives
        /// the reconnection up and returns to the phone list.
        /// </summary>
        public bool ReconnectionClick(bool retry)
        {
            if (retry)
            {
                if (SelectEndUser == null || IsConnect)
                {
                    return false;
                }
                ConnectingClick(SelectEndUser, true);
                return true;
            }
            LoginVM.Reconnection = false;
            if (!IsConnect)
            {
                SelectEndUser = null;
                LoginVM.UpdateMainUI();
            }
            return false;
        }

        /// <summary>
        /// Ends the connection. isFailed: it failed or dropped; the phone keeps the state the
        /// failure gave it, and a connection that had been up and was not ended by the user
        /// goes to the reconnection page.
        /// </summary>
        public void BreakLink(bool isFailed = false)
        {
            RunOnUI(() => DoBreakLink(isFailed));
        }

        private void DoBreakLink(bool isFailed)
        {
            ShareEndUser user = SelectEndUser;
            ConnectSession session = AppManager.Instance.CurrentSession;
            bool wasConnected = IsConnect;
            bool reconnect = isFailed && user != null && session != null && session.HasConnected && !session.IsUIActiveClickBreak;
            _logger.Info($"BreakLink failed={isFailed} reconnect={reconnect} user={user} session={session}");

            AndroidWatcher.GetInstance().Stop();
            DelayWorker.CancelInvoke(new Action(ChecTimeTask));
            AppManager.Instance.ScreenOff_StopTimer();
            LoginVM.StopKeyMapTimer();
            if (AppManager.Instance.Device_ConnState != EmSDLConnState.None && AppManager.Instance.Device_ConnState != EmSDLConnState.Disconnected)
            {
                string device = string.Empty;
                WraperAPI.scr_do_action(AppManager.Instance.MainViewHandle, (int)ScrAcitonType.SCR_ACTION_QUIT, string.Empty, ref device);
            }
            AppManager.Instance.Device_ConnState = EmSDLConnState.Disconnected;
            if (user != null)
            {
                AppManager.Instance.DisConnect(user);
            }
            if (session != null && session.ConnState != EmSessionState.ConnectFailed && session.ConnState != EmSessionState.AuthFailed)
            {
                session.SetEnd();
            }
            if (IsConnectIPhone)
            {
                IPhoneWraper.Instance.StopServer();
                IsConnectIPhone = false;
                IPhoneChecked = false;
            }
            if (wasConnected)
            {
                AppManager.Instance.KeepScreen(false);
                ResetMouseSpeed();
            }

            PhoneHandle = IntPtr.Zero;
            OpenKeyMapUI = false;
            KeyMapChecked = false;
            IsOpenKeyMapModel = false;
            ShowFileManager = false;
            ShowTransFile = false;
            IsShowBackground_Screenshots = false;
            IsConnect = false;
            pageStack.Clear();
            CurrentPage = BasePage();

            if (user != null && !isFailed)
            {
                user.UserState = user.EmChannelType == EmChannelType.USB
                    ? (user.IsUSBAuth ? EmUserUIState.UsbAuthorized : EmUserUIState.NoAuthorize)
                    : EmUserUIState.Default;
            }
            SelectEndUser = reconnect ? user : null;
            LoginVM.Reconnection = reconnect;
            LoginVM.EnableRefresh = true;
            AppManager.Instance.FileManagerControl?.ClearData();
            if (LoginVM.ShareEndUsers != null)
            {
                LoginVM.UpdateMainUI();
            }
        }

        /// <summary>
        /// Registers the callback of the mirroring bridge chosen by AppManager.DeviceConnWay.
        /// </summary>
        public void Device_RegistCallback()
        {
            if (scrCallback == null)
            {
                scrCallback = OnScrCallback;
            }
            uint result = WraperAPI.scr_initalize(scrCallback);
            _logger.Info($"scr_initalize {AppManager.Instance.DeviceConnWay} = {result}");
        }

        /// <summary>Runs on the bridge's thread; the work goes to the UI thread.</summary>
        private int OnScrCallback(IntPtr handle, int category, string content, string response)
        {
            _logger.Debug($"scr callback {category} {handle} {content}");
            RunOnUI(() => OnScrReport(handle, (CategoryType)category, content));
            return 0;
        }

        private void OnScrReport(IntPtr handle, CategoryType category, string content)
        {
            switch (category)
            {
                case CategoryType.SCR_CATEGORY_CONNECT_OK:
                    OnConnectSucceeded();
                    break;
                case CategoryType.SCR_CATEGORY_FAILED:
                    _logger.Warn($"mirror failed: {content}");
                    AppManager.Instance.Device_ConnState = EmSDLConnState.ConnectedFailed;
                    AppManager.Instance.CurrentSession?.SetConnectFailed();
                    if (SelectEndUser != null && !IsConnect)
                    {
                        SelectEndUser.UserState = EmUserUIState.BlueFailedUnknow;
                    }
                    DoBreakLink(true);
                    break;
                case CategoryType.SCR_CATEGORY_WINDOW_CREATED:
                    PhoneHandle = handle;
                    AppManager.Instance.MainView?.PhoneSetParent();
                    break;
                case CategoryType.SCR_CATEGORY_WINDOW_SIZECHANGED:
                    ReLayoutDisire(ReadSize(content));
                    ReLayoutCheck();
                    break;
                case CategoryType.SCR_CATEGORY_FIRST_FRAME:
                    IsShowBackground_Screenshots = false;
                    break;
                case CategoryType.SCR_CATEGORY_FULLSCREEN:
                    AppManager.Instance.LayoutSwitch(EmLayoutMode.FullScreen);
                    FullScreenBar.GetInstance().ShowBar();
                    break;
                case CategoryType.SCR_CATEGORY_QUIT_FULLSCREEN:
                    OnQuitFullScreen();
                    break;
                case CategoryType.SCR_CATEGORY_ESC_ACTION:
                    if (AppManager.Instance.LayoutMode == EmLayoutMode.FullScreen)
                    {
                        QuitFullScreenMode();
                    }
                    break;
                case CategoryType.SCR_CATEGORY_FILE_DRAG_BEGIN:
                case CategoryType.SCR_CATEGORY_FILE_DRAG_OVER:
                    AppManager.Instance.MainView?.Do_Drag_Enter(ReadFiles(content));
                    break;
                case CategoryType.SCR_CATEGORY_FILE_DRAG_LEAVE:
                    AppManager.Instance.MainView?.Do_Drag_Leave();
                    break;
                case CategoryType.SCR_CATEGORY_FILE_DRAG_DROP:
                    AppManager.Instance.MainView?.Do_Drop_Data(ReadFiles(content));
                    break;
                case CategoryType.SCR_CATEGORY_RESET_MOUSE_SPEED_ACTION:
                    ResetMouseSpeed();
                    break;
                case CategoryType.SCR_CATEGORY_START_SDL_QUIT:
                case CategoryType.SCR_CATEGORY_ALTF4_QUIT:
                    if (IsConnect || AppManager.Instance.Device_ConnState == EmSDLConnState.Connecting)
                    {
                        DoBreakLink(true);
                    }
                    break;
                default:
                    break;
            }
        }

        private void OnConnectSucceeded()
        {
            ConnectSession session = AppManager.Instance.CurrentSession;
            session?.SetConnected();
            AppManager.Instance.Device_ConnState = EmSDLConnState.Connected;
            IsConnect = true;
            LoginVM.Reconnection = false;
            LoginVM.EnableRefresh = true;
            if (SelectEndUser != null)
            {
                bool isUsb = AppManager.Instance.DeviceConnWay == EmDeviceConnWay.USBLine;
                SelectEndUser.UserState = isUsb ? EmUserUIState.Connected_USB : EmUserUIState.Connected;
                AToWLastBlue = SelectEndUser.UserName;
                if (isUsb)
                {
                    AppManager.Instance.InsertPhoneInfo(SelectEndUser.DeviceId);
                    DelayWorker.DelayInvoke(AndroidWatcher.TIME_INTER, new Action(ChecTimeTask));
                }
            }
            pageStack.Clear();
            CurrentPage = BasePage();
            ConnectTimeHelper.Instance.SaveTime(ConnectType.CreateTime);
            AppManager.Instance.KeepScreen(true);
            LoginVM.StartKeyMapTimer();
            AppManager.Instance.FileManagerControl?.ShowOrHide(true);
            ReLayoutDisire();
            ReLayoutCheck();
            _logger.Info($"connected {session}");
        }

        /// <summary>The phone did not answer within ConnectSession.CONNECTING_TIMEOUT.</summary>
        public void OnSessionConnectTimeOut(string deviceId)
        {
            RunOnUI(() =>
            {
                ConnectSession session = AppManager.Instance.CurrentSession;
                if (session == null || session.DeviceId != deviceId || session.ConnState != EmSessionState.Connecting)
                {
                    return;
                }
                _logger.Warn($"connect timeout {session}");
                if (SelectEndUser != null)
                {
                    SelectEndUser.UserState = EmUserUIState.BLUEANSWERTIMEOUT;
                }
                session.SetConnectFailed();
                DoBreakLink(true);
            });
        }

        /// <summary>The time chosen in SettingVM.RatesScreenControl has passed since connecting: the phone screen goes off.</summary>
        public void OnSessionAfterConned10(string deviceId)
        {
            RunOnUI(() =>
            {
                ConnectSession session = AppManager.Instance.CurrentSession;
                if (IsConnect && session != null && session.DeviceId == deviceId)
                {
                    AppManager.Instance.SetAutoCloseScreen();
                }
            });
        }

        /// <summary>Stops the pending phone screen-off.</summary>
        public void StopTimeout()
        {
            AppManager.Instance.ScreenOff_StopTimer();
        }

        /// <summary>Starts watching the phone's screen and lock state over adb (which also keeps its screen on).</summary>
        public void ChecTimeTask()
        {
            if (IsConnect && SelectEndUser != null && AppManager.Instance.DeviceConnWay == EmDeviceConnWay.USBLine)
            {
                AndroidWatcher.GetInstance().Start(SelectEndUser.DeviceId);
            }
        }

        /// <summary>Stops watching the phone, so its screen may go off.</summary>
        public void CloseTouchwatche()
        {
            AndroidWatcher.GetInstance().Stop();
        }

        /// <summary>The phone's screen or lock state changed.</summary>
        public void OnAppWatchSwitch(AndroidSnap snap)
        {
            _logger.Info($"phone lock={snap.IsLock} light={snap.IsScreenLight}");
            if (!snap.RequestIsLockScreen())
            {
                AppManager.Instance.IsNotClickOutScreen = true;
            }
        }

        /// <summary>A phone came or went on the radio (Bluetooth) list.</summary>
        public void OnDeviceListChanged(ShareEndUser user, bool isAdd)
        {
            if (!IsConnect)
            {
                RunOnUI(() => LoginVM.OnDeviceListChanged(user, isAdd));
            }
        }
        #endregion

        #region pages and panels
        private EmBusinessPage _CurrentPage = EmBusinessPage.Home;
        private bool _ShowSetting;
        private bool _ShowFileManager;
        private bool _ShowTransFile;
        private bool _ShowFileTransEachOther;
        private bool _ShowDebugHelp;

        public EmBusinessPage CurrentPage
        {
            get { return _CurrentPage; }
            private set { _CurrentPage = value; RaisePropertyChanged(nameof(CurrentPage)); }
        }

        public bool ShowSetting
        {
            get { return _ShowSetting; }
            set { _ShowSetting = value; RaisePropertyChanged(nameof(ShowSetting)); }
        }

        public bool ShowFileManager
        {
            get { return _ShowFileManager; }
            set { _ShowFileManager = value; RaisePropertyChanged(nameof(ShowFileManager)); }
        }

        public bool ShowTransFile
        {
            get { return _ShowTransFile; }
            set { _ShowTransFile = value; RaisePropertyChanged(nameof(ShowTransFile)); }
        }

        public bool ShowFileTransEachOther
        {
            get { return _ShowFileTransEachOther; }
            set { _ShowFileTransEachOther = value; RaisePropertyChanged(nameof(ShowFileTransEachOther)); }
        }

        public bool ShowDebugHelp
        {
            get { return _ShowDebugHelp; }
            set { _ShowDebugHelp = value; RaisePropertyChanged(nameof(ShowDebugHelp)); }
        }

        /// <summary>
        /// Enters (true) or leaves (false) a page shown over the current one. Leaving the key-map
        /// pages also closes them.
        /// </summary>
        public void NavigatePage(EmBusinessPage page, bool isEnter)
        {
            if (!isEnter && page == EmBusinessPage.KeyMap)
            {
                if (AppManager.Instance.LayoutMode == EmLayoutMode.FullScreen)
                {
                    quitFullScreenKeyMapUI(false);
                }
                else
                {
                    QuitCommonKeyMapUI(false);
                }
                return;
            }
            if (!isEnter && page == EmBusinessPage.KeyMapToast)
            {
                if (AppManager.Instance.LayoutMode == EmLayoutMode.FullScreen)
                {
                    quitFullScreenKeyMapUI(true);
                }
                else
                {
                    ShowKeyMapToastUI(false, false);
                }
                return;
            }
            SetPage(page, isEnter);
        }

        private void SetPage(EmBusinessPage page, bool isEnter)
        {
            pageStack.Remove(page);
            if (isEnter)
            {
                pageStack.Add(page);
            }
            CurrentPage = pageStack.Count > 0 ? pageStack[pageStack.Count - 1] : BasePage();
        }

        private EmBusinessPage BasePage()
        {
            if (!IsConnect)
            {
                return EmBusinessPage.Home;
            }
            return IsConnectIPhone ? EmBusinessPage.IPhone : EmBusinessPage.Scrcpy;
        }

        /// <summary>Applies ShowSetting.</summary>
        public void SettingClick()
        {
            SetPage(EmBusinessPage.Setting, ShowSetting);
            if (ShowSetting)
            {
                ShowFileManager = false;
                ShowTransFile = false;
            }
        }

        /// <summary>Opens the settings page, opening the main window when it is closed.</summary>
        public void ShowSettingControl()
        {
            if (AppManager.Instance.MainView == null)
            {
                AppManager.Instance.MainViewShoworCreate();
            }
            ShowSetting = true;
            SettingClick();
        }

        /// <summary>Applies ShowFileManager; showing it loads the phone's file list.</summary>
        public void FileManagerClick()
        {
            SetPage(EmBusinessPage.FileManager, ShowFileManager);
            if (ShowFileManager)
            {
                ShowSetting = false;
                ShowTransFile = false;
                AppManager.Instance.FileManagerControl?.ShowOrHide(false);
            }
        }

        /// <summary>Applies ShowTransFile; isClose closes the transfer list.</summary>
        public void TransFileClick(bool isClose)
        {
            if (isClose)
            {
                ShowTransFile = false;
            }
            SetPage(EmBusinessPage.FileTrans, ShowTransFile);
            if (ShowTransFile)
            {
                ShowSetting = false;
                ShowFileManager = false;
            }
            RefreshTransFileCount();
        }

        /// <summary>Opens the transfer list, opening the main window when it is closed.</summary>
        public void ShowTransFileControl()
        {
            if (AppManager.Instance.MainView == null)
            {
                AppManager.Instance.MainViewShoworCreate();
            }
            ShowTransFile = true;
            TransFileClick(false);
        }

        public void ShowDebugHelpUI(bool show)
        {
            ShowDebugHelp = show;
            DebugHelpVM.StartOrStopTimer(show);
            SetPage(EmBusinessPage.DebugHelp, show);
        }

        /// <summary>Shows the second-platform page when IPhoneChecked is set.</summary>
        public void IPhoneBtnClick()
        {
            ShowSetting = false;
            SetPage(EmBusinessPage.IPhone, IPhoneChecked);
        }
        #endregion

        #region transfers
        private int _TransFileCount;
        private bool _ShowRedDot;
        private bool _ToPC;

        /// <summary>Transfers between this PC and the phone over USB.</summary>
        public ObservableCollection<TransferInfo> TransferInfoList { get; }
        /// <summary>Names of the files of the transfer being started.</summary>
        public List<string> CurrentTransferInfoList { get; }

        public int TransFileCount
        {
            get { return _TransFileCount; }
            set { _TransFileCount = value; RaisePropertyChanged(nameof(TransFileCount)); }
        }

        public bool ShowRedDot
        {
            get { return _ShowRedDot; }
            set { _ShowRedDot = value; RaisePropertyChanged(nameof(ShowRedDot)); }
        }

        /// <summary>The transfer list shows the transfers to the PC (else those to the phone).</summary>
        public bool ToPC
        {
            get { return _ToPC; }
            set { _ToPC = value; RaisePropertyChanged(nameof(ToPC)); }
        }

        /// <summary>Counts the transfers that wait or run; the red dot shows while there are any.</summary>
        public void RefreshTransFileCount()
        {
            int count = TransferInfoList == null ? 0 : TransferInfoList.Count(t => t.TranState == EmTransState.TransReady || t.TranState == EmTransState.TransStart);
            TransFileCount = count;
            ShowRedDot = count > 0;
        }

        public bool HasDirectory(string[] files)
        {
            return files != null && files.Any(Directory.Exists);
        }
        #endregion

        #region key map
        private bool _IsOpenKeyMapModel;
        private bool _KeyMapChecked;
        private bool _OpenKeyMapUI;
        private bool _OpenIME;

        /// <summary>A key map runs on the phone.</summary>
        public bool IsOpenKeyMapModel
        {
            get { return _IsOpenKeyMapModel; }
            set { _IsOpenKeyMapModel = value; RaisePropertyChanged(nameof(IsOpenKeyMapModel)); }
        }

        /// <summary>The key-map button is on.</summary>
        public bool KeyMapChecked
        {
            get { return _KeyMapChecked; }
            set { _KeyMapChecked = value; RaisePropertyChanged(nameof(KeyMapChecked)); }
        }

        /// <summary>The key-map panel of the main window shows.</summary>
        public bool OpenKeyMapUI
        {
            get { return _OpenKeyMapUI; }
            set { _OpenKeyMapUI = value; RaisePropertyChanged(nameof(OpenKeyMapUI)); }
        }

        /// <summary>Typing goes to the input window (IME) rather than straight to the phone.</summary>
        public bool OpenIME
        {
            get { return _OpenIME; }
            set { _OpenIME = value; RaisePropertyChanged(nameof(OpenIME)); }
        }

        /// <summary>
        /// Shows the key map over the phone picture: isFirst shows the keys only, otherwise the
        /// editor.
        /// </summary>
        public void IntoKeyMapUI(bool isFirst)
        {
            AppManager.Instance.KeyMapControl?.ShowKeyMapViewUI(isFirst);
            OpenKeyMapUI = true;
            KeyMapChecked = true;
            if (!isFirst)
            {
                IsShowBackground_Screenshots = true;
            }
            SetPage(EmBusinessPage.KeyMap, true);
        }

        /// <summary>Closes the key map of the main window; isDelete: after its layout was deleted.</summary>
        public void QuitCommonKeyMapUI(bool isDelete)
        {
            _logger.Info($"QuitCommonKeyMapUI delete={isDelete}");
            OpenKeyMapUI = false;
            KeyMapChecked = false;
            IsShowBackground_Screenshots = false;
            SetPage(EmBusinessPage.KeyMap, false);
            WindowsHelper.SetWindowToFront_PCM(PhoneHandle);
        }

        /// <summary>Shows or hides the key-map tip panel of the main window.</summary>
        public void ShowKeyMapToastUI(bool isShow, bool showMainUIToast, bool showFirstToast = false)
        {
            var toast = AppManager.Instance.ToastControl;
            if (toast != null)
            {
                toast.Visibility = isShow ? Visibility.Visible : Visibility.Hidden;
                if (isShow)
                {
                    toast.ShowMainToastUI(showMainUIToast, showFirstToast);
                }
            }
            SetPage(EmBusinessPage.KeyMapToast, isShow);
        }

        /// <summary>
        /// Full screen: isShowToast switches the tip panel, otherwise the key map, on or off.
        /// </summary>
        public void updateFullScreenKeyMapUI(bool isShowToast, bool showMainUIToast = true, bool showFirstToast = false)
        {
            FullScreenBar bar = FullScreenBar.GetInstance();
            bar.UpdateUI(isShowToast, showMainUIToast, showFirstToast);
            bool shown = bar.IsShow();
            SetPage(isShowToast ? EmBusinessPage.KeyMapToast : EmBusinessPage.KeyMap, shown);
            if (!isShowToast)
            {
                KeyMapChecked = shown;
            }
        }

        /// <summary>Full screen: closes the tip panel (true) or the key map (false).</summary>
        public void quitFullScreenKeyMapUI(bool isHideToast)
        {
            FullScreenBar.GetInstance().QuitUI(isHideToast);
            SetPage(isHideToast ? EmBusinessPage.KeyMapToast : EmBusinessPage.KeyMap, false);
            if (!isHideToast)
            {
                KeyMapChecked = false;
            }
        }

        /// <summary>Full screen: opens the key-map editor.</summary>
        public void intoKeyMapEdit()
        {
            FullScreenBar.GetInstance().IntoKeyMapEditModel();
            KeyMapChecked = true;
            SetPage(EmBusinessPage.KeyMap, true);
        }

        /// <summary>Full screen: closes every panel over the phone picture.</summary>
        public void quitFullScreen()
        {
            FullScreenBar.GetInstance().HideAll();
            KeyMapChecked = false;
            SetPage(EmBusinessPage.KeyMap, false);
            SetPage(EmBusinessPage.KeyMapToast, false);
        }

        public bool IsFullScreenKeyMapShow()
        {
            return AppManager.Instance.LayoutMode == EmLayoutMode.FullScreen && FullScreenBar.GetInstance().IsShow();
        }

        /// <summary>Puts back the mouse speed the PC had when the program started.</summary>
        public void ResetMouseSpeed()
        {
            int original = (int)RegeditReadHelper.GetCurrentUserRegValue(KeyPath, "OriginalMouseSpeed", 0);
            if (original > 0 && original != WindowsHelper.GetMouseSpeed())
            {
                WindowsHelper.SetMouseSpeed(original);
            }
        }

        /// <summary>Tells the bridge where typing goes (AppDefines.FocusExtraFlagsEx, EmInputFocus).</summary>
        public void SetInputWinFocus(int flag)
        {
            string device = string.Empty;
            WraperAPI.scr_do_action(AppManager.Instance.MainViewHandle, (int)ScrAcitonType.SCR_ACTION_SHOW_INPUT_WND, flag.ToString(), ref device);
        }
        #endregion

        #region window and layout
        private IntPtr _PhoneHandle;
        private bool _ViewTopMost;
        private bool _IsFolding;
        private bool _IsHorizontalScreen;
        private bool _IsShowBackground_Screenshots;
        private bool _ShowVolume;
        private bool _ShowTouchButton = true;
        private bool _HideWindow;
        private bool _ClickHotKey;
        private bool _BlueListVisibaly = true;
        private bool _FileManagerHaveException;
        private string _FoldingToolTipText = "收起";
        private ICommand _QuitFullScreenBtnCommand;

        /// <summary>Window of the phone picture, created by the bridge.</summary>
        public IntPtr PhoneHandle
        {
            get { return _PhoneHandle; }
            set { _PhoneHandle = value; RaisePropertyChanged(nameof(PhoneHandle)); }
        }

        /// <summary>Where the phone picture was last placed, in pixels.</summary>
        public int PhoneLeft { get; set; }
        public int PhoneTop { get; set; }
        public int PhoneWidth { get; set; }
        public int PhoneHeight { get; set; }

        /// <summary>The main window stays on top of others.</summary>
        public bool ViewTopMost
        {
            get { return _ViewTopMost; }
            set
            {
                _ViewTopMost = value;
                RaisePropertyChanged(nameof(ViewTopMost));
                AppManager.Instance.TopMostRefresh(value);
            }
        }

        /// <summary>The side bar is folded away.</summary>
        public bool IsFolding
        {
            get { return _IsFolding; }
            set { _IsFolding = value; RaisePropertyChanged(nameof(IsFolding)); }
        }

        public string FoldingToolTipText
        {
            get { return _FoldingToolTipText; }
            set { _FoldingToolTipText = value; RaisePropertyChanged(nameof(FoldingToolTipText)); }
        }

        /// <summary>The phone picture is landscape.</summary>
        public bool IsHorizontalScreen
        {
            get { return _IsHorizontalScreen; }
            set { _IsHorizontalScreen = value; RaisePropertyChanged(nameof(IsHorizontalScreen)); }
        }

        /// <summary>A still picture stands behind the phone window while it is hidden (dragging, editing).</summary>
        public bool IsShowBackground_Screenshots
        {
            get { return _IsShowBackground_Screenshots; }
            set { _IsShowBackground_Screenshots = value; RaisePropertyChanged(nameof(IsShowBackground_Screenshots)); }
        }

        public bool ShowVolume
        {
            get { return _ShowVolume; }
            set { _ShowVolume = value; RaisePropertyChanged(nameof(ShowVolume)); }
        }

        /// <summary>The phone's navigation buttons show under the picture.</summary>
        public bool ShowTouchButton
        {
            get { return _ShowTouchButton; }
            set { _ShowTouchButton = value; RaisePropertyChanged(nameof(ShowTouchButton)); }
        }

        /// <summary>The main window is slid to the screen edge.</summary>
        public bool HideWindow
        {
            get { return _HideWindow; }
            set { _HideWindow = value; RaisePropertyChanged(nameof(HideWindow)); }
        }

        /// <summary>The window was called by the show hot key; setting it plays the hot-key animation (VMHotKeyClick).</summary>
        public bool ClickHotKey
        {
            get { return _ClickHotKey; }
            set
            {
                _ClickHotKey = value;
                RaisePropertyChanged(nameof(ClickHotKey));
                if (value)
                {
                    VMHotKeyClick?.Invoke();
                }
            }
        }

        /// <summary>Phones found over Bluetooth are listed.</summary>
        public bool BlueListVisibaly
        {
            get { return _BlueListVisibaly; }
            set { _BlueListVisibaly = value; RaisePropertyChanged(nameof(BlueListVisibaly)); }
        }

        /// <summary>The phone's files could not be listed.</summary>
        public bool FileManagerHaveException
        {
            get { return _FileManagerHaveException; }
            set { _FileManagerHaveException = value; RaisePropertyChanged(nameof(FileManagerHaveException)); }
        }

        /// <summary>Leaves full screen (button of the full-screen bar, Esc).</summary>
        public ICommand QuitFullScreenBtnCommand
        {
            get { return _QuitFullScreenBtnCommand; }
            private set { _QuitFullScreenBtnCommand = value; }
        }

        private void QuitFullScreenMode()
        {
            string device = string.Empty;
            WraperAPI.scr_do_action(AppManager.Instance.MainViewHandle, (int)ScrAcitonType.SCR_ACTION_QUIT_FULL_SCREEN, string.Empty, ref device);
            OnQuitFullScreen();
        }

        private void OnQuitFullScreen()
        {
            if (AppManager.Instance.LayoutMode != EmLayoutMode.FullScreen)
            {
                return;
            }
            FullScreenBar.GetInstance().HideBar();
            SetPage(EmBusinessPage.KeyMap, false);
            SetPage(EmBusinessPage.KeyMapToast, false);
            AppManager.Instance.LayoutSwitch(IsHorizontalScreen ? EmLayoutMode.Horizontal : EmLayoutMode.Vertical);
            ReLayoutDisire();
            ReLayoutCheck();
        }

        /// <summary>
        /// Works out where the window and the phone picture go: from size (a System.Drawing.Size
        /// of the phone picture in pixels) or else from the size known last.
        /// </summary>
        public void ReLayoutDisire(object size = null)
        {
            var view = AppManager.Instance.MainView;
            if (view == null)
            {
                return;
            }
            int width = 0;
            int height = 0;
            if (size is System.Drawing.Size s)
            {
                width = s.Width;
                height = s.Height;
            }
            view.RelayoutCaleDesizeSize(width, height);
            if (PhoneDesireRect_S.Width > 0 && PhoneDesireRect_S.Height > 0)
            {
                IsHorizontalScreen = PhoneDesireRect_S.Width > PhoneDesireRect_S.Height;
            }
        }

        /// <summary>
        /// Moves the window and the phone picture to where ReLayoutDisire put them.
        /// </summary>
        public void ReLayoutCheck()
        {
            var view = AppManager.Instance.MainView;
            if (view == null || !IsConnect || AppManager.Instance.IsLayoutChanging || WndDesireRect.Width <= 0 || WndDesireRect.Height <= 0)
            {
                return;
            }
            if (AppManager.Instance.LayoutMode != EmLayoutMode.FullScreen && AppManager.Instance.LayoutMode != EmLayoutMode.EdgeHide)
            {
                view.Left = WndDesireRect.Left;
                view.Top = WndDesireRect.Top;
                view.Width = WndDesireRect.Width;
                view.Height = WndDesireRect.Height;
            }
            if (AppManager.Instance.IsScrcpyShowing())
            {
                view.RebuildSDL();
                AppManager.Instance.NeedRebuildSDL = false;
            }
        }

        /// <summary>Shows (true) or hides the phone window; changeVideo also pauses or resumes the phone's video.</summary>
        public void Device_SDLHideOrShow(bool hide, bool changeVideo)
        {
            if (PhoneHandle != IntPtr.Zero)
            {
                string device = string.Empty;
                int action = (int)(hide ? ScrAcitonType.SCR_ACTION_SET_WINDOW_HIDE : ScrAcitonType.SCR_ACTION_SET_WINDOW_SHOW);
                WraperAPI.scr_do_action(PhoneHandle, action, string.Empty, ref device);
            }
            if (changeVideo && IsConnect)
            {
                AppManager.Instance.ChangeVideoState(hide);
            }
        }

        /// <summary>The live phone picture is back, so the still picture behind it goes.</summary>
        public void GetPhoneBackground()
        {
            if (AppManager.Instance.IsScrcpyShowing())
            {
                IsShowBackground_Screenshots = false;
            }
        }

        /// <summary>Brings the window back from the screen edge.</summary>
        public void ExpandAnimation()
        {
            HideWindow = false;
            AppManager.Instance.MainView?.ExpandAnimation(false);
        }

        /// <summary>After the slide: the phone window follows the main window.</summary>
        public void EndAnimationSetWinState()
        {
            Device_SDLHideOrShow(HideWindow, true);
        }

        /// <summary>Restores (true) or minimizes the main window.</summary>
        public void ShowOrHideMainWin(bool show)
        {
            var view = AppManager.Instance.MainView;
            if (view == null)
            {
                if (show)
                {
                    AppManager.Instance.MainViewShoworCreate();
                }
                return;
            }
            if (show)
            {
                if (view.WindowState == WindowState.Minimized)
                {
                    view.WindowState = WindowState.Normal;
                }
                view.Activate();
            }
            else
            {
                view.WindowState = WindowState.Minimized;
            }
        }

        /// <summary>Opens the tray menu at p (screen pixels).</summary>
        public void ShowTrayMenuAt(System.Drawing.Point p)
        {
            VMShowTrayMenu?.Invoke(p);
        }

        public void DebugPrintFullState()
        {
            _logger.Debug($"state connect={IsConnect} page={CurrentPage} layout={AppManager.Instance.LayoutMode} sdl={AppManager.Instance.Device_ConnState} " +
                $"phone={PhoneHandle} rect={PhoneDesireRect_S} wnd={WndDesireRect} topmost={ViewTopMost} folding={IsFolding} session={AppManager.Instance.CurrentSession}");
        }
        #endregion

        private static System.Drawing.Size ReadSize(string content)
        {
            try
            {
                JObject size = JObject.Parse(content);
                return new System.Drawing.Size(size["width"].Value<int>(), size["height"].Value<int>());
            }
            catch (Exception ex)
            {
                _logger.Warn($"size not read from {content}: {ex.Message}");
                return System.Drawing.Size.Empty;
            }
        }

        /// <summary>Paths in a drag report are separated by '|', which no Windows path holds.</summary>
        private static string[] ReadFiles(string content)
        {
            return (content ?? string.Empty).Split(new[] { '|' }, StringSplitOptions.RemoveEmptyEntries);
        }

        private static void RunOnUI(Action action)
        {
            var dispatcher = Application.Current?.Dispatcher;
            if (dispatcher == null || dispatcher.CheckAccess())
            {
                action();
            }
            else
            {
                dispatcher.BeginInvoke(action);
            }
        }
    }
}
