/*
 * Handles the quick-transfer protocol over the Bluetooth message channel. It builds compact JSON
 * messages for requests, accept, reject and cancel, and sends them to the connection found in
 * BlueToothDevice.BlueConns by the end user's BLE address. The sender calls StartPackageTrans
 * first, which sends the request and then a thumbnail. When the receiver's acceptance arrives,
 * OnMsgFileAccepted moves the data either onto the WifiWraper netty transfer or into a Bluetooth
 * data message. Reject and cancel remove the transfer from TransManager.Queue and set
 * TransferInfo.TranState.
 */
using Communication.BlueTooth;
using Communication.Model;
using Communication.Wifi;
using DotNetty.Buffers;
using Newtonsoft.Json.Linq;
using NLog;
using System;
using System.IO;

namespace Communication.Common
{
    /// <summary>
    /// 快传发送方 2.0
    /// </summary>
    public class TransMngQuickPost : ITransContext
    {
        private static Logger _logger = LogManager.GetCurrentClassLogger();

        #region 公共静态函数
        /// <summary>
        /// Builds a Response message with status 2 and the transfer uuid. Only a single-file
        /// package adds its filename. Any package that is neither PacketFile nor PacketMultiFile
        /// produces an empty object "{}".
        /// </summary>
        public static string Build_Cancel_File_MSG(TransferInfo trInfo)
        {
            EmBlueMsgType msgtype = EmBlueMsgType.Response;
            JObject job = new JObject();

            if (trInfo.Package is PacketFile)
            {
                PacketFile file = trInfo.Package as PacketFile;
                job["type"] = (int)msgtype;
                job["status"] = 2;
                job["uuid"] = trInfo.TransId;
                job["filename"] = file.Name;//文件名
            }
            else if (trInfo.Package is PacketMultiFile)
            {
                PacketMultiFile files = trInfo.Package as PacketMultiFile;
                job["type"] = (int)msgtype;
                job["status"] = 2;
                job["uuid"] = trInfo.TransId;
            }
            return job.ToString(Newtonsoft.Json.Formatting.None);
        }
        /// <summary>
        /// Builds the Request the sender announces a transfer with: this device's name, its Wi‑Fi
        /// address and IP, the SSID, the uuid, and the package name and size. The count field is 1
        /// for a single file and InnerFiles.Count for a multi-file package, so three inner files
        /// give count 3.
        /// </summary>
        public static string Build_Trans_File_MSG(TransferInfo trInfo)
        {
            JObject job = new JObject();
            if (trInfo.Package is PacketFile)
            {
                PacketFile file = trInfo.Package as PacketFile;
                job["type"] = (int)EmBlueMsgType.Request;
                job["name"] = EvritraBusiness.GetDeviceName();
                job["addr"] = EvritraBusiness.LocalWifiAddr;
                job["ip"] = EvritraBusiness.LocalWifiIP;
                job["uuid"] = trInfo.TransId;
                job["filename"] = file.Name;//文件名
                job["filesize"] = file.FileSize;
                string ssid = string.Empty;
                // The message carries GetSSID's return value; the out argument is not used
                // afterwards.
                job["ssid"] = EvritraBusiness.GetSSID(out ssid);
                job["count"] = 1;
            }
            else if (trInfo.Package is PacketMultiFile)
            {
                PacketMultiFile files = trInfo.Package as PacketMultiFile;
                job["type"] = (int)EmBlueMsgType.Request;
                job["name"] = EvritraBusiness.GetDeviceName();
                job["addr"] = EvritraBusiness.LocalWifiAddr;
                job["ip"] = EvritraBusiness.LocalWifiIP;
                job["uuid"] = trInfo.TransId;
                string ssid = string.Empty;
                job["ssid"] = EvritraBusiness.GetSSID(out ssid);
               
                
                job["filename"] = files.Name;
                job["filesize"] = files.Size;

                JArray innerFilesJArray = new JArray();
                

                job["count"] = files.InnerFiles.Count;
            }
            return job.ToString(Newtonsoft.Json.Formatting.None);
        }
        #endregion

        # region 快传协议

        //type: 0:发送请求 1:接受请求
        public void SendAcceptPackage(TransferInfo trans)
        {
            // Replies type 1 / status 1 over Bluetooth with this side's SSID and Wi‑Fi server
            // address so the sender can reach it over Wi‑Fi. TranState becomes WillTransmit before
            // the message goes out.
            PackageBase package = trans.Package;
            ShareEndUser user = trans.EndUser;
            // The address is cast to long only for X12 hex logging, which pads to 12 digits
            // (0x1A2B logs as 000000001A2B), and cast back to ulong for the lookup.
            long readaddree = (long)user.BleAddr;
            JObject job = new JObject();
            job["type"] = 1;
            job["status"] = 1;

            job["uuid"] = trans.TransId;
            job["filename"] = package.Name;//文件名
            string ssid = string.Empty;
            job["ssid"] = EvritraBusiness.GetSSID(out ssid);
            job["wifiserver"] = EvritraBusiness.LocalWifiAddr;

            string sendstring = job.ToString(Newtonsoft.Json.Formatting.None);
            _logger.Debug(readaddree.ToString("X12") + " " + sendstring);
            trans.TranState = EmTransState.WillTransmit;
            // The connection is looked up in BlueConns by address instead of using trans.EndUser
            // directly.
            ShareEndUser client = BlueToothDevice.BlueConns.Find((ulong)readaddree);
            BlueToothDevice.GetInstance().SendMessage(client, sendstring);
        }

        public void SendRejectPackage(TransferInfo trans)
        {
            // Replies type 1 / status 2 with this device's name. The transfer is unregistered only
            // after the reply has been handed to Bluetooth.
            PackageBase package = trans.Package;
            ShareEndUser user = trans.EndUser;
            long readaddree = (long)user.BleAddr;
            JObject job = new JObject();
            job["type"] = 1;
            job["status"] = 2;
            job["uuid"] = trans.TransId;
            job["filename"] = package.Name;//文件名
            job["devicename"] = EvritraBusiness.GetDeviceName();

            string msg = job.ToString(Newtonsoft.Json.Formatting.None);

            _logger.Debug(readaddree.ToString("X12") + " " + msg);
            ShareEndUser btep = BlueToothDevice.BlueConns.Find((ulong)readaddree);
            BlueToothDevice.GetInstance().SendMessage(btep, msg);
            TransManager.Queue.UnRegister(trans.TransId);
        }

        public async void SendCancelPackage(TransferInfo trans)
        {
            // Everything before the await runs synchronously: TranState is Cancel, the transfer is
            // unregistered and the Bluetooth cancel is sent before control returns. Only the netty
            // cancel finishes later, and callers cannot await it because the method is async void.
            string msg = Build_Cancel_File_MSG(trans);

            ShareEndUser user = trans.EndUser;
            long readaddree = (long)user.BleAddr;
            _logger.Debug(readaddree.ToString("X12") + " " + msg);
            trans.TranState = EmTransState.Cancel;
            TransManager.Queue.UnRegister(trans.TransId);

            ShareEndUser btep = BlueToothDevice.BlueConns.Find((ulong)readaddree);
            BlueToothDevice.GetInstance().SendMessage(btep, msg);

            await WifiWraper.GetInstance().SendFileNettyCanel(trans);
        }

        /// <summary>
        /// 快传发送方 开始文件传输
        /// </summary>
        /// <param name="trInfo"></param>
        public void StartPackageTrans(TransferInfo trInfo)
        {
            // Sends the request with an extra argument of 1. Only if that call returns 0 does it
            // send the thumbnail at Package.ICO and set HasAskTransQuest. A failed thumbnail is
            // only logged and the flag is still set.
            string msg = Build_Trans_File_MSG(trInfo);
            string filename = trInfo.Package.Name;
            ShareEndUser user = trInfo.EndUser;
            ulong readaddree = user.BleAddr;
            string ip = user.UserName;
            
            ShareEndUser btep = BlueToothDevice.BlueConns.Find(readaddree);

            if (TransManager.IsLogDetail) _logger.Debug(string.Format("[{0}]StartTrans to ip:{1} {2} with {3}", trInfo.TransDir, readaddree.ToString("X12"), trInfo.TransDir, msg));
            string icopath = trInfo.Package.ICO;

         
            //启动服务
            int returnvalue = BlueToothDevice.GetInstance().SendMessage(btep, msg, 1);
            if (returnvalue == 0)
            {
                //发送缩率图
                if (BlueToothDevice.GetInstance().SendMessageFile(btep, icopath) != 0) {
                    _logger.Info("发送缩率图失败");
                }

                trInfo.HasAskTransQuest = true;
            }
           
        }

        /// <summary>
        /// With no EndUser it logs and returns before any state change, so TranState and the queue
        /// registration stay as they were. Otherwise the order is: Cancel state, netty cancel
        /// started (not awaited), Bluetooth cancel, unregister.
        /// </summary>
        public void CancelSendTrans(TransferInfo trInfo)
        {
            string msg = Build_Cancel_File_MSG(trInfo);

            string filename = trInfo.Package.Name;
            if (trInfo.EndUser == null)
            {
                _logger.Error("找不到对应的发送/接受者" + trInfo.Package.Name);
                return;
            }
            ShareEndUser user = trInfo.EndUser;
            ulong readaddree = user.BleAddr;
            string ip = user.UserName;
            _logger.Info(string.Format("[{0}]StopTrans to ip:{1} ", trInfo.TransDir, readaddree.ToString("X12")) + trInfo.TransDir);
            trInfo.TranState = EmTransState.Cancel;

            WifiWraper.GetInstance().SendFileNettyCanel(trInfo);

            ShareEndUser btep = BlueToothDevice.BlueConns.Find(readaddree);
            BlueToothDevice.GetInstance().SendMessage(btep, msg);

            TransManager.Queue.UnRegister(trInfo.TransId);
        }
        #endregion

        /// <summary>
        /// Has no effect in this transfer context.
        /// </summary>
        public void SendHelloWhenConntected(ShareEndUser trans, bool isretry)
        {
        }

        #region Event


        /// <summary>
        /// 发送端接受请求， 发送端收到文件接受消息 压缩图片数据
        /// </summary>
        /// <param name="trinfo"></param>
        public void OnMsgFileAccepted(TransferInfo trinfo)
        {
            // IsBlueToothDemo selects the data path: false streams the file over Wi‑Fi netty, true
            // sends it as a Bluetooth data message.
            if (!EvritraBusiness.IsBlueToothDemo)
            {
                _logger.Info("方案1 ap wifi 传输");
                _logger.Info("[发送端 ]收到接受端同意的消息 " + trinfo.ToString());
                WifiWraper.GetInstance().SendFileWithWifiNetty(trinfo);
            }
            else
            {
                _logger.Info("方案2 : 蓝牙传输");
                OnMessageBDataRequest(trinfo, trinfo.EndUser);
            }
        }

        #endregion
        /// <summary>
        /// Opens a BlueSender on the file and sends block 0 as base64, with filecount set to
        /// MaxBlockCount. The sender is reported finished only when 0 + 1 equals MaxBlockCount. For
        /// a one-block file that reports completion; for five blocks only block 0 leaves here.
        /// </summary>
        private void OnMessageBDataRequest(TransferInfo trinfo, ShareEndUser client)
        {

            PacketFile package = trinfo.Package as PacketFile;
            BlueSender bs = trinfo.TempCreateBlueSender(package.FileFullPath);
            
            JObject job = new JObject();
            int count = 0;
            job["type"] = (int)EmBlueMsgType.Send_DATA;
            job["uuid"] = trinfo.TransId;
            job["filename"] = Path.GetFileName(package.FileFullPath);
            job["fileindex"] = count;
            job["filecount"] = bs.MaxBlockCount;
            job["filedata"] = EvritraBusiness.GetBase64FromBS(bs.ReadBlock(count));
            string sendstring = job.ToString(Newtonsoft.Json.Formatting.None);
            BlueToothDevice.GetInstance().SendMessage(client, sendstring);


            if (count + 1 == bs.MaxBlockCount)
            {
                TransManager.Instance.DoSenderFinished(trinfo.TransId);
            }
        }
    }
}
