/*
 * Declares the contract for the device-sharing layer. ICommunication joins peer discovery and
 * connection (IRemoteDevice) with file transfer (ITransPortal) and adds packaging, settings,
 * Bluetooth and screen-mirroring calls. ISendMessage and ITransContext have no access modifier, so
 * they are internal to the assembly. The extension at the end lets callers pick the application
 * mode with a bool instead of the raw int.
 */
using Communication.Model;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;

namespace Communication
{
    /// <summary>
    /// Implementers must also supply every member of IRemoteDevice and ITransPortal.
    /// </summary>
    public interface ICommunication : IRemoteDevice, ITransPortal
    {
        /// <summary>
        /// CommunicationExtensions passes an EMApplicationMode value cast to int here.
        /// </summary>
        void Initilize(int n);
        void SendKeyChar(ShareEndUser device, char c);
        void PhoneOpenAsyncScreen(ShareEndUser device, bool operat);
        EmDeviceState DeviceState { get; }

        PackageBase CreatePackageFrom(string file);
        PackageBase CreatePackageFrom(string[] files);

        PackageBase CreateUSBPackageFrom(string file, string oPath, string dPath, long fileSize);
        PackageBase CreateUSBPackageFrom(string[] files, string[] oPath, string[] dPath, long[] fileSize);

        string getThumbnilIcon(string file, bool isDelete = true);
        List<string> GetSupportPhoneList();
        bool IsSupport5G();
        void USBSendFileToPC(ShareEndUser device, PackageBase package);

        void ConnectGattServer(ShareEndUser device, ConnectionTask task);

        event Action<EmDeviceState> OnWifiDeviceOpend;
        [Obsolete]
        event Action<ShareEndUser> OnLongDistanced;
        event Action<EmDeviceState> OnDeviceStateChanged;
        event Action<Dictionary<string, string>> OnSettingConfigChanged;
        event Action<TransferInfo> OnFileTransferStatusChanged;
        int OpenBlueTooth(bool op);
        void SetVideoStreamMode(ShareEndUser user, bool islock, bool hided);
        void SendSettings(ShareEndUser device, Dictionary<string, string> keyvalues);
        [Obsolete("SessionId 应集成到主界面连接")]
        string SessionId { get; }
        void NavPhoneFile(TransferInfo trinfo);
    }

    public interface IRemoteDevice
    {
        ObservableCollection<ShareEndUser> GetDeviceList();
        event Action<ShareEndUser, bool> OnDeviceListChanged;
        event Action<string, ShareEndUser, EmUserUIState> OnDeviceConnectStatusChanged;
        void Connect(ShareEndUser device, bool isRetry = false);
        void DisConnect(ShareEndUser device);
        void ClearTask(ShareEndUser device);

        void StartGattServer();
        void StopGattServer();

        void ScanDevices();

        void StartBroadcast();

        void ResetDevice();
        void Close();
        void ClearBlueList();

        bool GetBlueStatus();
    }

    interface ISendMessage
    {
        void SendMessage(byte[] bs);
        void SendText(string txt);
    }

    interface ITransContext
    {
        void StartPackageTrans(TransferInfo trInfo);
        void SendHelloWhenConntected(ShareEndUser user, bool isretry);
        void SendAcceptPackage(TransferInfo trans);
        void SendRejectPackage(TransferInfo trans);
        void SendCancelPackage(TransferInfo trans);
        void OnMsgFileAccepted(TransferInfo trinfo);
    }

    public interface ITransPortal
    {
        ObservableCollection<TransferInfo> GetTransferList();
        void SendFile(ShareEndUser device, PackageBase package);
        void DoAcceptTrans(TransferInfo tranInfo);
        void DoCancelTrans(TransferInfo tranInfo);
        void DoRejectTrans(TransferInfo tranInfo);

        /// <summary>
        /// This one declaration creates two events of the same delegate type.
        /// </summary>
        event Action<TransferInfo> OnReceiveTransInfo, ReceivedTransCancel;
    }

    public static class CommunicationExtensions
    {
        /// <summary>
        /// Initilize by mode flag: true is ScreenCopy, false QuickTrans.
        /// </summary>
        public static void Initilize(this ICommunication communication, bool screenCopy)
        {
            // The call resolves to the interface's Initilize(int), not back to this extension,
            // because C# prefers instance methods over extension methods.
            communication.Initilize((int)(screenCopy ? EMApplicationMode.ScreenCopy : EMApplicationMode.QuickTrans));
        }
    }
}
