namespace Communication.Model
{
    /// <summary>
    /// None is 0 and is the default. Bluetooth states come before the Wi-Fi states.
    /// </summary>
    public enum EmConnState
    {
        None,
        // No link: the state a peer is in before any connect and after a release.
        DisConnected = None,
        Disconnect = None,
        DisConnecting,

        BlueTooth_Connecting,//手机蓝牙正在被清扫或者手机电脑蓝牙正在建立连接
        BlueTooth_Connected,//手机电脑蓝牙已经连接好
        BlueTooth_ConnectFailed, //手机电脑蓝牙连接失败

        Wifi_PreConnect, //Wifi连接中转Wifi连接建立之间的状态
        Wifi_Connecting,//Wifi过程建立之中
        Wifi_Connected,//Wifi完全连接好
        Wifi_Connedted_With_BlueErr,//蓝牙已连接异常
        Wifi_ConnectError, //Wifi连接错误

        // A link that is up (state of the Bluetooth audio device).
        Connected,
        // The league program waits for its peer to answer.
        WAITING
    }
}
