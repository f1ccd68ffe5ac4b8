// Stand-in for the commercial Bluetooth/WLAN library's Bluetooth manager and radio
// (namespace wclBluetooth). The machine has one radio (none when RadioInstalled is false);
// the remote devices it can reach are those a caller puts in range through wclRemoteDevices.
using System;
using System.Collections.Generic;
using wclCommon;

namespace wclBluetooth
{
    /// <summary>Result codes as the calling code names them.</summary>
    public static class wcl
    {
        public const int WCL_E_SUCCESS = wclErrors.WCL_E_SUCCESS;
    }

    public static class wclUUIDs
    {
        /// <summary>Serial Port Profile, 0x1101 on the Bluetooth base UUID.</summary>
        public static readonly Guid SerialPortServiceClass_UUID = new Guid("00001101-0000-1000-8000-00805F9B34FB");
    }

    public enum wclBluetoothDiscoverKind
    {
        dkClassic,
        dkBle
    }

    public enum wclBluetoothDeviceType
    {
        dtClassic,
        dtBle,
        dtMixed
    }

    public delegate void wclBluetoothEvent(object Sender, wclBluetoothRadio Radio);
    public delegate void wclBluetoothDeviceEvent(object Sender, wclBluetoothRadio Radio, long Address);
    public delegate void wclBluetoothResultEvent(object Sender, wclBluetoothRadio Radio, int Error);
    public delegate void wclBluetoothNumericComparisonEvent(object Sender, wclBluetoothRadio Radio, long Address, uint Number, out bool Confirm);
    public delegate void wclBluetoothPasskeyNotificationEvent(object Sender, wclBluetoothRadio Radio, long Address, uint Passkey);
    public delegate void wclBluetoothPasskeyRequestEvent(object Sender, wclBluetoothRadio Radio, long Address, out uint Passkey);
    public delegate void wclBluetoothPinRequestEvent(object Sender, wclBluetoothRadio Radio, long Address, out string Pin);

    public class wclBluetoothManager
    {
        private static readonly List<wclBluetoothManager> FOpened = new List<wclBluetoothManager>();
        private static bool FRadioOn = true;
        private static readonly Random FRandom = new Random();

        private wclBluetoothRadio[] FRadios = new wclBluetoothRadio[0];

        /// <summary>Whether the machine has a Bluetooth radio; read when a manager opens.</summary>
        public static bool RadioInstalled { get; set; } = true;

        public bool Active { get; private set; }

        public int Count { get { return FRadios.Length; } }

        public wclBluetoothRadio this[int Index] { get { return FRadios[Index]; } }

        public event EventHandler AfterOpen;
        public event EventHandler BeforeClose;
        public event wclBluetoothEvent OnStatusChanged;
        public event wclBluetoothEvent OnDiscoveringStarted;
        public event wclBluetoothDeviceEvent OnDeviceFound;
        public event wclBluetoothResultEvent OnDiscoveringCompleted;
        public event wclBluetoothNumericComparisonEvent OnNumericComparison;
        public event wclBluetoothPasskeyNotificationEvent OnPasskeyNotification;
        public event wclBluetoothPasskeyRequestEvent OnPasskeyRequest;
        public event wclBluetoothPinRequestEvent OnPinRequest;

        public int Open()
        {
            lock (wclEventQueue.Lock)
            {
                if (Active)
                    return wclErrors.WCL_E_BLUETOOTH_MANAGER_OPENED;
                Active = true;
                FRadios = RadioInstalled ? new[] { new wclBluetoothRadio(this) } : new wclBluetoothRadio[0];
                FOpened.Add(this);
            }
            AfterOpen?.Invoke(this, EventArgs.Empty);
            return wclErrors.WCL_E_SUCCESS;
        }

        public int Close()
        {
            if (!Active)
                return wclErrors.WCL_E_BLUETOOTH_MANAGER_NOT_OPENED;
            BeforeClose?.Invoke(this, EventArgs.Empty);
            lock (wclEventQueue.Lock)
            {
                Active = false;
                FRadios = new wclBluetoothRadio[0];
                FOpened.Remove(this);
            }
            return wclErrors.WCL_E_SUCCESS;
        }

        internal static bool RadioOn
        {
            get { lock (wclEventQueue.Lock) return FRadioOn; }
        }

        internal bool Owns(wclBluetoothRadio Radio)
        {
            lock (wclEventQueue.Lock)
                return Active && Array.IndexOf(FRadios, Radio) >= 0;
        }

        /// <summary>Switches the machine's radio; every open manager reports the change.</summary>
        internal static void SwitchRadio(bool On)
        {
            List<wclBluetoothManager> managers;
            lock (wclEventQueue.Lock)
            {
                if (FRadioOn == On)
                    return;
                FRadioOn = On;
                managers = new List<wclBluetoothManager>(FOpened);
            }
            foreach (wclBluetoothManager manager in managers)
                foreach (wclBluetoothRadio radio in manager.FRadios)
                    manager.OnStatusChanged?.Invoke(manager, radio);
        }

        /// <summary>
        /// Pairs with an unpaired device by numeric comparison: the subscriber confirms the shown
        /// number; with no subscriber the pairing is accepted.
        /// </summary>
        internal bool Pair(wclBluetoothRadio Radio, wclRemoteDevice Device)
        {
            if (Device.Paired)
                return true;
            bool confirm = true;
            wclBluetoothNumericComparisonEvent handler = OnNumericComparison;
            if (handler != null)
            {
                uint number;
                lock (FRandom)
                    number = (uint)FRandom.Next(0, 1000000);
                handler(this, Radio, Device.Address, number, out confirm);
            }
            if (confirm)
                Device.Paired = true;
            return confirm;
        }

        internal void RaiseDiscoveringStarted(wclBluetoothRadio Radio)
        {
            OnDiscoveringStarted?.Invoke(this, Radio);
        }

        internal void RaiseDeviceFound(wclBluetoothRadio Radio, long Address)
        {
            OnDeviceFound?.Invoke(this, Radio, Address);
        }

        internal void RaiseDiscoveringCompleted(wclBluetoothRadio Radio, int Error)
        {
            OnDiscoveringCompleted?.Invoke(this, Radio, Error);
        }
    }

    public class wclBluetoothRadio
    {
        private readonly wclBluetoothManager FManager;
        private bool FDiscovering;
        private bool FTerminated;

        internal wclBluetoothRadio(wclBluetoothManager Manager)
        {
            FManager = Manager;
        }

        internal wclBluetoothManager Manager { get { return FManager; } }

        /// <summary>True while its manager is open and the machine's radio is switched on.</summary>
        public bool Available
        {
            get { return FManager.Owns(this) && wclBluetoothManager.RadioOn; }
        }

        public int TurnOn()
        {
            return Switch(true);
        }

        public int TurnOff()
        {
            return Switch(false);
        }

        private int Switch(bool On)
        {
            if (!FManager.Owns(this))
                return wclErrors.WCL_E_BLUETOOTH_MANAGER_NOT_OPENED;
            wclBluetoothManager.SwitchRadio(On);
            return wclErrors.WCL_E_SUCCESS;
        }

        /// <summary>
        /// Reports the devices in range of the kind asked for, then completes; the events come
        /// after the call returns.
        /// </summary>
        public int Discover(byte Timeout, wclBluetoothDiscoverKind Kind)
        {
            if (!Available)
                return wclErrors.WCL_E_BLUETOOTH_RADIO_UNAVAILABLE;
            lock (wclEventQueue.Lock)
            {
                if (FDiscovering)
                    return wclErrors.WCL_E_BLUETOOTH_ALREADY_IN_USE;
                FDiscovering = true;
                FTerminated = false;
            }
            Action<Action> post = wclEventQueue.Capture();
            post(() =>
            {
                FManager.RaiseDiscoveringStarted(this);
                foreach (wclRemoteDevice device in wclRemoteDevices.InRange())
                {
                    lock (wclEventQueue.Lock)
                        if (FTerminated)
                            break;
                    bool matches = device.DeviceType == wclBluetoothDeviceType.dtMixed
                        || (Kind == wclBluetoothDiscoverKind.dkBle) == (device.DeviceType == wclBluetoothDeviceType.dtBle);
                    if (matches)
                        FManager.RaiseDeviceFound(this, device.Address);
                }
                lock (wclEventQueue.Lock)
                    FDiscovering = false;
                FManager.RaiseDiscoveringCompleted(this, wclErrors.WCL_E_SUCCESS);
            });
            return wclErrors.WCL_E_SUCCESS;
        }

        public int Terminate()
        {
            lock (wclEventQueue.Lock)
            {
                if (!FDiscovering)
                    return wclErrors.WCL_E_BLUETOOTH_NOT_STARTED;
                FTerminated = true;
            }
            return wclErrors.WCL_E_SUCCESS;
        }

        public int GetRemoteName(long Address, out string Name)
        {
            Name = string.Empty;
            int error = Lookup(Address, out wclRemoteDevice device);
            if (error == wclErrors.WCL_E_SUCCESS)
                Name = device.Name ?? string.Empty;
            return error;
        }

        public int GetRemoteDeviceType(long Address, out wclBluetoothDeviceType DevType)
        {
            DevType = wclBluetoothDeviceType.dtMixed;
            int error = Lookup(Address, out wclRemoteDevice device);
            if (error == wclErrors.WCL_E_SUCCESS)
                DevType = device.DeviceType;
            return error;
        }

        public int RemoteUnpair(long Address)
        {
            int error = Lookup(Address, out wclRemoteDevice device);
            if (error == wclErrors.WCL_E_SUCCESS)
                device.Paired = false;
            return error;
        }

        private int Lookup(long Address, out wclRemoteDevice Device)
        {
            Device = null;
            if (!Available)
                return wclErrors.WCL_E_BLUETOOTH_RADIO_UNAVAILABLE;
            Device = wclRemoteDevices.Find(Address);
            return Device == null ? wclErrors.WCL_E_BLUETOOTH_DEVICE_NOT_FOUND : wclErrors.WCL_E_SUCCESS;
        }
    }
}
