using System;
using System.Collections.ObjectModel;
using System.Windows;
using Communication.Model;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using NLog;
using ZalreFen.League;
using ZalreFen.League.Wifi;

namespace ZalreFen
{
    /// <summary>
    /// Coordinates the League windows: the nearby-device list, the connection prompt and the link
    /// state they show. It sits in the ZalreFen namespace: the League classes (ZalreFen.League)
    /// find it by name, and a program that imports ZalreFen.League beside an AppManager of its own
    /// still sees only its own.
    /// </summary>
    public class AppManager
    {
        public enum EmPopUpType
        {
            POPUP_NORMAL,
            POPUP_CONNECT,
            POPUP_REFUSE,
            POPUP_FAIL,
            POPUP_QUIT,
        }

        /// <summary>
        /// Work area of the primary screen in WPF units; the League windows sit in its corner.
        /// </summary>
        public class WorkScreen
        {
            public double WorkAreaHeight => SystemParameters.WorkArea.Height;

            public double Width => SystemParameters.PrimaryScreenWidth;
        }

        private static NLog.Logger _logger = LogManager.GetCurrentClassLogger();
        private static AppManager instance;

        public static AppManager Instance => instance ?? (instance = new AppManager());

        public static WorkScreen currentScreen = new WorkScreen();

        private readonly LeagueCommunication icomm = LeagueCommunication.GetInstance();

        public SearchDeviceViewModel SearchViewModel { get; } = new SearchDeviceViewModel();

        /// <summary>
        /// The device last linked, as saved under ConnetedData: {"name":...,"addr":Bluetooth address}.
        /// </summary>
        public string lastestConnetedData = string.Empty;

        /// <summary>
        /// Follows the Bluetooth state and answers the phone's connection requests and replies.
        /// </summary>
        public void Start()
        {
            SearchViewModel.BlueToothStart = icomm.GetBlueStatus();
            icomm.OnDeviceStateChanged += state => SearchViewModel.BlueToothStart = (state & EmDeviceState.Blue_Gatt_Open) != 0;
            icomm.OnReceiveConnectionRequest += task => ShowTips(task, EmPopUpType.POPUP_NORMAL);
            icomm.OnReceiveDisConnectionRequest += task => ShowTips(task, EmPopUpType.POPUP_QUIT);
            icomm.OnReceiveConnectionResponse += OnConnectionResponse;
        }

        private void ShowTips(ConnectionTask task, EmPopUpType type)
        {
            TipsWindow tips = TipsWindow.GetInstance();
            tips.Info = task;
            tips.User = TransManager.Instance.CurrentUser;
            tips.PopShow(type);
        }

        /// <summary>
        /// The phone's answer to this PC's connection request: 3 accepts, 4 and 9 refuse.
        /// </summary>
        private void OnConnectionResponse(ConnectionTask task)
        {
            ShareEndUser user = GetCurrentDevice();
            if (task.TaskAction == 3)
            {
                SearchViewModel.CheckTimerStop();
                if (user != null)
                {
                    user.UserState = EmUserUIState.ConnectSucess;
                    SaveConnected(user);
                }
                MyServer.GetInstance().PushMessage("connected");
                WebSocketPorter.Instance.NeedToReconnectByPing = true;
                WebSocketPorter.Instance.PingTimerStart();
            }
            else if (task.TaskAction == 4 || task.TaskAction == 9)
            {
                if (user != null)
                    user.UserState = EmUserUIState.ConnectFail;
                BreakLink();
            }
        }

        private void SaveConnected(ShareEndUser user)
        {
            JObject data = new JObject();
            data["name"] = user.UserName;
            data["addr"] = user.BluetoothAddr.ToString();
            lastestConnetedData = data.ToString(Formatting.None);
            SearchViewModel.SaveLastBlueID();
        }

        public ObservableCollection<ShareEndUser> GetLeagueDeviceList()
        {
            return icomm.GetDeviceList();
        }

        public void LeagueScanDevices()
        {
            icomm.ScanDevices();
        }

        public void ResetDevices()
        {
            icomm.ResetDevice();
        }

        /// <summary>
        /// A new scan list holds new entries: the entry of the device being linked takes its state.
        /// </summary>
        public void UpdateUserState()
        {
            ShareEndUser current = GetCurrentDevice();
            if (current == null || SearchViewModel.ShareEndUsers == null)
                return;
            foreach (ShareEndUser user in SearchViewModel.ShareEndUsers)
            {
                if (user != current && user.BluetoothAddr == current.BluetoothAddr)
                    user.UserState = current.UserState;
            }
        }

        public string getBluetoothaddr(string connetedData)
        {
            if (string.IsNullOrEmpty(connetedData))
                return string.Empty;
            try
            {
                return JObject.Parse(connetedData)["addr"]?.ToString() ?? string.Empty;
            }
            catch (Exception e)
            {
                _logger.Error(e);
                return string.Empty;
            }
        }

        /// <summary>
        /// Links to the chosen device over GATT. A retry (the device's BLE address changed) keeps
        /// the running 60 s limit.
        /// </summary>
        public void ConnectingClick(ShareEndUser user, bool isRetry = false)
        {
            _logger.Info($"ConnectingClick {user.UserName} {user.BleAddr:X} retry:{isRetry}");
            SearchViewModel.SelectEndUser = user;
            TransManager.Instance.BluetoothAddr = user.BluetoothAddr.ToString();
            if (!isRetry)
                SearchViewModel.CheckTimerStart();
            ConnectionTask task = new ConnectionTask();
            task.RemoteDeviceName = user.UserName;
            icomm.ConnectGattServer(user, task);
        }

        public ShareEndUser GetCurrentDevice()
        {
            return TransManager.Instance.CurrentUser;
        }

        /// <summary>
        /// Drops the link on this side: timers, sockets, the Wi-Fi Direct group and the work state.
        /// A timeout marks the device as failed.
        /// </summary>
        public void BreakLink(bool isTimeout = false)
        {
            SearchViewModel.CheckTimerStop();
            WebSocketPorter.Instance.NeedToReconnectByPing = false;
            WebSocketPorter.Instance.PingTimerStop();
            WebSocketPorter.Instance.RemoveAllClients(true);
            DiscoveryWrapper.GetInstance().DisConnectP2P();
            ShareEndUser user = GetCurrentDevice();
            if (isTimeout && user != null)
                user.UserState = EmUserUIState.ConnectFail;
            TransManager.Instance.Client_Finish();
        }

        public void NotifyPhoneAction(NotifyAction action)
        {
            MyServer.GetInstance().PushMessage(action.ToString());
        }

        public void SearchDevicesWindowPop(int type, int source)
        {
            SearchDeviceWindow.GetInstance().PopShow(type, source);
        }

        /// <summary>
        /// The phone whose request was accepted becomes the one device shown, linked and saved.
        /// </summary>
        public void NewConnectedUserEnder(ConnectionTask task)
        {
            ShareEndUser user = TransManager.Instance.CurrentUser;
            if (user == null)
            {
                user = new ShareEndUser();
                TransManager.Instance.CurrentUser = user;
            }
            user.UserName = task.RemoteDeviceName;
            if (ulong.TryParse(task.RemoteBluetoothDeviceAddr, out ulong addr))
                user.BluetoothAddr = addr;
            user.UserState = EmUserUIState.Connected;
            task.EndUser = user;
            SearchViewModel.TipsWindowAction = true;
            SearchViewModel.ShareEndUsers = new ObservableCollection<ShareEndUser> { user };
            SearchViewModel.SelectEndUser = user;
            SaveConnected(user);
        }

        public void ShowSmallWindow(ConnectionTask task)
        {
            SearchDeviceWindow.GetInstance().ShowSmallWindow();
        }

        public void ResetUserState()
        {
            if (SearchViewModel.ShareEndUsers != null)
                SearchViewModel.ResetUserState();
        }

        /// <summary>
        /// After a refused request no link is being made.
        /// </summary>
        public void RefreshConnectStatus()
        {
            TransManager.Instance.Client_Finish();
        }
    }
}
