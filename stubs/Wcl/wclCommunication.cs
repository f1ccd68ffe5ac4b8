// Stand-in for the commercial Bluetooth/WLAN library's connection part (namespace
// wclCommunication): the client event shapes and the in-memory data connection behind an RFCOMM
// client. Bytes go both ways through a wclBluetooth.wclRfCommLink; nothing is sent over a radio.
using System;
using wclCommon;

namespace wclCommunication
{
    public delegate void wclClientConnectionConnectEvent(object Sender, int Error);
    public delegate void wclClientConnectionDisconnectEvent(object Sender, int Reason);
    public delegate void wclConnectionDataEvent(object Sender, byte[] Data);
    public delegate void wclClientConnectionProcessorEvent(object Sender, wclClientDataConnection Connection);

    public enum wclClientState
    {
        csDisconnected,
        csConnecting,
        csConnected,
        csDisconnecting
    }

    public enum wclServerState
    {
        ssClosed,
        ssListening
    }

    /// <summary>
    /// The data processor of one client connection: writes go to the far end of its link.
    /// </summary>
    public class wclClientDataConnection
    {
        private readonly wclBluetooth.wclRfCommLink FLink;

        internal wclClientDataConnection(wclBluetooth.wclRfCommLink Link)
        {
            FLink = Link;
        }

        internal wclBluetooth.wclRfCommLink Link { get { return FLink; } }

        public int Write(byte[] Data)
        {
            if (Data == null)
                return wclErrors.WCL_E_INVALID_ARGUMENT;
            return FLink.FromLocal(Data);
        }
    }
}
