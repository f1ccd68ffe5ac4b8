/*
 * WifiDirectPC, WifiDirectPhone and P2P all share the value 1, so they compare equal.
 */
namespace Communication.Model
{
    public enum EmWifiWay
    {
        Default = 0,
        WifiDirectPC = 1,
        WifiDirectPhone = 1,
        P2P = 1,
        LocalNetWork = 2,
        HotSpotPC = 3,
        HotSpotPhone= 4
    }
}
