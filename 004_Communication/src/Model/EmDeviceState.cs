/*
 * Device capability flags that combine bitwise; System supplies FlagsAttribute.
 */
using System;

namespace Communication.Model
{
    [Flags]
    public enum EmDeviceState
    {
        /// <summary>
        /// Error is 0, so no bits set reads as Error; both capabilities together give 3.
        /// </summary>
        Error=0,
        BlueAvailable=1,
        BluetoothEnable = BlueAvailable,
        Blue_Gatt_Open = BlueAvailable,
        WifiAvailable=2,
        WifiP2PEnable = WifiAvailable
    }
}
