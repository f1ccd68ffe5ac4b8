namespace Communication.Model
{
    /// <summary>
    /// Message types sent on the Wi-Fi command channel; the numbers are those of EmBlueMsgType.
    /// </summary>
    public enum EMChlMsgType
    {
        YZT_CONFIG = EmBlueMsgType.SDLSendConfig,
        YZT_PROJECTION_OPERATE = EmBlueMsgType.SDLPCSessionState,
        YZT_ASYNC_PROJECTION_OPERATE = EmBlueMsgType.SDLPhoneAsyncScreen,
        YZT_LOCATE_FILE_REQUEST = EmBlueMsgType.SDLNavPhoneFile
    }
}
