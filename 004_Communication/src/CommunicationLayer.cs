/*
 * Exposes one process-wide object that gives the UI access to the Bluetooth and Wi-Fi stacks.
 * Initilize wires TransManager, BlueToothDevice, BlueToothQueue and WifiWraper events into this
 * class, then ResetDevice probes both radios and records the result in the deviceState flags.
 * Connect and DisConnect move a device's ConntionState and UserState through a Bluetooth link and
 * a Wi-Fi link. File, settings and projection commands go out either through TransManager or as
 * compact JSON on the Wi-Fi command channel. The Fire methods for Wi-Fi, long-distance and connect
 * status re-post to the WPF dispatcher, while the other events are raised on whichever thread
 * called in.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Diagnostics;
using System.Linq;
using System.Net.Sockets;
using System.Runtime.CompilerServices;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;

using Newtonsoft.Json;
using NLog;
using Communication.Common;
using Communication.BlueTooth;
using Communication.Wifi;
using Newtonsoft.Json.Linq;
using Communication.Model;

namespace Communication
{
    /// <summary>
    /// One instance serves all three interfaces, so callers holding any of them see the same device
    /// state and the same events.
    /// </summary>
    public class CommunicationLayer : ICommunication, IRemoteDevice, ITransPortal
    {
        private static CommunicationLayer _instance;
        /// <summary>
        /// Bit flags, set with | and cleared with &amp; ~, holding BlueAvailable and WifiAvailable;
        /// written by ResetDevice, Connect and the Bluetooth state callback, and read through
        /// DeviceState.
        /// </summary>
        private EmDeviceState deviceState;
        private static Logger _logger = LogManager.GetCurrentClassLogger();

        private CommunicationLayer()
        {
        }
        public static CommunicationLayer Instance
        {
            get
            {
                // Created lazily on first access; the private constructor does nothing, so no
                // subsystem is touched until Initilize runs.
                if (_instance == null)
                {
                    _instance = new CommunicationLayer();
                }
                return _instance;
            }
        }


        #region IRemoteDevice

        public event Action<ShareEndUser, bool> OnDeviceListChanged;
        public event Action<ShareEndUser> OnLongDistanced;
        public event Action<EmDeviceState> OnDeviceStateChanged;
        public event Action<EmDeviceState> OnWifiDeviceOpend;
        public event Action<string, ShareEndUser, EmUserUIState> OnDeviceConnectStatusChanged;
        public event Action<TransferInfo> OnFileTransferStatusChanged;
        public event Action<TransferInfo> OnReceiveTransInfo;  //接收端 有传输请求
        public event Action<TransferInfo> ReceivedTransCancel;
        public event Action<TransferInfo> OnReceiveConnectionRequest;  //接收端 有连接请求
        public event Action<TransferInfo> OnReceiveConnectionResponse;  //连接端 收到对方的回应
        public event Action<TransferInfo> OnConnectionStatusChanged;
        public event Action<Dictionary<string, string>> OnSettingConfigChanged;
        public string SessionId
        {
            get
            {
                // Forwards to TransManager, so the value changes each time Connect calls
                // SessionCreateNew.
                return TransManager.Instance.SessionId;
            }
        }

        public void StartBroadcast()
        {

        }
        public void StopGattServer()
        {

        }
        public void Initilize(int type)
        {
            EvritraBusiness.Initialize();
            // The int is cast straight to EMApplicationMode with no range check, so an undefined
            // value is stored as it is.
            EvritraBusiness.AppModel = (EMApplicationMode)type;
            TransManager.Instance.Initialize();
            // Handlers are added, not replaced: a second Initilize call would subscribe each one
            // again and every forwarded event would be raised twice.
            TransManager.Instance.ReceivedTransRequest += Instance_OnReceiveTransRequest;
            TransManager.Instance.ReceivedTransCancel += Instance_ReceivedTransCancel;
            

            BlueToothDevice.GetInstance().Initialize();
            BlueToothDevice.GetInstance().OnBlueDeviceStateChanged += CommunicationLayer_OnBlueDeviceStateChanged;
            BlueToothQueue.GetInstance().TrimIdleStart();
            BlueToothQueue.GetInstance().OnSearchedEndPoint += CommunicationLayer_OnSearchedEndPoint;
            BlueToothQueue.GetInstance().OnLongDistanced += CommunicationLayer_OnLongDistanced;
            // ResetDevice runs after the Bluetooth queue handlers are in place and before
            // WifiWraper.Initialize; it can block this thread for two seconds while waiting for
            // WLAN.
            this.ResetDevice();

            WifiWraper.GetInstance().Initialize();

            _logger.Info("^^^^^^^^^^^^^^^^^^^^^^^^^^^");
            // Local addresses are logged only when TransManager.IsLogDetail is set.
            if (TransManager.IsLogDetail) _logger.Debug("bluraddr:" + EvritraBusiness.LocalBlueAddrString);
            if (TransManager.IsLogDetail) _logger.Debug("wifiaddr:" + EvritraBusiness.LocalWifiAddr);
            _logger.Info("^^^^^^^^^^^^^^^^^^^^^^^^^^^");
        }

        /// <summary>
        /// Touches only the BlueAvailable bit, keeping WifiAvailable as it was, and raises
        /// OnDeviceStateChanged on the thread that reported the change.
        /// </summary>
        private void CommunicationLayer_OnBlueDeviceStateChanged(bool available)
        {
            if (available)
                deviceState = deviceState | EmDeviceState.BlueAvailable;
            else
                deviceState = deviceState & (~EmDeviceState.BlueAvailable);
            OnDeviceStateChanged?.Invoke(deviceState);
        }

        internal void FireWIFIStatusChanged(EmDeviceState STATE)
        {
            _logger.Debug($"FireWIFIStatusChanged {STATE} ");
            // Off the UI thread the method re-posts itself with BeginInvoke and returns at once.
            // OnWifiDeviceOpend subscribers therefore always run on the UI thread, possibly after
            // this call has returned, and a live Application.Current is required.
            if (!System.Windows.Application.Current.Dispatcher.CheckAccess()) //如果不是在ui线程执行
            {
                System.Windows.Application.Current.Dispatcher.BeginInvoke(new Action<EmDeviceState>(this.FireWIFIStatusChanged), STATE);
                return;
            }
            else
                OnWifiDeviceOpend?.Invoke(STATE);
        }

        private void CommunicationLayer_OnLongDistanced(ShareEndUser usr)
        {
            // BeginInvoke is handed the delegate as it stands now, so subscribers added after this
            // point miss this notice; the handlers run later on the UI thread.
            if (OnLongDistanced != null)
                System.Windows.Application.Current.Dispatcher.BeginInvoke(OnLongDistanced, usr);
        }

        //设备复位，初始化
        public void ResetDevice()
        {
            bool blueavail = true;
            // IsAvailable is read only after StartWorking(true) has asked the radio to work, so
            // the flag reflects the radio after that request.
            int BAS_ConnectionCounter = BlueToothDevice.GetInstance().StartWorking(true);
            blueavail = BlueToothDevice.GetInstance().IsAvailable();
            if (!blueavail)
            {
                _logger.Error("蓝牙设备未开启");
                deviceState = deviceState & (~EmDeviceState.BlueAvailable);
            }
            else
            {
                deviceState = deviceState | (EmDeviceState.BlueAvailable);
            }
            // When WLAN is off it is switched on and checked once after a blocking two-second
            // sleep; if it came up, WifiAvailable is set and reported through
            // FireWIFIStatusChanged.
            if (!WifiWraper.GetWlanState())
            {
                WifiWraper.ChangeWlanState(true);
                _logger.Error("延时启动网络连接");
                Thread.Sleep(2000);
                if (WifiWraper.GetWlanState())
                {
                    deviceState |= EmDeviceState.WifiAvailable;
                    FireWIFIStatusChanged(deviceState);
                }
            }
            // The WLAN state is read again whatever happened above. WLAN off clears WifiAvailable.
            // WLAN on still counts as unavailable when CheckOtherHotSpotIsOpen reports another
            // hotspot, and OccupyByOther records which of these cases held.
            if (!WifiWraper.GetWlanState())
            {
                deviceState = deviceState & (~EmDeviceState.WifiAvailable);
            }
            else
            {
                bool openok = !(EvritraBusiness.CheckOtherHotSpotIsOpen());
                if (openok)
                {
                    EvritraBusiness.OccupyByOther = false;
                    deviceState = deviceState | (EmDeviceState.WifiAvailable);
                }
                else
                {
                    EvritraBusiness.OccupyByOther = true;
                    _logger.Error("Wifi 设备已经被其他应用占用");
                    EvritraBusiness.OccupyByOther = true;
                    deviceState = deviceState & (~EmDeviceState.WifiAvailable);
                }
            }
        }

        public bool GetBlueStatus()
        {
            // Queries the device directly instead of reading the cached BlueAvailable bit.
            return BlueToothDevice.GetInstance().IsAvailable();
        }

        public void StartGattServer()
        {
        }

        public EmDeviceState DeviceState
        {
            get
            {
                return deviceState;
            }
        }

        public void Close()
        {
            // Bluetooth is told to stop working before its connections are closed, and Wi-Fi
            // connections are closed last.
            BlueToothDevice.GetInstance().StartWorking(false);
            BlueToothDevice.GetInstance().CloseAll();
            WifiWraper.GetInstance().CloseAll();
        }

        public ObservableCollection<ShareEndUser> GetDeviceList()
        {
            return BlueToothQueue.GetInstance().UIDeviceList;
        }

        public ObservableCollection<TransferInfo> GetTransferList()
        {
            return USBTransManager.Queue.GetAllTrans();
        }


        /// <summary>
        /// Renders the low six bytes of the 64-bit value as a colon-separated hex address. On a
        /// little-endian machine GetBytes yields the low byte first, Reverse puts the high byte
        /// first, and Substring(6) drops the first two byte pairs with their colons. For example,
        /// 0x0000A1B2C3D4E5F6 becomes "00:00:A1:B2:C3:D4:E5:F6" and then "A1:B2:C3:D4:E5:F6". Any
        /// value in the top two bytes is discarded.
        /// </summary>
        public static string ConvertToRealAddr(ulong macAddress)
        {
            return string.Join(":",
                BitConverter.GetBytes(macAddress).Reverse().Select(b => b.ToString("X2"))).Substring(6);
        }

        public void SetBlueWork(bool work)
        {
            _logger.Info($"SetBluework {work}");
            BlueToothDevice.GetInstance().StartWorking(work);
        }

        /// <summary>
        /// 连接设备
        /// </summary>
        /// <param name="device"></param>
        public async void Connect(ShareEndUser device, bool isRetry = false)
        {
            // async void means the caller cannot await the attempt, and an exception thrown after
            // the first await surfaces on the synchronization context instead of at the caller.
            _logger.Info($"开始连接 to {device} constate:{device.ConntionState} ustate:{device.UserState},wifiAddr:{device.WifiDirectAddr}, {device.WifiAddrUInt}，{ConvertToRealAddr(device.WifiAddrUInt)} {device.UserName} retry= {isRetry} blue:{device.BlueClient.IsConnected}");
            // The session is renewed before any state change, so the SessionId read by later
            // connect-status events belongs to this attempt.
            TransManager.Instance.SessionCreateNew();

            // Both states are reset so the UI shows Connecting and the branch below starts from
            // None.
            device.ConntionState = EmConnState.None;
            device.UserState = EmUserUIState.Connecting; //联接中

            // WifiDirectAddr is rebuilt from WifiAddrUInt on every attempt and is then the target
            // handed to StartWifiMantual.
            device.WifiDirectAddr = ConvertToRealAddr(device.WifiAddrUInt);
            if (!WifiWraper.GetWlanState())
            {
                WifiWraper.ChangeWlanState(true);
                _logger.Info("延时启动网络连接");
                // trycnt-- > 0 is tested after each wait, so the values 4, 3, 2 and 1 pass and 0
                // stops. That gives up to five two-second waits, about ten seconds, ending early
                // once WLAN reports on. If WLAN never comes up, the connect still goes on.
                int trycnt = 4;
                do
                {
                    await Task.Delay(2000); //等待2秒
                    if (WifiWraper.GetWlanState())
                    {
                        deviceState |= EmDeviceState.WifiAvailable;
                        // A failure while raising the Wi-Fi event is logged so it cannot end this
                        // connect attempt.
                        try
                        {
                            FireWIFIStatusChanged(deviceState);
                        }
                        catch (Exception ex)
                        {
                            _logger.Error(ex);
                        }
                        _logger.Info("网络连接后 上报更改事件2");
                        break;
                    }
                } while (trycnt-- > 0);
            }


            // When the network has changed, an existing Bluetooth link is first sent a disconnect
            // message, given 100 ms, dropped and given 400 ms more. IsNetChanged is then read
            // again because that teardown may have changed it, and the Wi-Fi server is stopped
            // only if it still holds.
            if (WifiWraper.GetInstance().IsNetChanged)
            {
                if (device.BlueClient.IsConnected)
                {
                    BlueToothDevice.GetInstance().SendMessage(device, TransManager.Instance.BuildDisconnectMsg());
                    await Task.Delay(100);
                    BlueToothDevice.GetInstance().DisConnect(device);
                    await Task.Delay(400);
                }

                if (WifiWraper.GetInstance().IsNetChanged)
                {
                    _logger.Debug($"网络已变化 - stop");
                    WifiWraper.GetInstance().StopWifiServer();
                }
                else
                {
                    _logger.Debug($"网络未发生变化- 不断");
                }
            }

            await Task.Delay(10);
            // OccupyByOther is refreshed just before the Wi-Fi server is started toward the device
            // address; TempIsRetry is recorded only after that start completes.
            EvritraBusiness.OccupyByOther = EvritraBusiness.CheckOtherHotSpotIsOpen();
            await WifiWraper.GetInstance().StartWifiMantual(true, device.WifiDirectAddr);
            EvritraBusiness.TempIsRetry = isRetry;
            // ConntionState was set to None above but can be moved by other handlers during the
            // awaits, so it is tested here. For the listed states, an existing Bluetooth link gets
            // a hello and the UI moves to ConnectConfirmation; otherwise a Bluetooth connect is
            // started.
            if ((device.ConntionState == EmConnState.None || device.ConntionState == EmConnState.Wifi_PreConnect ||
                device.ConntionState == EmConnState.BlueTooth_Connected || device.ConntionState == EmConnState.Wifi_ConnectError)
                )
                //如果蓝牙没有连接上 此时客户端已经打开 服务端同意连接 则登陆蓝牙
            {
                if (device.BlueClient.IsConnected)
                {
                    device.UserState = EmUserUIState.ConnectConfirmation;
                    _logger.Info("当前已经连接..");
                    TransManager.Instance.SendHello(device);
                }
                else
                    BlueToothDevice.GetInstance().Connect(device);
            }
            else if (device.ConntionState == EmConnState.BlueTooth_Connected)
            {
                WifiWraper.GetInstance().ConnectAdapter(device);
            }
            else
            {
                // Any other state is logged and then handled the same way as the first branch.
                _logger.Error($"Error: 重连失败特殊情况 {device.ConntionState}");
                if (device.BlueClient.IsConnected)
                {
                    device.UserState = EmUserUIState.ConnectConfirmation;
                    _logger.Info("当前已经连接..");
                    TransManager.Instance.SendHello(device);
                }
                else
                    BlueToothDevice.GetInstance().Connect(device);
            }

        }

        public void ClearTask(ShareEndUser device)
        {
        }

        /// <summary>
        /// 主动断开 与 设备的连接
        /// </summary>
        /// <param name="device"></param>
        public void DisConnect(ShareEndUser device)
        {
            _logger.Info($"断开连接(主动){device} {device.ConntionState} {device.UserState}");
            // Only the two Wi-Fi-connected states count as an established link and go through
            // DoUserDisconnected; every other state, including a connect still in progress,
            // cancels that attempt instead.
            if (device.ConntionState == EmConnState.Wifi_Connected || device.ConntionState == EmConnState.Wifi_Connedted_With_BlueErr//已经是连接成功的
                )//会直接发送断开包
            {
                TransManager.Instance.DoUserDisconnected(device);
            }
            else //没有连接成功的报文
            {                
                TransManager.Instance.DoUserCancelConnecting(device);
            }
        }

        public void ConnectGattServer(ShareEndUser device, ConnectionTask task)
        {
            BlueToothDevice.GetInstance().ConnectGatt(device);
        }

        public void SendFile(ShareEndUser device, PackageBase package)
        {
            if (package == null)
            {
                _logger.Warn("发送文件状态异常");
                return;
            }

            // Transfers start only in these three states; in any other state the package is logged
            // and dropped, with no event raised and no exception thrown.
            if (device.ConntionState == EmConnState.Wifi_Connected ||           //在线状态 可传
                device.ConntionState == EmConnState.BlueTooth_ConnectFailed ||   //进入wifi 点对点错误的情况 可传
                device.ConntionState == EmConnState.Wifi_Connedted_With_BlueErr)
            {
                TransManager.Instance.StartTransPack(package, device);                  //从wifi TCP 向PC端发送文件
            }
            else
            {
                _logger.Info($"发送文件状态异常 当前状态 {device.UserState} {device.ConntionState}");
            }
        }

        /// <summary>
        /// This and the next two methods pass the transfer straight to TransManager.
        /// </summary>
        public void DoCancelTrans(TransferInfo tranInfo)
        {
            _logger.Debug($"取消取消Trans: {tranInfo}");
            TransManager.Instance.SendReceiveCanelTrans(tranInfo);
        }

        public void DoRejectTrans(TransferInfo tranInfo)
        {
            TransManager.Instance.SendServerRejectTrans(tranInfo);
        }

        public void DoAcceptTrans(TransferInfo tranInfo)
        {
            TransManager.Instance.SendServerAcceptTrans(tranInfo);
        }

        public void SendKeyChar(ShareEndUser device, char c)
        {
            // The JSON is built by string interpolation, so the character 'a' gives
            // {"type":7,"key":"a" }, which is sent on the Wi-Fi command channel.
            var pdudata = $"{{\"type\":7,\"key\":\"{c}\" }}";
            WifiWraper.GetInstance().CommandChnlSendMsg(device, pdudata);
        }

        /// <summary>
        /// Reads SessionId on the calling thread before posting, then marshals to the
        /// three-argument overload when off the UI thread.
        /// </summary>
        internal void FireConnectStatusChanged(ShareEndUser user, EmUserUIState conn)
        {
            _logger.Debug($"FireConnectStatusChanged {conn} {user}");
            if (!System.Windows.Application.Current.Dispatcher.CheckAccess()) //如果不是在ui线程执行
            {
                System.Windows.Application.Current.Dispatcher.BeginInvoke(new Action<string, ShareEndUser, EmUserUIState>(this.FireConnectStatusChanged), SessionId, user, conn);
                return;
            }
            else
                OnDeviceConnectStatusChanged?.Invoke(SessionId, user, conn);
        }

        /// <summary>
        /// The session id comes from the caller, so a posted notice still carries the id of the
        /// attempt that raised it even if a new session has started meanwhile.
        /// </summary>
        internal void FireConnectStatusChanged(string sessionid, ShareEndUser user, EmUserUIState conn)
        {
            _logger.Debug($"FireConnectStatusChanged {conn} {user}");
            if (!System.Windows.Application.Current.Dispatcher.CheckAccess()) //如果不是在ui线程执行
            {
                System.Windows.Application.Current.Dispatcher.BeginInvoke(new Action<string, ShareEndUser, EmUserUIState>(this.FireConnectStatusChanged), sessionid, user, conn);
                return;
            }
            else
                OnDeviceConnectStatusChanged?.Invoke(sessionid, user, conn);
        }

        private void CommunicationLayer_OnSearchedEndPoint(ShareEndUser user, bool conn)
        {
            // When conn is false, a device not in None, a Wi-Fi-connected state or DisConnecting
            // is marked BlueTooth_ConnectFailed without touching its UI state. The UI is told only
            // if UserState is already ConnectFailed. OnDeviceListChanged is raised in every case,
            // on the calling thread.
            if (!conn)
            {
                //处于 如下状态则不执行
                if (!(user.ConntionState == EmConnState.None ||
                    user.ConntionState == EmConnState.Wifi_Connedted_With_BlueErr ||
                    user.ConntionState == EmConnState.Wifi_Connected ||
                    user.ConntionState == EmConnState.DisConnecting))
                    user.ConntionState = EmConnState.BlueTooth_ConnectFailed;//只设置连接状态
                if (user.UserState == EmUserUIState.ConnectFailed)
                    FireConnectStatusChanged(SessionId, user, user.UserState);//更改UI状态
            }
            OnDeviceListChanged?.Invoke(user, conn);
        }

        /// <summary>
        /// Raised on the caller's thread, unlike the connect-status events.
        /// </summary>
        internal void FireOnFileTransferStatusChanged(TransferInfo trInfo)
        {
            OnFileTransferStatusChanged?.Invoke(trInfo);
        }

        private void Instance_OnReceiveTransRequest(TransferInfo trInfo)
        {
            OnReceiveTransInfo?.Invoke(trInfo);
        }

        private void Instance_ReceivedTransCancel(TransferInfo trInfo)
        {
            ReceivedTransCancel?.Invoke(trInfo);
        }

        internal void FireOnSettingConfigChanged(Dictionary<string, string> kvalue)
        {
            OnSettingConfigChanged?.Invoke(kvalue);
        }

        #endregion

        #region ITransPortal

        public PackageBase CreatePackageFrom(string file)
        {
            // A single file passes true to PacketLoadFiles, while the array overload passes false
            // even when it holds one file.
            return EvritraBusiness.PacketLoadFiles(new string[] { file }, true);

        }

        public PackageBase CreatePackageFrom(string[] files)
        {
            return EvritraBusiness.PacketLoadFiles(files, false);
        }

        /// <summary>
        /// This layer builds no USB packages or thumbnails: both USB overloads and getThumbnilIcon
        /// return null, so callers must handle null.
        /// </summary>
        public PackageBase CreateUSBPackageFrom(string file,string oPath,string dPath,long fileSize)
        {
            return null;
        }

        public PackageBase CreateUSBPackageFrom(string[] files,string[] oPath,string[] dPath,long[] fileSize)
        {
            return null;
        }

        public string getThumbnilIcon(string file, bool isDelete = true)
        {
            return null;
        }

        #endregion

        #region 设备联接相关命令
        /// <summary>
        /// Builds one JSON object whose type is YZT_CONFIG. Entries with a null value are skipped,
        /// lockscreen is sent as an integer, and every other key is sent as a string. int.TryParse
        /// writes 0 on failure, so the -1 start value never reaches the message: lockscreen "2" is
        /// sent as 2 and "abc" as 0. A key named type would overwrite the message type.
        /// </summary>
        public void SendSettings(ShareEndUser device, Dictionary<string,string> keyvalues)
        {
            var jobj = new JObject();
            jobj["type"] = (int)EMChlMsgType.YZT_CONFIG;            
            foreach (var itemkv in keyvalues)
            {
                if (itemkv.Value == null)
                    continue;
                else if (itemkv.Key == "lockscreen")
                {
                    var mode = -1;
                    int.TryParse(itemkv.Value, out mode);
                    jobj["lockscreen"] = mode;
                }
                else
                {
                    jobj[itemkv.Key] = itemkv.Value;
                }
            }
            var strp = jobj.ToString(Formatting.None);
            WifiWraper.GetInstance().CommandChnlSendMsg(device, strp);
        }
        public int OpenBlueTooth(bool op)
        {
            // Turning on also reruns ResetDevice, with its possible two-second wait, and returns
            // 1; turning off returns whatever TurnOff reports.
            if (op)
            {
                BlueToothDevice.GetInstance().TurnOn();
                ResetDevice();
                return 1;
            }
            else
            {
                return BlueToothDevice.GetInstance().TurnOff();
            }
        }
        
        public void NavPhoneFile(TransferInfo trinfo)
        {
            // Asks the phone to locate a file by transfer id and package name; an exception, for
            // example from a null Package, is logged instead of thrown.
            try
            {
                var jobj = new JObject();
                jobj["type"] = (int)EMChlMsgType.YZT_LOCATE_FILE_REQUEST;
                jobj["uuid"] = trinfo.TransId;
                jobj["filename"] = trinfo.Package.Name;
                var msg = jobj.ToString(Formatting.None);
                WifiWraper.GetInstance().CommandChnlSendMsg(trinfo.EndUser, msg);
            }
            catch(Exception ex)
            {
                _logger.Error(ex,"定位手机文件异常");
            }

        }

        public void ClearBlueList()
        {
            BlueToothQueue.GetInstance().ClearBlueList();
        }

        public void SetVideoStreamMode(ShareEndUser user, bool islock, bool hided)
        {
            //发送关闭状态
            if (user == null) return;
            try
            {
                EmPCSessionMode mode = EmPCSessionMode.UnLockAndUnTie;
                // The two flags are ORed: islock alone gives Locked, hided alone gives Hided, both
                // give Locked|Hided and neither gives 0, so the initial UnLockAndUnTie value is
                // always replaced.
                mode = (islock ? EmPCSessionMode.Locked : 0) | (hided ? EmPCSessionMode.Hided : 0);
                _logger.Info($"SetVideoStreamMode {islock} {hided} {mode}");
                var jobj = new JObject();
                jobj["type"] = (int)EMChlMsgType.YZT_PROJECTION_OPERATE;
                jobj["status"] = (int)mode;
                var msg = jobj.ToString(Formatting.None);
                WifiWraper.GetInstance().CommandChnlSendMsg(user, msg);
            }
            catch (Exception ex)
            {
                _logger.Error(ex, "发送手机状态");
            }
        }

        public void PhoneOpenAsyncScreen(ShareEndUser user, bool operat)
        {
            if (user == null) return;
            try
            {
                var jobj = new JObject();
                jobj["type"] = (int)EMChlMsgType.YZT_ASYNC_PROJECTION_OPERATE;
                // status is 1 to open and 0 otherwise.
                jobj["status"] = operat ? 0x1 : 0x0;
                var msg = jobj.ToString(Formatting.None);
                WifiWraper.GetInstance().CommandChnlSendMsg(user, msg);
                _logger.Info($"手机异步投屏 "+ msg);
            }
            catch (Exception ex)
            {
                _logger.Error(ex, "发送异步投屏状态");
            }
        }
        /// <summary>
        /// 获取目前支持的手机列表
        /// </summary>
        public List<string> GetSupportPhoneList()
        {
            var rslist = new List<string>();
            try
            {
                // The config value is split on ';' and empty or whitespace-only entries are
                // skipped, but kept entries are not trimmed. So "a;;b; " yields a and b, while "a;
                // b" yields a and " b". Any exception is logged and the entries collected so far
                // are returned.
                var kvlist = EvritraBusiness.GetConfigByKey("ZalreFen", "supportlist");
                var vlist = kvlist.Split(';');
                foreach (var itemv in vlist)
                {
                    if (string.IsNullOrEmpty(itemv) || itemv.Trim().Length == 0)
                    {
                        continue;
                    }
                    rslist.Add(itemv);
                }
            }
            catch (Exception ex)
            {
                _logger.Error(ex);
            }
            return rslist;
        }

        public void _TestCmdBreak(ShareEndUser user)
        {

            try
            {
                // Stops the device's command channel directly, and any error is logged instead of
                // thrown.
                user.CmdChannel.Stop();
            }
            catch (Exception ex2)
            {
                _logger.Error(ex2);
            }
        }
        #endregion

        #region 业务逻辑

        public bool IsSupport5G()
        {
            return WifiDirectServer.Instance.IsSupport5G();
        }

        public void ScanDevices()
        {
            BlueToothDevice.GetInstance().SearchStart();
        }

        public void USBSendFileToPC(ShareEndUser device, PackageBase package)
        {
        }


        #endregion

    }
}
