/*
 * Byte-sized charging status: not charging, charging or unknown.
 */
namespace Communication.MediaDevices
{
    public enum ChargingState : byte
    {
        NotCharging = 0x00,
        Charging = 0x01,
        Unknown = 0x02
    }
}
