// Stand-in for the commercial Bluetooth/WLAN library's GATT client and GATT server
// (namespace wclBluetooth). The client reads and writes the GATT database of a device a caller
// put in range (wclRemoteDevice.AddGattService/AddGattCharacteristic); the server takes the
// writes such a device makes (wclRemoteDevice.WriteLocal); no device reads or subscribes.
// Devices here hold no descriptors.
using System;
using System.Collections.Generic;
using wclCommon;
using wclCommunication;

namespace wclBluetooth
{
    public struct wclGattUuid
    {
        public bool IsShortUuid;
        public ushort ShortUuid;
        public Guid LongUuid;

        internal bool Same(wclGattUuid Other)
        {
            return IsShortUuid == Other.IsShortUuid && (IsShortUuid ? ShortUuid == Other.ShortUuid : LongUuid == Other.LongUuid);
        }
    }

    public struct wclGattService
    {
        public wclGattUuid Uuid;
        public ushort Handle;
    }

    public struct wclGattCharacteristic
    {
        public wclGattUuid Uuid;
        public ushort ServiceHandle;
        public ushort Handle;
        public ushort ValueHandle;
        public bool IsBroadcastable;
        public bool IsReadable;
        public bool IsWritable;
        public bool IsWritableWithoutResponse;
        public bool IsSignedWritable;
        public bool IsNotifiable;
        public bool IsIndicatable;
        public bool HasExtendedProperties;
    }

    public enum wclGattDescriptorType
    {
        dtCharacteristicExtendedProperties,
        dtCharacteristicUserDescription,
        dtClientCharacteristicConfiguration,
        dtServerCharacteristicConfiguration,
        dtCharacteristicFormat,
        dtCharacteristicAggregateFormat,
        dtCustomDescriptor
    }

    public struct wclGattDescriptor
    {
        public wclGattUuid Uuid;
        public ushort ServiceHandle;
        public ushort CharacteristicHandle;
        public ushort Handle;
        public wclGattDescriptorType DescriptorType;
    }

    public struct wclGattCharacteristicExtendedProperties
    {
        public bool IsReliableWriteEnabled;
        public bool IsAuxiliariesWritable;
    }

    public struct wclGattClientCharacteristicConfiguration
    {
        public bool IsSubscribeToNotification;
        public bool IsSubscribeToIndication;
    }

    public struct wclGattServerCharacteristicConfiguration
    {
        public bool IsBroadcast;
    }

    public struct wclGattCharacteristicFormat
    {
        public byte Format;
        public sbyte Exponent;
        public wclGattUuid AUnit;
        public byte NameSpace;
        public wclGattUuid Description;
    }

    public struct wclGattDescriptorValue
    {
        public wclGattDescriptorType AType;
        public wclGattCharacteristicExtendedProperties CharacteristicExtendedProperties;
        public wclGattClientCharacteristicConfiguration ClientCharacteristicConfiguration;
        public wclGattServerCharacteristicConfiguration ServerCharacteristicConfiguration;
        public wclGattCharacteristicFormat CharacteristicFormat;
        public byte[] Data;
    }

    public enum wclGattOperationFlag
    {
        goNone,
        goReadFromDevice,
        goReadFromCache
    }

    public enum wclGattProtectionLevel
    {
        plNone,
        plPlain
    }

    public delegate void wclGattCharacteristicChangedEvent(object Sender, ushort Handle, byte[] Value);

    public class wclGattClient
    {
        private wclRemoteDevice FDevice;

        public long Address { get; set; }
        public wclClientState State { get; private set; }

        public event wclClientConnectionConnectEvent OnConnect;
        public event wclClientConnectionDisconnectEvent OnDisconnect;
        public event wclGattCharacteristicChangedEvent OnCharacteristicChanged;

        /// <summary>Starts connecting to Address; OnConnect reports the result after this returns.</summary>
        public int Connect(wclBluetoothRadio Radio)
        {
            if (Radio == null || !Radio.Available)
                return wclErrors.WCL_E_BLUETOOTH_RADIO_UNAVAILABLE;
            lock (wclEventQueue.Lock)
            {
                if (State != wclClientState.csDisconnected)
                    return wclErrors.WCL_E_CONNECTION_ACTIVE;
                State = wclClientState.csConnecting;
            }
            Action<Action> post = wclEventQueue.Capture();
            post(() =>
            {
                wclRemoteDevice device = wclRemoteDevices.Find(Address);
                int error;
                if (!Radio.Available)
                    error = wclErrors.WCL_E_BLUETOOTH_RADIO_UNAVAILABLE;
                else if (device == null)
                    error = wclErrors.WCL_E_BLUETOOTH_CONNECT_TIMEOUT;
                else
                    error = device.ConnectResult;
                lock (wclEventQueue.Lock)
                {
                    if (State != wclClientState.csConnecting)
                        return;
                    State = error == wclErrors.WCL_E_SUCCESS ? wclClientState.csConnected : wclClientState.csDisconnected;
                    FDevice = error == wclErrors.WCL_E_SUCCESS ? device : null;
                }
                if (error == wclErrors.WCL_E_SUCCESS)
                    device.GattConnected(this);
                OnConnect?.Invoke(this, error);
            });
            return wclErrors.WCL_E_SUCCESS;
        }

        public int Disconnect()
        {
            wclRemoteDevice device;
            lock (wclEventQueue.Lock)
            {
                if (State == wclClientState.csDisconnected)
                    return wclErrors.WCL_E_CONNECTION_NOT_ACTIVE;
                if (State == wclClientState.csConnecting)
                {
                    State = wclClientState.csDisconnected;
                    return wclErrors.WCL_E_SUCCESS;
                }
                device = FDevice;
            }
            device.GattDisconnected(this);
            Dropped(wclErrors.WCL_E_SUCCESS);
            return wclErrors.WCL_E_SUCCESS;
        }

        internal void Dropped(int Reason)
        {
            lock (wclEventQueue.Lock)
            {
                if (State != wclClientState.csConnected)
                    return;
                State = wclClientState.csDisconnected;
                FDevice = null;
            }
            OnDisconnect?.Invoke(this, Reason);
        }

        private wclRemoteDevice Device
        {
            get { lock (wclEventQueue.Lock) return State == wclClientState.csConnected ? FDevice : null; }
        }

        public int ReadServices(wclGattOperationFlag OperationFlag, out wclGattService[] Services)
        {
            wclRemoteDevice device = Device;
            Services = device?.GattServices();
            return device == null ? wclErrors.WCL_E_CONNECTION_NOT_ACTIVE : wclErrors.WCL_E_SUCCESS;
        }

        public int ReadCharacteristics(wclGattService Service, wclGattOperationFlag OperationFlag, out wclGattCharacteristic[] Characteristics)
        {
            wclRemoteDevice device = Device;
            Characteristics = device?.GattCharacteristics(Service.Handle);
            return device == null ? wclErrors.WCL_E_CONNECTION_NOT_ACTIVE : wclErrors.WCL_E_SUCCESS;
        }

        public int ReadDescriptors(wclGattCharacteristic Characteristic, wclGattOperationFlag OperationFlag, out wclGattDescriptor[] Descriptors)
        {
            wclRemoteDevice device = Device;
            Descriptors = device == null ? null : new wclGattDescriptor[0];
            return device == null ? wclErrors.WCL_E_CONNECTION_NOT_ACTIVE : wclErrors.WCL_E_SUCCESS;
        }

        public int ReadDescriptorValue(wclGattDescriptor Descriptor, wclGattOperationFlag OperationFlag, out wclGattDescriptorValue Value, wclGattProtectionLevel Protection)
        {
            Value = default(wclGattDescriptorValue);
            return Device == null ? wclErrors.WCL_E_CONNECTION_NOT_ACTIVE : wclErrors.WCL_E_GATT_NOT_FOUND;
        }

        public int ReadCharacteristicValue(wclGattCharacteristic Characteristic, wclGattOperationFlag OperationFlag, out byte[] Value, wclGattProtectionLevel Protection)
        {
            Value = null;
            wclRemoteDevice device = Device;
            return device == null ? wclErrors.WCL_E_CONNECTION_NOT_ACTIVE : device.GattRead(Characteristic.Handle, out Value);
        }

        public int WriteCharacteristicValue(wclGattCharacteristic Characteristic, byte[] Value, wclGattProtectionLevel Protection)
        {
            if (Value == null)
                return wclErrors.WCL_E_INVALID_ARGUMENT;
            wclRemoteDevice device = Device;
            return device == null ? wclErrors.WCL_E_CONNECTION_NOT_ACTIVE : device.GattWrite(Characteristic.Handle, Value);
        }
    }

    [Flags]
    public enum wclGattLocalCharacteristicProperty
    {
        Read = 1,
        Write = 2
    }

    public struct wclGattLocalCharacteristicParameters
    {
        public wclGattLocalCharacteristicProperty Props;
    }

    public delegate void wclGattLocalCharacteristicReadEvent(object Sender, wclGattLocalCharacteristic Characteristic, long Address, wclGattLocalCharacteristicValue Value);
    public delegate void wclGattLocalCharacteristicWriteEvent(object Sender, wclGattLocalCharacteristic Characteristic, long Address, byte[] Data);
    public delegate void wclGattLocalCharacteristicSubscriptionEvent(object Sender, wclGattLocalCharacteristic Characteristic, long Address);

    public class wclGattServer
    {
        private static readonly List<wclGattServer> FRunning = new List<wclGattServer>();
        private readonly List<wclGattLocalService> FServices = new List<wclGattLocalService>();
        private wclBluetoothRadio FRadio;

        public event EventHandler OnStarted;
        public event EventHandler OnStopped;
        public event wclGattLocalCharacteristicReadEvent OnRead;
        public event wclGattLocalCharacteristicWriteEvent OnWrite;
        public event wclGattLocalCharacteristicSubscriptionEvent OnSubscribed;
        public event wclGattLocalCharacteristicSubscriptionEvent OnUnsubscribed;

        public int Initialize(wclBluetoothRadio Radio)
        {
            if (Radio == null || !Radio.Available)
                return wclErrors.WCL_E_BLUETOOTH_RADIO_UNAVAILABLE;
            lock (wclEventQueue.Lock)
            {
                if (FRunning.Contains(this))
                    return wclErrors.WCL_E_BLUETOOTH_ALREADY_IN_USE;
                FRadio = Radio;
                FRunning.Add(this);
            }
            OnStarted?.Invoke(this, EventArgs.Empty);
            return wclErrors.WCL_E_SUCCESS;
        }

        public int Uninitialize()
        {
            lock (wclEventQueue.Lock)
            {
                if (!FRunning.Remove(this))
                    return wclErrors.WCL_E_BLUETOOTH_NOT_STARTED;
                FServices.Clear();
            }
            OnStopped?.Invoke(this, EventArgs.Empty);
            return wclErrors.WCL_E_SUCCESS;
        }

        public int AddService(wclGattUuid Uuid, out wclGattLocalService Service)
        {
            Service = null;
            lock (wclEventQueue.Lock)
            {
                if (!FRunning.Contains(this))
                    return wclErrors.WCL_E_BLUETOOTH_NOT_STARTED;
                Service = new wclGattLocalService(Uuid);
                FServices.Add(Service);
            }
            return wclErrors.WCL_E_SUCCESS;
        }

        private static wclGattLocalCharacteristic Find(wclGattUuid Uuid, out wclGattServer Server)
        {
            lock (wclEventQueue.Lock)
                foreach (wclGattServer server in FRunning)
                    if (server.FRadio.Available)
                        foreach (wclGattLocalService service in server.FServices)
                        {
                            wclGattLocalCharacteristic found = service.Find(Uuid);
                            if (found != null)
                            {
                                Server = server;
                                return found;
                            }
                        }
            Server = null;
            return null;
        }

        internal static int RemoteWrite(wclRemoteDevice Device, wclGattUuid Uuid, byte[] Value)
        {
            wclGattLocalCharacteristic characteristic = Find(Uuid, out wclGattServer server);
            if (characteristic == null)
                return wclErrors.WCL_E_GATT_NOT_FOUND;
            if ((characteristic.Props & wclGattLocalCharacteristicProperty.Write) == 0)
                return wclErrors.WCL_E_GATT_NOT_PERMITTED;
            server.OnWrite?.Invoke(server, characteristic, Device.Address, (byte[])Value.Clone());
            return wclErrors.WCL_E_SUCCESS;
        }
    }

    public class wclGattLocalService
    {
        private readonly List<wclGattLocalCharacteristic> FCharacteristics = new List<wclGattLocalCharacteristic>();

        internal wclGattLocalService(wclGattUuid Uuid)
        {
            this.Uuid = Uuid;
        }

        public wclGattUuid Uuid { get; }

        public int AddCharacteristic(wclGattUuid Uuid, wclGattLocalCharacteristicParameters Params, out wclGattLocalCharacteristic Characteristic)
        {
            Characteristic = new wclGattLocalCharacteristic(Uuid, Params.Props);
            lock (wclEventQueue.Lock)
                FCharacteristics.Add(Characteristic);
            return wclErrors.WCL_E_SUCCESS;
        }

        internal wclGattLocalCharacteristic Find(wclGattUuid Uuid)
        {
            return FCharacteristics.Find(c => c.Uuid.Same(Uuid));
        }
    }

    public class wclGattLocalCharacteristic
    {
        internal wclGattLocalCharacteristic(wclGattUuid Uuid, wclGattLocalCharacteristicProperty Props)
        {
            this.Uuid = Uuid;
            this.Props = Props;
        }

        public wclGattUuid Uuid { get; }
        public wclGattLocalCharacteristicProperty Props { get; }

        /// <summary>Sends Data to the subscribed device at Address, or to every subscriber when Address is 0:
        /// no device subscribes here, so it reaches none.</summary>
        public int Notify(long Address, byte[] Data)
        {
            if (Data == null)
                return wclErrors.WCL_E_INVALID_ARGUMENT;
            return Address == 0 ? wclErrors.WCL_E_SUCCESS : wclErrors.WCL_E_CONNECTION_NOT_ACTIVE;
        }
    }

    /// <summary>The value a read request gets, filled by the OnRead handler (no device reads here).</summary>
    public class wclGattLocalCharacteristicValue
    {
        public int SetData(byte[] Data)
        {
            return Data == null ? wclErrors.WCL_E_INVALID_ARGUMENT : wclErrors.WCL_E_SUCCESS;
        }
    }
}
