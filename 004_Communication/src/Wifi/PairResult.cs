/*
 * Holds whether a device pairing succeeded and its Windows pairing status.
 */
using Communication.Common;

namespace Communication.Wifi
{
    public class PairResult
    {
        public bool Paired { get; set; }
        public Windows.Devices.Enumeration.DevicePairingResultStatus Status { get; set; }
    }
}
