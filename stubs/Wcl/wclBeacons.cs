// Stand-in for the commercial Bluetooth/WLAN library's Bluetooth LE beacon watcher and beacon
// advertisers (namespace wclBluetooth). The watcher hears only the frames a caller hands to
// wclBluetoothLeBeaconWatcher.Receive; advertisers record what they put on the air (OnAir).
using System;
using System.Collections.Generic;
using wclCommon;

namespace wclBluetooth
{
    public delegate void wclBluetoothLeManufacturerRawFrameEvent(object Sender, long Address, long Timestamp, sbyte Rssi, ushort CompanyId, byte[] Data);

    public class wclBluetoothLeBeaconWatcher
    {
        private static readonly List<wclBluetoothLeBeaconWatcher> FMonitoring = new List<wclBluetoothLeBeaconWatcher>();
        private wclBluetoothRadio FRadio;

        public bool Monitoring { get; private set; }

        public event EventHandler OnStarted;
        public event EventHandler OnStopped;
        public event wclBluetoothLeManufacturerRawFrameEvent OnManufacturerRawFrame;

        public int Start(wclBluetoothRadio Radio)
        {
            if (Radio == null || !Radio.Available)
                return wclErrors.WCL_E_BLUETOOTH_RADIO_UNAVAILABLE;
            lock (wclEventQueue.Lock)
            {
                if (Monitoring)
                    return wclErrors.WCL_E_BLUETOOTH_ALREADY_IN_USE;
                Monitoring = true;
                FRadio = Radio;
                FMonitoring.Add(this);
            }
            OnStarted?.Invoke(this, EventArgs.Empty);
            return wclErrors.WCL_E_SUCCESS;
        }

        public int Stop()
        {
            lock (wclEventQueue.Lock)
            {
                if (!Monitoring)
                    return wclErrors.WCL_E_BLUETOOTH_NOT_STARTED;
                Monitoring = false;
                FMonitoring.Remove(this);
            }
            OnStopped?.Invoke(this, EventArgs.Empty);
            return wclErrors.WCL_E_SUCCESS;
        }

        /// <summary>
        /// A device at Address advertises a manufacturer frame: every monitoring watcher whose
        /// radio is available raises OnManufacturerRawFrame with it.
        /// </summary>
        public static void Receive(long Address, sbyte Rssi, ushort CompanyId, byte[] Data)
        {
            List<wclBluetoothLeBeaconWatcher> watchers;
            lock (wclEventQueue.Lock)
                watchers = FMonitoring.FindAll(w => w.FRadio.Available);
            long timestamp = DateTime.Now.Ticks;
            foreach (wclBluetoothLeBeaconWatcher watcher in watchers)
                watcher.OnManufacturerRawFrame?.Invoke(watcher, Address, timestamp, Rssi, CompanyId, (byte[])Data.Clone());
        }
    }

    /// <summary>Common start/stop of the beacon kinds this machine advertises.</summary>
    public abstract class wclBluetoothLeAdvertiser
    {
        private static readonly List<wclBluetoothLeAdvertiser> FAdvertising = new List<wclBluetoothLeAdvertiser>();
        private wclBluetoothRadio FRadio;

        public bool Advertising { get; private set; }

        public event EventHandler OnStarted;
        public event EventHandler OnStopped;

        /// <summary>The beacons on the air now, i.e. started on a radio that is still available.</summary>
        public static List<wclBluetoothLeAdvertiser> OnAir
        {
            get
            {
                lock (wclEventQueue.Lock)
                    return FAdvertising.FindAll(a => a.FRadio.Available);
            }
        }

        protected virtual bool IsValid()
        {
            return true;
        }

        public int Start(wclBluetoothRadio Radio)
        {
            if (Radio == null || !Radio.Available)
                return wclErrors.WCL_E_BLUETOOTH_RADIO_UNAVAILABLE;
            if (!IsValid())
                return wclErrors.WCL_E_INVALID_ARGUMENT;
            lock (wclEventQueue.Lock)
            {
                if (Advertising)
                    return wclErrors.WCL_E_BLUETOOTH_ALREADY_IN_USE;
                Advertising = true;
                FRadio = Radio;
                FAdvertising.Add(this);
            }
            OnStarted?.Invoke(this, EventArgs.Empty);
            return wclErrors.WCL_E_SUCCESS;
        }

        public int Stop()
        {
            lock (wclEventQueue.Lock)
            {
                if (!Advertising)
                    return wclErrors.WCL_E_BLUETOOTH_NOT_STARTED;
                Advertising = false;
                FAdvertising.Remove(this);
            }
            OnStopped?.Invoke(this, EventArgs.Empty);
            return wclErrors.WCL_E_SUCCESS;
        }
    }

    /// <summary>A manufacturer-specific beacon: CompanyId and the raw Data after it.</summary>
    public class wclBluetoothLeCustomBeacon : wclBluetoothLeAdvertiser
    {
        public ushort CompanyId { get; set; }
        public byte[] Data { get; set; }

        protected override bool IsValid()
        {
            return Data != null;
        }
    }

    public class wclBluetoothLeAltBeacon : wclBluetoothLeAdvertiser
    {
    }
}
