using System;
using System.Text;
using NLog;
using wclBluetooth;

namespace ZalreFen.League
{
    /// <summary>
    /// The League's Bluetooth LE side: the radio, the scan for League advertisements, this PC's
    /// own advertisement and the GATT server the phone reads and writes.
    /// </summary>
    internal class BlueToothDevice
    {
        private static NLog.Logger _logger = LogManager.GetCurrentClassLogger();
        private static BlueToothDevice _instance;

        /// <summary>
        /// League GATT layout: a service with a readable and a writable characteristic, beside an
        /// empty marker service.
        /// </summary>
        internal static readonly Guid SERVICE_UUID = Guid.Parse("{00009955-0000-1000-8000-00805f9b34fb}");
        internal static readonly Guid READ_UUID = Guid.Parse("{00009954-0000-1000-8000-00805f9b34fb}");
        internal static readonly Guid WRITE_UUID = Guid.Parse("{00009953-0000-1000-8000-00805f9b34fb}");
        private static readonly Guid MARK_UUID = Guid.Parse("{00003331-0000-1000-8000-008123456789}");

        private wclBluetoothManager manager;
        private wclBluetoothLeBeaconWatcher watcher;
        private wclGattServer gattServer;
        private FlagBeacon beacon;
        private IGattServerInvoke serverInvoke;
        private IScanDeviceCallback scanCallback;

        public event Action<bool> OnBlueDeviceStateChanged;

        public static BlueToothDevice GetInstance()
        {
            if (_instance == null)
                _instance = new BlueToothDevice();
            return _instance;
        }

        /// <summary>
        /// Creates what CloseAll released; what is still there is kept.
        /// </summary>
        public void Initialize()
        {
            if (manager == null)
            {
                manager = new wclBluetoothManager();
                manager.AfterOpen += Manager_AfterOpen;
                manager.OnStatusChanged += Manager_OnStatusChanged;
            }
            if (watcher == null)
            {
                watcher = new wclBluetoothLeBeaconWatcher();
                watcher.OnManufacturerRawFrame += Watcher_OnManufacturerRawFrame;
            }
            if (beacon == null)
                beacon = new FlagBeacon();
        }

        public void RegisterIGattServerInvokeCallback(IGattServerInvoke invoke)
        {
            serverInvoke = invoke;
        }

        public void RegisterIScanDeviceCallBack(IScanDeviceCallback callback)
        {
            scanCallback = callback;
        }

        public bool OpenBlueTooth()
        {
            Initialize();
            if (manager.Active)
                return true;
            int error = manager.Open();
            if (error != 0)
                _logger.Error("Open Error: 0x" + error.ToString("X8"));
            return error == 0;
        }

        public bool CloseBlueTooth()
        {
            if (manager == null || !manager.Active)
                return true;
            int error = manager.Close();
            if (error != 0)
                _logger.Error("Close Error: 0x" + error.ToString("X8"));
            return error == 0;
        }

        public wclBluetoothRadio GetRadio()
        {
            if (manager == null)
                return null;
            for (int i = 0; i < manager.Count; i++)
            {
                if (manager[i].Available)
                    return manager[i];
            }
            return null;
        }

        public bool IsAvailable()
        {
            return GetRadio() != null;
        }

        /// <summary>
        /// Stops scan, advertisement and GATT server and closes the radio; Initialize starts over.
        /// </summary>
        public void CloseAll()
        {
            _logger.Info("bluetooth CloseAll");
            ScanStop();
            BroadCastStop();
            StopGattServer();
            CloseBlueTooth();
            watcher = null;
            manager = null;
        }

        private void Manager_AfterOpen(object sender, EventArgs e)
        {
            OnBlueDeviceStateChanged?.Invoke(true);
        }

        private void Manager_OnStatusChanged(object sender, wclBluetoothRadio radio)
        {
            OnBlueDeviceStateChanged?.Invoke(radio.Available);
        }

        #region scan
        public void ScanStart()
        {
            wclBluetoothRadio radio = GetRadio();
            if (radio == null || watcher == null)
            {
                _logger.Warn("No one Bluetooth Radio found");
                return;
            }
            int error = watcher.Start(radio);
            if (error != 0)
                _logger.Info("Scan Error: 0x" + error.ToString("X8"));
        }

        public void ScanStop()
        {
            if (watcher != null && watcher.Monitoring)
                watcher.Stop();
        }

        /// <summary>
        /// A League advertisement is a BleInfo broadcast under the League company id. Its short id
        /// names the device while the BLE address may change; the ISPHONE flag marks an Android
        /// device ("PAD"), otherwise it is a PC.
        /// </summary>
        private void Watcher_OnManufacturerRawFrame(object sender, long address, long timestamp, sbyte rssi, ushort companyId, byte[] data)
        {
            if (companyId != FlagBeacon.COMPANY_ID || scanCallback == null)
                return;
            if (data == null || data.Length < 14 || data[0] != data.Length || data[5] != (byte)EmDesType.FlagField)
                return;
            ushort shortId = BitConverter.ToUInt16(data, 6);
            EmWorkStateBeacon flags = (EmWorkStateBeacon)data[8];
            if ((flags & EmWorkStateBeacon.CANBEFOUND) == 0)
                return;
            int nameLength = Math.Min(data[13] >> 4, data.Length - 14);
            string name = Encoding.UTF8.GetString(data, 14, nameLength);
            string type = (flags & EmWorkStateBeacon.ISPHONE) != 0 ? "PAD" : "PC";
            scanCallback.ScanedDeviceName(address, shortId, name, type);
        }
        #endregion

        #region advertisement
        public void BroadCastStart(byte[] data)
        {
            Initialize();
            beacon.BuildBeaconData(data);
            beacon.StartBeacon(GetRadio());
        }

        public void BroadCastStop()
        {
            beacon?.StopBeacon();
        }
        #endregion

        #region GATT server
        public void StartGattServer()
        {
            if (gattServer != null)
                return;
            wclBluetoothRadio radio = GetRadio();
            if (radio == null)
            {
                _logger.Warn("GATT server: no Bluetooth radio");
                return;
            }
            wclGattServer server = new wclGattServer();
            server.OnRead += Server_OnRead;
            server.OnWrite += Server_OnWrite;
            int res = server.Initialize(radio);
            if (res != 0)
            {
                _logger.Info("Initialize server failed: " + res.ToString("X8"));
                return;
            }
            if (!AddServices(server))
            {
                server.Uninitialize();
                return;
            }
            gattServer = server;
            _logger.Info("GATT server started");
        }

        public void StopGattServer()
        {
            if (gattServer == null)
                return;
            int res = gattServer.Uninitialize();
            if (res != 0)
                _logger.Info("Uninitialize server failed: " + res.ToString("X8"));
            gattServer = null;
        }

        private static wclGattUuid LongUuid(Guid guid)
        {
            wclGattUuid uuid = default(wclGattUuid);
            uuid.IsShortUuid = false;
            uuid.LongUuid = guid;
            return uuid;
        }

        private bool AddServices(wclGattServer server)
        {
            wclGattLocalService mark;
            wclGattLocalService service;
            if (server.AddService(LongUuid(MARK_UUID), out mark) != 0 || server.AddService(LongUuid(SERVICE_UUID), out service) != 0)
            {
                _logger.Info("Failed to add service");
                return false;
            }
            wclGattLocalCharacteristicParameters param = default(wclGattLocalCharacteristicParameters);
            wclGattLocalCharacteristic characteristic;
            param.Props = wclGattLocalCharacteristicProperty.Read;
            if (service.AddCharacteristic(LongUuid(READ_UUID), param, out characteristic) != 0)
                return false;
            param.Props = wclGattLocalCharacteristicProperty.Write;
            return service.AddCharacteristic(LongUuid(WRITE_UUID), param, out characteristic) == 0;
        }

        /// <summary>
        /// The phone reads this PC's link details (TransManager.ServerReadValue) as UTF-8 JSON.
        /// </summary>
        private void Server_OnRead(object sender, wclGattLocalCharacteristic characteristic, long address, wclGattLocalCharacteristicValue value)
        {
            try
            {
                string json = serverInvoke?.ServerReadValue(address) ?? string.Empty;
                int res = value.SetData(Encoding.UTF8.GetBytes(json));
                if (res != 0)
                    _logger.Info("Set data failed: " + res.ToString("X8"));
            }
            catch (Exception e)
            {
                _logger.Error(e);
            }
        }

        /// <summary>
        /// The phone writes its own link details as UTF-8 JSON (TransManager.ServerWriteValue).
        /// </summary>
        private void Server_OnWrite(object sender, wclGattLocalCharacteristic characteristic, long address, byte[] data)
        {
            TransStateHolder.Instance.WorkState = EmWorkState.Receiving_GattConnect;
            serverInvoke?.ServerWriteValue(Encoding.UTF8.GetString(data));
        }
        #endregion
    }
}
