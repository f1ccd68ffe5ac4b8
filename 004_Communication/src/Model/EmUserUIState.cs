namespace Communication.Model
{
    /// <summary>
    /// State of a peer as the screens show it. The programs name some states differently; such
    /// names share one value, so a state set under one name is read under the other.
    /// </summary>
    public enum EmUserUIState
    {
        Default = 0,
        NONE = Default,

        // Connect handshake, Bluetooth then Wi-Fi.
        Connecting,
        BLUECONNECTING = Connecting,
        Connected,
        BLUEWIFIANSWERED = Connected,
        ConnectConfirmation,
        ConnectConfirmed,
        ConnectFailed,
        ConnectFail = ConnectFailed,
        BlueFailedUnknow = ConnectFailed,
        ConnectCancel,
        ConnectCancelByMySelf,
        ConnectRefuse,
        BlueFailedCancel = ConnectRefuse,
        ConnectInUsed,
        LeagueDeviceBusy = ConnectInUsed,
        PEER_BUSY = ConnectInUsed,
        DisConnectRemote,

        // Main program.
        LoadCodeDll,
        DownCodeFailed,
        BLUEANSWERED,
        BLUETESTING,
        BlueStackPROT,
        BLUEANSWERTIMEOUT,
        Connected_USB,
        Failed_SamePlatform,
        Failed_NotConnectPC,
        UsbAuthorized,
        NoAuthorize,
        UserIsOn,
        UnConnected,
        DisConnecting,
        ReConnecting,
        FullScreen,
        Recording,
        Red,
        Black,
        Online,

        // League program.
        Authenticated_Unapproved,
        Unauthentication,
        ConnectSucess,
        Destroy,
        Displayable,
        InMultiBreakLink,
        Ready,
        RemoteSettingEnd,
        TransferUpdate,
        TransferUpdateSuccess,
        TransferUpdateUser,
        Transferring,
        USER_STATE_USER_ASK_OTHER,
        offline
    }
}
