// Stand-in for the commercial Bluetooth/WLAN library: the devices around the machine's radio.
// The real library talks to phones over the air; here a caller (a test, a phone stand-in) puts
// devices in range, plays their side of RFCOMM links and GATT, and reads what this machine sent.
using System;
using System.Collections.Generic;
using wclCommon;

namespace wclBluetooth
{
    public static class wclRemoteDevices
    {
        private static readonly Dictionary<long, wclRemoteDevice> FDevices = new Dictionary<long, wclRemoteDevice>();

        /// <summary>Puts a device in range of the radio and returns it.</summary>
        public static wclRemoteDevice Add(long Address, string Name, wclBluetoothDeviceType DeviceType = wclBluetoothDeviceType.dtMixed)
        {
            wclRemoteDevice device = new wclRemoteDevice(Address, Name, DeviceType);
            lock (wclEventQueue.Lock)
                FDevices[Address] = device;
            return device;
        }

        /// <summary>Takes a device out of range; its open links and GATT connections drop.</summary>
        public static void Remove(long Address)
        {
            wclRemoteDevice device;
            lock (wclEventQueue.Lock)
            {
                if (!FDevices.TryGetValue(Address, out device))
                    return;
                FDevices.Remove(Address);
            }
            device.Drop();
        }

        public static void Clear()
        {
            List<long> addresses;
            lock (wclEventQueue.Lock)
                addresses = new List<long>(FDevices.Keys);
            foreach (long address in addresses)
                Remove(address);
        }

        public static wclRemoteDevice Find(long Address)
        {
            lock (wclEventQueue.Lock)
                return FDevices.TryGetValue(Address, out wclRemoteDevice device) ? device : null;
        }

        internal static List<wclRemoteDevice> InRange()
        {
            lock (wclEventQueue.Lock)
                return new List<wclRemoteDevice>(FDevices.Values);
        }
    }

    /// <summary>One device in range, as the test or phone stand-in holding it sees it.</summary>
    public sealed class wclRemoteDevice
    {
        private readonly List<wclRfCommLink> FLinks = new List<wclRfCommLink>();
        private readonly List<GattEntry> FGatt = new List<GattEntry>();
        private readonly List<wclGattClient> FGattClients = new List<wclGattClient>();
        private ushort FNextHandle = 1;

        internal wclRemoteDevice(long Address, string Name, wclBluetoothDeviceType DeviceType)
        {
            this.Address = Address;
            this.Name = Name;
            this.DeviceType = DeviceType;
        }

        public long Address { get; }
        public string Name { get; set; }
        public wclBluetoothDeviceType DeviceType { get; set; }
        public bool Paired { get; set; }

        /// <summary>What this machine's RFCOMM or GATT connect to the device ends with: 0 accepts.</summary>
        public int ConnectResult { get; set; }

        /// <summary>The link this machine's RFCOMM client opened to the device last.</summary>
        public wclRfCommLink Link { get; private set; }

        /// <summary>The device connects to this machine's RFCOMM server listening for Service;
        /// null when no server listens for it or pairing is refused.</summary>
        public wclRfCommLink ConnectTo(Guid Service)
        {
            wclRfCommLink link = wclRfCommServer.Accept(this, Service);
            if (link != null)
                lock (wclEventQueue.Lock)
                    FLinks.Add(link);
            return link;
        }

        internal void Opened(wclRfCommLink Link)
        {
            lock (wclEventQueue.Lock)
            {
                FLinks.Add(Link);
                this.Link = Link;
            }
        }

        internal void Drop()
        {
            List<wclRfCommLink> links;
            List<wclGattClient> clients;
            lock (wclEventQueue.Lock)
            {
                links = new List<wclRfCommLink>(FLinks);
                clients = new List<wclGattClient>(FGattClients);
                FLinks.Clear();
                FGattClients.Clear();
            }
            foreach (wclRfCommLink link in links)
                link.Close(wclErrors.WCL_E_CONNECTION_NOT_ACTIVE);
            foreach (wclGattClient client in clients)
                client.Dropped(wclErrors.WCL_E_CONNECTION_NOT_ACTIVE);
        }

        #region The device's own GATT database (read and written by wclGattClient)
        private sealed class GattEntry
        {
            public bool IsService;
            public wclGattUuid Uuid;
            public ushort Handle;
            public ushort ServiceHandle;
            public bool Readable, Writable, Notifiable;
            public byte[] Value;
        }

        public ushort AddGattService(wclGattUuid Uuid)
        {
            lock (wclEventQueue.Lock)
            {
                GattEntry entry = new GattEntry { IsService = true, Uuid = Uuid, Handle = FNextHandle++ };
                entry.ServiceHandle = entry.Handle;
                FGatt.Add(entry);
                return entry.Handle;
            }
        }

        /// <summary>Adds a characteristic; its value handle is the returned handle + 1.</summary>
        public ushort AddGattCharacteristic(ushort ServiceHandle, wclGattUuid Uuid, bool Readable, bool Writable, bool Notifiable, byte[] Value)
        {
            lock (wclEventQueue.Lock)
            {
                GattEntry entry = new GattEntry
                {
                    Uuid = Uuid, Handle = FNextHandle, ServiceHandle = ServiceHandle,
                    Readable = Readable, Writable = Writable, Notifiable = Notifiable, Value = Value ?? new byte[0]
                };
                FNextHandle += 2;
                FGatt.Add(entry);
                return entry.Handle;
            }
        }

        public byte[] GetGattValue(ushort Handle)
        {
            lock (wclEventQueue.Lock)
                return Characteristic(Handle)?.Value;
        }

        private GattEntry Characteristic(ushort Handle)
        {
            return FGatt.Find(e => !e.IsService && e.Handle == Handle);
        }

        internal void GattConnected(wclGattClient Client)
        {
            lock (wclEventQueue.Lock)
                FGattClients.Add(Client);
        }

        internal void GattDisconnected(wclGattClient Client)
        {
            lock (wclEventQueue.Lock)
                FGattClients.Remove(Client);
        }

        internal wclGattService[] GattServices()
        {
            lock (wclEventQueue.Lock)
                return FGatt.FindAll(e => e.IsService).ConvertAll(e => new wclGattService { Uuid = e.Uuid, Handle = e.Handle }).ToArray();
        }

        internal wclGattCharacteristic[] GattCharacteristics(ushort ServiceHandle)
        {
            lock (wclEventQueue.Lock)
                return FGatt.FindAll(e => !e.IsService && e.ServiceHandle == ServiceHandle).ConvertAll(e => new wclGattCharacteristic
                {
                    Uuid = e.Uuid, ServiceHandle = e.ServiceHandle, Handle = e.Handle, ValueHandle = (ushort)(e.Handle + 1),
                    IsReadable = e.Readable, IsWritable = e.Writable, IsNotifiable = e.Notifiable
                }).ToArray();
        }

        internal int GattRead(ushort Handle, out byte[] Value)
        {
            Value = null;
            lock (wclEventQueue.Lock)
            {
                GattEntry entry = Characteristic(Handle);
                if (entry == null)
                    return wclErrors.WCL_E_GATT_NOT_FOUND;
                if (!entry.Readable)
                    return wclErrors.WCL_E_GATT_NOT_PERMITTED;
                Value = (byte[])entry.Value.Clone();
                return wclErrors.WCL_E_SUCCESS;
            }
        }

        internal int GattWrite(ushort Handle, byte[] Value)
        {
            lock (wclEventQueue.Lock)
            {
                GattEntry entry = Characteristic(Handle);
                if (entry == null)
                    return wclErrors.WCL_E_GATT_NOT_FOUND;
                if (!entry.Writable)
                    return wclErrors.WCL_E_GATT_NOT_PERMITTED;
                entry.Value = (byte[])Value.Clone();
                return wclErrors.WCL_E_SUCCESS;
            }
        }
        #endregion

        #region The device as a client of this machine's GATT server (wclGattServer)
        /// <summary>Writes a characteristic of this machine's running GATT server.</summary>
        public int WriteLocal(wclGattUuid Characteristic, byte[] Value)
        {
            return wclGattServer.RemoteWrite(this, Characteristic, Value);
        }
        #endregion
    }

    /// <summary>
    /// One RFCOMM link in memory. The remote side (the test) reads what this machine wrote and
    /// writes what this machine receives.
    /// </summary>
    public sealed class wclRfCommLink
    {
        private readonly List<byte> FFromLocal = new List<byte>();
        private readonly Action<byte[]> FToLocal;
        private readonly Action<int> FClosedByRemote;

        internal wclRfCommLink(long Address, Guid Service, Action<byte[]> ToLocal, Action<int> ClosedByRemote)
        {
            this.Address = Address;
            this.Service = Service;
            FToLocal = ToLocal;
            FClosedByRemote = ClosedByRemote;
            Connected = true;
        }

        /// <summary>The remote device's address.</summary>
        public long Address { get; }
        public Guid Service { get; }
        public bool Connected { get; private set; }

        /// <summary>Takes the bytes this machine has written to the link since the last Read.</summary>
        public byte[] Read()
        {
            lock (FFromLocal)
            {
                byte[] data = FFromLocal.ToArray();
                FFromLocal.Clear();
                return data;
            }
        }

        /// <summary>The remote device sends bytes; this machine gets them as OnData.</summary>
        public void Write(byte[] Data)
        {
            if (!Connected)
                throw new InvalidOperationException("The link is closed.");
            FToLocal((byte[])Data.Clone());
        }

        /// <summary>The remote device drops the link; this machine gets OnDisconnect with Reason.</summary>
        public void Close(int Reason = 0)
        {
            lock (FFromLocal)
            {
                if (!Connected)
                    return;
                Connected = false;
            }
            FClosedByRemote(Reason);
        }

        internal int FromLocal(byte[] Data)
        {
            lock (FFromLocal)
            {
                if (!Connected)
                    return wclErrors.WCL_E_CONNECTION_NOT_ACTIVE;
                FFromLocal.AddRange(Data);
                return wclErrors.WCL_E_SUCCESS;
            }
        }

        /// <summary>This machine closed the link; returns whether it was still open.</summary>
        internal bool CloseFromLocal()
        {
            lock (FFromLocal)
            {
                bool was = Connected;
                Connected = false;
                return was;
            }
        }
    }
}
