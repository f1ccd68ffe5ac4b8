/*
 * Holds the bindable state for a WPF screen that lists ShareEndUser entries for connection: the
 * list, the selected entry, connection and page flags, and the layout sizes and margins the view
 * binds to. Each property setter stores its value and then raises a change notification through
 * RaisePropertyChanged. A one-second DispatcherTimer, reset and started by CheckTimerStart and
 * stopped by CheckTimerStop, counts ticks while a connection is pending. Once the count reaches
 * 60, it clears the work state and asks AppManager to break the link. The last connection data is
 * read from the current user's registry in the constructor and written back by SaveLastBlueID
 * under the same key and value name.
 */
using Communication.Model;
using Microsoft.Win32;
using Newtonsoft.Json;
using NLog;
using System;
using System.Collections.ObjectModel;
using System.Windows;
using System.Windows.Threading;

namespace ZalreFen.League
{
    public class SearchDeviceViewModel : ViewModelBase
    {
        /// <summary>
        /// Shared by all instances. It records the timeout and each change of the reconnection
        /// flag.
        /// </summary>
        private static Logger _logger = LogManager.GetCurrentClassLogger();
        /// <summary>
        /// The collection that ResetUserState walks. Replacing it raises a ShareEndUsers
        /// notification, while adds and removes on the ObservableCollection raise their own
        /// collection notifications.
        /// </summary>
        private ObservableCollection<ShareEndUser> _ShareEndUsers;
        private ShareEndUser _SelectEndUser;
        //手机列表项间隔
        private Thickness _BlueItemMargin;
        /// <summary>
        /// Row grid height, three column widths and image size for a list item, each exposed
        /// through the property of the same name.
        /// </summary>
        private double _itemContentGridHeight;
        private double _itemContentColumn1;
        private double _itemContentColumn2;
        private double _itemContentColumn3;
        private double _imageSize;
        ///名称字体大小
        private double _NameFontSize;
        //名称margin
        private Thickness _NameMargin;
        //选择框版式margin（左右间隔）
        private Thickness _LayoutMargin;
        ///手机列表项高度
        private double _contentHeight;
        //小图标margin
        private Thickness _SmallIconMargin;
        //小图标大小
        private double _SmallIconSize;
        //强度字体大小
        private double _RssiFontSize;
        //按钮高度
        private double _ButtonHight;
        //按钮宽度
        private double _ButtonWidth;
        //滚动条宽度
        private double _ScrollBarWidth;
        //滚动条margin
        private Thickness _ScrollBarMargin;
        //滚动条滑块宽度
        private double _ScrollBarThumbWidth;
        //滚动条滑块margin
        private Thickness _ScrollBarThumbMargin;
        //正常字体下按钮的margin
        private Thickness _ButtonNormalMargin;
        //Refresh按钮margin
        private Thickness _ButtonBigMargin;
        /// <summary>
        /// Raised only by UpdateWindow. With no subscribers, nothing happens.
        /// </summary>
        public event UpdateSource UpdateSourceEvent;
        /// <summary>
        /// The registry key under the current user that the constructor reads and SaveLastBlueID
        /// writes. Changing this public field after construction affects later writes but not the
        /// value already loaded.
        /// </summary>
        public string KeyPath = @"Software\Evritra\ZalreFenEngine";
        #region 选中蓝牙结束计时
        private DispatcherTimer timer_out;
        /// <summary>
        /// Tick count since the last CheckTimerStart or CheckTimerStop. Both methods set it back to
        /// zero.
        /// </summary>
        private int timer = 0;
        /// <summary>
        /// Loaded in the constructor and replaced only by SaveLastBlueID, since the ConnetedData
        /// property has no setter.
        /// </summary>
        private string _ConnetedData;
        private int _connectingCount = 0;
        private bool _BlueToothStart = false;
        private bool _TipsWindowAction = false;
        private bool _IsShow = false;


        /// <summary>
        /// Runs on the dispatcher thread once a second while the timer is running. For example,
        /// after CheckTimerStart the count goes 1, 2 and so on, and the 60th tick meets the limit.
        /// </summary>
        private void Timer_out_Tick(object sender, EventArgs e)
        {
            timer++;

            // The timer is not stopped here, so ticks 61, 62 and later also pass this test until
            // CheckTimerStop or CheckTimerStart resets the count.
            if (timer >= 60)
            {
                // BeginInvoke queues the timeout work on the application dispatcher and returns at
                // once, so the tick handler does not wait for BreakLink.
                Application.Current.Dispatcher.BeginInvoke(new Action(() =>
                {
                    _logger.Info($"zhj 连接超过60s，超时");
                    // The work state is set to None first, and then BreakLink is called with true.
                    TransStateHolder.Instance.WorkState = EmWorkState.None;
                    AppManager.Instance.BreakLink(true);
                }));
            }
        }
        /// <summary>
        /// Zeroing the count before Start gives each connection attempt a fresh 60-tick window,
        /// even if an earlier attempt left the count high.
        /// </summary>
        public void CheckTimerStart()
        {
            if (timer_out != null)
            {
                timer = 0;
                timer_out.Start();
            }
        }
        /// <summary>
        /// Stops the timer before zeroing the count, so no further tick can add to it after the
        /// reset.
        /// </summary>
        public void CheckTimerStop()
        {
            if (timer_out != null)
            {
                timer_out.Stop();
                timer = 0;
            }
        }
        #endregion
        public SearchDeviceViewModel()
        {
            #region 选中蓝牙结束计时 添加Timer
            // Created in the constructor, so the timer belongs to the dispatcher of the thread
            // that builds the view model.
            timer_out = new System.Windows.Threading.DispatcherTimer();
            timer_out.Interval = TimeSpan.FromSeconds(1);
            // Removing the handler before adding it keeps Timer_out_Tick attached exactly once.
            timer_out.Tick -= Timer_out_Tick;
            timer_out.Tick += Timer_out_Tick;
            #endregion
            // A missing value or a null result becomes an empty string through the
            // null-conditional call and the coalesce, so ConnetedData is never null after
            // construction.
            _ConnetedData = RegeditReadHelper.GetCurrentUserRegValue(KeyPath, "ConnetedData", "", RegistryValueKind.String)?.ToString() ?? "";
        }
        public ObservableCollection<ShareEndUser> ShareEndUsers
        {
            get
            {
                return _ShareEndUsers;
            }
            set
            {
                _ShareEndUsers = value;
                RaisePropertyChanged(() => ShareEndUsers);
            }
        }
        public ShareEndUser SelectEndUser
        {
            get
            {
                return _SelectEndUser;
            }
            set
            {
                _SelectEndUser = value;
                RaisePropertyChanged(() => SelectEndUser);
            }
        }
        /// <summary>
        /// This is a separate counter from the tick count and is not changed anywhere inside this
        /// class except through this setter.
        /// </summary>
        public int ConnectingCount
        {
            get
            {
                return _connectingCount;
            }
            set
            {
                _connectingCount = value;
                RaisePropertyChanged(() => ConnectingCount);
            }
        }
        public bool BlueToothStart
        {
            get
            {
                return _BlueToothStart;
            }
            set
            {
                _BlueToothStart = value;
                RaisePropertyChanged(() => BlueToothStart);
            }
        }
        public bool TipsWindowAction
        {
            get
            {
                return _TipsWindowAction;
            }
            set
            {
                _TipsWindowAction = value;
                RaisePropertyChanged(() => TipsWindowAction);
            }
        }
        public bool IsShow
        {
            get
            {
                return _IsShow;
            }
            set
            {
                _IsShow = value;
                RaisePropertyChanged(() => IsShow);
            }
        }
        public string ConnetedData
        {
            get
            {
                return _ConnetedData;
            }
        }
        /// <summary>
        /// Does nothing unless an entry is selected. It then copies AppManager's latest connection
        /// data into the field and persists it to the same value the constructor reads, so the next
        /// instance starts with it.
        /// </summary>
        public void SaveLastBlueID()
        {
            if (SelectEndUser != null)
            {
                _ConnetedData = AppManager.Instance.lastestConnetedData;

                RegeditReadHelper.SetOrCreateCurrentUser(KeyPath, "ConnetedData", ConnetedData, RegistryValueKind.String);
            }
        }
        /// <summary>
        /// Like the other flags here, it starts false and only changes through its setter.
        /// </summary>
        private bool m_VersionError = false;
        public bool VersionError
        {
            get { return m_VersionError; }
            set
            {
                m_VersionError = value;
                RaisePropertyChanged(() => VersionError);
            }
        }
        private bool _IsWiFiStart = false;
        public bool IsWiFiStart
        {
            get { return _IsWiFiStart; }
            set
            {
                _IsWiFiStart = value;
                RaisePropertyChanged(() => IsWiFiStart);
            }
        }
        /// <summary>
        /// Starts at 14.0, while the other layout sizes and margins start at their defaults until a
        /// caller assigns them.
        /// </summary>
        private double _TipsFontSize = 14.0;
        public double TipsFontSize
        {
            get
            {
                return _TipsFontSize;
            }
            set
            {
                _TipsFontSize = value;
                RaisePropertyChanged(() => TipsFontSize);
            }
        }
        /// <summary>
        /// Starts true, so refreshing is enabled until something sets it false.
        /// </summary>
        private bool _EnableRefresh = true;
        public bool EnableRefresh
        {
            get
            {
                return _EnableRefresh;
            }
            set
            {
                _EnableRefresh = value;
                RaisePropertyChanged(() => EnableRefresh);
            }
        }
        private bool _Reconnection = false;
        public bool Reconnection
        {
            get
            {
                return _Reconnection;
            }
            set
            {
                // Logged before the assignment so that the line shows both the old and new value,
                // for example "false->true".
                _logger.Debug($"重连界面: reconn: {_Reconnection}->{value}");
                _Reconnection = value;
                RaisePropertyChanged(() => Reconnection);
            }
        }
        private bool _IsHomePage = false;
        public bool IsHomePage
        {
            get
            {
                return _IsHomePage;
            }
            set
            {
                _IsHomePage = value;
                RaisePropertyChanged(() => IsHomePage);
            }
        }
        /// <summary>
        /// IsCancel and IsClickRefresh are plain fields without change notification, so bindings do
        /// not update when they change.
        /// </summary>
        public bool IsCancel = false;
        public bool IsClickRefresh = false;
        /// <summary>
        /// All layout properties below store the value without comparing it to the old one, so
        /// every assignment raises a notification even when the value is unchanged.
        /// </summary>
        public Thickness BlueItemMargin
        {
            get
            {
                return _BlueItemMargin;
            }
            set
            {
                _BlueItemMargin = value;
                RaisePropertyChanged(() => BlueItemMargin);
            }
        }

        public double ItemContentGridHeight
        {
            get
            {
                return _itemContentGridHeight;
            }
            set
            {
                _itemContentGridHeight = value;
                RaisePropertyChanged(() => ItemContentGridHeight);
            }
        }
        public double ItemContentColumn1
        {
            get
            {
                return _itemContentColumn1;
            }
            set
            {
                _itemContentColumn1 = value;
                RaisePropertyChanged(() => ItemContentColumn1);
            }
        }
        public double ItemContentColumn2
        {
            get
            {
                return _itemContentColumn2;
            }
            set
            {
                _itemContentColumn2 = value;
                RaisePropertyChanged(() => ItemContentColumn2);
            }
        }
        public double ItemContentColumn3
        {
            get
            {
                return _itemContentColumn3;
            }
            set
            {
                _itemContentColumn3 = value;
                RaisePropertyChanged(() => ItemContentColumn3);
            }
        }
        public double ImageSize
        {
            get
            {
                return _imageSize;
            }
            set
            {
                _imageSize = value;
                RaisePropertyChanged(() => ImageSize);
            }
        }
        public double NameFontSize
        {
            get
            {
                return _NameFontSize;
            }
            set
            {
                _NameFontSize = value;
                RaisePropertyChanged(() => NameFontSize);
            }
        }
        public Thickness NameMargin
        {
            get
            {
                return _NameMargin;
            }
            set
            {
                _NameMargin = value;
                RaisePropertyChanged(() => NameMargin);
            }
        }
        public Thickness LayoutMargin
        {
            get
            {
                return _LayoutMargin;
            }
            set
            {
                _LayoutMargin = value;
                RaisePropertyChanged(() => LayoutMargin);
            }
        }
        /// <summary>
        /// Backs the list item height noted on its field.
        /// </summary>
        public double ContentHeight
        {
            get
            {
                return _contentHeight;
            }
            set
            {
                _contentHeight = value;
                RaisePropertyChanged(() => ContentHeight);
            }
        }
        public Thickness SmallIconMargin
        {
            get
            {
                return _SmallIconMargin;
            }
            set
            {
                _SmallIconMargin = value;
                RaisePropertyChanged(() => SmallIconMargin);
            }
        }
        public double SmallIconSize
        {
            get
            {
                return _SmallIconSize;
            }
            set
            {
                _SmallIconSize = value;
                RaisePropertyChanged(() => SmallIconSize);
            }
        }
        public double RssiFontSize
        {
            get
            {
                return _RssiFontSize;
            }
            set
            {
                _RssiFontSize = value;
                RaisePropertyChanged(() => RssiFontSize);
            }
        }
        /// <summary>
        /// The name is spelled ButtonHight, and bindings must use that exact spelling.
        /// </summary>
        public double ButtonHight
        {
            get
            {
                return _ButtonHight;
            }
            set
            {
                _ButtonHight = value;
                RaisePropertyChanged(() => ButtonHight);
            }
        }
        public double ButtonWidth
        {
            get
            {
                return _ButtonWidth;
            }
            set
            {
                _ButtonWidth = value;
                RaisePropertyChanged(() => ButtonWidth);
            }
        }
        /// <summary>
        /// Scroll bar and thumb sizes and margins, set by the owner and read by the view through
        /// bindings.
        /// </summary>
        public double ScrollBarWidth
        {
            get
            {
                return _ScrollBarWidth;
            }
            set
            {
                _ScrollBarWidth = value;
                RaisePropertyChanged(() => ScrollBarWidth);
            }
        }
        public Thickness ScrollBarMargin
        {
            get
            {
                return _ScrollBarMargin;
            }
            set
            {
                _ScrollBarMargin = value;
                RaisePropertyChanged(() => ScrollBarMargin);
            }
        }
        public double ScrollBarThumbWidth
        {
            get
            {
                return _ScrollBarThumbWidth;
            }
            set
            {
                _ScrollBarThumbWidth = value;
                RaisePropertyChanged(() => ScrollBarThumbWidth);
            }
        }
        public Thickness ScrollBarThumbMargin
        {
            get
            {
                return _ScrollBarThumbMargin;
            }
            set
            {
                _ScrollBarThumbMargin = value;
                RaisePropertyChanged(() => ScrollBarThumbMargin);
            }
        }
        /// <summary>
        /// ButtonNormalMargin and ButtonBigMargin are two separate margins, described by their
        /// field comments as the normal-font button margin and the Refresh button margin.
        /// </summary>
        public Thickness ButtonNormalMargin
        {
            get
            {
                return _ButtonNormalMargin;
            }
            set
            {
                _ButtonNormalMargin = value;
                RaisePropertyChanged(() => ButtonNormalMargin);
            }
        }
        public Thickness ButtonBigMargin
        {
            get
            {
                return _ButtonBigMargin;
            }
            set
            {
                _ButtonBigMargin = value;
                RaisePropertyChanged(() => ButtonBigMargin);
            }
        }

        /// <summary>
        /// 自动选择手机
        /// </summary>
        /// <returns></returns>
        private ShareEndUser Phone_SelectBest()
        {
            ShareEndUser temp_shareEndUser = null;

            return temp_shareEndUser;
        }
        /// <summary>
        /// Requires ShareEndUsers to be set, because iterating a null collection throws. Each entry
        /// with IsUSBAuth true becomes Authenticated_Unapproved, and every other entry becomes
        /// Unauthentication.
        /// </summary>
        public void ResetUserState()
        {
            foreach (ShareEndUser user in ShareEndUsers)
            {
                if (user.IsUSBAuth)
                {
                    user.UserState = EmUserUIState.Authenticated_Unapproved;
                }
                else
                    user.UserState = EmUserUIState.Unauthentication;
            }
        }
        /// <summary>
        /// Lets outside code ask listeners to refresh without access to the event itself. The
        /// null-conditional invoke makes this a no-op when nobody has subscribed.
        /// </summary>
        public void UpdateWindow()
        {
            UpdateSourceEvent?.Invoke();
        }

        internal void OnDeviceListChanged(ShareEndUser user, bool isAdd)
        {
        }
    }
}
