/*
 * Connects this PC to a phone in two stages: a Bluetooth GATT exchange trades addresses, ports and
 * busy state, then a WebSocket over Wi-Fi carries connection control and file transfers.
 * ClientReadValue and ServerWriteValue parse the phone's GATT JSON, store its MAC and port, and
 * start ConnectToFirstAnswering on a worker thread, while RequestGattConnect and ServerReadValue
 * build the JSON this side offers. Once the socket is up, Client_OnMessage handles JSON connect
 * and disconnect messages and protocol lines of the form action:n:name?json. Server_OnOpen and
 * Server_OnMessage send the packages queued by ReisterTransPack. The singleton Instance holds the
 * phone's endpoint, feature flags and the TransQueue, and most events are raised through the WPF
 * dispatcher.
 */
using ZalreFen.League.LegacyAp;
using ZalreFen.League.Wifi;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using NLog;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net.Sockets;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using Communication.Common;
using Communication.Model;
using wclBluetooth;

namespace ZalreFen.League
{
    /// <summary>
    /// ConnectToFirstAnswering hands Instance to WebSocketPorter.ConnectToServer, so socket
    /// callbacks arrive on this same object and share its fields with the GATT callbacks.
    /// </summary>
    public class TransManager : IWebSocketHandle, IGattInvoke, IGattServerInvoke
    {
        public bool AutoGetDetail = false;

        /// <summary>
        /// Recomputed from TransStateHolder's WorkState on every ServerReadValue call, so it only
        /// reflects the most recent answer given to a phone.
        /// </summary>
        private bool bIsBusy = false;

        private string g_PhoneMac = string.Empty;
        /// <summary>
        /// Default phone WebSocket port. ClientReadValue overwrites it with the port the phone
        /// reports. ServerWriteValue also overwrites it and stores 0 when the phone sends no port
        /// key.
        /// </summary>
        public int g_PhonePort = 8787;
        private static NLog.Logger _logger = NLog.LogManager.GetCurrentClassLogger();
        /// <summary>
        /// Set only by ResiterCallBack and possibly never set; ClientReadValue forwards through it
        /// with a null-conditional call.
        /// </summary>
        private IGattInvoke gattInvoke;

        /// <summary>
        /// Created once when the type is initialised; Instance and Queue both expose this object.
        /// </summary>
        private static TransManager _instance = new TransManager();
        private TransQueue transqueue = new TransQueue();
        /// <summary>
        /// Sent as "addr" in RequestGattConnect and copied into every ConnectionTask that
        /// Client_OnMessage builds for a generic type 1 response.
        /// </summary>
        public string BluetoothAddr;
        /// <summary>
        /// ServerWriteValue replaces this with a fresh receiving user, Client_OnMessage stores the
        /// connection uuid on it, and ObtainMessage reads that uuid back. A null value makes
        /// ObtainMessage send an empty uuid.
        /// </summary>
        public ShareEndUser CurrentUser { set; get; } = null;

        /// <summary>
        /// When true, RequestGattConnect adds "auto-connect": true. The peer's disconnect answer
        /// and DisconnectConnection both clear it.
        /// </summary>
        public bool isAutoConnect = false;
        /// <summary>
        /// Set to true by CancelConnection, RefuseConnection, DisconnectConnection and the peer's
        /// type 1 action 2 answer. No code in this class sets it back to false.
        /// </summary>
        public bool isDisConnect = false;
        /// <summary>
        /// Copied into the "source" field of RequestGattConnect. The identity reply in
        /// Client_OnMessage writes a literal 0 instead.
        /// </summary>
        public int source = 0;

        public static TransManager Instance
        {
            get { return _instance; }
        }

        public static TransQueue Queue
        {
            get { return _instance.transqueue; }
        }

        /// <summary>
        /// Raised only through FireReceiveWifiRequest.
        /// </summary>
        public event Action<WifiLinkRequest> ReceiveWifiRequest;
        /// <summary>
        /// Raised on the dispatcher by DealWithProdata_Client for each incoming sendRequest,
        /// carrying a receive-direction TransferInfo whose package still holds the download URL.
        /// </summary>
        public event Action<TransferInfo> OnReceiveTransInfo;
        /// <summary>
        /// Raised by WebSocketCallBack after the phone reports a status, and by
        /// Wc_DownloadFileCompleted after a download ends.
        /// </summary>
        public event Action<TransferInfo> OnFileTransferStatusChanged;
        /// <summary>
        /// Raised on the dispatcher only when the queue's pre-send count has dropped to zero.
        /// </summary>
        public event Action<TransferInfo> OnFileTransferOver;

        /// <summary>
        /// Raised only from ClientReadValue, with Sending_GattConnect and InUse, when the phone
        /// reports a non-zero state.
        /// </summary>
        public event Action<EmWorkState, EmStateResult> OnErrorState;

        /// <summary>
        /// The four connection events below are raised from Client_OnMessage through
        /// Dispatcher.BeginInvoke, so handlers run on the UI thread after the message has already
        /// been answered.
        /// </summary>
        public event Action<ConnectionTask> OnReceiveConnectionRequest;
        public event Action<ConnectionTask> OnReceiveDisConnectionRequest;
        public event Action<ConnectionTask> OnReceiveConnectionResponse;
        public event Action<ConnectionTask> OnConnectionStatusChanged;

        /// <summary>
        /// Lets code outside this class raise ReceiveWifiRequest, which only the declaring class
        /// can invoke directly. Does nothing when there are no subscribers.
        /// </summary>
        public void FireReceiveWifiRequest(WifiLinkRequest d)
        {
            if(ReceiveWifiRequest != null)
            {
                ReceiveWifiRequest.Invoke(d);
            }
        }
        #region init

        public void Initialization()
        {
            // Each call adds another handler, so calling it twice makes every share-user change
            // arrive twice.
            BlueUserManger.Instance.ShareUserChanged += Instance_ShareUserChanged;
        }

        private void Instance_ShareUserChanged(ShareEndUser user, bool isadd)
        {
            if (isadd)
            {
            }
            else
            {
            }
        }

        public void ResiterCallBack(IGattInvoke invoke)
        {
            // Only one callback is kept; a later registration replaces the earlier one.
            gattInvoke = invoke;
        }

        #endregion

        public static ObservableCollection<ShareEndUser> Users
        {
            // Fetched from BlueUserManger on every access. FindUserFromAddress and
            // FindUserFromName search this list.
            get { return BlueUserManger.Instance.GetDevicesList(); }
        }

        /// <summary>
        /// Returns false when this user already has a transfer of the same package, compared with
        /// ==, that is still Sending or Wait. A package whose earlier transfer ended in Success,
        /// Fail or Cancel passes and can be queued again. A null user or list also passes.
        /// </summary>
        private bool TransCheck(ShareEndUser enduser, PackageBase package)
        {
            if (enduser != null && enduser.TransmissionList != null)
            {
                if (enduser.TransmissionList.Any(t => t.Package == package && (t.TranState == EmTransState.Sending || t.TranState == EmTransState.Wait)))
                {
                    _logger.Info("传输的数据已经存在, 不需要再次传输");
                    return false;
                }
            }

            return true;
        }

        /// <summary>
        /// Queues the package for the phone under a new task id unless the same package already
        /// waits or runs for it; the phone asks for it once it opens the WebSocket.
        /// </summary>
        internal void ReisterTransPack(PackageBase package, ShareEndUser enduser)
        {
            // A non-null package that passes TransCheck with a null enduser still reaches
            // enduser.UserName below, so callers must pass a real user.
            if (package == null || !TransCheck(enduser, package))
                return;
            TransferInfo trInfo = new TransferInfo();
            // Every registration gets a new id. The phone later quotes it as taskId, and
            // Queue.Find uses it in WebSocketCallBack, GetThumbById and GetZipFilePathById.
            trInfo.TransId = GetRandomId();
            trInfo.TransDir = EmTransDir.Send;
            trInfo.Package = package;
            trInfo.EndUser = enduser;
            trInfo.TranState = EmTransState.Wait;
            if (package is PacketMultiFile)
            {
                // The phone downloads a package of several files as one zip of them (GetZipFilePathById).
                var multifile = package as PacketMultiFile;
                // The zip is named by PackageId in the temp folder. File.Create overwrites a zip
                // left from an earlier registration of the same package.
                multifile.CurrentFileFullPath = Path.Combine(Path.GetTempPath(), multifile.PackageId + ".zip");
                // Disposing the archive writes the zip's central directory and closes the file.
                // This happens before the transfer is queued, so the file is complete before the
                // phone can fetch it. Each entry is named by the inner file's Name, not its full
                // path.
                using (ZipArchive zip = new ZipArchive(File.Create(multifile.CurrentFileFullPath), ZipArchiveMode.Create))
                    foreach (PacketFile file in multifile.InnerFiles)
                        zip.CreateEntryFromFile(file.FileFullPath, file.Name);
            }
            // Registered under the user's name and the package name as well as the transfer
            // itself.
            Queue.Register(enduser.UserName, package.Name, trInfo);
            enduser.AddTrans(trInfo);
        }

        #region interface
        /// <summary>
        /// The first text sent when the phone opens the socket. It uses a literal message index 0
        /// and offers protocol version 1, and the phone's versionNegotiation reply is handled in
        /// DealWithProdata_Server.
        /// </summary>
        public string Server_OnOpen()
        {
            _logger.Info("Server_OnOpen");
            // The trailing space is part of the string that is sent.
            var action = @"action:0:versionNegotiation?{""versions"":[1],""version"":1} ";

            _logger.Info("send:   " + action);

            return action;
        }

        /// <summary>
        /// Returns null when the text is not a protocol line, and an empty string when
        /// DealWithProdata_Server has nothing to send back.
        /// </summary>
        public string Server_OnMessage(string data)
        {
            _logger.Info("Server_OnMessage:" + data);
            var pro = MiProtocalData.ParseString(data);
            if (pro == null)
            {
                _logger.Error("解析失败");
                return null;
            }

            string result =  DealWithProdata_Server(pro);
            return result;
        }

        /// <summary>
        /// Acts as the sending side. A version reply triggers one sendRequest for the next queued
        /// transfer. A status from the phone is acknowledged and applied. Anything else, including
        /// any exception, yields an empty string.
        /// </summary>
        private string DealWithProdata_Server(MiProtocalData pro)
        {
            try
            {
                if (pro.ActionName == EMActionName.versionNegotiation)
                {
                    // Exactly one transfer is offered per version negotiation, chosen by the
                    // queue.
                    var tranInfo = Queue.PickNextTrans();
                    string deviceid = EvritraBusiness.getLocalId();
                    string devicename = EvritraBusiness.GetDeviceName();
                    string protocol_first = Msg_BuildSendFile(tranInfo);
                    _logger.Info("[send v]:" + protocol_first);
                    return protocol_first;
                }
                else if (pro.ActionName == EMActionName.status)
                {
                    // 收到的是客户端的回复，忽略它
                    if (pro.HeadType == EmHeadType.Acknowledgement)
                    {
                        _logger.Info("receive state callback.. ");
                        return string.Empty;
                    }

                    // The ack echoes the phone's message index. For example, pid 5 gives
                    // "ack:5:status".
                    string pid = pro.Pid.ToString();
                    string taskid = pro.Extra.taskId;

                    var str = "ack:" + pid + ":status";
                    int state = pro.Extra.type;
                    // The state change is posted to the dispatcher, so the ack is returned and
                    // sent first. WebSocketCallBack then runs on the UI thread, where the event
                    // handlers expect it.
                    Application.Current.Dispatcher.BeginInvoke(new Action(() =>
                    {
                        WebSocketCallBack(taskid, state);
                    }));
                    _logger.Info("[send s]" + str);
                    return str;
                }
                else if (pro.ActionName == EMActionName.sendRequest)
                {
                    // An ack of our own sendRequest needs no answer. A request from the phone is
                    // not expected while this side is sending, and it is only logged.
                    if (pro.HeadType == EmHeadType.Acknowledgement)
                    {
                        _logger.Info("receive state callback.. ");
                        return string.Empty;
                    }

                    _logger.Warn(" 发送过程中,收到请请求? 错误的协议: ");
                    return string.Empty;
                }
            }
            catch (Exception e)
            {
                _logger.Error("DealWithProdata failed:" + e.Message);
            }

            return string.Empty;
        }

        /// <summary>
        /// Applies a status from the phone to the queued transfer with that task id. It raises the
        /// status event and, once nothing is left to send, also raises OnFileTransferOver. An
        /// unknown id only dumps the queue to the debug log.
        /// </summary>
        private void WebSocketCallBack(string id, int state)
        {
            var trinfo = Queue.Find(id);
            if (trinfo == null)
            {
                _logger.Error("找不到传输数据 " + id);
                foreach (var t in Queue.GetAllTrans())
                {
                    _logger.Debug(t.ToString());
                }

                foreach (var item in Queue.dicNameTrans)
                {
                    _logger.Debug(item.Key + " " + item.Value);
                }

                return;
            }

            // The codes match the status messages built below: 1 Success, 2 Fail, 3 Cancel. For
            // example, state 2 sets Fail. Any other code leaves TranState unchanged, but the
            // status event is still raised.
            if (state == 1)
            {
                trinfo.TranState = EmTransState.Success;
            }
            else if (state == 2)
            {
                trinfo.TranState = EmTransState.Fail;
            }
            else if (state == 3)
            {
                trinfo.TranState = EmTransState.Cancel;
            }
            OnFileTransferStatusChanged?.Invoke(trinfo);
            _logger.Info(string.Format("trans state {0} {1} {2}", id, trinfo, state));
            _logger.Info("left trans count " + Queue.GetPreSendCount());
            // Checked after every status, so the transfer whose status empties the queue is the
            // one passed to OnFileTransferOver.
            if (Queue.GetPreSendCount() == 0)
            {
                Application.Current.Dispatcher.BeginInvoke(new Action(() =>
                {
                    if (OnFileTransferOver != null)
                        OnFileTransferOver(trinfo);
                }));
            }
        }

        /// <summary>
        /// Appends Random.Next(10000), a number from 0 to 9999, to a fixed digit prefix; if Next
        /// returns 42 the id is the prefix followed by "42". A new Random is created on every call.
        /// </summary>
        private string GetRandomId()
        {
            return "395971313719" + new Random().Next(10000);
        }

        public void Server_Finish()
        {
            _logger.Info("发送结束");
        }

        /// <summary>
        /// Handles text from the phone while this side is the WebSocket client. JSON control
        /// messages are recognised by their type and action pair, and the same text is then also
        /// offered to the protocol-line parser unless a branch has already returned. Any exception
        /// outside the JSON parse returns null.
        /// </summary>
        public String Client_OnMessage(String data)
        {
            try
            {
                _logger.Debug("Client_OnMessage " + data);
                try
                {
                    // Only JsonReaderException is caught here, so a non-JSON protocol line skips
                    // the type and action checks and falls through to MiProtocalData.ParseString.
                    JObject msg = JObject.Parse(data);

                    // A JSON message without type, action or uuid throws a NullReferenceException,
                    // which the outer catch turns into a null return.
                    int type = msg["type"].Value<int>();
                    int action = msg["action"].Value<int>();
                    string connectionid = msg["uuid"].Value<string>();
                    // The uuid is kept on CurrentUser so that accept, refuse and disconnect
                    // replies built by ObtainMessage echo it.
                    if (!string.IsNullOrEmpty(connectionid))
                    {
                        if (CurrentUser != null)
                        {
                            CurrentUser.ConnectionTaskUUID = connectionid;
                        }
                    }
                    // Type 0 with action 0 is answered with this PC's identity: type 1, action 0,
                    // the same uuid, the device name, the Wi-Fi MAC and the Bluetooth address.
                    if ((type == 0) && (action == 0))
                    {
                        String chat_protocol = "{\"uuid\":\"" + connectionid + "\", \"type\":1, \"action\":0, \"version\":1, \"name\":\"" + EvritraBusiness.GetDeviceName() + "\", \"d_type\":2, \"mac\":\"" + EvritraBusiness.LocalWifiMacAddr + "\", \"source\":0, \"addr\":\"" + EvritraBusiness.LocalBlueAddr.ToString() + "\"}";
                        return chat_protocol;
                    }
                    else if ((type == 0) && (action == 1))
                    {
                        // Type 0 with action 1 is a connection request. The task is built and
                        // raised on the UI thread after this method has returned, and no reply is
                        // sent from here.
                        Application.Current.Dispatcher.BeginInvoke(new Action(() =>
                        {
                            _logger.Info("====收到连接请求");
                            var name = msg["name"].Value<string>();

                            ConnectionTask task = new ConnectionTask();
                            task.RemoteDeviceName = name;
                            task.TaskId = msg["uuid"].Value<string>();
                            // RemoteModel falls back to "Unknown" when the phone sends no model.
                            if (msg.ContainsKey("model"))
                            {
                                string model = msg["model"].Value<string>();
                                task.RemoteModel = model;
                            }else
                            {
                                task.RemoteModel = "Unknown";
                            }
                            if(msg.ContainsKey("d_type"))
                            {
                                int tmp = msg["d_type"].Value<int>();
                                // Only d_type 102 sets EmDeviceType.MI; any other value leaves the
                                // task's default type.
                                if(tmp == 102)
                                {
                                    task.RemoteDeviceType = EmDeviceType.MI;
                                }
                            }
                            if (msg.ContainsKey("addr"))
                            {
                                task.RemoteBluetoothDeviceAddr = msg["addr"].Value<string>();
                            }
                            // The sender's "from" value becomes RemoteDeviceAddr, or an empty
                            // string when it is missing.
                            task.RemoteDeviceAddr = msg["from"] != null ? msg["from"].Value<string>() : "";
                            if (OnReceiveConnectionRequest != null)
                                OnReceiveConnectionRequest(task);
                        }));
                    }
                    else if ((type == 0) && (action == 2))
                    {
                        // Type 0 with action 2 is the phone asking to disconnect. The event is
                        // posted to the UI thread, while the teardown below runs at once, so it
                        // finishes before any handler sees the task.
                        Application.Current.Dispatcher.BeginInvoke(new Action(() =>
                        {
                            _logger.Info("====收到断开连接请求");
                            var name = msg["name"].Value<string>();

                            ConnectionTask task = new ConnectionTask();
                            task.TaskId = msg["uuid"].Value<string>();
                            task.TaskAction = action;
                            if (msg.ContainsKey("model"))
                            {
                                string model = msg["model"].Value<string>();
                                task.RemoteModel = model;
                            }
                            else
                            {
                                task.RemoteModel = "Unknown";
                            }
                            if (msg.ContainsKey("d_type"))
                            {
                                int tmp = msg["d_type"].Value<int>();
                                if(tmp == 102)
                                {
                                    task.RemoteDeviceType = EmDeviceType.MI;
                                }
                            }
                            task.RemoteDeviceName = name;

                            if (OnReceiveDisConnectionRequest != null)
                                OnReceiveDisConnectionRequest(task);
                        }));

                        
                        // Clears the work state, so a later ServerReadValue reports this side as
                        // not busy.
                        TransStateHolder.Instance.WorkState = EmWorkState.None;
                        // 取消wifiping
                        WebSocketPorter.Instance.NeedToReconnectByPing = false;
                        // 取消ping
                        WebSocketPorter.Instance.pingtimer.Elapsed -= WebSocketPorter.Instance.TimePingServer;
                        WebSocketPorter.Instance.PingTimerStop();
                        WebSocketPorter.Instance.RemoveAllClients(true);
                        // GetSelectedShareEndUser is called twice, and the state is only set when
                        // it returned a user on the first call.
                        if (SearchDeviceWindow.GetInstance().GetSelectedShareEndUser() != null)
                        {
                            SearchDeviceWindow.GetInstance().GetSelectedShareEndUser().UserState = EmUserUIState.USER_STATE_USER_ASK_OTHER;
                        }

                        
                        Client_Finish();



                        // Acknowledges the disconnect with type 1, action 2 and the phone's uuid.
                        String chat_protocol = "{\"uuid\":\"" + connectionid + "\", \"type\":1, \"action\":2, \"version\":1, \"name\":\"" + EvritraBusiness.GetDeviceName() + "\", \"d_type\":2, \"mac\":\"" + EvritraBusiness.LocalWifiMacAddr + "\", \"source\":0, \"addr\":\"" + EvritraBusiness.LocalBlueAddr.ToString() + "\"}";
                        return chat_protocol;
                    }
                    else if ((type ==1) && (action == 2)) {
                        // Type 1 with action 2 is the phone's answer to a disconnect. The same
                        // socket and ping teardown runs, the P2P link is dropped, and no JSON
                        // reply is returned.
                        isDisConnect = true;

                        Instance.isAutoConnect = false;

                        TransStateHolder.Instance.WorkState = EmWorkState.None;
                        // 取消wifiping
                        WebSocketPorter.Instance.NeedToReconnectByPing = false;
                        // 取消ping
                        WebSocketPorter.Instance.pingtimer.Elapsed -= WebSocketPorter.Instance.TimePingServer;
                        WebSocketPorter.Instance.PingTimerStop();
                        WebSocketPorter.Instance.RemoveAllClients(true);
                        // DisConnectP2P runs on its own thread so the socket callback is not held
                        // up while the Wi-Fi Direct link is torn down.
                        Thread unb = new Thread(() => {
                            _logger.Info("==DisConnectP2P==");
                            ZalreFen.League.Wifi.DiscoveryWrapper.GetInstance().DisConnectP2P();
                        });
                        unb.Start();
                    }else if((type == 1) )
                    {
                        Application.Current.Dispatcher.BeginInvoke(new Action(() =>
                        {
                            _logger.Info($"====收到响应  action = {action}");
                            var name = msg["name"].Value<string>();

                            ConnectionTask task = new ConnectionTask();
                            task.TaskId = msg["uuid"].Value<string>();
                            task.TaskAction = action;
                            task.RemoteDeviceName = name;
                            // These responses carry no Bluetooth address, so the one stored in
                            // BluetoothAddr is used.
                            task.RemoteBluetoothDeviceAddr = Instance.BluetoothAddr;
                            
                            if (OnReceiveConnectionResponse != null)
                            {
                                OnReceiveConnectionResponse(task);
                            }
                        }));
                    }
                }
                catch (JsonReaderException e)
                {
                    _logger.Error(e);
                }

                // Reached by protocol lines and by JSON messages whose branch did not return. The
                // same text is parsed again here, and null is returned if it is not a protocol
                // line.
                var pro = MiProtocalData.ParseString(data);
                if (pro == null)
                {
                    _logger.Error("解析失败");
                    return null;
                }


                string result = DealWithProdata_Client(pro);
                return result;
            }
            catch (Exception e)
            {
                _logger.Error(e);
                return null;
            }
        }



        /// <summary>
        /// Acts as the receiving side. Version negotiation is acknowledged with version 1. A
        /// sendRequest becomes a receive-direction TransferInfo raised to the UI. Every other case,
        /// and any exception, returns an empty string.
        /// </summary>
        private string DealWithProdata_Client(MiProtocalData pro)
        {
            try
            {
                if (pro.ActionName == EMActionName.versionNegotiation)
                {
                    string protocol = "ack:0:versionNegotiation?{\"version\":1}";
                    _logger.Info("send:   " + protocol);
                    return protocol;
                }
                else if (pro.ActionName == EMActionName.sendRequest)
                {
                    var deviceName = pro.Extra.senderName;
                    var id = pro.Extra.id;
                    var fileName = pro.Extra.fileName;

                    // 没有找到给哪个对象传输
                    var endUser = FindUserFromName(deviceName);
                    if (endUser == null)
                    {
                        _logger.Error("传来文件但是没有找到相关的用户 " + deviceName);
                    }

                    string phoneip = WebSocketPorter.Instance.HostIP;
                    var fileUrl = string.Format("https://{0}:{1}/download?taskId={2}", phoneip, Instance.G_PhonePort, pro.Extra.taskId);
                    _logger.Info("开始下载对方缩略图- " + fileUrl);

                    // FileFullPath holds the phone's URL until DoAcceptTrans replaces it with the
                    // local target path.
                    PacketFile package = new PacketFile();
                    package.Name = fileName;
                    package.FileFullPath = fileUrl;
                    package.OriginalPath = fileUrl;

                    TransferInfo trInfo = new TransferInfo();
                    trInfo.TransDir = EmTransDir.Receive;
                    // TransId comes from the request's id, not its taskId. The status messages
                    // sent after the download quote this TransId as their taskId.
                    trInfo.TransId = id;
                    trInfo.Package = package;
                    trInfo.EndUser = endUser;

                    Application.Current.Dispatcher.BeginInvoke(new Action(() =>
                    {
                        _logger.Info("收到文件传输请求");
                        
                        if (OnReceiveTransInfo != null)
                            OnReceiveTransInfo(trInfo);
                    }));
                    // 不需要返回应答协议
                }
            }
            catch (Exception e)
            {
                _logger.Error("DealWithProdata failed:" + e.Message);
            }

            return string.Empty;

        }

        private static bool ValidateServerCertificate(object sender, System.Security.Cryptography.X509Certificates.X509Certificate certificate, System.Security.Cryptography.X509Certificates.X509Chain chain, System.Net.Security.SslPolicyErrors sslPolicyErrors)
        {
            // Accepts a certificate only when the platform reported no policy errors at all.
            return sslPolicyErrors == System.Net.Security.SslPolicyErrors.None;
        }

        #endregion


        /// <summary>
        /// Resets the work state and tells MyServer the link is gone. Both disconnect paths in
        /// Client_OnMessage and DisconnectConnection call it.
        /// </summary>
        public void Client_Finish()
        {
            _logger.Info("Client_Finish");
            TransStateHolder.Instance.WorkState = EmWorkState.None;
            MyServer.GetInstance().PushMessage("disconnected");
        }

        // 获得用于发送的数据
        public byte[] GetThumbById(string uuid)
        {
            // Returns image bytes for the transfer with this id. The source file is used only when
            // it ends in ".png" or ".jpg", checked case-sensitively, so "a.JPG" falls back to
            // "1.png", which is read relative to the working directory. An unknown id or any read
            // error gives an empty array.
            byte[] data = new byte[0];
            try
            {
                var tranfileInfo = Queue.Find(uuid);
                if (tranfileInfo != null)
                {
                    if (tranfileInfo.Package is PacketFile)
                    {
                        var package = tranfileInfo.Package as PacketFile;
                        _logger.Info("GetThumbById " + package.OriginalPath);
                        if(package.OriginalPath.EndsWith(".png") || package.OriginalPath.EndsWith(".jpg")){
                            data = File.ReadAllBytes(package.OriginalPath);
                        }
                    }

                    if (data.Length == 0)
                    {
                        data = File.ReadAllBytes("1.png");
                    }

                }
                else
                {
                    _logger.Warn("没有找到传输数据" + uuid);
                }
            }
            catch (Exception e)
            {
                _logger.Error(e);
            }

            return data;
        }

        /// <summary>
        /// Read-only view of G_PhonePort, the port ConnectToFirstAnswering pings and connects to.
        /// </summary>
        public int PhonePort
        {
            get { return G_PhonePort; }
        }

        public string G_PhoneMac
        {
            get { return g_PhoneMac; }
            set { g_PhoneMac = value; }
        }

        public int G_PhonePort
        {
            get { return g_PhonePort; }
            set { g_PhonePort = value; }
        }

        /// <summary>
        /// Returns the file the phone should download for a queued transfer: the file itself for
        /// PacketFile, or the zip built in ReisterTransPack for PacketMultiFile. An unknown id or
        /// any other package type gives an empty string.
        /// </summary>
        public string GetZipFilePathById(string uuid)
        {
            var tranfileInfo = Queue.Find(uuid);
            if (tranfileInfo != null)
            {
                if (tranfileInfo.Package is PacketFile)
                {
                    var package = tranfileInfo.Package as PacketFile;
                    return package.FileFullPath;
                }
                else if (tranfileInfo.Package is PacketMultiFile)
                {
                    var package = tranfileInfo.Package as PacketMultiFile;
                    return package.CurrentFileFullPath;
                }
            }

            return string.Empty;
        }

        /// <summary>
        /// Scans every network adapter that is up and of type Wireless80211 and returns the last
        /// IPv4 address found on an adapter whose description contains "Wi-Fi Direct". Returns an
        /// empty string when there is none.
        /// </summary>
        public string Getp2pIp()
        {
            string wifipIp = "";
            string wlanIp = "";

            System.Net.NetworkInformation.NetworkInterface[] adapters = System.Net.NetworkInformation.NetworkInterface.GetAllNetworkInterfaces();
            foreach (System.Net.NetworkInformation.NetworkInterface adapter in adapters)
            {
                System.Net.NetworkInformation.IPInterfaceProperties properties = adapter.GetIPProperties();
                System.Net.NetworkInformation.UnicastIPAddressInformationCollection unicastIPAddressInformationCollection = properties.UnicastAddresses;
                String dns = properties.DnsSuffix.ToString();
                // Status and type are compared by their enum names as strings.
                if (adapter.OperationalStatus.ToString().Equals("Up") && adapter.NetworkInterfaceType.ToString().Equals("Wireless80211"))
                {
                    foreach (System.Net.NetworkInformation.UnicastIPAddressInformation IP in unicastIPAddressInformationCollection)
                    {
                        if (IP.Address.AddressFamily == AddressFamily.InterNetwork)
                        {
                            // Each match overwrites the previous one, so when several adapters
                            // qualify, the last one enumerated wins.
                            if (adapter.Description.Contains("Wi-Fi Direct"))
                            {
                                wifipIp = IP.Address.ToString();
                            }
                            else
                            {
                                wlanIp = IP.Address.ToString();
                            }

                        }
                    }
                }
            }

            return wifipIp;
        }


        /// <summary>
        /// Runs the same scan as Getp2pIp but returns the last IPv4 address on a wireless adapter
        /// that is not Wi-Fi Direct.
        /// </summary>
        public string GetWlanIp()
        {
            string wifipIp = "";
            string wlanIp = "";

            System.Net.NetworkInformation.NetworkInterface[] adapters = System.Net.NetworkInformation.NetworkInterface.GetAllNetworkInterfaces();
            foreach (System.Net.NetworkInformation.NetworkInterface adapter in adapters)
            {
                System.Net.NetworkInformation.IPInterfaceProperties properties = adapter.GetIPProperties();
                System.Net.NetworkInformation.UnicastIPAddressInformationCollection unicastIPAddressInformationCollection = properties.UnicastAddresses;
                String dns = properties.DnsSuffix.ToString();
                if (adapter.OperationalStatus.ToString().Equals("Up") && adapter.NetworkInterfaceType.ToString().Equals("Wireless80211"))
                {
                    foreach (System.Net.NetworkInformation.UnicastIPAddressInformation IP in unicastIPAddressInformationCollection)
                    {
                        if (IP.Address.AddressFamily == AddressFamily.InterNetwork)
                        {
                            if (adapter.Description.Contains("Wi-Fi Direct"))
                            {
                                wifipIp = IP.Address.ToString();
                            }
                            else
                            {
                                wlanIp = IP.Address.ToString();
                            }

                        }
                    }
                }
            }

            return wlanIp;
        }

        /// <summary>
        /// Set to false before each connection attempt and to true only when the wlan0 or wlan1
        /// address answered. A success over p2p leaves it false.
        /// </summary>
        public bool isPingSuccess = false;
        /// <summary>
        /// The phone's "dualWifi" flag. It is reset to false on every GATT exchange and only set
        /// when the key parses.
        /// </summary>
        public bool dualwifi = false;

        #region Gatt通道实现

        /// <summary>
        /// True when the phone's "zui" value is 15 or more. It decides whether this PC keeps its
        /// legacy access point running and advertises its ssid and passphrase in
        /// RequestGattConnect.
        /// </summary>
        public bool zui15plus = false;

        /// <summary>
        /// Tries the phone's addresses in turn, wlan0, wlan1, then p2p (only when tryP2p): each is
        /// pinged on the phone's port, and the WebSocket is opened to the first that answers.
        /// </summary>
        private void ConnectToFirstAnswering(string wlanIp, string LegacyIp, string p2pIp, bool tryP2p)
        {
            if (wlanIp.Length > 0)
            {
                _logger.Info($"ClientReadValue - *wlanIp*");
                if (WebSocketPorter.Instance.PingServer(wlanIp, PhonePort))
                {
                    WebSocketPorter.Instance.ConnectToServer(Instance, wlanIp, PhonePort);
                    // Returning right after ConnectToServer ensures at most one WebSocket is
                    // opened per call.
                    isPingSuccess = true;
                    return;
                }
            }
            if (LegacyIp.Length > 0)
            {
                _logger.Info($"ClientReadValue - *LegacyIp*");
                if (WebSocketPorter.Instance.PingServer(LegacyIp, PhonePort))
                {
                    WebSocketPorter.Instance.ConnectToServer(Instance, LegacyIp, PhonePort);
                    isPingSuccess = true;
                    return;
                }
            }
            if (tryP2p)
            {
                _logger.Info($"ClientReadValue - *p2pIp*");
                // The p2p address is tried last and only when the caller allowed it. If this ping
                // fails too, no connection is made and nothing is reported.
                if (WebSocketPorter.Instance.PingServer(p2pIp, PhonePort))
                {
                    WebSocketPorter.Instance.ConnectToServer(Instance, p2pIp, PhonePort);
                }
            }
        }

        // Client -> Server
        public bool ClientReadValue(String data)
        {
            // Handles the phone's GATT answer while this PC initiates. Existing Wi-Fi pings are
            // dropped, the MQTT client is disposed, and the legacy AP is started before the answer
            // is parsed. The raw text goes to the registered callback, and a non-zero state
            // reports the phone busy.
            try
            {
                // 取消现在有的wifiping
                WebSocketPorter.Instance.RemoveAllClients(false);
                MyServer.GetInstance().DisposeMQTTClient();
                // The AP is started here unconditionally and stopped again further down unless the
                // phone reports zui 15 or more.
                LegacyAp.LegacyAp.Instance.WifiLegacyAPStart();
                // The raw answer reaches the registered callback before any parsing, even when the
                // phone turns out to be busy.
                gattInvoke?.ClientReadValue(data);

                _logger.Info("@@@@@@@@@@@@deal with "+data);
                JObject action = JObject.Parse(data);
                // The state is compared as text. For example, 1 or "1" means busy, raises
                // OnErrorState and returns false.
                if (action["state"].ToString() != "0")
                {
                    _logger.Info("对方正在忙");
                    TransStateHolder.Instance.WorkState = EmWorkState.None;
                    if (OnErrorState != null)
                        OnErrorState(EmWorkState.Sending_GattConnect, EmStateResult.InUse);
                    return false;
                }
                TransStateHolder.Instance.WorkState = EmWorkState.Sending_WifiConnect;
                // A missing mac key leaves the fixed placeholder MAC.
                G_PhoneMac = action["mac"] == null ? "02:00:00:00:00:00" : action["mac"].ToString();
                // The port key is required. If it is missing or not a number, the exception is
                // caught below and the method returns false.
                G_PhonePort = int.Parse(action["port"].ToString());

                dualwifi = false;
                zui15plus = false;
                try
                {
                    // 手机是否支持 双wifi同接，不一定支持,目前发现都是false
                    dualwifi = (bool)action["dualWifi"];
                    _logger.Info("android设备是否双wifi = " + dualwifi);
                    // For example, zui "14" gives false and "15" or "16" gives true. A missing
                    // dualWifi or zui key throws inside this inner try, so the flags not yet
                    // assigned stay false.
                    zui15plus = Convert.ToInt32(action["zui"].ToString()) < 15 ? false : true;
                    _logger.Info("android设备是否version大于等于15 = " + zui15plus);
                }
                catch (Exception e)
                {
                    _logger.Error(e);
                }
                if (action.ContainsKey("ip"))
                {
                    string LegacyIp = "";
                    string wlanIp = "";
                    string p2pIp = "";

                    foreach (JToken token in action["ip"].Children())
                    {
                        string tmpstr = (string)token;
                        string[] ip = tmpstr.Split(':');
                        if (ip != null && ip.Length > 1)
                        {
                            _logger.Info("ip[0]:" + ip[0] + " ip[1]:" + ip[1]);
                            if (ip[0].Contains("wlan1"))
                            {
                                LegacyIp = ip[1];
                            }
                            if (ip[0].Contains("wlan0"))
                            {
                                wlanIp = ip[1];
                            }
                            if (ip[0].Contains("p2p"))
                            {
                                p2pIp = ip[1];
                            }
                        }
                    }
                    
                    // Connection attempts are made in turn in the order wlan0, wlan1, p2p. Each one
                    // pings the phone's port first and opens the WebSocket only if the ping
                    // succeeds; the next one is tried only when the earlier ones failed.
                    isPingSuccess = false; 
                    
                    // P2p is tried only when its address is known and the phone does not report
                    // both dual Wi-Fi and zui 15 or more. For example, dualWifi true with zui 14
                    // still allows it.
                    bool tryP2p = p2pIp.Length > 0 && (dualwifi == false || zui15plus == false);
                    // The pings run on the thread pool, so this method returns true before any
                    // connection is known to have succeeded.
                    Task.Run(() => ConnectToFirstAnswering(wlanIp, LegacyIp, p2pIp, tryP2p));
                    if (zui15plus == false)
                    {
                        // Below zui 15 the legacy AP is stopped and a Wi-Fi connection to the
                        // phone's MAC is started instead.
                        LegacyAp.LegacyAp.Instance.WifiLegacyAPStop();
                        LeagueCommunication.GetInstance().StartWifiConnect(G_PhoneMac);
                    }
                    else {
                        _logger.Info($"ClientReadValue - *dualwifi*");

                    }
                }

            }
            catch (Exception e)
            {
                _logger.Error(e);
                return false;
            }


            return true;
        }

        /// <summary>
        /// Builds the compact JSON connection request (type 0, action 1) this PC sends to the
        /// phone. It carries the WebSocket port, the local MAC addresses, the P2P and WLAN IPs, and
        /// the legacy AP credentials when zui15plus is set. Any exception yields an empty string.
        /// </summary>
        public string RequestGattConnect(string uuid)
        {
            String result = string.Empty;
            try
            {

                JObject obj = new JObject();
                string deviceId = EvritraBusiness.getLocalId();
                string mac = EvritraBusiness.LocalWifiMacAddr;
                int port = WebSocketPorter.Instance.Port;

                // A null uuid is replaced by a newly generated short id.
                obj["uuid"] = uuid??Communication.Common.EvritraBusiness.GenerateShortUuid();
                obj["type"] = 0;
                obj["action"] = 1;
                // The AP credentials are sent only when the phone's zui version is 15 or more,
                // matching the branches that keep the AP running.
                if (zui15plus) {
                    obj["ssid"]=LegacyAp.LegacyAp.Instance.ssid;
                    obj["wifipass"]=LegacyAp.LegacyAp.Instance.passphrase;
                }
                obj["from"] = EvritraBusiness.LocalWifiMacAddr;
                obj["to"] = Instance.G_PhoneMac;
                obj["port"] = port;
                obj["d_type"] = 2;
                obj["name"] = EvritraBusiness.GetDeviceName();
                obj["mac"] = EvritraBusiness.LocalWifiMacAddr;
                // The full MAC list is added only when it differs from the primary Wi-Fi MAC and
                // that MAC is non-empty.
                if(!string.IsNullOrEmpty(EvritraBusiness.LocalWifiMacAddr) && 
                   !EvritraBusiness.LocalWifiMacAddr.Equals(EvritraBusiness.LocalAllWifiMacAddr)) {
                    obj["macs"]=EvritraBusiness.LocalAllWifiMacAddr;
                }
                // Both addresses come from the adapter scans and are empty strings when no
                // matching adapter is up.
                obj["p2p"] = Getp2pIp();
                obj["wlan"] = GetWlanIp();
                obj["source"] = source;
                obj["addr"] = BluetoothAddr;
                if (isAutoConnect == true)
                {
                    obj["auto-connect"] = true;
                }




                result = obj.ToString(Formatting.None);
                _logger.Debug("RequestGattConnect " + result);
            }
            catch (Exception e)
            {
                _logger.Error(e);
            }
            return result;
        }

        /// <summary>
        /// A GATT write from this side always carries a fresh request with a generated uuid.
        /// </summary>
        public string ClientWriteValue()
        {
            return RequestGattConnect(null);
        }

        /// <summary>
        /// Handles a connection request the phone wrote into this PC's GATT server. A new receiving
        /// user becomes CurrentUser, the phone's endpoint and flags are stored, and the WebSocket
        /// attempts start in the background. Bluetooth is then restarted on the UI thread and Wi-Fi
        /// is set up as in ClientReadValue.
        /// </summary>
        public bool ServerWriteValue(string hexStr)
        {
            try
            {
                // CurrentUser is replaced before parsing, so a request that fails to parse still
                // leaves an empty receiving user in place.
                ShareEndUser user = new ShareEndUser();
                user.EmTransDirType = EmTransDir.Receive;
                Instance.CurrentUser = user;

                JObject action = JObject.Parse(hexStr);

                
                G_PhoneMac = (action)["mac"] == null ? "02:00:00:00:00:00" : action["mac"].ToString();
                // Unlike ClientReadValue, a missing port here is stored as 0 instead of failing.
                G_PhonePort = (action)["port"] !=null ? int.Parse((action)["port"].ToString()) : 0;
                dualwifi = false;
                zui15plus = false;
                try
                {
                    // 手机是否支持 双wifi同接，不一定支持,目前发现都是false
                    dualwifi = (bool)action["dualWifi"];
                    _logger.Info("android设备是否双wifi = " + dualwifi);
                    zui15plus = Convert.ToInt32(action["zui"].ToString()) < 15 ? false : true;
                    _logger.Info("android设备是否version大于等于15 = " + zui15plus);
                }
                catch (Exception e)
                {
                    _logger.Error(e);
                }

                // The name key is required; without it the method logs the exception and returns
                // false.
                user.UserName = action["name"].ToString();


                WifiLinkRequest d = new WifiLinkRequest();
                d.PhoneMac = G_PhoneMac;
                d.PhonePort = G_PhonePort;

                _logger.Info($"\"@@@@@@@@@@@@收到Gatt请求 {hexStr} {d}  开始扫描 DiscoveryWrapper");


                if (action.ContainsKey("ip"))
                {
                    string LegacyIp = "";
                    string wlanIp = "";
                    string p2pIp = "";

                    foreach (JToken token in action["ip"].Children())
                    {
                        string tmpstr = (string)token;
                        string[] ip = tmpstr.Split(':');
                        if (ip != null && ip.Length > 1)
                        {
                            _logger.Info("ip[0]:" + ip[0] + " ip[1]:" + ip[1]);
                            if (ip[0].Contains("wlan1"))
                            {
                                LegacyIp = ip[1];
                            }
                            if (ip[0].Contains("wlan0"))
                            {
                                wlanIp = ip[1];
                            }
                            if (ip[0].Contains("p2p"))
                            {
                                p2pIp = ip[1];
                            }
                        }
                    }
                   
                    isPingSuccess = false;

                    bool tryP2p = p2pIp.Length > 0 && (dualwifi == false || zui15plus == false);
                    // As in ClientReadValue, the wlan0, wlan1 and p2p attempts run on the thread
                    // pool.
                    Task.Run(() => ConnectToFirstAnswering(wlanIp, LegacyIp, p2pIp, tryP2p));
                }

                // Invoke is synchronous, so the calling thread waits until Bluetooth is closed and
                // the GATT server restarted on the UI thread.
                Application.Current.Dispatcher.Invoke((Action)(() => {
                    LeagueCommunication.GetInstance().CloseBluetooth();
                    LeagueCommunication.GetInstance().StartGattServer();
                }));
               
                SearchDeviceWindow.GetInstance().ResetSelectedShareEndUser();
                LeagueCommunication.GetInstance().ResetWifiWatcher();

                // Below zui 15 the legacy AP is stopped and a Wi-Fi connection to the phone's MAC
                // is started; otherwise the AP is left running.
                if(zui15plus == false)
                {
                    LegacyAp.LegacyAp.Instance.WifiLegacyAPStop();
                    LeagueCommunication.GetInstance().StartWifiConnect(G_PhoneMac);
                }
                else {
                    _logger.Info("ServerWriteValue - *dualwifi*");

                }
            }
            catch (Exception e)
            {
                _logger.Error(e);
                return false;
            }

            return true;
        }

        private void TransManager_OnTargetDeviceFound(string device)
        {
            // Only moves the work state to Receiving_DeviceFound and logs.
            TransStateHolder.Instance.WorkState = EmWorkState.Receiving_DeviceFound;
            _logger.Info("=======LeagueCommunication_OnTargetDeviceFound====");
        }

        // Server -> Client
        public string ServerReadValue(Int64 Address)
        {
            // Answers a phone reading this PC's GATT characteristic. Pings, MQTT and the legacy AP
            // are reset as in ClientReadValue. A known address gets state 0 when idle or 1 when
            // busy, with port, IPs, MAC and AP credentials. An unknown address gets state 1 and a
            // reason.
            _logger.Info(string.Format("New Connection from {0} WorkState:{1}", Address.ToString("X"), TransStateHolder.Instance.WorkState));

            WebSocketPorter.Instance.RemoveAllClients(false);
            MyServer.GetInstance().DisposeMQTTClient();
            LegacyAp.LegacyAp.Instance.WifiLegacyAPStart();

            ShareEndUser user = FindUserFromAddress(Address);

            JObject action1 = new JObject();
            if (user != null)
            {
                string mac = EvritraBusiness.LocalWifiMacAddr;
                // 设备是否忙
                bIsBusy = TransStateHolder.Instance.WorkState == EmWorkState.None ? false : true;
                var intState = bIsBusy ? 1 : 0;

                action1["state"] = intState;
                action1["mac"] = mac;
                action1["port"] = WebSocketPorter.Instance.Port;
                action1["p2p"] = Getp2pIp();
                action1["wlan"] = GetWlanIp();
                action1["ssid"] = LegacyAp.LegacyAp.Instance.ssid;
                action1["wifipass"] = LegacyAp.LegacyAp.Instance.passphrase;
                

                if(!string.IsNullOrEmpty(EvritraBusiness.LocalWifiMacAddr) && 
                    !EvritraBusiness.LocalWifiMacAddr.Equals(EvritraBusiness.LocalAllWifiMacAddr))
                {
                    action1["macs"] = EvritraBusiness.LocalAllWifiMacAddr;
                }
            }
            else
            {
                _logger.Warn("not find the user");
                // An unknown device is answered as busy, so the phone's state check will treat the
                // request as refused.
                action1["state"] = 1;
                action1["reason"] = "user not found";
            }
            string resultConnecition = action1.ToString(Formatting.None);
            return resultConnecition;
        }

        #endregion

        #region 处理Gatt中进行的packet传输
        private ShareEndUser FindUserFromAddress(Int64 address)
        {
            // Matches by comparing each user's BleAddr, cast to long, with the address from the
            // GATT connection, and returns the first match or null.
            return Users.FirstOrDefault(t => (long)t.BleAddr == address);
        }

        private ShareEndUser FindUserFromName(string Name)
        {
            // Returns the first user whose UserName is a prefix of the sender name. For example,
            // sender "Phone-A (2)" matches user "Phone-A".
            return Users.FirstOrDefault(t => Name.StartsWith(t.UserName));
        }

        /// <summary>
        /// Calls are compiled in only when the build defines the symbol Debug.
        /// </summary>
        [Conditional("Debug")]
        private void PrintUsers()
        {
            foreach (var u in Users)
            {
                _logger.Debug(u.ToString());
            }
        }
        #endregion

        #region 协议构造

        /// <summary>
        /// A shared counter starting at 1, incremented by every Msg_Build method, so each
        /// sendRequest and status message gets the next index.
        /// </summary>
        private int Msg_Index = 1;

        #region Wifi通闯发送文件
        /// <summary>
        /// Builds the sendRequest line that offers a queued transfer to the phone. The task id
        /// appears as taskId and id and in the thumbnail path. The phone answers with status
        /// messages that WebSocketCallBack applies.
        /// </summary>
        private string Msg_BuildSendFile(TransferInfo tranInfo)
        {
            string deviceId = EvritraBusiness.getLocalId();
            string devicename = EvritraBusiness.GetDeviceName();
            JObject obj = new JObject();
            obj["taskId"] = tranInfo.TransId;
            obj["id"] = tranInfo.TransId;
            obj["senderId"] = deviceId;
            obj["senderName"] = devicename;

            PackageBase package = tranInfo.Package;
            obj["fileName"] = tranInfo.Package.Name;
            if (package is PacketFile)
            {
                var file = package as PacketFile;
                // A single file is always offered as image/jpeg, with a fixed thumbnail size of
                // 640 by 295.
                obj["mimeType"] = "image/jpeg";
                obj["fileCount"] = 1;
                obj["totalSize"] = package.Size;


                obj["fileUrl"] = file.OriginalPath;

                obj["thumbnail"] = $"/thumbnail?taskId={tranInfo.TransId}";


                obj["thumbnail_width"] = 640;

                obj["thumbnail_height"] = 295;

            }
            else if (package is PacketMultiFile)
            {
                var multifile = package as PacketMultiFile;
                obj["mimeType"] = "image/*";
                // A multi-file package reports its inner file count and no fileUrl; the phone
                // downloads the zip named by GetZipFilePathById.
                obj["fileCount"] = multifile.InnerFiles.Count;
                obj["totalSize"] = package.Size;
                obj["thumbnail"] = $"/thumbnail?taskId={tranInfo.TransId}";
            }
            string json = obj.ToString(Formatting.None);
            // For example, with Msg_Index at 1 this gives "action:1:sendRequest?{...}" and leaves
            // the counter at 2.
            string protocol = string.Format("action:{0}:sendRequest?{1}", Msg_Index++, json);
            return protocol;
        }

        /// <summary>
        /// Status type 2 with reason "cannot access", sent when the download from the phone fails
        /// or is cancelled.
        /// </summary>
        private string Msg_BuildNetError(TransferInfo tranInfo)
        {
            JObject obj = new JObject();
            obj["taskId"] = tranInfo.TransId;
            obj["type"] = 2;
            obj["reason"] = "cannot access";
            string innervjson = obj.ToString(Formatting.None);
            string js = string.Format("action:{0}:status?{1}", Msg_Index++, innervjson);
            return js;
        }

        /// <summary>
        /// Status type 1, sent when the download from the phone completes.
        /// </summary>
        private string Msg_BuildFinish(TransferInfo tranInfo)
        {
            JObject obj = new JObject();
            obj["taskId"] = tranInfo.TransId;
            obj["type"] = 1;
            string innervjson = obj.ToString(Formatting.None);
            string js = string.Format("action:{0}:status?{1}", Msg_Index++, innervjson);
            return js;
        }

        /// <summary>
        /// Status type 3 with reason "user refuse", sent by DoCancelTrans.
        /// </summary>
        private string Msg_BuildCancel(TransferInfo tranInfo)
        {
            JObject obj = new JObject();
            obj["taskId"] = tranInfo.TransId;
            obj["type"] = 3;
            obj["reason"] = "user refuse";
            string innervjson = obj.ToString(Formatting.None);
            string js = string.Format("action:{0}:status?{1}", Msg_Index++, innervjson);
            return js;
        }
        #endregion

        #region 应答处理

        #region 正常传输时的应答协议构造
        /// <summary>
        /// Builds a short JSON control message with the current connection uuid. For example, type
        /// 1, action 3 and uuid "ab" give {"type":1, "action":3, "uuid":"ab"}.
        /// </summary>
        private string ObtainMessage(int type, int action)
        {
            string connectionUUID = CurrentUser != null ? CurrentUser.ConnectionTaskUUID : "";
            string str_action = "{\"type\":" + type + ", \"action\":" + action + ", \"uuid\":\"" + connectionUUID + "\"}";
            return str_action;
        }

        /// <summary>
        /// Sends type 1 action 3 with the stored uuid, then re-enables reconnecting by ping and
        /// starts the ping timer that the disconnect paths stop.
        /// </summary>
        public void AcceptConnection()
        {
            WebSocketPorter.Instance.SendMessage(ObtainMessage(1, 3));// 同意连接
            WebSocketPorter.Instance.NeedToReconnectByPing = true;
            // ping 手机的IP
            WebSocketPorter.Instance.PingTimerStart();
        }

        public void CancelConnection()
        {
            isDisConnect = true;
            WebSocketPorter.Instance.SendMessage(ObtainMessage(1, 4));// 拒绝连接
        }

        public void RefuseConnection()
        {
            isDisConnect = true;
            WebSocketPorter.Instance.SendMessage(ObtainMessage(1, 9));// 拒绝wifi连接
        }

        /// <summary>
        /// Sends type 0 action 2, clears auto-connect and ends the session locally, without waiting
        /// for the phone's answer.
        /// </summary>
        public void DisconnectConnection()
        {
            WebSocketPorter.Instance.SendMessage(ObtainMessage(0, 2));
            isDisConnect = true;
            isAutoConnect = false;
            Client_Finish();
        }


        #endregion

        #endregion

        #region 传输通道

        #region 取消正在传输的线程
        /// <summary>
        /// Tells the phone the task is cancelled (status type 3), then sends refuse (action 4) for
        /// the current connection and marks it disconnected.
        /// </summary>
        internal void DoCancelTrans(TransferInfo tranInfo)
        {
            // The cancel status is sent before the connection refusal, so the phone learns of the
            // task's end before the connection is refused.
            WebSocketPorter.Instance.SendMessage(Msg_BuildCancel(tranInfo));
            CancelConnection();
        }
        #endregion

        #region 开始传输数据
        /// <summary>
        /// Accepting a transfer accepts the connection, starts the ping timer and downloads the
        /// phone's file from the URL of its request into the local store folder; the package's
        /// FileFullPath then names the local file.
        /// </summary>
        internal void DoAcceptTrans(TransferInfo tranInfo)
        {
            AcceptConnection();
            // The package must be a PacketFile whose FileFullPath still holds the URL, as
            // DealWithProdata_Client built it.
            PacketFile package = tranInfo.Package as PacketFile;
            string url = package.FileFullPath;
            package.FileFullPath = GetDownloadZipPath(package.Name);
            // The state becomes Sending before the download starts; Wc_DownloadFileCompleted later
            // sets Success or Fail.
            tranInfo.TranState = EmTransState.Sending;
            // The phone's own certificate is accepted for the phone's host, as MainWindow's download from the phone does.
            System.Net.ServicePointManager.ServerCertificateValidationCallback = (sender, cert, chain, errors) =>
                errors == System.Net.Security.SslPolicyErrors.None || (sender as System.Net.HttpWebRequest)?.RequestUri.Host == new Uri(url).Host;
            System.Net.WebClient wc = new System.Net.WebClient();
            wc.DownloadFileCompleted += Wc_DownloadFileCompleted;
            _logger.Info("开始下载 " + url + " -> " + package.FileFullPath);
            // The download runs asynchronously, with the TransferInfo passed as user state so the
            // completion handler can find it.
            wc.DownloadFileAsync(new Uri(url), package.FileFullPath, tranInfo);
        }

        /// <summary>
        /// Reports the download to the phone as status type 1 (done) or 2 (failed) and raises the
        /// transfer's new state.
        /// </summary>
        private void Wc_DownloadFileCompleted(object sender, AsyncCompletedEventArgs e)
        {
            // Cast from the user state given to DownloadFileAsync.
            TransferInfo tranInfo = (TransferInfo)e.UserState;
            // A cancelled download counts as failed, like one that ended with an error.
            bool done = e.Error == null && !e.Cancelled;
            _logger.Info("下载结束 " + tranInfo.TransId + " " + (done ? "ok" : e.Error?.Message));
            tranInfo.TranState = done ? EmTransState.Success : EmTransState.Fail;
            WebSocketPorter.Instance.SendMessage(done ? Msg_BuildFinish(tranInfo) : Msg_BuildNetError(tranInfo));
            OnFileTransferStatusChanged?.Invoke(tranInfo);
            ((System.Net.WebClient)sender).Dispose();
        }

        /// <summary>
        /// The received file is saved under its own name in the store folder that
        /// EvritraBusiness.GetLocalStorePath gives.
        /// </summary>
        private string GetDownloadZipPath(string name)
        {
            return EvritraBusiness.GetLocalStorePath(name);
        }
        #endregion

        #endregion

        #endregion
    }
}
