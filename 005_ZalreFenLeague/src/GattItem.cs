/*
 * Holds rows describing GATT services, characteristics with their property flags, and descriptors,
 * each linked to its parents by handles.
 */
using System;
using System.Windows;
using wclCommon;
using wclBluetooth;
using System.Windows.Automation;
using System.Windows.Controls;


namespace ZalreFen.League
{
    /// <summary>
    /// Every field is text, so handles and UUIDs are stored already formatted.
    /// </summary>
    class ServiceItem
    {
        public String Uuid { get; set; }
        public String Short { get; set; }
        public String Handle { get; set; }

        public ServiceItem()
        {

        }
    }

    /// <summary>
    /// A characteristic row linked to its service through ServiceHandle; each Is or Has property
    /// holds a flag as text rather than as a bool.
    /// </summary>
    class CharItem
    {
        public String Uuid { get; set; }
        public String Short { get; set; }
        public String ServiceHandle { get; set; }
        public String Handle { get; set; }
        public String ValueHandle { get; set; }
        public String IsBroadcastable { get; set; }
        public String IsReadable { get; set; }
        public String IsWritable { get; set; }
        public String IsWritableWithoutResponse { get; set; }
        public String IsSignedWritable { get; set; }
        public String IsNotifiable { get; set; }
        public String IsIndicatable { get; set; }
        public String HasExtendedProperties { get; set; }

        public CharItem()
        {

        }
    }

    /// <summary>
    /// A descriptor row that records the handles of both its service and its characteristic.
    /// </summary>
    class DescItem
    {
        public String Uuid { get; set; }
        public String Short { get; set; }
        public String ServiceHandle { get; set; }
        public String CharHandle { get; set; }
        public String Handle { get; set; }
        public String Type { get; set; }

        public DescItem()
        {

        }
    }
}
