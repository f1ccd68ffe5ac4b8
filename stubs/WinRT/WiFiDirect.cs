// Stand-in for the WinRT Windows.Devices.WiFiDirect types the code uses: connecting to a peer,
// its endpoint pairs and connection status, and the advertisement publisher. The peers are those
// a caller put in range (WiFiDirectPeers); a link carries no traffic: the endpoint pair only names
// the host addresses the caller gave the peer (127.0.0.1 for a phone stand-in on this machine).
using System;
using System.Collections.Generic;
using System.Threading;
using Windows.Devices.Enumeration;
using Windows.Foundation;
using Windows.Networking;

namespace Windows.Devices.WiFiDirect
{
    public enum WiFiDirectDeviceSelectorType
    {
        DeviceInterface,
        AssociationEndpoint
    }

    public enum WiFiDirectConnectionStatus
    {
        Disconnected,
        Connected
    }

    public enum WiFiDirectError
    {
        Success,
        RadioNotAvailable,
        ResourceInUse
    }

    public enum WiFiDirectPairingProcedure
    {
        GroupOwnerNegotiation,
        Invitation
    }

    public class WiFiDirectConnectionParameters
    {
        public WiFiDirectPairingProcedure PreferredPairingProcedure { get; set; }
    }

    public sealed class WiFiDirectDevice : IDisposable
    {
        private readonly WiFiDirectPeer FPeer;
        private bool FDisposed;

        private WiFiDirectDevice(WiFiDirectPeer Peer)
        {
            FPeer = Peer;
        }

        public string DeviceId { get { return FPeer.Id; } }

        public WiFiDirectConnectionStatus ConnectionStatus
        {
            get { return !FDisposed && FPeer.Connected ? WiFiDirectConnectionStatus.Connected : WiFiDirectConnectionStatus.Disconnected; }
        }

        public event TypedEventHandler<WiFiDirectDevice, object> ConnectionStatusChanged;

        public static string GetDeviceSelector(WiFiDirectDeviceSelectorType type)
        {
            return "WiFiDirect:" + type;
        }

        /// <summary>Connects to the peer with this id: null when no such peer is in range or it refuses.</summary>
        public static IAsyncOperation<WiFiDirectDevice> FromIdAsync(string deviceId)
        {
            return AsyncInfo.Run(() =>
            {
                WiFiDirectPeer peer = WiFiDirectPeers.Find(deviceId);
                if (peer == null || !peer.AcceptsConnection)
                    return null;
                WiFiDirectDevice device = new WiFiDirectDevice(peer);
                peer.Attach(device);
                return device;
            });
        }

        /// <summary>One pair (local, remote) while connected; empty otherwise.</summary>
        public IReadOnlyList<EndpointPair> GetConnectionEndpointPairs()
        {
            if (ConnectionStatus != WiFiDirectConnectionStatus.Connected)
                return new EndpointPair[0];
            return new[] { new EndpointPair(new HostName(FPeer.LocalHost), "", new HostName(FPeer.RemoteHost), "") };
        }

        /// <summary>Drops the link to the peer.</summary>
        public void Dispose()
        {
            if (FDisposed)
                return;
            FDisposed = true;
            FPeer.Disconnect();
        }

        internal void RaiseStatusChanged()
        {
            ThreadPool.QueueUserWorkItem(_ => ConnectionStatusChanged?.Invoke(this, null));
        }
    }

    public enum WiFiDirectAdvertisementPublisherStatus
    {
        Created,
        Started,
        Stopped,
        Aborted
    }

    public class WiFiDirectAdvertisementPublisherStatusChangedEventArgs
    {
        internal WiFiDirectAdvertisementPublisherStatusChangedEventArgs(WiFiDirectAdvertisementPublisherStatus Status, WiFiDirectError Error)
        {
            this.Status = Status;
            this.Error = Error;
        }

        public WiFiDirectAdvertisementPublisherStatus Status { get; }
        public WiFiDirectError Error { get; }
    }

    public class WiFiDirectLegacySettings
    {
        public bool IsEnabled { get; set; }
        public string Ssid { get; set; }
        public Windows.Security.Credentials.PasswordCredential Passphrase { get; set; } = new Windows.Security.Credentials.PasswordCredential();
    }

    public class WiFiDirectAdvertisement
    {
        public bool IsAutonomousGroupOwnerEnabled { get; set; }
        public WiFiDirectLegacySettings LegacySettings { get; } = new WiFiDirectLegacySettings();
    }

    /// <summary>
    /// Advertises this machine: Start moves it to Started (Aborted with RadioNotAvailable when
    /// WiFiDirectPeers.RadioAvailable is false), Stop to Stopped; each change raises StatusChanged.
    /// </summary>
    public class WiFiDirectAdvertisementPublisher
    {
        private readonly object FLock = new object();

        public WiFiDirectAdvertisement Advertisement { get; } = new WiFiDirectAdvertisement();

        public WiFiDirectAdvertisementPublisherStatus Status { get; private set; }

        public event TypedEventHandler<WiFiDirectAdvertisementPublisher, WiFiDirectAdvertisementPublisherStatusChangedEventArgs> StatusChanged;

        public void Start()
        {
            lock (FLock)
            {
                if (Status == WiFiDirectAdvertisementPublisherStatus.Started)
                    return;
                Change(WiFiDirectPeers.RadioAvailable ? WiFiDirectAdvertisementPublisherStatus.Started : WiFiDirectAdvertisementPublisherStatus.Aborted,
                    WiFiDirectPeers.RadioAvailable ? WiFiDirectError.Success : WiFiDirectError.RadioNotAvailable);
            }
        }

        public void Stop()
        {
            lock (FLock)
            {
                if (Status != WiFiDirectAdvertisementPublisherStatus.Started)
                    return;
                Change(WiFiDirectAdvertisementPublisherStatus.Stopped, WiFiDirectError.Success);
            }
        }

        private void Change(WiFiDirectAdvertisementPublisherStatus NewStatus, WiFiDirectError Error)
        {
            Status = NewStatus;
            WiFiDirectAdvertisementPublisherStatusChangedEventArgs args = new WiFiDirectAdvertisementPublisherStatusChangedEventArgs(NewStatus, Error);
            ThreadPool.QueueUserWorkItem(_ => StatusChanged?.Invoke(this, args));
        }
    }

    public class WiFiDirectConnectionRequest : IDisposable
    {
        public DeviceInformation DeviceInformation { get; }

        public void Dispose()
        {
        }
    }

    public class WiFiDirectConnectionRequestedEventArgs
    {
        private readonly WiFiDirectConnectionRequest FRequest;

        public WiFiDirectConnectionRequest GetConnectionRequest()
        {
            return FRequest;
        }
    }

    /// <summary>Hears the connection requests peers make: no peer here makes one.</summary>
    public class WiFiDirectConnectionListener
    {
        public event TypedEventHandler<WiFiDirectConnectionListener, WiFiDirectConnectionRequestedEventArgs> ConnectionRequested;
    }

    /// <summary>The Wi-Fi Direct peers in range of this machine; none unless a caller adds one.</summary>
    public static class WiFiDirectPeers
    {
        private static readonly List<WiFiDirectPeer> FPeers = new List<WiFiDirectPeer>();

        /// <summary>Whether this machine has a Wi-Fi Direct capable radio.</summary>
        public static bool RadioAvailable { get; set; } = true;

        /// <summary>Puts a peer in range; running device watchers report it as Added.</summary>
        public static WiFiDirectPeer Add(string Id, string Name, string RemoteHost, string LocalHost)
        {
            WiFiDirectPeer peer = new WiFiDirectPeer(Id, Name, RemoteHost, LocalHost);
            lock (FPeers)
            {
                FPeers.RemoveAll(p => p.Id == Id);
                FPeers.Add(peer);
            }
            DeviceWatcher.PeerAdded(peer);
            return peer;
        }

        /// <summary>Takes a peer out of range: its link drops and running watchers report it as Removed.</summary>
        public static void Remove(string Id)
        {
            WiFiDirectPeer peer;
            lock (FPeers)
            {
                peer = FPeers.Find(p => p.Id == Id);
                if (peer == null)
                    return;
                FPeers.Remove(peer);
            }
            peer.Disconnect();
            DeviceWatcher.PeerRemoved(peer);
        }

        public static void Clear()
        {
            foreach (WiFiDirectPeer peer in InRange())
                Remove(peer.Id);
        }

        public static WiFiDirectPeer Find(string Id)
        {
            lock (FPeers)
                return FPeers.Find(p => p.Id == Id);
        }

        internal static List<WiFiDirectPeer> InRange()
        {
            lock (FPeers)
                return new List<WiFiDirectPeer>(FPeers);
        }

        internal static bool IsInRange(WiFiDirectPeer Peer)
        {
            lock (FPeers)
                return FPeers.Contains(Peer);
        }
    }

    /// <summary>One peer in range, as the test or phone stand-in holding it sees it.</summary>
    public sealed class WiFiDirectPeer
    {
        private readonly List<WiFiDirectDevice> FDevices = new List<WiFiDirectDevice>();
        private string FName;

        internal WiFiDirectPeer(string Id, string Name, string RemoteHost, string LocalHost)
        {
            this.Id = Id;
            FName = Name;
            this.RemoteHost = RemoteHost;
            this.LocalHost = LocalHost;
        }

        public string Id { get; }
        /// <summary>The peer's address on the link, and this machine's.</summary>
        public string RemoteHost { get; }
        public string LocalHost { get; }
        public bool AcceptsConnection { get; set; } = true;
        public bool AcceptsPairing { get; set; } = true;
        public bool Paired { get; set; }
        public bool Connected { get; private set; }

        public string Name
        {
            get { return FName; }
            set
            {
                FName = value;
                DeviceWatcher.PeerRenamed(this);
            }
        }

        /// <summary>The link drops; every device object for the peer raises ConnectionStatusChanged.</summary>
        public void Disconnect()
        {
            List<WiFiDirectDevice> devices;
            lock (FDevices)
            {
                if (!Connected)
                    return;
                Connected = false;
                devices = new List<WiFiDirectDevice>(FDevices);
                FDevices.Clear();
            }
            foreach (WiFiDirectDevice device in devices)
                device.RaiseStatusChanged();
        }

        internal void Attach(WiFiDirectDevice Device)
        {
            lock (FDevices)
            {
                Connected = true;
                FDevices.Add(Device);
            }
        }
    }
}
