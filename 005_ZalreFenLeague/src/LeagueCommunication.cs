/*
 * Acts as a singleton front over the Bluetooth, Wi-Fi Direct, WebSocket and transfer managers.
 * Callers get it through GetInstance and call Initilize, which wires the lower-level events. After
 * that they use it to scan, advertise, open GATT connections and send files. Events from
 * TransManager, DiscoveryWrapper, WebSocketPorter and BlueToothDevice are relayed through this
 * class's own events, so callers can subscribe in one place. The shared state lives in other
 * singletons, chiefly TransManager.Instance.CurrentUser and TransStateHolder.Instance.WorkState,
 * which moves through stages such as Sending_GattConnect and Receiving_DeviceFound.
 */
using NLog;
using Communication;
using Communication.Model;
using Communication.Common;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using ZalreFen.League.Wifi;
using System.Windows.Threading;
using Windows.Devices.WiFiDirect;

namespace ZalreFen.League
{
    public class LeagueCommunication : ICommunication, IRemoteDevice, ITransPortal, IGattInvoke
    {
        private static NLog.Logger _logger = LogManager.GetCurrentClassLogger();
        private static LeagueCommunication instance = null;
        /// <summary>
        /// Bit flags returned by the DeviceState getter; in this class only the Blue_Gatt_Open bit
        /// is changed, by CommunicationLayer_OnBlueDeviceStateChanged.
        /// </summary>
        private EmDeviceState deviceState;

        /// <summary>
        /// Assigned only in Initilize; StartGattServer, StopGattServer, ConnectGattServer and
        /// SendFile dereference it, so Initilize must run before any of them.
        /// </summary>
        private BlueUserManger bluemanager = null;

        /// <summary>
        /// Wifi扫到相同mac 保存信息并触发ws
        /// </summary>
        public WifiLinkRequest g_wifi = null;

        /// <summary>
        /// Private, so the only instance is the one GetInstance creates.
        /// </summary>
        private LeagueCommunication()
        {
        }

        /// <summary>
        /// 设备列表
        /// </summary>
        public ObservableCollection<ShareEndUser> GetDeviceList()
        {
            return BlueUserManger.Instance.GetDevicesList();
        }

        /// <summary>
        /// 设备列表改变回调
        /// </summary>
        public event Action<ShareEndUser,bool> OnDeviceListChanged;

        public event Action<EmWorkState> OnDeviceFoundChanged;

        /// <summary>
        /// 获取单实例
        /// </summary>
        /// <returns></returns>
        public static LeagueCommunication GetInstance()
        {
            // Created lazily on the first call; every later call returns that same object.
            if (instance == null)
                instance = new LeagueCommunication();

            return instance;
        }

        /// <summary>
        /// 设备状态改变回调
        /// </summary>
        public event Action<string, ShareEndUser, EmUserUIState> OnDeviceConnectStatusChanged;

        /// <summary>
        /// 建立连接
        /// </summary>
        /// <param name="device"></param>
        public void Connect(ShareEndUser device, bool isRetry = false)
        {
        }

        /// <summary>
        /// 断开连接
        /// </summary>
        /// <param name="device"></param>
        public void DisConnect(ShareEndUser device)
        {
            throw new NotImplementedException();
        }

        /// <summary>
        /// 清除设备连接
        /// </summary>
        /// <param name="device"></param>
        public void ClearTask(ShareEndUser device)
        {
        }

        public void StartGattServer()
        {
            // Goes through the field set by Initilize, while ScanDevices and StartBroadcast read
            // BlueUserManger.Instance directly; after Initilize both name the same manager.
            bluemanager.InitGattServer();
        }
        public async void StopGattServer()
        {
            bluemanager.StopGattServer();
        }

        /// <summary>
        /// 开始扫描设备
        /// </summary>
        public void ScanDevices()
        {
            BlueUserManger.Instance.ScanStart();
        }

        /// <summary>
        /// 停止扫描设备
        /// </summary>
        public void ResetDevice()
        {
            BlueUserManger.Instance.ScanStop();
        }


        public void ResetWifiWatcher()
        {
            DiscoveryWrapper.GetInstance().ResetWatcher();
        }
        public void ClearBlueList()
        {
        }
        public void CloseBluetooth()
        {
            // Shutdown runs in a fixed order: GATT service disposal, then GATT server stop, then
            // closing all Bluetooth devices. The numbered log lines show how far it got.
            _logger.Info("==CloseBluetooth 1==");
            GattExplorer.Instance.DisposeGattService();
            _logger.Info("==CloseBluetooth 2==");
            StopGattServer();
            _logger.Info("==CloseBluetooth 3==");
            BlueToothDevice.GetInstance().CloseAll();
            _logger.Info("==CloseBluetooth 4==");
        }

        /// <summary>
        /// 关闭程序
        /// </summary>
        public void Close()
        {
            // Bluetooth is closed first, then the Wi-Fi Direct watcher is stopped. The
            // OnTargetDeviceFound handler added by StartWifiConnect is removed, and WorkState goes
            // back to None.
            CloseBluetooth();


            _logger.Info("==StopWatcher==");
            DiscoveryWrapper.GetInstance().StopWatcher();
            DiscoveryWrapper.GetInstance().OnTargetDeviceFound -= LeagueCommunication_OnTargetDeviceFound;
            TransStateHolder.Instance.WorkState = EmWorkState.None;
        }

        /// <summary>
        /// 获取Wifi的SessionId,用在接收端P2p连接时使用
        /// </summary>
        public string SessionId { get; set; }


        public EmDeviceState DeviceState
        {

            get
            {
                return deviceState;
            }

            set
            {
            }
        }

        public event Action<EmDeviceState> OnWifiDeviceOpend;

        public event Action<ShareEndUser> OnLongDistanced;

        public event Action<EmDeviceState> OnDeviceStateChanged;

        /// <summary>
        /// 系统设置
        /// </summary>
        public event Action<Dictionary<string, string>> OnSettingConfigChanged;

        /// <summary>
        /// 文件传输信息回调
        /// </summary>
        public event Action<TransferInfo> OnReceiveTransInfo;

        public event Action<TransferInfo> ReceivedTransCancel;

        /// <summary>
        /// 文件传输状态改变回调
        /// </summary>
        public event Action<TransferInfo> OnFileTransferStatusChanged;

        public event Action<string> OnStateChange;

        /// <summary>
        /// These three are raised unchanged by the Instance_* relay handlers that Initilize
        /// attaches to TransManager.
        /// </summary>
        public event Action<ConnectionTask> OnReceiveConnectionRequest;
        public event Action<ConnectionTask> OnReceiveDisConnectionRequest;
        public event Action<ConnectionTask> OnReceiveConnectionResponse;
        /// <summary>
        /// Relayed from DiscoveryWrapper with the Wi-Fi Direct device whose connection status
        /// changed.
        /// </summary>
        public event Action<WiFiDirectDevice> OnDevicesConnectionStatusChanged;

        public event Action<ConnectionTask> OnConnectionStatusChanged;

        /// <summary>
        /// 初始化
        /// </summary>
        public void Initilize(int n)
        {
            // Runs once: the program and its connection prompt both call it, and a second run would
            // wire every handler below again.
            if (bluemanager != null)
                return;
            // Assigning the field here is what makes the guard above return on later calls.
            bluemanager = BlueUserManger.Instance;

            // DiscoveryWrapper delivers a WifiResult that LeagueCommunication_ConnectedServer
            // turns into a WebSocket connection or a failure state.
            DiscoveryWrapper.GetInstance().ConnectedServer += LeagueCommunication_ConnectedServer;
            BlueToothDevice.GetInstance().Initialize();
            // Only Bluetooth state changes reported after this subscription update the
            // Blue_Gatt_Open bit of deviceState.
            BlueToothDevice.GetInstance().OnBlueDeviceStateChanged += CommunicationLayer_OnBlueDeviceStateChanged;

            TransManager.Instance.Initialization();

            // An incoming Wi-Fi link request goes to Instance_ReceiveRequest, which starts the
            // receiving side's P2P connect.
            TransManager.Instance.ReceiveWifiRequest += Instance_ReceiveRequest;


            TransManager.Instance.OnReceiveTransInfo += Instance_OnReceiveTransInfo;
            TransManager.Instance.OnFileTransferStatusChanged += Instance_OnFileTransferStatusChanged;
            TransManager.Instance.OnFileTransferOver += Instance_OnFileTransferOver;
            TransManager.Instance.OnErrorState += Instance_OnErrorState;
            // Removing before adding keeps a handler from being attached twice if Initilize is
            // called again.
            TransManager.Instance.OnReceiveConnectionRequest -= Instance_OnReceiveConnectionRequest;
            TransManager.Instance.OnReceiveConnectionRequest += Instance_OnReceiveConnectionRequest;
            TransManager.Instance.OnReceiveConnectionResponse -= Instance_OnReceiveConnectionResponse;
            TransManager.Instance.OnReceiveConnectionResponse += Instance_OnReceiveConnectionResponse;
            TransManager.Instance.OnReceiveDisConnectionRequest -= Instance_OnReceiveDisConnectionRequest;
            TransManager.Instance.OnReceiveDisConnectionRequest += Instance_OnReceiveDisConnectionRequest;
            TransManager.Instance.OnConnectionStatusChanged += Instance_OnConnectionStatusChanged;

            DiscoveryWrapper.GetInstance().OnDevicesConnectionStatusChanged -= LeagueCommunication_OnDevicesConnectionStatusChanged;
            DiscoveryWrapper.GetInstance().OnDevicesConnectionStatusChanged += LeagueCommunication_OnDevicesConnectionStatusChanged;

            WebSocketPorter.Instance.OnDeviceFoundChanged -= Instance_OnDeviceFoundChanged;
            WebSocketPorter.Instance.OnDeviceFoundChanged += Instance_OnDeviceFoundChanged;
        }

        /// <summary>
        /// Relays WebSocketPorter's report. The same event is also raised directly by
        /// LeagueCommunication_OnTargetDeviceFound and ClientReadValue. With ?. each relay does
        /// nothing when there are no subscribers.
        /// </summary>
        private void Instance_OnDeviceFoundChanged(EmWorkState obj)
        {
            OnDeviceFoundChanged?.Invoke(obj);
        }

       

        private void LeagueCommunication_OnDevicesConnectionStatusChanged(WiFiDirectDevice obj)
        {
            OnDevicesConnectionStatusChanged?.Invoke(obj);
        }


        private void Instance_OnErrorState(EmWorkState workState,EmStateResult ret)
        {
            // Only a busy peer during the GATT connect stage is handled; every other work state
            // and result combination passes through with no effect.
            if (workState == EmWorkState.Sending_GattConnect)
            {
                if (ret == EmStateResult.InUse)
                {
                    //停止Websocket 服务
                    WebSocketPorter.Instance.ServerStop();
                    _logger.Info("对方正在使用,停止服务");
                    // Returning to None ends the Sending_GattConnect stage that ConnectGattServer
                    // or SendFile entered.
                    TransStateHolder.Instance.WorkState = EmWorkState.None;
                    //更改为错误对方正在使用状态
                    TransManager.Instance.CurrentUser.UserState = EmUserUIState.PEER_BUSY;
                    // Subscribers get an empty first argument together with the current user and
                    // PEER_BUSY.
                    if (TransManager.Instance.CurrentUser != null)
                        OnDeviceConnectStatusChanged.Invoke(string.Empty, TransManager.Instance.CurrentUser, EmUserUIState.PEER_BUSY);
                }
            }
        }

        private void Instance_OnFileTransferStatusChanged(TransferInfo trInfo)
        {
            OnFileTransferStatusChanged?.Invoke(trInfo);
        }

        private void Instance_OnReceiveTransInfo(TransferInfo obj)
        {
            OnReceiveTransInfo?.Invoke(obj);
        }

        /// <summary>
        /// Sets or clears only the Blue_Gatt_Open bit and keeps every other flag. For example, with
        /// Blue_Gatt_Open and another flag set, available=false computes deviceState &amp;
        /// ~Blue_Gatt_Open, leaving just the other flag. The whole value is then passed to
        /// OnDeviceStateChanged.
        /// </summary>
        private void CommunicationLayer_OnBlueDeviceStateChanged(bool available)
        {
            if (available)
                deviceState |= EmDeviceState.Blue_Gatt_Open;
            else
                deviceState &= ~EmDeviceState.Blue_Gatt_Open;

            OnDeviceStateChanged?.Invoke(deviceState);
        }

        private void Instance_OnReceiveConnectionRequest(ConnectionTask obj)
        {
            OnReceiveConnectionRequest?.Invoke(obj);
        }

        private void Instance_OnReceiveDisConnectionRequest(ConnectionTask obj)
        {
            OnReceiveDisConnectionRequest?.Invoke(obj);
        }

        private void Instance_OnReceiveConnectionResponse(ConnectionTask obj)
        {
            OnReceiveConnectionResponse?.Invoke(obj);
        }

        private void Instance_OnConnectionStatusChanged(ConnectionTask obj)
        {
            OnConnectionStatusChanged?.Invoke(obj);
        }

        /// <summary>
        /// 开启蓝牙并返回蓝牙是否可用
        /// </summary>
        public bool GetBlueStatus()
        {
            // IsAvailable is queried after the open request, not before, and its answer is what
            // the method returns.
            BlueToothDevice.GetInstance().OpenBlueTooth();
            return BlueToothDevice.GetInstance().IsAvailable();
        }

        /// <summary>
        /// 收到连接请求
        /// </summary>
        /// <param name="wifi"></param>
        private void Instance_ReceiveRequest(WifiLinkRequest wifi)
        {
            // The request carries the phone's MAC, which becomes the Wi-Fi Direct connect target
            // below.
            _logger.Info("收到连接请求,尝试建立p2p连接 " + wifi.PhoneMac);

            //先断开现在所有的socket

            WifiDirectServer.Instance.Stop();

            // Replaces any earlier request, so g_wifi always holds the latest one.
            g_wifi = wifi;
            // Unlike StartWifiConnect, this path does not subscribe
            // LeagueCommunication_OnTargetDeviceFound.
            DiscoveryWrapper.GetInstance().StartConnect(wifi.PhoneMac);
        }


        public void StartWifiConnect(string mac)
        {
            // The handler moves WorkState to Receiving_DeviceFound when the target appears; Close
            // removes it again.
            DiscoveryWrapper.GetInstance().OnTargetDeviceFound += LeagueCommunication_OnTargetDeviceFound;
            DiscoveryWrapper.GetInstance().StartConnect(mac);
        }

        private void LeagueCommunication_OnTargetDeviceFound(string device)
        {
            _logger.Info(string.Format("=======LeagueCommunication_OnTargetDeviceFound WorkState:{0}====", TransStateHolder.Instance.WorkState));

            // Only Sending_WifiConnect, Receiving_WifiConnect and Receiving_WifiRetry advance to
            // Receiving_DeviceFound and raise OnDeviceFoundChanged. For example,
            // Receiving_WifiRetry advances, while None or Receiving_DeviceFound only reaches the
            // else branch's log line.
            if (TransStateHolder.Instance.WorkState == EmWorkState.Sending_WifiConnect || TransStateHolder.Instance.WorkState == EmWorkState.Receiving_WifiConnect
                || TransStateHolder.Instance.WorkState == EmWorkState.Receiving_WifiRetry)
            {
                TransStateHolder.Instance.WorkState = EmWorkState.Receiving_DeviceFound;
                OnDeviceFoundChanged?.Invoke(EmWorkState.Receiving_DeviceFound);

                _logger.Info("=======LeagueCommunication_OnTargetDeviceFound====");
            }
            else
            {
                _logger.Info("=======LeagueCommunication_OnTargetDeviceFound but websocket is already ok====");
            }
        }

        private void LeagueCommunication_ConnectedServer(WifiResult ret)
        {
            // Three outcomes follow. Success connects the WebSocket client to the reported host.
            // Failure with a host IP sets Receiving_WebSocketFailed and pushes "disconnected".
            // Failure with a null or empty host IP changes nothing.
            var isSucessed = ret.Successed;
            _logger.Info(string.Format("LeagueCommunication_ConnectedServer {0} {1}", ret, isSucessed));

            if (isSucessed)
            {
                var hostip = ret.HostIP;
                // The host IP is saved on DiscoveryWrapper and also used for the WebSocket
                // connect, with TransManager as the handler and its G_PhonePort as the port.
                DiscoveryWrapper.GetInstance().HostIP = hostip;
                _logger.Info("connect to hostip websocket " + hostip);
                //开始连接到Wifi 的IP
                WebSocketPorter.Instance.ConnectToServer(TransManager.Instance, hostip, TransManager.Instance.G_PhonePort);
            }
            else if (!string.IsNullOrEmpty(ret.HostIP))
            {
                TransStateHolder.Instance.WorkState = EmWorkState.Receiving_WebSocketFailed;
                MyServer.GetInstance().PushMessage("disconnected");
            }

        }

        public void ConnectGattServer(ShareEndUser device, ConnectionTask task)
        {

            // CurrentUser is set first because the direction is written through it two lines
            // below.
            TransManager.Instance.CurrentUser = device;
            TransferInfo info = new TransferInfo();
            TransManager.Instance.CurrentUser.EmTransDirType = EmTransDir.Sending;
            device.ConntionState = EmConnState.WAITING;
            // Callbacks are registered in both directions, this object on TransManager and
            // TransManager on the Bluetooth manager, before GattClientConnect starts.
            TransManager.Instance.ResiterCallBack(this);
            bluemanager.ResiterCallBack(TransManager.Instance);
            bluemanager.GattClientConnect(device);
            // Sending_GattConnect is the stage Instance_OnErrorState checks when a peer reports it
            // is in use; MyServer is then told "connecting".
            TransStateHolder.Instance.WorkState = EmWorkState.Sending_GattConnect;
            MyServer.GetInstance().PushMessage("connecting");
        }

        public void SendFile(ShareEndUser device, PackageBase package)
        {
            // Unlike ConnectGattServer, this path starts the Wi-Fi Direct and WebSocket servers
            // and registers the package before the GATT connect. It neither registers this object
            // on TransManager nor pushes a message.
            WifiDirectServer.Instance.Start(device);
            WebSocketPorter.Instance.ServerStart(TransManager.Instance);

            TransManager.Instance.ReisterTransPack(package, device);

            TransManager.Instance.CurrentUser = device;
            device.ConntionState = EmConnState.WAITING;
            bluemanager.ResiterCallBack(TransManager.Instance);
            bluemanager.GattClientConnect(device);
            TransStateHolder.Instance.WorkState = EmWorkState.Sending_GattConnect;
        }

        private void Instance_OnFileTransferOver(TransferInfo trInfo)
        {
        }


        public ObservableCollection<TransferInfo> GetTransferList()
        {
            return TransManager.Queue.GetAllTrans();
        }


        /// <summary>
        /// 由文件创建传输包
        /// </summary>
        /// <param name="file"></param>
        public PackageBase CreatePackageFrom(string file)
        {
            // The false flag is passed unchanged to EvritraBusiness for both the single-file and
            // the multi-file overload.
            return EvritraBusiness.PacketLoadFile(file, false);
        }

        public PackageBase CreatePackageFrom(String[] files)
        {
            return EvritraBusiness.PacketLoadFiles(files, false);
        }


        public PackageBase CreateUSBPackageFrom(String file, String oPath, String dPath, Int64 fileSize)
        {
            throw new NotImplementedException();
        }

        public PackageBase CreateUSBPackageFrom(String[] files, String[] oPath, String[] dPath, Int64[] fileSize)
        {
            throw new NotImplementedException();
        }

        public void DoAcceptTrans(TransferInfo tranInfo)
        {
            TransManager.Instance.DoAcceptTrans(tranInfo);
        }

        public void DoCancelTrans(TransferInfo tranInfo)
        {
            TransManager.Instance.DoCancelTrans(tranInfo);
        }

        public void DoRejectTrans(TransferInfo tranInfo)
        {
            TransManager.Instance.DoCancelTrans(tranInfo);//拒绝发送请求就等于取消传输
        }

        public List<String> GetSupportPhoneList()
        {
            throw new NotImplementedException();
        }

        public string getThumbnilIcon(String file, bool isDelete = true)
        {
            throw new NotImplementedException();
        }

        public bool IsSupport5G()
        {
            throw new NotImplementedException();
        }

        public void NavPhoneFile(TransferInfo trinfo)
        {
            throw new NotImplementedException();
        }


        /// <summary>
        /// op为true时启动Gatt服务
        /// </summary>
        public int OpenBlueTooth(bool op)
        {

            // Only op=true starts anything; the result is 0 in every case.
            if (op)
            {
                BlueUserManger.Instance.StartGattServer();
            }

            return 0;
        }

        public void PhoneOpenAsyncScreen(ShareEndUser device, bool operat)
        {
            throw new NotImplementedException();
        }

        public void SendKeyChar(ShareEndUser device, char c)
        {
            throw new NotImplementedException();
        }

        public void SendSettings(ShareEndUser device, Dictionary<string, string> keyvalues)
        {
            throw new NotImplementedException();
        }

        public void SetVideoStreamMode(ShareEndUser user, bool islock, bool hided)
        {
            throw new NotImplementedException();
        }

        public void USBSendFileToPC(ShareEndUser device, PackageBase package)
        {
            throw new NotImplementedException();
        }

        /// <summary>
        /// 开始广播
        /// </summary>
        public void StartBroadcast()
        {
            BlueUserManger.Instance.BroadCastStart();
        }

        public string GetCurrentConnectName()
        {
            //检测是否在连接

            if (TransManager.Instance.CurrentUser != null)
            {
                // A current user with no name yields "", while no current user at all yields the
                // literal text "null".
                return TransManager.Instance.CurrentUser.UserName ?? "";
            }
            else
                return "null";
        }

        public bool ClientReadValue(string val)
        {
            #region 构造服务端状态同步信息
            // The value read is not inspected; every call raises OnDeviceFoundChanged with
            // Sending_GattConnect and reports true.
            OnDeviceFoundChanged?.Invoke(EmWorkState.Sending_GattConnect);

            return true;
            #endregion
        } 

        public string ClientWriteValue()
        {
            return "";
        }
    }
}
