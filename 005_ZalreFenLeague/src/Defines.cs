using System;

namespace ZalreFen.League
{
    /// <summary>
    /// 工作状态
    /// </summary>
    public enum EmWorkState
    {
        /// <summary>
        /// Sending states use 10–14 and receiving states 15–23. A new member needs an unused value.
        /// </summary>
        None = 0,
        Sending_GattConnect = 10,
        Sending_WifiConnect = 11,
        Sending_WebSocketOk = 12,
        Sending_WebSocketFailed = 13,
        Sending_FileTraning = 14,

        Receiving_GattConnect = 15,
        Receiving_WifiConnect = 16,
        Receiving_WifiRetry = 17,
        Receiving_WifiFailed = 18,
        Receiving_DeviceFound = 19,
        Receiving_WifiConnected = 20,
        Receiving_WebSocketOk = 21,
        Receiving_WebSocketFailed = 22,
        Receiving_FileTraning = 23,

    }
    public enum EmHeadType
    {
        Action,
        Acknowledgement,
    }
    /// <summary>
    /// Byte-sized with non-sequential values. Casting a byte that matches none gives an unnamed
    /// value.
    /// </summary>
    public enum EmAction : byte
    {
        Agree = 35,
        UnAgree = 19,
        Cancel = 2,
        
    }
    public enum EMActionName
    {
        sendRequest,
        reject,
        versionNegotiation,
        status,

    }
    /// <summary>
    /// Each member is a single bit, so states combine with bitwise OR into one byte. FIND0–FIND2
    /// take the three low bits.
    /// </summary>
    [Flags]
    public enum EmWorkStateBeacon : byte
    {
        FIND0 = 0x01,
        FIND1 = 0x02,
        FIND2 = 0x04,
        ISPHONE = 0x08,                         //2023/3/6 用于区分是PHONE PRO还是PRO
        ISSENDING = 0x10,
        ISREVCIING = 0x20,
        CANBEFOUND = 0x40,
        ISFULLNAME = 0x80,

    }
    public enum EmStateResult
    {
        Begin,
        Success,
        Failed,
        Cancel,
        Refuse,
        InUse,
    }
    public enum EmVersion
    {
        OldVersion_1_0,
        CurrentVersion_2_0,
    }

    /// <summary>
    /// Explicit numbers. Keep them fixed when reordering or inserting members.
    /// </summary>
    public enum EmSessionState
    {
        Normal = 0,
        Connecting = 1,
        AuthFailed = 2,
        Connected = 3,
        ConnectFailed = 4,
        Disconnecting = 5,
        Disconnected = 6
    }
    public enum EmFlagChanged
    {
        CreateNew,
        Removed,
        StateChanged,

    }
    /// <summary>
    /// Field kind written before the short id of a BLE info packet.
    /// </summary>
    public enum EmDesType : byte
    {
        FlagField = 1,
    }
    /// <summary>
    /// Packet code of a BLE info packet: a transfer request or the answer to one.
    /// </summary>
    public enum EmBleInfoCode : byte
    {
        TranType = 1,
        TaskACK = 2,
    }
    /// <summary>
    /// JSON control "action" of the WebSocket link; 0 is the handshake.
    /// </summary>
    public enum EmHandling
    {
        Send_NegotiationReq = 0,
    }
    /// <summary>
    /// JSON control "type" of the WebSocket link: 0 is a request, 1 the answer sent over Wi-Fi Direct.
    /// </summary>
    public enum EmDataType
    {
        WifiDirect = 1,
    }
    /// <summary>
    /// What the user did to a link, as told to the peer.
    /// </summary>
    public enum NotifyAction
    {
        InMultiBreakLink,
        TransferUpdateUser,
    }
    public delegate void DelegateShareUserChanged(Communication.Model.ShareEndUser user, bool isadd);
    public delegate void DeleteFlagUserChanged(EmFlagChanged flag, Communication.Model.ShareEndUser user);
    public delegate void DoAnimationAgain(bool end);
}
