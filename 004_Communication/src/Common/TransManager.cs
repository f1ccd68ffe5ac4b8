/*
 * Routes JSON command messages to handlers chosen by their integer "type" field, and keeps the
 * queue of file transfers that those handlers look up by uuid. The messages arrive over Bluetooth
 * (server and client side) and over the Wi-Fi command channel. One shared instance is reached
 * through Instance or Queue. Initialize must run first: it hooks the device events and picks the
 * ITransContext that sends hello, accept, reject and cancel messages for the current application
 * mode. Outgoing transfers enter through StartTransPack and incoming ones through type 0 or 4
 * requests; they leave the queue through finish, failure, reject or cancel, after which
 * OnTaskDataEvent starts the next queued transfer if none is transmitting. Disconnects and channel
 * errors close Bluetooth, stop the Wi-Fi servers and clear the queue, and session ids let delayed
 * error handlers see that a newer connection has started.
 */
using Communication.BlueTooth;
using Communication.Model;
using Communication.Wifi;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net.Sockets;
using System.Threading;
using System.Threading.Tasks;
using System.Timers;
using System.Windows;

namespace Communication.Common
{
    /// <summary>
    /// The constructor is private, so the only instance is the one created lazily by the Instance
    /// or Queue getters.
    /// </summary>
    class TransManager
    {
        static NLog.Logger _logger = NLog.LogManager.GetCurrentClassLogger();
        /// <summary>
        /// Shared instance, created on first access to either Queue or Instance.
        /// </summary>
        static TransManager _instance;

        /// <summary>
        /// Registry of transfers in progress, keyed by transfer id; both the send and receive paths
        /// register here, and message handlers find entries again with Find(uuid).
        /// </summary>
        TransQueue _queue = new TransQueue();

        /// <summary>
        /// Mode-specific sender of protocol messages. It stays null until Initialize picks one, and
        /// it stays null if the mode is neither QuickTrans nor ScreenCopy, so every call made
        /// through it needs one of those two modes.
        /// </summary>
        ITransContext transContext = null;

        /// <summary>
        /// Current connection session id, empty until SessionCreateNew runs; OnWifiCmdChannelError
        /// compares a captured copy against it to detect that a newer session has started.
        /// </summary>
        string sessionId = string.Empty;
        /// <summary>
        /// Set from the "alive" field of an accepted type 3 message; read back through
        /// IsKeepP2PAlive.
        /// </summary>
        public bool p2pAlive = false;

        /// <summary>
        /// Group-owner address from the last accepted type 3 message; it is stored only after the
        /// Wi-Fi Direct server start call returns.
        /// </summary>
        public string lastTargetDevice;

        /// <summary>
        /// Most recent incoming request, set by OnMessageReceiveRequest just before it is
        /// registered.
        /// </summary>
        TransferInfo lastReventTran;

        private TransManager()
        {
        }

        /// <summary>
        /// Returns the transfer queue, creating the singleton on first use exactly as Instance
        /// does.
        /// </summary>
        public static TransQueue Queue
        {
            get
            {
                if (_instance == null)
                {
                    _instance = new TransManager();
                }
                return _instance._queue;
            }
        }

        public static TransManager Instance

        {
            get
            {
                if (_instance == null)
                {
                    _instance = new TransManager();
                }
                return _instance;
            }
        }

        /// <summary>
        /// Static switch for verbose logging of raw message text; Initialize sets it from the local
        /// config key "logdetail".
        /// </summary>
        public static bool IsLogDetail = false;

        /// <summary>
        /// Raised with each incoming transfer request after it has been registered in the queue
        /// under the peer's uuid.
        /// </summary>
        public event Action<TransferInfo> ReceivedTransRequest;
        /// <summary>
        /// Raised when the peer cancels a transfer (response status 3), after the transfer has
        /// already been taken out of the queue.
        /// </summary>
        public event Action<TransferInfo> ReceivedTransCancel;

        /// <summary>
        /// Hooks the Bluetooth, discovery and Wi-Fi events and chooses the context, so it must run
        /// before any message or connect event is handled. Server-side and client-side Bluetooth
        /// data go to the same dispatcher, and Wi-Fi command data reaches it through
        /// TransManager_OnRevCommandData.
        /// </summary>
        public void Initialize()
        {
            _logger.Info("transmanager init");

            // 配置命令通道Message处理 

            BlueToothDevice.GetInstance().OnSeriveReceiveData += TransManager_OnSeriveOrClientReceiveData;
            BlueToothDevice.GetInstance().OnFileReceiveData += TransManager_OnFileReceiveData;

            BlueToothDevice.GetInstance().OnClientReceiveData += TransManager_OnSeriveOrClientReceiveData;
            BlueToothDevice.GetInstance().OnClientConnected += TransManager_OnClientConnected;

            BlueToothQueue.GetInstance().OnSearchedEndPoint += TransManager_OnSearchedEndPoint;

            WifiWraper.GetInstance().OnRevCommandData += TransManager_OnRevCommandData;

            // Only these two modes get a context; any other mode leaves transContext null.
            if (EvritraBusiness.AppModel == EMApplicationMode.QuickTrans)
            {
                transContext = new TransMngQuickPost();
            }
            else if (EvritraBusiness.AppModel == EMApplicationMode.ScreenCopy)
            {
                transContext = new TransMngScreenCopy();
            }

            string loglevel = string.Empty;
            // When the key is absent, IsLogDetail keeps its current value; any stored value other
            // than "1" turns it off.
            if (EvritraBusiness.LocalConfigTryGet("logdetail", out loglevel))
            {
                IsLogDetail = loglevel == "1";
            }
        }

        /// <summary>
        /// Starts a new session with a fresh short id. ReConnecting calls this, so delayed error
        /// handlers from the previous session find a different id and stop.
        /// </summary>
        internal void SessionCreateNew()
        {
            sessionId = EvritraBusiness.GenerateShortUuid();
            _logger.Info("Create session id " + sessionId);
        }

        public string SessionId => sessionId;

        /// <summary>
        /// Only removals are handled: when an endpoint drops out of the search, its transfers are
        /// unregistered from the queue, but the user's own TransmissionList is left unchanged.
        /// </summary>
        private void TransManager_OnSearchedEndPoint(ShareEndUser user, bool add)
        {
            if (!add)
            {
                RemoveUser(user);
            }
        }

        private void TransManager_OnFileReceiveData(ShareEndUser btep, string thumbfile)
        {
            if (lastReventTran != null)
            {
            }
        }

        /// <summary>
        /// Handles the result of a Bluetooth client connect. Code 0 moves the UI to
        /// ConnectConfirmation and sends the hello with the global retry flag; any other code
        /// reports ConnectFailed. Exceptions are logged and not rethrown, so a failure here never
        /// propagates out of the event callback.
        /// </summary>
        internal void TransManager_OnClientConnected(ShareEndUser btep, int connCode)
        {
            try
            {
                if (connCode == 0)
                {
                    CommunicationLayer.Instance.FireConnectStatusChanged(btep, EmUserUIState.ConnectConfirmation);
                    transContext.SendHelloWhenConntected(btep, EvritraBusiness.TempIsRetry);
                }
                else
                {
                    CommunicationLayer.Instance.FireConnectStatusChanged(btep, EmUserUIState.ConnectFailed);
                }
            }
            catch (Exception ex)
            {
                _logger.Error(ex);
            }
        }

        /// <summary>
        /// Queues one outgoing package for a peer. If a transfer of the same Package object
        /// (compared with ==) is already WillTransmit or Transmitting for this user, nothing
        /// happens. Otherwise a new TransferInfo is added to the user's list and registered in the
        /// queue before the context starts it, so it is already in the queue when sending begins.
        /// </summary>
        internal void StartTransPack(PackageBase package, ShareEndUser enduser)
        {
            _logger.Info("[发送端]准备数据发送..." + package.Name);

            // enduser must not be null: this check tolerates null, but enduser.AddTrans further
            // down dereferences it.
            if (enduser?.TransmissionList != null)
            {
                if (enduser.TransmissionList.Any(t => t.Package == package &&
                (t.TranState == EmTransState.WillTransmit || t.TranState == EmTransState.Transmitting)))
                {
                    _logger.Info("传输的数据已经存在, 不需要再次传输");
                    return;
                }
            }

            PackageBase originalPackageFileName = package;

            TransferInfo ti = new TransferInfo();
            ti.EndUser = enduser;
            ti.Package = package;
            ti.TranState = EmTransState.WillTransmit;
            ti.StartTime = DateTime.Now;

            // 添加到客户端状态
            enduser.AddTrans(ti);

            // Registered under the peer's user name and the package name; the log that follows
            // shows transmitting versus total queued transfers.
            Queue.Register(ti.EndUser.UserName, ti.Package.Name, ti);
            _logger.Info(string.Format("当前传输的数量 {0} / {1}", Queue.TransingNum, Queue.Count));

            transContext.StartPackageTrans(ti);
        }

        #region 协议

        /// <summary>
        /// Resends the hello through the mode context. ReConnecting uses it when the Bluetooth link
        /// is still up.
        /// </summary>
        internal void SendHello(ShareEndUser device)
        {
            transContext.SendHelloWhenConntected(device, EvritraBusiness.TempIsRetry);
        }

        /// <summary>
        /// Unregisters each of the user's transfers by id; the user's TransmissionList itself is
        /// not cleared.
        /// </summary>
        private void RemoveUser(ShareEndUser user)
        {
            foreach (TransferInfo transinfo in user.TransmissionList)
            {
                _queue.UnRegister(transinfo.TransId);
            }
        }

        /// <summary>
        /// True when at least one queued transfer goes in the given direction; the direction
        /// defaults to outgoing.
        /// </summary>
        internal bool HasTransfering(EmTransDir etd = EmTransDir.Send)
        {
            return _queue.TransDirCount(etd) > 0;
        }

        /// <summary>
        /// Wi-Fi command-channel messages take exactly the same dispatch as Bluetooth ones; only
        /// the first 20 characters are logged here.
        /// </summary>
        private void TransManager_OnRevCommandData(ShareEndUser user, string data)
        {
            if (IsLogDetail)
                _logger.Info("..Command channel revivce mesg.." + EvritraBusiness.StringCut(data, 20));

            TransManager_OnSeriveOrClientReceiveData(user, data);
        }

        /// <summary>
        /// Deletes the received file of an incoming transfer, as used when it is cancelled.
        /// Outgoing transfers return at once, so this method never deletes a sender's source file.
        /// For a multi-file package only the file currently being written is removed, not the ones
        /// finished before it. Delete errors are logged and swallowed.
        /// </summary>
        internal void DeleteTransFile(TransferInfo trans)
        {
            // 只有接受端才会删除

            if (trans.TransDir == EmTransDir.Send) return;
            PackageBase package = trans.Package;

            if (package is PacketMultiFile)
            {
                PacketMultiFile pmf = package as PacketMultiFile;
                string currfile = pmf.CurrentFileFullPath;
                try
                {
                    _logger.Info("删除传输文件" + currfile);
                    if (!String.IsNullOrEmpty(currfile))
                        File.Delete(currfile);
                }
                catch (Exception ex)
                {
                    _logger.Error(ex);
                }
            }
            else if (package is PacketFile)
            {
                PacketFile pf = package as PacketFile;
                string path = pf.FileFullPath;
                try
                {
                    _logger.Info("删除传输 文件" + path);
                    if (!String.IsNullOrEmpty(path))
                        File.Delete(path);
                }
                catch (Exception ex)
                {
                    _logger.Error(ex);
                }
            }
        }

        public bool IsKeepP2PAlive()
        {
            return p2pAlive;
        }

        /// <summary>
        /// Central dispatcher for every command message. The text must be a JSON object whose
        /// integer "type" picks the branch: 100 info exchange, 3 p2p accept or hello response, 999
        /// echo, 0 and 4 file request, 1 and 5 file response, 2 disconnect, 6 settings, 103 block
        /// request, and 102 block data. Malformed JSON, a missing required field or a handler
        /// exception is caught and logged with the raw text, so a bad message is dropped without
        /// breaking the channel.
        /// </summary>
        private void TransManager_OnSeriveOrClientReceiveData(ShareEndUser bendpoint, string clentdata)
        {
            if (IsLogDetail)
                _logger.Debug("OnSeriveReceiveData  " + EvritraBusiness.StringCut(clentdata, 250));

            try
            {
                // JObject.Parse throws for text that is not a JSON object; the catch at the end
                // handles it.
                JObject job = JObject.Parse(clentdata);

                if (job["type"] == null)
                {
                    _logger.Error("json 不带type ");
                    return;
                }

                // Value<int> throws if "type" is not numeric, and that also ends in the catch.
                int msgtype = job["type"].Value<int>();

                // Type 100 stores the peer's name, icon and AP details on the endpoint and answers
                // with a type 101 reply carrying the local details.
                if (msgtype == 100)
                {
                    // 更新getinfo的信息
                    if (IsLogDetail)
                        _logger.Info("更新getinfo的信息 " + clentdata);
                    ParseMessage_Blue_Conn(bendpoint, job);
                }
                else if (msgtype == 3)
                {
                    //free_p2p_group_req
                    if (job.ContainsKey("p2pAddr"))
                    {
                        // A type 3 message with p2pAddr answers a p2p group request: status 0
                        // accepts, and any other status is only logged. A missing status makes
                        // Value<int> throw, so the message is dropped by the catch.
                        int state = job["status"].Value<int>();
                        if (state == 0)
                        {
                            if (job.ContainsKey("alive"))
                            {
                                // The previous p2pAlive value is kept when the message has no
                                // "alive" key.
                                p2pAlive = job["alive"].Value<bool>();
                            }

                            // In the old-phone compatibility mode the PC's own hosted group is
                            // stopped first, because the phone is then marked as the group owner.
                            if (EvritraBusiness.CompatOldPhoneP2p)
                            {
                                WifiDirectServer.Instance.PcHostStop();
                            }

                            EvritraBusiness.PhoneAsP2POwner = true;
                            string targetGoAddr = job["p2pAddr"].Value<string>();

                            var convstr = CommunicationLayer.ConvertToRealAddr(bendpoint.WifiAddrUInt);

                            _logger.Debug($"收到ACCEPTED: {convstr} {targetGoAddr}, keep p2p alive:{p2pAlive}");

                            // Clears the discovery target, marks the user ConnectConfirmed and
                            // notifies the UI, resets the Wi-Fi confirm state, then sets the
                            // phone's group address on the Wi-Fi Direct server before starting it
                            // for this endpoint.
                            DiscoveryWrapper.GetInstance().ResetTargetDevice();

                            bendpoint.UserState = EmUserUIState.ConnectConfirmed;
                            CommunicationLayer.Instance.FireConnectStatusChanged(bendpoint, EmUserUIState.ConnectConfirmed);

                            WifiWraper.GetInstance().RestUpdateConfirm();

                            WifiDirectServer.Instance.setTargetWifiAddr(targetGoAddr);

                            WifiDirectServer.Instance.Start(bendpoint);
                            lastTargetDevice = targetGoAddr;
                        }
                        else
                        {
                            _logger.Error(string.Format("unknow state {0}", state));
                        }
                    }
                    else
                    {
                        if (IsLogDetail)
                            _logger.Debug("收到SDLHelloResp " + clentdata);

                        // A type 3 message without p2pAddr is treated as the screen-copy hello
                        // response. In any other mode the cast yields null and the call throws
                        // into the catch.
                        TransMngScreenCopy transContext_sc = transContext as TransMngScreenCopy;
                        transContext_sc.ParseMessage_SDLHelloResp(bendpoint, job);
                    }
                }
                else if (msgtype == 999)
                {
                    // Echo: replies on the endpoint's command channel with type 999 and the local
                    // short time string.
                    string send = "{\"type\":999,\"time\":\"" + DateTime.Now.ToShortTimeString() + "\"}";

                    bendpoint.CmdChannel.SendText(send);

                    if (IsLogDetail)
                        _logger.Info(send);
                }
                else if (msgtype == 4)
                {
                    // Type 4 uses the same parser as type 0, and type 5 the same as type 1.
                    ParseMessage_SDL_FileRequest(bendpoint, job);
                }
                else if (msgtype == 5)
                {
                    if (IsLogDetail)
                        _logger.Debug("收到sdl file Response " + clentdata);
                    ParseMessage_SDL_FileResponse(bendpoint, job);
                }
                else if (msgtype == 2)
                {
                    if (IsLogDetail)
                        _logger.Debug("收到手机断开连接请求 " + clentdata);

                    // Type 2 carries a status that selects immediate or delayed teardown; see
                    // ParseMessage_SDL_DisconnectRequest.
                    ParseMessage_SDL_DisconnectRequest(bendpoint, job);
                }
                else if (msgtype == 1)
                {
                    // 文件结果
                    if (IsLogDetail)
                        _logger.Debug("收到Response " + clentdata);
                    ParseMessage_Response(bendpoint, job);
                }
                else if (msgtype == 0)
                {
                    if (IsLogDetail)
                        _logger.Debug("收到Request " + clentdata);
                    ParseMessage_Request(bendpoint, job);
                }
                else if (msgtype == 6)
                {
                    if (IsLogDetail)
                        _logger.Debug("收到Setting " + clentdata);
                    ParseMessage_Setting(bendpoint, job);
                }
                else if (msgtype == 103)
                {
                    // Type 103: the peer asks for one block of an outgoing transfer over
                    // Bluetooth. The transfer is found by uuid, fileindex defaults to 0 when
                    // absent, and an unknown uuid ends handling.
                    _logger.Info("receive trans_file_data_reqn");

                    string devicename = "";
                    string filename = "";
                    int fileindex = 0;
                    int filecount = 1;

                    if (job["devicename"] != null)
                        devicename = job["devicename"].Value<string>();

                    string id = String.Empty;

                    if (job["uuid"] != null)
                        id = job["uuid"].Value<string>();

                    if (job["filename"] != null)
                        filename = job["filename"].Value<string>();

                    if (job["fileindex"] != null)
                        fileindex = job["fileindex"].Value<int>();

                    if (job["filecount"] != null)
                        filecount = job["filecount"].Value<int>();

                    TransferInfo trinfo = _queue.Find(id);
                    if (trinfo == null)
                    {
                        _logger.Info("Can find transferInfo");
                        return;
                    }

                    // The reply's file name and block count come from the local sender for this
                    // transfer, not from the request.
                    OnMessageBDataMoreRequest(trinfo, fileindex, bendpoint);
                }
                else if (msgtype == 100)
                {
                    string devicename = "";
                    string ICO = "";
                    string wifidirect = "";
                    string pwd = string.Empty;
                    string addr = string.Empty;

                    int aptype = 0;

                    if (job["devicename"] != null)
                        devicename = job["devicename"].Value<string>();
                    if (job["ico"] != null)
                        ICO = job["ico"].Value<string>();
                    if (job["wifiserver"] != null)
                        wifidirect = job["wifiserver"].Value<string>();

                    if (job["aptype"] != null) aptype = job["aptype"].Value<int>();
                    if (job["apaddr"] != null) addr = job["apaddr"].Value<string>();
                    if (job["appwd"] != null) pwd = job["appwd"].Value<string>();

                    OnMessageGetInfoResponse(bendpoint, devicename, ICO, wifidirect, aptype, addr, pwd);
                }
                else if (msgtype == 102)
                {
                    // Type 102 carries one block of incoming data as base64 in "filedata".
                    // fileindex defaults to 0 and filecount to 1, so a message without them is
                    // handled as a single, final block.
                    string filename = "";
                    string filedata = "";
                    int fileindex = 0;
                    int filecount = 1;
                    string guid = string.Empty;

                    if (job["uuid"] != null)
                        guid = job["uuid"].Value<string>();
                    if (job["filename"] != null)
                        filename = job["filename"].Value<string>();
                    if (job["fileindex"] != null)
                        fileindex = job["fileindex"].Value<int>();
                    if (job["filecount"] != null)
                        filecount = job["filecount"].Value<int>();
                    if (job["filedata"] != null)
                        filedata = job["filedata"].Value<string>();

                    OnMessageBDataResponse(bendpoint, guid, filename, fileindex, filecount, filedata);
                }
                else
                {
                    // Unknown types are logged with the full text and otherwise ignored.
                    _logger.Error("[server]未识别的协议" + clentdata);
                }
                return;
            }

            catch (Exception ex)
            {
                if (IsLogDetail)
                    _logger.Warn("jsonstr:" + clentdata);

                _logger.Error(ex);
            }
        }

        /// <summary>
        /// Copies every top-level field except "type" into a string dictionary, then raises the
        /// settings event on the WPF dispatcher. JValue.ToString gives a string's raw text and
        /// other values in .NET form; for example {"type":6,"mute":true} yields mute = "True", and
        /// nested objects or arrays become their JSON text.
        /// </summary>
        private void ParseMessage_Setting(ShareEndUser bendpoint, JObject job)
        {
            Dictionary<string, string> dic = new Dictionary<string, string>();

            foreach (var key in job)
            {
                if (key.Key == "type") continue;

                dic.Add(key.Key, key.Value.ToString());
            }

            Application.Current.Dispatcher.BeginInvoke((Action)(() =>
           {
               _logger.Info("收到setting 参数等信息");
               CommunicationLayer.Instance.FireOnSettingConfigChanged(dic);
           }));
        }

        /// <summary>
        /// async void, so callers cannot await it and do not receive its exceptions. If Bluetooth
        /// is up, the peer is sent the type 2 status 3 message, Thread.Sleep blocks the calling
        /// thread for 100 ms, the link is closed, and Task.Delay then allows 400 ms. The Wi-Fi
        /// server is stopped only when the network has changed, and a reconnect always follows.
        /// </summary>
        internal async void BreakBlueAndConn(ShareEndUser user)
        {
            if (user.BlueClient.IsConnected)
            {
                _logger.Info("Conn request disconnect");
                BlueToothDevice.GetInstance().SendMessage(user, BuildDisconnectMsg(), 0);
                Thread.Sleep(100);

                _logger.Info("Conn do disconnect");
                BlueToothDevice.GetInstance().DisConnect(user);
                await Task.Delay(400);

                _logger.Info(string.Format("Conn state {0} {1}", user, user.ConntionState));
            }

            if (WifiWraper.GetInstance().IsNetChanged)
            {
                _logger.Debug("wifi state change stopserver");
                WifiWraper.GetInstance().StopWifiServer();
            }
            else
            {
                _logger.Debug("网络未发生变化- 不断");
            }

            ReConnecting(user);
        }

        /// <summary>
        /// Creates a new session first, so delayed handlers tied to the old one stop acting. It
        /// then resets the user to Connecting, restarts Wi-Fi against the peer's address, and sets
        /// the global retry flag before any hello is sent. A live Bluetooth link gets the hello at
        /// once; otherwise a Bluetooth connect starts, and the hello follows from
        /// TransManager_OnClientConnected when that connect reports code 0.
        /// </summary>
        private async void ReConnecting(ShareEndUser device)
        {
            _logger.Info($"内部重连..{device}");
            Instance.SessionCreateNew();

            device.ConntionState = EmConnState.None;
            device.UserState = EmUserUIState.Connecting;

            await Task.Delay(10);

            await WifiWraper.GetInstance().StartWifiMantual(true, CommunicationLayer.ConvertToRealAddr(device.WifiAddrUInt));

            EvritraBusiness.TempIsRetry = true;

            if (device.BlueClient.IsConnected)
            {
                device.UserState = EmUserUIState.ConnectConfirmation;
                _logger.Info(string.Format("当前已经连接.. {0}", device));
                Instance.SendHello(device);
            }
            else
            {
                _logger.Info(string.Format("当前连接为空..连接..  {0}", device));
                BlueToothDevice.GetInstance().Connect(device);
            }
        }

        /// <summary>
        /// Status 2 tears everything down at once. Status 3, which BuildDisconnectMsg sends, first
        /// marks the user DisConnecting and DisConnectRemote and notifies the UI, then disposes
        /// after 500 ms; the DisConnecting state also makes OnWifiCmdChannelError treat the
        /// resulting channel loss as expected. Other values are only logged, and a missing status
        /// throws into the dispatcher's catch.
        /// </summary>
        private void ParseMessage_SDL_DisconnectRequest(ShareEndUser bendpoint, JObject job)
        {
            int status = job["status"].Value<int>();

            if (status == 2)
            {
                _logger.Info("手机端中断连接");
                bendpoint.ConntionState = EmConnState.None;

                // 只有手机端发送的断开消息, 可以直接强行断开所有连接
                DisposeAllDevice(bendpoint);
            }
            else if (status == 3)
            {
                _logger.Info($"对方中断了连接 2-3 {bendpoint.ConntionState}");
                bendpoint.ConntionState = EmConnState.DisConnecting;

                bendpoint.UserState = EmUserUIState.DisConnectRemote;
                CommunicationLayer.Instance.FireConnectStatusChanged(bendpoint, EmUserUIState.DisConnectRemote);

                DelayWorker.DelayInvoke(500, (Action)(() =>
                {
                    DisposeAllDevice(bendpoint);
                }));
            }
            else
            {
                _logger.Error("not support" + job.ToString());
            }
        }

        /// <summary>
        /// Type 5 is handled exactly like type 1.
        /// </summary>
        private void ParseMessage_SDL_FileResponse(ShareEndUser bendpoint, JObject job)
        {
            ParseMessage_Response(bendpoint, job);
        }

        /// <summary>
        /// Type 4 is handled exactly like type 0.
        /// </summary>
        private void ParseMessage_SDL_FileRequest(ShareEndUser bendpoint, JObject job)
        {
            ParseMessage_Request(bendpoint, job);
        }

        /// <summary>
        /// Overwrites the endpoint's name, icon, Wi-Fi Direct address and AP fields from the
        /// message. A missing key sets its field to an empty string or 0 instead of keeping the old
        /// value. It then replies with the local details.
        /// </summary>
        private void ParseMessage_Blue_Conn(ShareEndUser bendpoint, JObject job)
        {
            string devicename = "";
            string ICO = "";
            string wifidirect = "";
            int aptype = 0;
            string addr = string.Empty;
            string pwd = string.Empty;

            if (job["devicename"] != null)
                devicename = job["devicename"].Value<string>();
            if (job["ico"] != null)
                ICO = job["ico"].Value<string>();
            if (job["wifiserver"] != null)
                wifidirect = job["wifiserver"].Value<string>();
            if (job["aptype"] != null) aptype = job["aptype"].Value<int>();
            if (job["apaddr"] != null) addr = job["apaddr"].Value<string>();
            if (job["appwd"] != null) pwd = job["appwd"].Value<string>();

            ShareEndUser se = bendpoint;
            if (se != null)
            {
                se.UserName = devicename;
                se.UserIcon = ICO;
                se.WifiDirectAddr = wifidirect;
                se.ApType = aptype;
                se.ApAddr = addr;
                se.ApPassword = pwd;
            }

            OnMessageGetInfoRequest(bendpoint);
        }

        /// <summary>
        /// Reads an incoming file request. Missing fields fall back to an empty uuid, count 1 (one
        /// file), action 0, gesture Drag and no MD5. A present thumbnail is run through
        /// ConvertBaseb4ToThumb before use. The parsed values go to OnMessageReceiveRequest.
        /// </summary>
        private void ParseMessage_Request(ShareEndUser bendpoint, JObject job)
        {
            string filename = string.Empty;
            long filesize = 0;
            int count = 1;

            string guid = string.Empty;
            string thumbnail = string.Empty;
            int action = 0;
            EmGesture gestuer = EmGesture.Drag;
            string md5 = string.Empty;

            if (job["uuid"] != null)
                guid = job["uuid"].Value<string>();
            if (job["filename"] != null)
                filename = job["filename"].Value<string>();
            if (job["action"] != null)
                action = job["action"].Value<int>();

            if (job["filesize"] != null)
                filesize = job["filesize"].Value<long>();
            if (job["count"] != null)
                count = job["count"].Value<int>();
            _logger.Info(string.Format("[接收端]tranfilerequest: {0} {1} {2} {3}", guid, filename, filesize, count));
            if (job["thumbnail"] != null)
                thumbnail = job["thumbnail"].Value<string>().ConvertBaseb4ToThumb();

            if (job["gesture"] != null)
                gestuer = (EmGesture)job["gesture"].Value<int>();

            if (job["md5"] != null)
                md5 = job["md5"].Value<string>();

            OnMessageReceiveRequest(bendpoint, guid, filename, filesize, count, thumbnail, action, gestuer, md5);
        }

        /// <summary>
        /// Status 2 is a rejection, 3 a cancel by the peer, and 1 an acceptance; other statuses are
        /// ignored. On acceptance the transfer must still be in the queue, and one already removed
        /// is only logged. The context is then told, and OnTaskDataEvent with Connected starts the
        /// next queued transfer if none is transmitting.
        /// </summary>
        private void ParseMessage_Response(ShareEndUser bendpoint, JObject job)
        {
            int status = job["status"].Value<int>();

            if (status == 2)
            {
                _logger.Info("服务器端已拒绝2");
                string guid = string.Empty;
                if (job["uuid"] != null)
                    guid = job["uuid"].Value<string>();
                OnMessageRejectResponse(guid);
            }
            else if (status == 3)
            {
                _logger.Info("tranfilecancel:对方已经中断传输");
                string guid = string.Empty;
                if (job["uuid"] != null)
                    guid = job["uuid"].Value<string>();
                OnMessageCancel(guid);
            }
            else if (status == 1)
            {
                _logger.Info("s_trans_accept:服务器端已允许2");

                string guid = string.Empty;
                if (job["uuid"] != null)
                    guid = job["uuid"].Value<string>();
                TransferInfo tranInfo = _queue.Find(guid);
                if (tranInfo == null)
                {
                    _logger.Info("超时失败,没有找到原来的trans, 有可能是已经释放");
                    return;
                }

                transContext.OnMsgFileAccepted(tranInfo);

                OnTaskDataEvent(tranInfo.EndUser, EmUserUIState.Connected, 2);
            }
        }

        /// <summary>
        /// A Wi-Fi client joined: the matching Bluetooth connection is looked up by address (logged
        /// in hex). If it is found, OnTaskDataEvent runs with Connecting and bluestate 2 to resume
        /// a queued transfer.
        /// </summary>
        internal void OnWifiClientConnect(UInt64 blueaddr, int flag, string info)
        {
            _logger.Info("OnWifiClientConnect join in " + blueaddr.ToString("X"));
            TransferInfo info1 = _queue.GetWillPostData();

            ShareEndUser s = BlueToothDevice.BlueConns.Find(blueaddr);
            if (s == null)
            {
                _logger.Error("找不到对应的蓝牙地址 " + blueaddr.ToString("X"));
                return;
            }

            _logger.Info("Client reconnect");
            OnTaskDataEvent(s, EmUserUIState.Connecting, 2);
        }

        internal void OnWifiClientDisConnect(UInt64 blueaddr, int flag, string info)
        {
        }

        internal void OnBlueToothError(string sessionid, ShareEndUser _enduser)
        {
        }

        /// <summary>
        /// 单独断开了协议通道
        /// </summary>
        /// <param name="sessionid"></param>
        /// <param name="_enduser"></param>
        internal void OnWifiCmdChannelError_Only(string sessionid, ShareEndUser _enduser)
        {
            // Only the command channel dropped. After 1800 ms on the dispatcher, the
            // command-channel connection to this user is retried. Unlike OnWifiCmdChannelError
            // there is no session check, so the retry runs even if a new session started during
            // the delay.
            Application.Current.Dispatcher.BeginInvoke((Action)(delegate
            {
                _logger.Info(sessionId + " 单独断开了协议通道, 尝试重连 ");
                DelayWorker.DelayInvoke(1800, (Action)(() =>
                {
                    WifiWraper.GetInstance().ConnectAdapter_CmdServer(_enduser);
                }));
            }));
        }

        /// <summary>
        /// 网络右键WifiCmdChannel断开
        /// </summary>
        /// <param name="sessionid"></param>
        /// <param name="_enduser"></param>
        internal void OnWifiCmdChannelError(string sessionid, ShareEndUser _enduser)
        {
            // Captures the session id at the moment of the error. After the 1800 ms delay the
            // handler gives up if SessionCreateNew has replaced the id, so an error from an old
            // connection cannot tear down a new one.
            string sessionId = this.sessionId;
            Application.Current.Dispatcher.BeginInvoke((Action)(delegate
           {
               _logger.Info(sessionId + " 网络已经断开 2.0 ");
               DelayWorker.DelayInvoke(1800, (Action)(() =>
                {
                    _logger.Info($"{sessionId} 网络已经断开 2.1 {_enduser.ConntionState}");

                    if (Instance.SessionId != sessionId)
                    {
                        _logger.Info("Session changed cancel event " + sessionId + " " + Instance.SessionId);
                        return;
                    }

                    // None means the device was already disposed, so nothing happens, not even the
                    // UI notification below.
                    if (_enduser.ConntionState == EmConnState.None)
                        return;
                    // DisConnecting means a disconnect was started on purpose by this side or by
                    // the peer, so the channel loss is expected and only the UI is updated.
                    if (_enduser.ConntionState == EmConnState.DisConnecting)
                    {
                        _logger.Debug("主动断开?");
                    }
                    else
                    {
                        // Otherwise it counts as a network failure. If Bluetooth is still
                        // connected, the peer is told, the link is closed, the file server stops
                        // and the whole queue is cleared. Without a Bluetooth link only the state
                        // changes.
                        _enduser.ConntionState = EmConnState.Wifi_ConnectError;

                        if (_enduser.BlueClient.IsConnected)
                        {
                            _logger.Debug("网络异常, 同步断开蓝牙");
                            BlueToothDevice.GetInstance().SendMessage(_enduser, BuildDisconnectMsg(), 0);
                            Thread.Sleep(100);
                            BlueToothDevice.GetInstance().DisConnect(_enduser);
                            _logger.Debug("Net error break ");
                            WifiWraper.GetInstance().StopFileTransServer();

                            Queue.ClearAll();

                            if (WifiWraper.GetInstance().IsNetChanged)
                            {
                                WifiWraper.GetInstance().StopWifiServer();
                            }
                        }


                    }
                    _logger.Info($"网络已经断开 3(delay ){_enduser.ConntionState} {_enduser.UserState}");
                    CommunicationLayer.Instance.FireConnectStatusChanged(_enduser, _enduser.UserState);
                }));
           }));
        }

        /// <summary>
        /// Builds compact JSON with type 2, status 3, the local device name and Wi-Fi address. On
        /// the receiving side, status 3 is the delayed-teardown branch of
        /// ParseMessage_SDL_DisconnectRequest.
        /// </summary>
        public string BuildDisconnectMsg()
        {
            JObject job1 = new JObject();
            job1["type"] = 2;
            job1["status"] = 3;
            job1["name"] =  EvritraBusiness.GetDeviceName();
            job1["wifiaddr"] = EvritraBusiness.LocalWifiAddr;
            return job1.ToString(Newtonsoft.Json.Formatting.None);
        }

        /// <summary>
        /// Closes Bluetooth and the command channel for this device. The file and Wi-Fi servers are
        /// stopped and the queue is cleared for everyone, not only for this device.
        /// </summary>
        internal void DisposeAllDevice(ShareEndUser device)
        {
            _logger.Info($"释放所有连接 {device} {device.ConntionState} {device.UserState}");

            BlueToothDevice.GetInstance().DisConnect(device);
            WifiWraper.GetInstance().CommandChnlDisConnect(device);
            WifiWraper.GetInstance().StopFileTransServer();

            WifiWraper.GetInstance().StopWifiServer();

            // 队列移除任务
            Queue.ClearAll();
        }

        /// <summary>
        /// Sends the disconnect message over Bluetooth only in states with a working link:
        /// Bluetooth connected, Wi-Fi pre-connect or Wi-Fi connecting. It is skipped while still
        /// connecting or after a failed connect, and any other state also skips Bluetooth. The
        /// command channel is always tried. DisConnecting is set before the 600 ms wait, so a
        /// command-channel error raised by the teardown is treated as expected.
        /// </summary>
        internal async void DoUserDisconnected(ShareEndUser device)
        {
            _logger.Info($"DisConnect curr state is when connected {device.ConntionState}");

            string disconnectmsg = BuildDisconnectMsg();

            if (device.ConntionState == EmConnState.BlueTooth_Connecting || device.ConntionState == EmConnState.BlueTooth_ConnectFailed)
            {
                _logger.Info($"未连接不发送指令 ={device.ConntionState}");
            }
            else if (device.ConntionState == EmConnState.BlueTooth_Connected || device.ConntionState == EmConnState.Wifi_PreConnect || device.ConntionState == EmConnState.Wifi_Connecting)
            {
                BlueToothDevice.GetInstance().SendMessage(device, disconnectmsg, 0);
            }

            WifiWraper.GetInstance().CommandChnlSendMsg(device, disconnectmsg);

            device.ConntionState = EmConnState.DisConnecting;
            await Task.Delay(600);

            DisposeAllDevice(device);
        }

        /// <summary>
        /// Cancels a connect still in progress. The user is marked ConnectCancelByMySelf for the UI
        /// and the disconnect message goes over Bluetooth only. After 600 ms all connections are
        /// disposed.
        /// </summary>
        internal async void DoUserCancelConnecting(ShareEndUser device)
        {
            _logger.Info($"DisConnect curr state is on connecting {device.ConntionState}");

            device.ConntionState = EmConnState.DisConnecting;
            device.UserState = EmUserUIState.ConnectCancelByMySelf;

            string disconnectmsg = BuildDisconnectMsg();

            BlueToothDevice.GetInstance().SendMessage(device, disconnectmsg, 0);
            await Task.Delay(600);

            DisposeAllDevice(device);
        }

        #endregion 逻辑协议处理结束

        /// <summary>
        /// Logs the acceptance and hands the transfer to the Wi-Fi sender.
        /// </summary>
        private void OnMessageAcceptResponse_Blue(TransferInfo trinfo)
        {
            _logger.Info("[发送端 ]收到接受端同意的消息 " + trinfo.ToString());
            WifiWraper.GetInstance().SendFileWithWifiNetty(trinfo);
        }

        /// <summary>
        /// Receives one block of a Bluetooth transfer and asks for the next one. With filecount 3,
        /// blocks 0 and 1 each trigger a type 103 request for index 1 and then 2. Block 2 (= 3 - 1)
        /// closes the writer, marks Finish and unregisters the transfer. No status-changed event is
        /// raised on this path.
        /// </summary>
        void OnMessageBDataResponse(ShareEndUser bendpoint, string guid, string filename, int fileindex, int filecount, string filedata)
        {
            string reqname = bendpoint.UserName;
            TransferInfo tranInfo = _queue.Find(guid);
            if (tranInfo == null)
            {
                _logger.Info("Can find transferInfo");
                return;
            }

            string localsaveFile = tranInfo.SavePath;
            // SavePath is the folder: the saver made at the first block writes to a free name
            // for the peer's file in it.
            BlueSaver writer = tranInfo.TempCreateBlueSaver(EvritraBusiness.GetLocalStorePath(localsaveFile, filename), filecount);

            _logger.Info("准备写入文件" + localsaveFile);
            // The block arrives as base64 text and is written as decoded bytes.
            byte[] currmsgbyte = EvritraBusiness.GetBase64Btye(filedata);
            writer.WriteBlock(currmsgbyte);

            if (fileindex == filecount - 1)
            {
                writer.Close();
                writer = null;

                tranInfo.TranState = EmTransState.Finish;
                tranInfo.FinishTime = DateTime.Now;
                _queue.UnRegister(tranInfo.TransId);
            }
            else
            {
                _logger.Info("请求下一个文件" + localsaveFile);
                Newtonsoft.Json.Linq.JObject job = new Newtonsoft.Json.Linq.JObject();
                job["type"] = 103;
                job["uuid"] = guid;
                job["filename"] = filename;
                job["fileindex"] = fileindex + 1;
                job["filecount"] = filecount;

                string msg = job.ToString(Newtonsoft.Json.Formatting.None);

                BlueToothDevice.GetInstance().SendMessage(bendpoint, msg, 0);
            }
        }

        /// <summary>
        /// 获取到对方的服务信息回应
        /// </summary>
        /// <param name="bendpoint"></param>
        /// <param name="devicename"></param>
        /// <param name="ICO"></param>
        /// <param name="wifidirect"></param>
        private void OnMessageGetInfoResponse(ShareEndUser bendpoint, string devicename, string ICO, string wifidirect, int aptype, string appaddr, string appwd)
        {
            ShareEndUser user = BlueToothDevice.BlueConns.Find(bendpoint.BleAddr);
            // Copies the peer's service details onto the endpoint. OnTaskDataEvent then runs with
            // Connecting and bluestate 1, so a waiting transfer can start.
            bendpoint.WifiDirectAddr = wifidirect;
            bendpoint.UserIcon = ICO;
            bendpoint.UserName = devicename;
            bendpoint.ApType = aptype;
            bendpoint.ApAddr = appaddr;
            bendpoint.ApPassword = appwd;

            _logger.Info(string.Format("获取服务基础信息 {0} ", bendpoint));

            OnTaskDataEvent(bendpoint, EmUserUIState.Connecting, 1); // 获取了服务端的 信息之后
        }

        /// <summary>
        /// Starts the next queued transfer over Wi-Fi only while nothing is transmitting
        /// (TransingNum &lt; 1), so this method never starts a second concurrent transfer.
        /// Connecting with bluestate 1 or 2 and Connected both pick the next transfer, and every
        /// other combination does nothing. In the Connecting case, a transfer that already asked
        /// and one that has not both go through the same SendFileWithWifiNetty call; only the log
        /// differs.
        /// </summary>
        private void OnTaskDataEvent(ShareEndUser client, EmUserUIState state, int bluestate)
        {
            if (state == EmUserUIState.Connecting && (bluestate == 1 || bluestate == 2))
            {
                ShareEndUser c = client;

                if (_queue.TransingNum < 1)
                {
                    TransferInfo info = _queue.PickNextTrans();
                    if (info != null)
                    {
                        if (info.HasAskTransQuest)
                        {
                            _logger.Info(string.Format("★发起文件重试的机会 {0}", info));
                            WifiWraper.GetInstance().SendFileWithWifiNetty(info);
                        }
                        else
                        {
                            _logger.Info("?自报家门");
                            _logger.Info(string.Format("重新发起请求[排队暂停] {0}", info));

                            WifiWraper.GetInstance().SendFileWithWifiNetty(info);
                        }
                    }
                    else
                    {
                        _logger.Info("?自报家门");
                        _logger.Info("重启连接,但是没有发现需要继续传的数据");
                    }
                }
                else
                {
                    _logger.Error("传输已经有一个");
                }
            }
            else if (state == EmUserUIState.Connected)
            {
                ShareEndUser c = client;
                if (_queue.TransingNum < 1)
                {
                    TransferInfo info = _queue.PickNextTrans();

                    if (info != null)
                    {
                        _logger.Info($"★发送下一个文件 {info}");

                        WifiWraper.GetInstance().SendFileWithWifiNetty(info);
                    }
                    else
                    {
                        _logger.Info("★没有找到下一个需要发送的数据");
                        _queue.DebugPrintList();
                    }
                }
            }
        }

        /// <summary>
        /// Replies with type 101: local device name, the fixed icon name "1.jpg", the local Wi-Fi
        /// address, the AP address and password from GetNetAndPwdInfor, and result "ok". The
        /// Bluetooth send is posted to the WPF dispatcher instead of running on the calling thread.
        /// </summary>
        private void OnMessageGetInfoRequest(ShareEndUser client)
        {
            Newtonsoft.Json.Linq.JObject job = new Newtonsoft.Json.Linq.JObject();
            job["type"] = 101;
            job["devicename"] = EvritraBusiness.GetDeviceName();
            job["ico"] = "1.jpg";
            job["wifiserver"] = EvritraBusiness.LocalWifiAddr;

            var tup = WifiWraper.GetInstance().GetNetAndPwdInfor();

            job["apaddr"] = tup.Item1;
            job["appwd"] = tup.Item2;
            job["result"] = "ok";

            string msg = job.ToString(Newtonsoft.Json.Formatting.None);
            _logger.Info("反馈getinfo的请求  " + msg);

            Application.Current.Dispatcher.BeginInvoke((Action)(() =>
            {
                BlueToothDevice.GetInstance().SendMessage(client, msg, 0);
            }));
        }

        /// <summary>
        /// Answers a type 103 request with block fileindex of the outgoing file, as base64 in a
        /// type 102 message together with the total block count. When that block is the last one,
        /// the sender finishes right after sending, without waiting for an acknowledgement. For
        /// example, with MaxBlockCount 4, a request for index 3 sends the final block and then
        /// calls DoSenderFinished.
        /// </summary>
        private void OnMessageBDataMoreRequest(TransferInfo trInfo, int fileindex, ShareEndUser client)
        {
            BlueSender blueSend = trInfo.TempCreateBlueSender("exit_file");

            Newtonsoft.Json.Linq.JObject job = new Newtonsoft.Json.Linq.JObject();
            job["type"] = 102;
            job["uuid"] = trInfo.TransId;
            job["filename"] = blueSend.FileName;
            job["fileindex"] = fileindex;
            job["filecount"] = blueSend.MaxBlockCount;

            job["filedata"] = EvritraBusiness.GetBase64FromBS(blueSend.ReadBlock(fileindex));
            string msg = job.ToString(Newtonsoft.Json.Formatting.None);

            BlueToothDevice.GetInstance().SendMessage(client, msg, 0);

            if (fileindex + 1 == blueSend.MaxBlockCount)
            {
                DoSenderFinished(trInfo.TransId);
            }
        }

        /// <summary>
        /// Completes a transfer in either direction, since receive results also arrive here. It
        /// marks Finish, updates the user's list and icon, removes the transfer from the queue and
        /// raises the status event. Then it posts OnTaskDataEvent(Connected) to the dispatcher to
        /// start the next transfer. An unknown id does nothing.
        /// </summary>
        public void DoSenderFinished(string guid)
        {
            TransferInfo CurrentTransferInfo = _queue.Find(guid);
            if (CurrentTransferInfo != null)
            {
                _logger.Info(string.Format("DoSenderFinished {0} {1} ", CurrentTransferInfo, CurrentTransferInfo.TransDir));
                CurrentTransferInfo.TranState = EmTransState.Finish;
                CurrentTransferInfo.FinishTime = DateTime.Now;

                CurrentTransferInfo.EndUser.TransFinish(CurrentTransferInfo);
                CurrentTransferInfo.EndUser.UpdateIconState();

                _queue.UnRegister(guid);
                CommunicationLayer.Instance.FireOnFileTransferStatusChanged(CurrentTransferInfo);

                // Posted after the unregister, so when it runs the finished entry is already out
                // of the queue.
                Application.Current.Dispatcher.BeginInvoke((Action)(() =>
                {
                    _logger.Info("传输完下一个?");
                    OnTaskDataEvent(CurrentTransferInfo.EndUser, EmUserUIState.Connected, 1);
                }));
                 
                // For SaveAndOpen, a single file opens SaveAsFileName if set, else FileFullPath,
                // after ModifyFileReadOnly has been applied to it. A multi-file package opens only
                // its first inner file, and only if that file exists on disk.
                if (CurrentTransferInfo.TransAction == EmTransAction.SaveAndOpen)
                {
                    PacketFile pf = CurrentTransferInfo.Package as PacketFile;
                    if (pf != null)
                    {
                        // 全路径
                        string fullfile = CurrentTransferInfo.SaveAsFileName;
                        if (String.IsNullOrEmpty(fullfile))
                        {
                            if (pf != null) fullfile = pf.FileFullPath;
                        }

                        _logger.Info("打开文档 " + fullfile);
                        EvritraBusiness.ModifyFileReadOnly(fullfile);

                        EvritraBusiness.OpenFile(fullfile);
                    }
                    else
                    {
                        PacketMultiFile multifile = CurrentTransferInfo.Package as PacketMultiFile;
                        if (multifile.InnerFiles.Count > 0)
                        {
                            string fullfile = multifile.InnerFiles[0].FileFullPath;
                            if(File.Exists(fullfile))
                            {
                                EvritraBusiness.OpenFile(fullfile);
                            }
                        }
                        else
                        {
                            _logger.Info("multifile count is null");
                        }
                    }
                }
            }
        }

        /// <summary>
        /// The Conditional attribute keeps calls to this method only in builds where DEBUG is
        /// defined; it logs every queued transfer with its state.
        /// </summary>
        [Conditional("DEBUG")]
        private void DebugList()
        {
            foreach (var item in _queue.GetAllTrans())
            {
                _logger.Debug($"debug list item {item} {item.TranState}");
            }
        }

        /// <summary>
        /// A transfer already in Cancel stays Cancel, and any other state is replaced by the given
        /// failure state. Cleanup then matches the finish path: user list, icon, queue removal and
        /// status event. No next transfer is started and nothing is opened.
        /// </summary>
        public void DoSenderFailed(string guid, EmTransState failed)
        {
            TransferInfo tranInfo = _queue.Find(guid);
            if (tranInfo != null)
            {
                _logger.Info(string.Format("OnSenderFailed {0} cur:{1}", failed, tranInfo.TranState));
                if (tranInfo.TranState == EmTransState.Cancel)
                    tranInfo.TranState = EmTransState.Cancel;
                else
                {
                    tranInfo.TranState = failed;
                }
                //通知界面处理 异常 CancelTransferPackage.
                tranInfo.EndUser.TransFinish(tranInfo);
                tranInfo.EndUser.UpdateIconState();
                _queue.UnRegister(guid);
                CommunicationLayer.Instance.FireOnFileTransferStatusChanged(tranInfo);
            }
        }

        /// <summary>
        /// Marks the transfer Refuse, tells the user object and removes it from the queue; unknown
        /// ids are ignored and no status-changed event is raised here.
        /// </summary>
        public void OnMessageRejectResponse(string guid)
        {
            TransferInfo tranInfo = _queue.Find(guid);
            if (tranInfo != null)
            {
                tranInfo.TranState = EmTransState.Refuse;
                tranInfo.EndUser.TransReject(tranInfo);
                _queue.UnRegister(guid);
            }
        }

        /// <summary>
        /// Like a rejection but with Cancel; ReceivedTransCancel is raised only after the transfer
        /// has left the queue.
        /// </summary>
        private void OnMessageCancel(string guid)
        {
            TransferInfo tranInfo = _queue.Find(guid);
            if (tranInfo != null)
            {
                tranInfo.TranState = EmTransState.Cancel;
                tranInfo.EndUser.TransCancel(tranInfo);
                _queue.UnRegister(guid);

                ReceivedTransCancel?.Invoke(tranInfo);
            }
        }

        /// <summary>
        /// Builds an incoming TransferInfo from a peer request. count 1 makes a PacketFile, and any
        /// other count, 0 included, makes a PacketMultiFile of that count. A thumbnail in the
        /// message wins over the last thumbnail recorded by the Bluetooth device. The peer's uuid
        /// becomes TransId, so later responses, block and progress messages can find it. Nothing is
        /// answered here; that happens through SendServerAcceptTrans or SendServerRejectTrans.
        /// </summary>
        public void OnMessageReceiveRequest(
            ShareEndUser btep, string guid,
            string filename, long filesize, int count, string thumbnail,
            int action, EmGesture gestuer, string md5)
        {
            if (string.IsNullOrEmpty(guid))
            {
                _logger.Error("guid is empty");
                return;
            }

            ShareEndUser client = btep;
            if (client == null)
            {
                _logger.Error("找不到接受对象");
                return;
            }

            PackageBase file = null;

            if (count == 1)
            {
                file = new Communication.Model.PacketFile();
                file.Name = filename;
                file.Size = filesize;
                ((PacketFile)file).FileSize = filesize;

                if (!string.IsNullOrEmpty(thumbnail))
                    file.ICO = thumbnail;
                else if (!string.IsNullOrEmpty(BlueToothDevice.GetInstance().lastThumbfile))
                    file.ICO = BlueToothDevice.GetInstance().lastThumbfile;
                _logger.Info("set image  " + file.ICO);
            }
            else
            {
                file = new Communication.Model.PacketMultiFile(count);
                file.Name = filename;
                file.Size = filesize;

                if (!string.IsNullOrEmpty(thumbnail))
                    file.ICO = thumbnail;
                else if (!string.IsNullOrEmpty(BlueToothDevice.GetInstance().lastThumbfile))
                    file.ICO = BlueToothDevice.GetInstance().lastThumbfile;
                _logger.Info("set image multi  " + file.ICO);
            }

            TransferInfo ti = new TransferInfo();
            ti.TransDir = EmTransDir.Receive;
            ti.EndUser = client;
            ti.Package = file; //file name only
            ti.TransAction = (EmTransAction)action;
            ti.PackageMd5 = md5;
            ti.TransGesture = gestuer;

            // A new TransferInfo with an empty SavePath gets the default local store folder.
            if (string.IsNullOrEmpty(ti.SavePath))
            {
                if (count == 1)
                {
                    ti.SavePath = EvritraBusiness.GetLocalStorePath();
                }
                else
                    ti.SavePath = EvritraBusiness.GetLocalStorePath();
            }

            ti.TransId = guid;
            lastReventTran = ti;
            // Registered under the peer's name and the requested file name before listeners are
            // notified, so a handler of ReceivedTransRequest can already find it by id.
            _queue.Register(client.UserName, filename, ti);
            ReceivedTransRequest?.Invoke(ti);
        }

        /// <summary>
        /// Sends the cancel through the context, then deletes the received file. For outgoing
        /// transfers DeleteTransFile returns without deleting anything.
        /// </summary>
        internal void SendReceiveCanelTrans(TransferInfo trInfo)
        {
            _logger.Info(string.Format("取消文件Server cancel file {0}  {1}", trInfo.TranState, trInfo.Package.Name));
            if (trInfo.TranState != EmTransState.Transmitting && trInfo.TranState == EmTransState.WillTransmit) // 读取文件很快已经完成文件读取已经断开
            {
                _logger.Error(string.Format("The cancel item in error state {0}", trInfo.TranState));
            }

            transContext.SendCancelPackage(trInfo);
            Instance.DeleteTransFile(trInfo);
            _logger.Info("删除传输文件");
        }

        /// <summary>
        /// Decides whether an incoming single file is already on disk, so it need not be sent
        /// again. Multi-file packages always get false. An earlier transfer of the same file is
        /// tried first through _copyTransFile. Otherwise the file named like the package in
        /// SavePath is used if its MD5 equals the one the peer sent; an empty PackageMd5 never
        /// matches.
        /// </summary>
        internal bool CanReadFromCache(TransferInfo trans)
        {
            // [!!! 暂时先不支持多文件传输续传]

            if (trans.Package is PacketMultiFile) return false;

            TransferInfo oldtransfer = Queue.FindHasTransedFile(trans);
            if (oldtransfer != null && _copyTransFile(oldtransfer, trans))
                return true;

            string toopenfile = Path.Combine(trans.SavePath, trans.Package.Name);
            // A package name that resolves outside SavePath, such as "..\\x.txt", is refused
            // before any file is read.
            if (!IsInsideFolder(trans.SavePath, toopenfile))
            {
                _logger.Warn("file name outside of save path " + trans.Package.Name);
                return false;
            }

            if (!string.IsNullOrEmpty(trans.PackageMd5) &&
                EvritraBusiness.GetMd5FromFile(toopenfile) == trans.PackageMd5)
            {
                _logger.Info("read from app receive path");
                ((PacketFile)trans.Package).FileFullPath = toopenfile;
                return true;
            }

            return false;
        }

        /// <summary>
        /// If the file is already available, the transfer is completed locally through
        /// DoSenderFinished, which may also open it. The peer then gets a cancel instead of an
        /// accept, so it does not send the data. Otherwise the accept goes out through the context.
        /// </summary>
        internal void SendServerAcceptTrans(TransferInfo trans)
        {

            _logger.Info("Server accept file " + trans.TransId);

            if (CanReadFromCache(trans))
            {
                _logger.Info("发现重复数据Md5,直接打开");
                DoSenderFinished(trans.TransId);
                transContext.SendCancelPackage(trans);
                trans.TranState = EmTransState.Finish;
                return;
            }

            transContext.SendAcceptPackage(trans);
        }

        /// <summary>
        /// 文件复制
        /// </summary>
        /// <param name="oldtransfer"></param>
        /// <param name="trans"></param>
        /// <returns></returns>
        private bool _copyTransFile(TransferInfo oldtransfer, TransferInfo trans)
        {
            // For a single file, the earlier copy's MD5 must equal the MD5 in the new request. If
            // both transfers share a save folder, the new package simply points at the existing
            // file. Otherwise the file is copied to a name from GetLocalStorePath in the new
            // folder, and that name must stay inside the folder.
            if (oldtransfer.Package is PacketFile)
            {
                _logger.Info("单文件传递");
                PacketFile oldpack = oldtransfer.Package as PacketFile;
                PacketFile newpack = trans.Package as PacketFile;

                if (EvritraBusiness.GetMd5FromFile(oldpack.FileFullPath) != trans.PackageMd5)
                {
                    _logger.Warn("文件被篡改 无法复制或继续使用 " + oldpack.FileFullPath);
                    return false;
                }

                // 相同目录直接指向
                if (oldtransfer.SavePath == trans.SavePath)
                {
                    newpack.FileFullPath = oldpack.FileFullPath;
                    return true;
                }

                string targetfile = EvritraBusiness.GetLocalStorePath(trans.SavePath, trans.Package.Name);
                if (!IsInsideFolder(trans.SavePath, targetfile))
                {
                    _logger.Warn("file name outside of save path " + trans.Package.Name);
                    return false;
                }

                newpack.FileFullPath = targetfile;
                trans.SetCurFile(0, newpack.FileFullPath);
                // File.Copy without overwrite throws if the target exists; the exception is not
                // caught here and reaches the caller of CanReadFromCache.
                File.Copy(oldpack.FileFullPath, newpack.FileFullPath);
                return true;

            }
            else
            {
                // A multi-file package cannot be checked by MD5, so it counts as reusable only
                // when both transfers share the same save folder.
                PacketMultiFile oldpack = oldtransfer.Package as PacketMultiFile;
                PacketMultiFile newpack = trans.Package as PacketMultiFile;

                _logger.Info("多文件传递不支持");

                if (oldtransfer.SavePath == trans.SavePath)
                {
                    return true;
                }

                _logger.Warn("无法确认此批文件的md5 等多个文件的合法行, 请重新传输");
                return false;
            }
        }

        /// <summary>
        /// Resolves both paths to absolute form and checks, ignoring case as Windows paths do, that
        /// the candidate starts with the folder plus a trailing separator. The separator stops a
        /// sibling such as C:\\data2\\f from passing as inside C:\\data. An empty folder means the
        /// current directory.
        /// </summary>
        private static bool IsInsideFolder(string folder, string path)
        {
            string root = Path.GetFullPath(string.IsNullOrEmpty(folder) ? "." : folder);
            if (!root.EndsWith(Path.DirectorySeparatorChar.ToString()))
                root += Path.DirectorySeparatorChar;
            string full = Path.GetFullPath(path);
            return full.StartsWith(root, StringComparison.OrdinalIgnoreCase);
        }

        internal void SendServerRejectTrans(TransferInfo trans)
        {
            _logger.Info("Server reject file " + trans.TransId);
            // Sends the rejection through the mode context; the transfer stays in the queue here.
            transContext.SendRejectPackage(trans);
        }

        public void BreakTrans(TransferInfo trInfo, EmTransState state)
        {
        }

        /// <summary>
        /// Progress callback for an incoming file. It forwards total bytes, bytes so far and the
        /// file's index and count to the transfer, then raises the status event; unknown ids are
        /// ignored.
        /// </summary>
        public void NotifyReceiveFileDataChanged(string id, string filename, long fileallbyte, long cnd, int index, int total)
        {
            TransferInfo trInfo = _queue.Find(id);

            if (trInfo != null)
            {
                trInfo._SocketSendClient_OnProcessChange(fileallbyte, cnd, index, total);
                CommunicationLayer.Instance.FireOnFileTransferStatusChanged(trInfo);
            }
        }

        /// <summary>
        /// Called once for each received file of a package. On success, if the data went to an
        /// existing ".temp" file, FileRecoveryTempFile supplies the final name. That name becomes
        /// the single file's path (only if none is set) or entry index of a multi-file package.
        /// Only the call for the last file finishes the transfer; with total 3 that is index 2.
        /// </summary>
        public void NotifyReceiveFileResult(string id, int ret, int index, int total)
        {
            TransferInfo trInfo = _queue.Find(id);
            if (trInfo == null)
            {
                _logger.Info("文件完成没有找到" + id + " ");
                // With exactly one queued transfer, its id is logged next to the id that did not
                // match.
                if (_queue.Count == 1)
                {
                    _logger.Debug("实际是 " + _queue.GetAllTrans()[0].TransId + " ");
                }

                return;
            }

            _logger.Info(string.Format("NotifyReceiveFileResult {0}  {1}  本次接受{2}/{3} {4} {5}", id, ret, index, total, trInfo.TempSaveFile, trInfo.SavePath));

            if (ret == 0 && trInfo.TempSaveFile.EndsWith(".temp") && File.Exists(trInfo.TempSaveFile))
            {
                string newfilename = EvritraBusiness.FileRecoveryTempFile(trInfo.TempSaveFile);
                if (string.IsNullOrEmpty(newfilename))
                {
                    _logger.Error("change name failed " + trInfo.TempSaveFile + " " + newfilename);
                }
                else
                {
                    if (trInfo.Package is PacketFile)
                    {
                        PacketFile pf = trInfo.Package as PacketFile;
                        if (string.IsNullOrEmpty(pf.FileFullPath))
                            pf.FileFullPath = newfilename;
                    }
                    else if (trInfo.Package is PacketMultiFile)
                    {
                        PacketMultiFile pf = trInfo.Package as PacketMultiFile;
                        pf.SetFullPathName(index, newfilename);
                    }
                }
            }

            // Runs only for the last file. _SocketReceiveClient_OnResult has already removed the
            // transfer and raised its status event; the state set after it is Finish on success
            // and NetError on failure.
            if (total == index + 1)
            {
                _SocketReceiveClient_OnResult(trInfo, ret);

                if (ret == 0)
                {
                    trInfo.TranState = EmTransState.Finish;
                    trInfo.FinishTime = DateTime.Now;
                }
                else trInfo.TranState = EmTransState.NetError;
            }
        }

        /// <summary>
        /// Zero goes to DoSenderFinished, which also starts the next transfer and may open the
        /// file. Any nonzero result is reported as DiskFullError through DoSenderFailed.
        /// </summary>
        private void _SocketReceiveClient_OnResult(TransferInfo trinfo, int ret)
        {
            if (ret == 0)
            {
                _logger.Info("_SocketSendClient_OnResult [接受]传输完成");
                trinfo.TranState = EmTransState.Finish;
                trinfo.FinishTime = DateTime.Now;
                Instance.DoSenderFinished(trinfo.TransId);
            }
            else
            {
                _logger.Info("_SocketSendClient_OnResult [接受]传输失败");
                trinfo.TranState = EmTransState.DiskFullError;
                Instance.DoSenderFailed(trinfo.TransId, EmTransState.DiskFullError);
                _logger.Info("_SocketSendClient_OnResult[接受]传输失败over");
            }
        }
    }
}
