// Stand-in for the WinRT Windows.Devices.Enumeration types the code uses: device information,
// device watchers and pairing. A watcher finds only the Wi-Fi Direct peers a caller put in range
// (Windows.Devices.WiFiDirect.WiFiDirectPeers); its events come on the thread pool, as WinRT's do.
using System;
using System.Collections.Generic;
using System.Threading;
using Windows.Devices.WiFiDirect;
using Windows.Foundation;

namespace Windows.Devices.Enumeration
{
    public class DeviceInformation
    {
        internal DeviceInformation(WiFiDirectPeer Peer)
        {
            Id = Peer.Id;
            Name = Peer.Name;
            Pairing = new DeviceInformationPairing(Peer);
        }

        public string Id { get; }
        public string Name { get; private set; }
        public DeviceInformationPairing Pairing { get; }

        public void Update(DeviceInformationUpdate updateInfo)
        {
            if (updateInfo.Id == Id && updateInfo.Name != null)
                Name = updateInfo.Name;
        }

        public static DeviceWatcher CreateWatcher(string aqsFilter, IEnumerable<string> additionalProperties)
        {
            return new DeviceWatcher(aqsFilter);
        }
    }

    public class DeviceInformationUpdate
    {
        internal DeviceInformationUpdate(string Id, string Name)
        {
            this.Id = Id;
            this.Name = Name;
        }

        public string Id { get; }
        internal string Name { get; }
    }

    public enum DeviceWatcherStatus
    {
        Created,
        Started,
        EnumerationCompleted,
        Stopping,
        Stopped,
        Aborted
    }

    public class DeviceWatcher
    {
        private static readonly List<DeviceWatcher> FRunning = new List<DeviceWatcher>();
        private readonly object FLock = new object();
        private int FRun;

        internal DeviceWatcher(string Selector)
        {
            this.Selector = Selector;
        }

        internal string Selector { get; }

        public DeviceWatcherStatus Status { get; private set; }

        public event TypedEventHandler<DeviceWatcher, DeviceInformation> Added;
        public event TypedEventHandler<DeviceWatcher, DeviceInformationUpdate> Removed;
        public event TypedEventHandler<DeviceWatcher, DeviceInformationUpdate> Updated;
        public event TypedEventHandler<DeviceWatcher, object> EnumerationCompleted;
        public event TypedEventHandler<DeviceWatcher, object> Stopped;

        /// <summary>Reports each peer in range (Added), then EnumerationCompleted, on the thread pool.</summary>
        public void Start()
        {
            int run;
            lock (FLock)
            {
                if (Status != DeviceWatcherStatus.Created && Status != DeviceWatcherStatus.Stopped && Status != DeviceWatcherStatus.Aborted)
                    throw new InvalidOperationException("The watcher is " + Status + ".");
                Status = DeviceWatcherStatus.Started;
                run = ++FRun;
            }
            lock (FRunning)
                FRunning.Add(this);
            ThreadPool.QueueUserWorkItem(_ =>
            {
                foreach (WiFiDirectPeer peer in WiFiDirectPeers.InRange())
                {
                    if (!Running(run))
                        return;
                    Added?.Invoke(this, new DeviceInformation(peer));
                }
                lock (FLock)
                {
                    if (run != FRun || Status != DeviceWatcherStatus.Started)
                        return;
                    Status = DeviceWatcherStatus.EnumerationCompleted;
                }
                EnumerationCompleted?.Invoke(this, null);
            });
        }

        public void Stop()
        {
            lock (FLock)
            {
                if (Status != DeviceWatcherStatus.Started && Status != DeviceWatcherStatus.EnumerationCompleted)
                    throw new InvalidOperationException("The watcher is " + Status + ".");
                Status = DeviceWatcherStatus.Stopped;
                FRun++;
            }
            lock (FRunning)
                FRunning.Remove(this);
            ThreadPool.QueueUserWorkItem(_ => Stopped?.Invoke(this, null));
        }

        private bool Running(int Run)
        {
            lock (FLock)
                return Run == FRun && (Status == DeviceWatcherStatus.Started || Status == DeviceWatcherStatus.EnumerationCompleted);
        }

        private static void ForEachRunning(Action<DeviceWatcher> Raise)
        {
            List<DeviceWatcher> watchers;
            lock (FRunning)
                watchers = new List<DeviceWatcher>(FRunning);
            foreach (DeviceWatcher watcher in watchers)
            {
                int run;
                lock (watcher.FLock)
                    run = watcher.FRun;
                ThreadPool.QueueUserWorkItem(_ =>
                {
                    if (watcher.Running(run))
                        Raise(watcher);
                });
            }
        }

        internal static void PeerAdded(WiFiDirectPeer Peer)
        {
            ForEachRunning(w => w.Added?.Invoke(w, new DeviceInformation(Peer)));
        }

        internal static void PeerRemoved(WiFiDirectPeer Peer)
        {
            ForEachRunning(w => w.Removed?.Invoke(w, new DeviceInformationUpdate(Peer.Id, null)));
        }

        internal static void PeerRenamed(WiFiDirectPeer Peer)
        {
            ForEachRunning(w => w.Updated?.Invoke(w, new DeviceInformationUpdate(Peer.Id, Peer.Name)));
        }
    }

    public enum DevicePairingResultStatus
    {
        Paired,
        NotReadyToPair,
        AlreadyPaired,
        ConnectionRejected,
        Failed
    }

    public enum DeviceUnpairingResultStatus
    {
        Unpaired,
        AlreadyUnpaired,
        Failed
    }

    public class DevicePairingResult
    {
        internal DevicePairingResult(DevicePairingResultStatus Status)
        {
            this.Status = Status;
        }

        public DevicePairingResultStatus Status { get; }
    }

    public class DeviceUnpairingResult
    {
        internal DeviceUnpairingResult(DeviceUnpairingResultStatus Status)
        {
            this.Status = Status;
        }

        public DeviceUnpairingResultStatus Status { get; }
    }

    [Flags]
    public enum DevicePairingKinds
    {
        None = 0,
        ConfirmOnly = 1,
        DisplayPin = 2,
        ProvidePin = 4,
        ConfirmPinMatch = 8
    }

    public class DevicePairingRequestedEventArgs
    {
        internal DevicePairingRequestedEventArgs(DevicePairingKinds PairingKind)
        {
            this.PairingKind = PairingKind;
        }

        public DevicePairingKinds PairingKind { get; }
    }

    public class DeviceInformationCustomPairing
    {
    }

    /// <summary>Pairs with the peer if it is in range and accepts; see WiFiDirectPeer.AcceptsPairing.</summary>
    public class DeviceInformationPairing
    {
        private readonly WiFiDirectPeer FPeer;

        internal DeviceInformationPairing(WiFiDirectPeer Peer)
        {
            FPeer = Peer;
        }

        public bool IsPaired { get { return FPeer.Paired; } }

        public DeviceInformationCustomPairing Custom { get; } = new DeviceInformationCustomPairing();

        public IAsyncOperation<DevicePairingResult> PairAsync()
        {
            return AsyncInfo.Run(() =>
            {
                if (!WiFiDirectPeers.IsInRange(FPeer))
                    return new DevicePairingResult(DevicePairingResultStatus.Failed);
                if (FPeer.Paired)
                    return new DevicePairingResult(DevicePairingResultStatus.AlreadyPaired);
                if (!FPeer.AcceptsPairing)
                    return new DevicePairingResult(DevicePairingResultStatus.ConnectionRejected);
                FPeer.Paired = true;
                return new DevicePairingResult(DevicePairingResultStatus.Paired);
            });
        }

        public IAsyncOperation<DeviceUnpairingResult> UnpairAsync()
        {
            return AsyncInfo.Run(() =>
            {
                if (!FPeer.Paired)
                    return new DeviceUnpairingResult(DeviceUnpairingResultStatus.AlreadyUnpaired);
                FPeer.Paired = false;
                return new DeviceUnpairingResult(DeviceUnpairingResultStatus.Unpaired);
            });
        }
    }
}
