namespace Communication.Model
{
    /// <summary>
    /// Message types of the connect and file handshake; the numbers are those of EmBlueMsgType.
    /// </summary>
    public enum EmP2pProtocal
    {
        ASK_CONNECT = EmBlueMsgType.SDLConnectReq,
        MSG_DATA = EmBlueMsgType.SDLRequestPostFile,
        ASK_SENDTF = EmBlueMsgType.SDLRespPostFile
    }
}
