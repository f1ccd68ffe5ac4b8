using Newtonsoft.Json.Linq;
using NLog;

namespace PcToPhoneWindow.Common
{
    /// <summary>
    /// Starts mirroring a phone through the native bridge (SCR_ACTION_CREATE_MIRROR). The result
    /// comes back through the callback registered by AToWViewModel.Device_RegistCallback.
    /// </summary>
    public static class PhoneHelper
    {
        private static Logger _logger = LogManager.GetCurrentClassLogger();

        /// <summary>
        /// Mirrors a phone that answered over Wi-Fi, from the video address it announced.
        /// </summary>
        public static void CreatePhoneConectDirect(string ip, string port, int videoCodec)
        {
            JObject parameters = new JObject(
                new JProperty("ip", ip),
                new JProperty("port", port),
                new JProperty("codec", videoCodec));
            CreateMirror(parameters);
        }

        /// <summary>
        /// Mirrors a phone attached over USB, through adb.
        /// </summary>
        public static void CreatePhoneConectByADB(string deviceId, string sessionId)
        {
            JObject parameters = new JObject(
                new JProperty("serial", deviceId),
                new JProperty("session", sessionId));
            CreateMirror(parameters);
        }

        /// <summary>
        /// Serial of the first phone adb lists, "" when there is none.
        /// </summary>
        public static string GetDeviceName()
        {
            return AppManager.Instance.getFirstPhoneSerial();
        }

        private static void CreateMirror(JObject parameters)
        {
            string json = parameters.ToString(Newtonsoft.Json.Formatting.None);
            _logger.Info($"create mirror {AppManager.Instance.DeviceConnWay} {json}");
            AppManager.Instance.Device_ConnState = EmSDLConnState.Connecting;
            string device = string.Empty;
            WraperAPI.scr_do_action(AppManager.Instance.MainViewHandle, (int)ScrAcitonType.SCR_ACTION_CREATE_MIRROR, json, ref device);
        }
    }
}
