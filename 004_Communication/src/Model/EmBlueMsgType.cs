/*
 * Message type codes with fixed numeric values; the numbers jump from 10 to 20, then to 100.
 */
namespace Communication.Model
{
    public enum EmBlueMsgType
    {
        Request = 0,
        Response = 1,
        SDLConnectReq = 2,
        SDLConnectResp = 3,
        SDLRequestPostFile = 4,//请求Phone向PC传输文件
        SDLRespPostFile = 5,
        SDLSendConfig = 6,
        SDLRequestDisconnect = 7,
        SDLPCSessionState = 8,
        SDLPhoneAsyncScreen = 9,
        SDLNavPhoneFile = 10,


        SDLSendKey = 20,

        getinfo = 100,
        s_getinfo = 101,

        trans_file_data = 102,//蓝牙通道数据传输
        /// <summary>
        /// Send_DATA is an alias equal to trans_file_data, so both are 102 and a value of 102
        /// cannot show which name was used.
        /// </summary>
        Send_DATA = trans_file_data,
        trans_file_data_reqn = 103,
        hello = 104,
        /// <summary>
        /// HeartBeat is 999, far apart from the other codes.
        /// </summary>
        HeartBeat = 999
    }
}
