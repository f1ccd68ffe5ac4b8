/*
 * Offers the same device and transfer interfaces as CommunicationLayer over USB, as a lazily
 * created single instance. Device listing and scanning go through USBEquipment, and transfers,
 * cancels, accepts and rejects go through USBTransManager, whose request and cancel events
 * Initilize forwards to this class. Bluetooth, Wi-Fi, connection and projection members do
 * nothing, return fixed values or stop in the debugger. OnLongDistanced and OnWifiDeviceOpend have
 * empty accessors, so subscribing to them has no effect. Several declared events are never raised
 * in this class; list and transfer-status events are raised only through the internal Fire
 * methods.
 */
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using System.Collections.ObjectModel;
using System.Diagnostics;
using NLog;
using Communication.Model;
using Communication.USBDevice;
using Communication.Common;

namespace Communication
{
    public class USBCommLayer : ICommunication, IRemoteDevice, ITransPortal
    {
        private static USBCommLayer _instance;

        private static Logger _logger = LogManager.GetCurrentClassLogger();

        /// <summary>
        /// Getter-only and never assigned in this class, so DeviceState always reads its default
        /// value, and SessionId below always reads null.
        /// </summary>
        public EmDeviceState DeviceState { get; }
        public event Action<ShareEndUser, bool> OnDeviceListChanged;
        /// <summary>
        /// Empty add and remove accessors drop every handler, so this event can never reach a
        /// subscriber.
        /// </summary>
        public event Action<ShareEndUser> OnLongDistanced
        {
            add { }
            remove { }
        }

        public event Action<string, ShareEndUser, EmUserUIState> OnDeviceConnectStatusChanged;
        public event Action<TransferInfo> OnFileTransferStatusChanged;
        public event Action<TransferInfo> OnReceiveTransInfo;  //接收端 有传输请求

        public event Action<EmDeviceState> OnWifiDeviceOpend
        {
            add { }
            remove { }
        }

        public event Action<EmDeviceState> OnDeviceStateChanged;
        public event Action<Dictionary<string, string>> OnSettingConfigChanged;
        public event Action<TransferInfo> ReceivedTransCancel;
        public event Action<TransferInfo> OnReceiveConnectionRequest;  //接收端 有连接请求
        public event Action<TransferInfo> OnReceiveConnectionResponse;  //连接端 收到对方的回应
        public event Action<TransferInfo> OnConnectionStatusChanged;

        private Dictionary<ulong, ShareEndUser> DicMap = new Dictionary<ulong, ShareEndUser>();

        private USBCommLayer()
        {
        }

        public static USBCommLayer Instance
        {
            get
            {
                if (_instance == null)
                {
                    _instance = new USBCommLayer();
                }

                return _instance;
            }
        }
        public void StartGattServer()
        {
        }

        public void StopGattServer()
        {
        }

        public void ConnectGattServer(ShareEndUser device, ConnectionTask task)
        {
        }

        public string SessionId { get; }

        public void Initilize(int n)
        {
            USBTransManager.Instance.Initialize();
            // The lambdas read this class's events when USBTransManager raises, so handlers added
            // after Initilize are still reached; each further call adds another pair of
            // forwarders.
            USBTransManager.Instance.ReceivedTransRequest += info => OnReceiveTransInfo?.Invoke(info);
            USBTransManager.Instance.ReceivedTransCancel += info => ReceivedTransCancel?.Invoke(info);
        }

        public void ClearBlueList()
        {
            // Clears the USB equipment's device list rather than any Bluetooth list.
            USBEquipment.GetInstance().UIDeviceList.Clear();
        }

        public void Close()
        {
            //Nop
        }

        public void Connect(ShareEndUser device, bool isRetry = false)
        {
            //Nop
        }

        public bool GetBlueStatus()
        {
            return false;
        }

        public string getThumbnilIcon(string file, bool isDelete = true)
        {
            return EvritraBusiness.GetFileThumbnilFile(file, isDelete);
        }

        public PackageBase CreatePackageFrom(string file)
        {
            return EvritraBusiness.PacketLoadFiles(new string[] {file}, true);
        }

        public PackageBase CreatePackageFrom(string[] files)
        {
            return EvritraBusiness.PacketLoadFiles(files, false);
        }

        public PackageBase CreateUSBPackageFrom(string file, string oPath, string dPath, long fileSize)
        {
            // An empty file string becomes a null file array, while a null file gives an array
            // holding null. The other three arguments are each wrapped in a one-element array, so
            // ("", "o", "d", 10) passes null, ["o"], ["d"], [10] and true.
            return EvritraBusiness.USBPacketLoadFiles(
                "".Equals(file) ? null : new string[] {file},
                new string[] {oPath},
                new string[] {dPath}
                , new long[] {fileSize}
                , true);
        }

        public PackageBase CreateUSBPackageFrom(string[] files, string[] oPath, string[] dPath,
            long[] fileSize)
        {
            return EvritraBusiness.USBPacketLoadFiles(files, oPath, dPath, fileSize, false);
        }

        public void DisConnect(ShareEndUser device)
        {
            //Nop
        }

        //销毁资源
        public void ClearTask(ShareEndUser device)
        {
            // Releases whatever USBTransManager holds for the device.
            USBTransManager.Instance.DisposeAllDevice(device);
        }

        public void DoAcceptTrans(TransferInfo tranInfo)
        {
            USBTransManager.Instance.SendServerAcceptTrans(tranInfo);
        }

        public void DoCancelTrans(TransferInfo tranInfo)
        {
            USBTransManager.Instance.SendReceiveCanelTrans(tranInfo);
        }


        public void DoRejectTrans(TransferInfo tranInfo)
        {
            USBTransManager.Instance.SendServerRejectTrans(tranInfo);
        }

        internal void FireOnFileTransferStatusChanged(TransferInfo trInfo)
        {
            OnFileTransferStatusChanged?.Invoke(trInfo);
        }

        internal void FireOnDeviceListChanged(ShareEndUser trInfo, bool state)
        {
            OnDeviceListChanged?.Invoke(trInfo, state);
        }

        public ObservableCollection<ShareEndUser> GetDeviceList()
        {
            return USBEquipment.GetInstance().UIDeviceList;
        }

        public void ScanDevices()
        {
            USBEquipment.GetInstance().ScanAdbDevice();
        }

        public List<string> GetSupportPhoneList()
        {
            // Fixed list of four names, not read from configuration as CommunicationLayer does.
            return new List<string>()
            {
                "联想",
                "小米",
                "OPPO",
                "VIVO"
            };
        }

        public ObservableCollection<TransferInfo> GetTransferList()
        {
            return TransManager.Queue.GetAllTrans();
        }

        public bool IsSupport5G()
        {
            return false;
        }

        public void PhoneOpenAsyncScreen(ShareEndUser device, bool operat)
        {
            // Debugger.Break stops in an attached debugger; this and the other members that call
            // it do no further work.
            Debugger.Break();
        }

        public void ResetDevice()
        {
            Debugger.Break();
        }

        public void SendFile(ShareEndUser device, PackageBase package)
        {
            // Both send methods share USBTransManager.StartTransPack and differ only in the
            // EmEndType passed, Phone here and Pc in USBSendFileToPC; a null package is logged and
            // ignored.
            if (package == null)
            {
                _logger.Warn(" 发送文件到手机package为空");
                return;
            }

            USBTransManager.Instance.StartTransPack(package, device, EmEndType.Phone);
            _logger.Info($"==== USB  SendInfo  to Phone ====");
        }

        public void USBSendFileToPC(ShareEndUser device, PackageBase package)
        {
            if (package == null)
            {
                _logger.Warn(" 发送文件到PC package为空");
                return;
            }

            USBTransManager.Instance.StartTransPack(package, device, EmEndType.Pc);
            _logger.Info($"==== USB  SendInfo  to PC  ====");
        }

        public void SendKeyChar(ShareEndUser device, char c)
        {
            Debugger.Break();
        }

        public int OpenBlueTooth(bool op)
        {
            return 0;
        }

        public void SetVideoStreamMode(ShareEndUser user, bool islock, bool hided)
        {
        }

        public void SendSettings(ShareEndUser device, Dictionary<string, string> keyvalues)
        {
        }

        public void NavPhoneFile(TransferInfo trinfo)
        {
            Debugger.Break();
        }

        public void StartBroadcast()
        {
        }
    }
}
