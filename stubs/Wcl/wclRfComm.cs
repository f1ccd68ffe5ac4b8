// Stand-in for the commercial Bluetooth/WLAN library's RFCOMM server and client
// (namespace wclBluetooth). Connections are in-memory wclRfCommLink objects: the server gets
// only the connections a remote device (wclRemoteDevice.ConnectTo) hands it, and the client
// connects or fails as the remote device's ConnectResult says.
using System;
using System.Collections.Generic;
using wclCommon;
using wclCommunication;

namespace wclBluetooth
{
    public delegate void wclRfCommServerConnectEvent(object Sender, wclRfCommServerClientConnection Client, int Error);
    public delegate void wclRfCommServerDataEvent(object Sender, wclRfCommServerClientConnection Client, byte[] Data);
    public delegate void wclRfCommServerDisconnectEvent(object Sender, wclRfCommServerClientConnection Client, int Reason);

    public class wclRfCommServer
    {
        private static readonly List<wclRfCommServer> FListening = new List<wclRfCommServer>();
        private readonly List<wclRfCommServerClientConnection> FClients = new List<wclRfCommServerClientConnection>();
        private wclBluetoothRadio FRadio;

        public bool Authentication { get; set; }
        public bool Encryption { get; set; }
        public Guid Service { get; set; }
        public string ServiceName { get; set; }
        public wclServerState State { get; private set; }

        public event wclRfCommServerConnectEvent OnConnect;
        public event wclRfCommServerDataEvent OnData;
        public event wclRfCommServerDisconnectEvent OnDisconnect;

        public int Listen(wclBluetoothRadio Radio)
        {
            if (Radio == null || !Radio.Available)
                return wclErrors.WCL_E_BLUETOOTH_RADIO_UNAVAILABLE;
            lock (wclEventQueue.Lock)
            {
                if (State == wclServerState.ssListening)
                    return wclErrors.WCL_E_BLUETOOTH_ALREADY_IN_USE;
                FRadio = Radio;
                State = wclServerState.ssListening;
                FListening.Add(this);
            }
            return wclErrors.WCL_E_SUCCESS;
        }

        /// <summary>Stops listening and drops every connected client.</summary>
        public int Close()
        {
            List<wclRfCommServerClientConnection> clients;
            lock (wclEventQueue.Lock)
            {
                if (State != wclServerState.ssListening)
                    return wclErrors.WCL_E_BLUETOOTH_NOT_STARTED;
                State = wclServerState.ssClosed;
                FListening.Remove(this);
                clients = new List<wclRfCommServerClientConnection>(FClients);
            }
            foreach (wclRfCommServerClientConnection client in clients)
                client.Disconnect();
            return wclErrors.WCL_E_SUCCESS;
        }

        internal static wclRfCommLink Accept(wclRemoteDevice Device, Guid Service)
        {
            wclRfCommServer server;
            lock (wclEventQueue.Lock)
                server = FListening.Find(s => s.Service == Service && s.FRadio.Available);
            if (server == null)
                return null;
            if (server.Authentication && !server.FRadio.Manager.Pair(server.FRadio, Device))
                return null;

            wclRfCommServerClientConnection connection = new wclRfCommServerClientConnection(server, Device.Address);
            wclRfCommLink link = new wclRfCommLink(Device.Address, Service,
                data => server.OnData?.Invoke(server, connection, data),
                reason => server.Dropped(connection, reason));
            connection.Link = link;
            lock (wclEventQueue.Lock)
                server.FClients.Add(connection);
            server.OnConnect?.Invoke(server, connection, wclErrors.WCL_E_SUCCESS);
            return link;
        }

        internal void Dropped(wclRfCommServerClientConnection Connection, int Reason)
        {
            lock (wclEventQueue.Lock)
                if (!FClients.Remove(Connection))
                    return;
            OnDisconnect?.Invoke(this, Connection, Reason);
        }
    }

    /// <summary>One remote device connected to a wclRfCommServer.</summary>
    public class wclRfCommServerClientConnection
    {
        internal wclRfCommServerClientConnection(wclRfCommServer Server, long Address)
        {
            this.Server = Server;
            this.Address = Address;
        }

        internal wclRfCommLink Link { get; set; }

        public long Address { get; }
        public wclRfCommServer Server { get; }

        public wclClientState State
        {
            get { return Link.Connected ? wclClientState.csConnected : wclClientState.csDisconnected; }
        }

        public int Write(byte[] Data)
        {
            if (Data == null)
                return wclErrors.WCL_E_INVALID_ARGUMENT;
            return Link.FromLocal(Data);
        }

        public int Disconnect()
        {
            if (!Link.CloseFromLocal())
                return wclErrors.WCL_E_CONNECTION_NOT_ACTIVE;
            Server.Dropped(this, wclErrors.WCL_E_SUCCESS);
            return wclErrors.WCL_E_SUCCESS;
        }
    }

    public class wclRfCommClient
    {
        private wclClientDataConnection FProcessor;

        public long Address { get; set; }
        public bool Authentication { get; set; }
        public bool Encryption { get; set; }
        public uint Timeout { get; set; } = 10000;
        public byte Channel { get; set; }
        public Guid Service { get; set; }
        public wclClientState State { get; private set; }

        public event wclClientConnectionConnectEvent OnConnect;
        public event wclConnectionDataEvent OnData;
        public event wclClientConnectionDisconnectEvent OnDisconnect;
        public event wclClientConnectionProcessorEvent OnCreateProcessor;
        public event wclClientConnectionProcessorEvent OnDestroyProcessor;

        /// <summary>Starts connecting; OnConnect reports the result after this returns.</summary>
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
            post(() => Complete(Radio));
            return wclErrors.WCL_E_SUCCESS;
        }

        private void Complete(wclBluetoothRadio Radio)
        {
            wclRemoteDevice device = wclRemoteDevices.Find(Address);
            int error;
            if (!Radio.Available)
                error = wclErrors.WCL_E_BLUETOOTH_RADIO_UNAVAILABLE;
            else if (device == null)
                error = wclErrors.WCL_E_BLUETOOTH_CONNECT_TIMEOUT;
            else if (device.ConnectResult != wclErrors.WCL_E_SUCCESS)
                error = device.ConnectResult;
            else if (Authentication && !Radio.Manager.Pair(Radio, device))
                error = wclErrors.WCL_E_BLUETOOTH_AUTHENTICATION_FAILED;
            else
                error = wclErrors.WCL_E_SUCCESS;

            wclRfCommLink link = null;
            lock (wclEventQueue.Lock)
            {
                // Disconnect was called while connecting.
                if (State != wclClientState.csConnecting)
                    return;
                if (error == wclErrors.WCL_E_SUCCESS)
                {
                    link = new wclRfCommLink(Address, Service, data => OnData?.Invoke(this, data), Dropped);
                    FProcessor = new wclClientDataConnection(link);
                    State = wclClientState.csConnected;
                }
                else
                    State = wclClientState.csDisconnected;
            }
            if (link != null)
            {
                device.Opened(link);
                OnCreateProcessor?.Invoke(this, FProcessor);
            }
            OnConnect?.Invoke(this, error);
        }

        public int Write(byte[] Data)
        {
            wclClientDataConnection processor = FProcessor;
            if (State != wclClientState.csConnected || processor == null)
                return wclErrors.WCL_E_CONNECTION_NOT_ACTIVE;
            return processor.Write(Data);
        }

        public int Disconnect()
        {
            wclClientDataConnection processor;
            lock (wclEventQueue.Lock)
            {
                if (State == wclClientState.csDisconnected)
                    return wclErrors.WCL_E_CONNECTION_NOT_ACTIVE;
                if (State == wclClientState.csConnecting)
                {
                    State = wclClientState.csDisconnected;
                    return wclErrors.WCL_E_SUCCESS;
                }
                processor = FProcessor;
            }
            processor.Link.CloseFromLocal();
            Dropped(wclErrors.WCL_E_SUCCESS);
            return wclErrors.WCL_E_SUCCESS;
        }

        private void Dropped(int Reason)
        {
            wclClientDataConnection processor;
            lock (wclEventQueue.Lock)
            {
                if (State != wclClientState.csConnected)
                    return;
                State = wclClientState.csDisconnected;
                processor = FProcessor;
                FProcessor = null;
            }
            OnDestroyProcessor?.Invoke(this, processor);
            OnDisconnect?.Invoke(this, Reason);
        }
    }
}
