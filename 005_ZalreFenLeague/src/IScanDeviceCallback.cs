/*
 * Receives scanned devices with addresses, name and type, and removals by address.
 */
using System;

namespace ZalreFen.League
{
    public interface IScanDeviceCallback
    {
        bool ScanedDeviceName(long Address, long bluetoothAddr, string Name, string Type);

        void DeleteDevice(long Address);

    }
}
