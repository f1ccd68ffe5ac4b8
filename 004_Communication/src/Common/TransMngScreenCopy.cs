/*
 * Handles connection setup and file transfer for the screen-copy / P2P mode, where transfer
 * messages go over the Wi‑Fi command channel through WifiWraper.CommandChnlSendMsg. The hello is
 * the exception and is sent over Bluetooth by SendHelloWhenConntected. The peer's hello reply
 * reaches ParseMessage_SDLHelloResp, which handles rejection, cancel and in-use, or reads the
 * peer's IP and ports. It then queues OnMessageSDRReceivePhoneInfo on the UI dispatcher to store
 * them and connect the Wi‑Fi adapter. The instance field retryTime carries the in-use retry count
 * across successive hello replies. Transfer requests carry the gesture and an MD5 of the content.
 */
using Communication.BlueTooth;
using Communication.Model;
using Communication.Wifi;
using DotNetty.Buffers;
using Newtonsoft.Json.Linq;
using NLog;
using System;
using System.Windows;

namespace Communication.Common
{
    public class TransMngScreenCopy : ITransContext
    {
        /// <summary>
        /// Counts reconnect attempts after INUSED replies. It is reset to 0 by a rejection, a
        /// cancel or an acceptance, and it is shared by every endpoint handled through this
        /// instance.
        /// </summary>
        private int retryTime = 0;

        private static Logger _logger = LogManager.GetCurrentClassLogger();

        /// <summary>
        /// Accepts with ASK_SENDTF / status 1 over the command channel and marks the transfer
        /// WillTransmit before sending.
        /// </summary>
        public void SendAcceptPackage(TransferInfo trans)
        {
            _logger.Info("I am accept file " + trans.Package.Name);
            PackageBase package = trans.Package;
            ShareEndUser user = trans.EndUser;
            long readaddree = (long)user.BleAddr;
            JObject job = new JObject();
            job["type"] = (int)EmP2pProtocal.ASK_SENDTF;
            job["status"] = 1;
            job["uuid"] = trans.TransId;
            job["filename"] = package.Name;//文件名

            string sendstring = job.ToString(Newtonsoft.Json.Formatting.None);
            if (TransManager.IsLogDetail) _logger.Debug(readaddree.ToString("X12") + " " + sendstring);
            trans.TranState = EmTransState.WillTransmit;
            ShareEndUser client = trans.EndUser;
            WifiWraper.GetInstance().CommandChnlSendMsg(client, sendstring);
        }

        /// <summary>
        /// Rejects with ASK_SENDTF / status 2 plus this device's name. The transfer is unregistered
        /// before the reply is sent.
        /// </summary>
        public void SendRejectPackage(TransferInfo trans)
        {
            PackageBase package = trans.Package;
            ShareEndUser user = trans.EndUser;
            long readaddree = (long)user.BleAddr;
            JObject job = new JObject();
            job["type"] = (int)EmP2pProtocal.ASK_SENDTF;
            job["status"] = 2;
            job["uuid"] = trans.TransId;
            job["filename"] = package.Name;//文件名
            job["devicename"] = EvritraBusiness.GetDeviceName();

            string msg = job.ToString(Newtonsoft.Json.Formatting.None);
            if (TransManager.IsLogDetail) _logger.Debug(readaddree.ToString("X12") + " " + msg);
            ShareEndUser client = trans.EndUser;
            TransManager.Queue.UnRegister(trans.TransId);
            WifiWraper.GetInstance().CommandChnlSendMsg(client, msg);
        }

        #region 公共静态方法
        /// <summary>
        /// breaknet reflects whether TranState is Transmitting at build time. It is therefore built
        /// before SendCancelPackage changes the state, so a transfer in progress is cancelled with
        /// breaknet true.
        /// </summary>
        public static string Build_Cancel_File_MSG(TransferInfo trInfo)
        {
            JObject job = new JObject();

            if (trInfo.Package is PacketFile)
            {
                PacketFile file = trInfo.Package as PacketFile;
                job["type"] = (int)EmP2pProtocal.ASK_SENDTF;
                job["status"] = (int)EmBlueStateType.CANCELED;
                job["uuid"] = trInfo.TransId;
                job["filename"] = file.Name;//文件名
            }
            else if (trInfo.Package is PacketMultiFile)
            {
                PacketMultiFile files = trInfo.Package as PacketMultiFile;
                job["type"] = (int)EmP2pProtocal.ASK_SENDTF;
                job["status"] = (int)EmBlueStateType.CANCELED;
                job["uuid"] = trInfo.TransId;
            }
            job["breaknet"] = (trInfo.TranState == EmTransState.Transmitting);
            return job.ToString(Newtonsoft.Json.Formatting.None);
        }
        /// <summary>
        /// The MD5 of the file, or of all inner files, is computed while the message is built, so
        /// StartPackageTrans does that work before anything is sent.
        /// </summary>
        public static string Build_Trans_File_MSG(TransferInfo trInfo)
        {
            JObject job = new JObject();
            if (trInfo.Package is PacketFile)
            {
                PacketFile file = trInfo.Package as PacketFile;
                job["type"] = (int)EmP2pProtocal.MSG_DATA;
                job["name"] = EvritraBusiness.GetDeviceName();
                job["uuid"] = trInfo.TransId;
                job["filename"] = file.Name;//文件名
                job["filesize"] = file.FileSize;
                job["count"] = 1;
                job["gesture"] = (int)trInfo.TransGesture;
               

                job["md5"] = EvritraBusiness.GetMd5FromFile(file.FileFullPath);
            }
            else if (trInfo.Package is PacketMultiFile)
            {
                PacketMultiFile files = trInfo.Package as PacketMultiFile;
                job["type"] = (int)EmP2pProtocal.MSG_DATA;
                job["name"] = EvritraBusiness.GetDeviceName();
                job["uuid"] = trInfo.TransId;

                job["filename"] = files.Name;
                job["filesize"] = files.Size;

                job["count"] = files.InnerFiles.Count;

                job["gesture"] = (int)trInfo.TransGesture;
                job["md5"] = EvritraBusiness.GetMd5FromFiles(files.InnerFiles);
            }
            return job.ToString(Newtonsoft.Json.Formatting.None);
        }
        /// <summary>
        /// Builds the ASK_CONNECT hello. It carries the machine type, device name, retry flag, the
        /// file server port from WifiWraper and the local IP. freq is sent as 0.
        /// </summary>
        public static string Build_Hello_MSG(bool isrety)
        {
            JObject job = new JObject();
            job["type"] = (int)EmP2pProtocal.ASK_CONNECT;
            job["status"] = (int)EmBlueStateType.NULL;
            job["mt"] = EvritraBusiness.GetMachineType();
            job["name"] = EvritraBusiness.GetDeviceName();
            job["retry"] = isrety;
            job["p2p"] = true;

            int freq=0;

            LogManager.GetCurrentClassLogger().Debug(string.Format("===>freq {0}", freq));
            job["freq"] = freq;
            job["fileport"] = WifiWraper.GetInstance().FileServerPort;
            job["heartbeat"] = true;
           
            job["netip"] = EvritraBusiness.GetLocalIP();
            // When OccupyByOther is set, the hello also carries the SSID and repeats LocalWifiIP
            // as apip. Otherwise it carries only wifiaddr and wifiip.
            if (EvritraBusiness.OccupyByOther)
            {
                _logger.Warn("P2p被占用");
                job["wifiaddr"] = EvritraBusiness.LocalWifiAddr;
                job["wifiip"] = EvritraBusiness.LocalWifiIP;
                
                string ssid = string.Empty;
                job["ssid"] = EvritraBusiness.GetSSID(out ssid);
                job["apip"] = EvritraBusiness.LocalWifiIP;
            }
            else
            {
                job["wifiaddr"] = EvritraBusiness.LocalWifiAddr;
                job["wifiip"] = EvritraBusiness.LocalWifiIP;
            }

            return job.ToString(Newtonsoft.Json.Formatting.None);
        }

        
        #endregion
        #region 快传协议
        /// <summary>
        /// Sends the cancel first. If the transfer was Transmitting, it waits 100 ms and checks
        /// again: a transfer that reached Finish in that time skips the netty cancel, and any other
        /// state is set to Cancel before awaiting the netty cancel. On every path TranState ends as
        /// Cancel and the transfer is unregistered, including the Finish case.
        /// </summary>
        public async void SendCancelPackage(TransferInfo trans)
        {
            string msg = Build_Cancel_File_MSG(trans);
            ShareEndUser user = trans.EndUser;
            long readaddree = (long)user.BleAddr;
            if (TransManager.IsLogDetail) _logger.Debug("send cancel " + readaddree.ToString("X12") + " + " + msg);
            WifiWraper.GetInstance().CommandChnlSendMsg(trans.EndUser, msg);


            if (trans.TranState == EmTransState.Transmitting)
            {
                _logger.Warn(string.Format("传输过程中, 断网取消传输. {0}  {1}", trans.TranState, trans.Package.Name));
                await System.Threading.Tasks.Task.Delay(100);
                if (trans.TranState == EmTransState.Finish)
                {
                    _logger.Info("取消状态发生改变.已经传输完成.");
                }
                else
                {
                    trans.TranState = EmTransState.Cancel;
                    await WifiWraper.GetInstance().SendFileNettyCanel(trans);
                }
            }
            trans.TranState = EmTransState.Cancel;
            TransManager.Queue.UnRegister(trans.TransId);
        }

        /// <summary>
        /// p2p 发送文件 
        /// </summary>
        /// <param name="trInfo"></param>
        public void StartPackageTrans(TransferInfo trInfo)
        {
            // Only sends the MSG_DATA request on the command channel. Unlike the Bluetooth
            // variant, it sends no thumbnail and sets no flag.
            string msg = Build_Trans_File_MSG(trInfo);
            string filename = trInfo.Package.Name;

            ShareEndUser user = trInfo.EndUser;
            string ip = trInfo.EndUser.UserName;
            if (TransManager.IsLogDetail) _logger.Debug(string.Format("[{0}]StartTrans to ip:{1} {2} with {3}", trInfo.TransDir, trInfo.EndUser.BleAddr.ToString("X12"), trInfo.TransDir, msg));

            WifiWraper.GetInstance().CommandChnlSendMsg(user, msg);
        }

        /// <summary>
        /// A reply without a status counts as COMPLETED and takes the final branch, which reads the
        /// connection parameters. REJECTED disconnects the Bluetooth client and reports
        /// ConnectRefuse. CANCELED reports DisConnectRemote if Wi‑Fi was connected or in error,
        /// otherwise ConnectCancel, and then disposes the endpoint's devices.
        /// </summary>
        internal void ParseMessage_SDLHelloResp(ShareEndUser bendpoint, JObject job)
        {
            //2 hello resp
            int codec;
            string ip   = string.Empty;
            string videoport = string.Empty;
            int fileport = 0;
            //针对局域网传输
            int nettype = 0;
            int commandport = 0;

  
            EmBlueStateType status = EmBlueStateType.COMPLETED;
            if (job["status"] != null) status = (EmBlueStateType)job["status"].Value<int>();

            if (status == EmBlueStateType.REJECTED)
            {
                _logger.Info("对方拒绝了连接");
                bendpoint.UserState = EmUserUIState.ConnectRefuse;
                bendpoint.BlueClient.DisConnect();
                CommunicationLayer.Instance.FireConnectStatusChanged(bendpoint, EmUserUIState.ConnectRefuse);
                retryTime = 0;
            }
            else if (status == EmBlueStateType.CANCELED)
            {
                if (retryTime != 0)
                {
                    _logger.Warn("retryTime reset");
                    retryTime = 0;
                }

                if (bendpoint.ConntionState == EmConnState.Wifi_Connected ||
                    bendpoint.ConntionState == EmConnState.Wifi_Connedted_With_BlueErr ||
                    bendpoint.ConntionState == EmConnState.Wifi_ConnectError
                    )
                {
                    _logger.Info(string.Format("对方中断了连接 {0}", bendpoint.ConntionState));
                    bendpoint.ConntionState = EmConnState.DisConnecting;
                    bendpoint.UserState = EmUserUIState.DisConnectRemote;
                    CommunicationLayer.Instance.FireConnectStatusChanged(bendpoint, EmUserUIState.DisConnectRemote);
                }
                else
                {
                    _logger.Info(string.Format("对方取消了连接 {0}", bendpoint.UserState));
                    bendpoint.ConntionState = EmConnState.DisConnecting;
                    bendpoint.UserState = EmUserUIState.ConnectCancel;
                    CommunicationLayer.Instance.FireConnectStatusChanged(bendpoint, EmUserUIState.ConnectCancel);
                }

                TransManager.Instance.DisposeAllDevice(bendpoint);//接收到cancel后回收

            }
            else if (status == EmBlueStateType.INUSED)
            {
                _logger.Info(string.Format("对方正在使用 {0} retry:{1}", bendpoint.ConntionState, retryTime));

                // When the peer's name equals this device's, up to three reconnects are attempted:
                // with retryTime at 0, 1 and 2 it increments and reconnects, and the fourth INUSED
                // reply reports ConnectInUsed.
                string oppsite = job["name"].Value<string>();
                string my = EvritraBusiness.GetDeviceName();
                if (oppsite == my && retryTime<3)
                {
                    retryTime ++;
                    TransManager.Instance.BreakBlueAndConn(bendpoint);
                }
                else
                {
                    bendpoint.UserState = EmUserUIState.ConnectInUsed;
                    CommunicationLayer.Instance.FireConnectStatusChanged(bendpoint, EmUserUIState.ConnectInUsed);
                }


            }
            else
            {
                // Only ACCEPTED switches the user to Connecting and resets the retry counter.
                // Other statuses here still read the parameters and connect.
                if (status == EmBlueStateType.ACCEPTED)
                {
                    _logger.Info(string.Format("对方接受了连接 {0}", bendpoint.ConntionState));
                    bendpoint.UserState = EmUserUIState.Connecting;

                    retryTime = 0;
                }

                if (job["ip"] != null)
                    ip = job["ip"].Value<string>();
                if (job["port"] != null)
                    videoport = job["port"].Value<string>();
                // commandport arrives as a string and goes through int.Parse. When it is absent,
                // an error is logged and the port stays 0.
                if (job["commandport"] != null)
                    commandport = int.Parse(job["commandport"].Value<string>());
                else
                {
                    _logger.Error("no commandport");
                }
                if (job["fileport"] != null)
                    fileport = job["fileport"].Value<int>();

                if (job["nettype"] != null)
                    nettype = job["nettype"].Value<int>();

                if (job["codec"] != null)
                    codec = job["codec"].Value<int>();
                else
                {
                    codec = 27;
                }



                // BeginInvoke queues the update on the WPF UI thread without waiting, so this
                // method returns before the endpoint's ports are stored.
                Application.Current.Dispatcher.BeginInvoke(new Action(() =>
                {
                    OnMessageSDRReceivePhoneInfo(bendpoint, ip, commandport, videoport, fileport, nettype, codec);
                }));
            }
        }

        /// <summary>
        /// Stores the peer's IP, ports and codec on the endpoint, with nettype cast to EmWifiWay.
        /// On LocalNetWork the Wi‑Fi server is stopped before the response is confirmed and the
        /// adapter connects.
        /// </summary>
        public void OnMessageSDRReceivePhoneInfo(ShareEndUser user, string ip,int cmdport, string videoport, int fileport, int nettype, int codec)
        {
            user.WifiWay = (EmWifiWay)nettype;
            user.Equipment.SDLHostIP = ip;
            user.Equipment.SDLVideoPort = videoport;
            user.Equipment.CommandPort = cmdport;
            user.Equipment.TransFilePort = fileport;
            user.Equipment.VideoCodec = codec;
            if (user.WifiWay == EmWifiWay.LocalNetWork)
            {
                _logger.Debug("局域网已存在,暂停WifiDirect");
                WifiWraper.GetInstance().StopWifiServer();
            }
            WifiWraper.GetInstance().UpdateResponseConfirm();
            WifiWraper.GetInstance().ConnectAdapter(user);
        }

        /// <summary>
        /// 当P2p连接成功.发送hello
        /// </summary>
        /// <param name="btep"></param>
        /// <param name="isretry"></param>
        public void SendHelloWhenConntected(ShareEndUser btep, bool isretry  )
        {
            // The hello goes over Bluetooth. The state becomes Wifi_PreConnect before sending, and
            // NextTask is cleared afterwards.
            string msg = Build_Hello_MSG(isretry);
            btep.ConntionState = EmConnState.Wifi_PreConnect;
           
            BlueToothDevice.GetInstance().SendMessage(btep, msg);
            btep.NextTask = EmTask.None;
        }
        #endregion

        #region Event

        /// <summary>
        /// 发送端发送文件
        /// </summary>
        /// <param name="trinfo"></param>
        public void OnMsgFileAccepted(TransferInfo trinfo)
        {
            // In this mode an acceptance is only logged, with no transfer started here.
            _logger.Info("[发送端]收到接受端同意的消息 " + trinfo.ToString());
        }

        public void OnMsgHelloResponse(TransferInfo trinfo)
        {
            // A hello response routed here is only logged.
            _logger.Info("[发送端]收 到接受端同意的消息 " + trinfo.ToString());
        }
        #endregion
    }
}
