// Stand-in for the commercial Bluetooth/WLAN library's common part (namespace wclCommon):
// the result codes its methods return. 0 is success; the other values are this stand-in's own,
// except the few that the calling code compares by number (noted below).
using System;
using System.Threading;

namespace wclCommon
{
    public static class wclErrors
    {
        public const int WCL_E_SUCCESS = 0;

        // Compared by number in the calling code.
        /// <summary>The watcher, advertiser, server or discovery asked to start is already running.</summary>
        public const int WCL_E_BLUETOOTH_ALREADY_IN_USE = 0x00050005;
        /// <summary>An RFCOMM connect found no device at the address within the timeout.</summary>
        public const int WCL_E_BLUETOOTH_CONNECT_TIMEOUT = 0x00050020;

        // This stand-in's own codes.
        public const int WCL_E_INVALID_ARGUMENT = 0x00070001;
        public const int WCL_E_BLUETOOTH_MANAGER_NOT_OPENED = 0x00070002;
        public const int WCL_E_BLUETOOTH_MANAGER_OPENED = 0x00070003;
        public const int WCL_E_BLUETOOTH_RADIO_UNAVAILABLE = 0x00070004;
        public const int WCL_E_BLUETOOTH_DEVICE_NOT_FOUND = 0x00070005;
        public const int WCL_E_BLUETOOTH_NOT_STARTED = 0x00070006;
        public const int WCL_E_CONNECTION_NOT_ACTIVE = 0x00070007;
        public const int WCL_E_CONNECTION_ACTIVE = 0x00070008;
        public const int WCL_E_BLUETOOTH_AUTHENTICATION_FAILED = 0x00070009;
        public const int WCL_E_GATT_NOT_FOUND = 0x0007000A;
        public const int WCL_E_GATT_NOT_PERMITTED = 0x0007000B;
        public const int WCL_E_WIFI_CLIENT_NOT_OPENED = 0x00070101;
        public const int WCL_E_WIFI_CLIENT_OPENED = 0x00070102;
        public const int WCL_E_WIFI_INTERFACE_NOT_FOUND = 0x00070103;
        public const int WCL_E_WIFI_NETWORK_NOT_FOUND = 0x00070104;
    }

    /// <summary>
    /// Where the stand-in raises the events that a real radio raises later: on the caller's
    /// synchronization context (the UI thread in the program) or, with none, on the thread pool.
    /// </summary>
    internal static class wclEventQueue
    {
        internal static readonly object Lock = new object();

        internal static Action<Action> Capture()
        {
            SynchronizationContext context = SynchronizationContext.Current;
            return action =>
            {
                if (context != null)
                    context.Post(_ => action(), null);
                else
                    ThreadPool.QueueUserWorkItem(_ => action());
            };
        }
    }
}
