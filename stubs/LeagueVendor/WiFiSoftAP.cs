// Stand-in for the soft access point of the vendor wireless-transfer library
// (iCloud_Huanji_WIN.UsbWireless). The real one drives a Wi-Fi adapter; here no access point is
// ever started, so stopping it has nothing to do.
namespace iCloud_Huanji_WIN.UsbWireless
{
    public class WiFiSoftAP
    {
        public static WiFiSoftAP Instance { get; } = new WiFiSoftAP();

        public void WiFiSoftAP_Stop()
        {
        }
    }
}
