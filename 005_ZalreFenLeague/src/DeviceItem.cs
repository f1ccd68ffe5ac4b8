/*
 * Holds a Bluetooth device's address, name and type as text, plus the radio it was found on.
 */
using System;
using wclBluetooth;
namespace ZalreFen.League
{
    class DeviceItem
    {
        public String Address { get; set; }
        public String Name { get; set; }
        public String Type { get; set; }
        internal wclBluetoothRadio Radio { get; set; }

        public DeviceItem()
        {

        }
    }
}
