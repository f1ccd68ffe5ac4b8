using Communication.Model;
using System.Collections;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;

namespace Communication.Common
{
    /// <summary>
    /// The transfers of one channel. Registered transfers are the active ones (found by id,
    /// counted, picked to run); GetAllTrans keeps every transfer ever registered, finished ones
    /// too, for the transfer list the screens show.
    /// </summary>
    public class TransQueue
    {
        private static readonly NLog.Logger _logger = NLog.LogManager.GetCurrentClassLogger();

        protected readonly object _lock = new object();
        private readonly List<TransferInfo> _active = new List<TransferInfo>();
        private readonly ObservableCollection<TransferInfo> _all = new ObservableCollection<TransferInfo>();
        private readonly HashSet<string> _started = new HashSet<string>();

        /// <summary>
        /// For each active transfer id, the peer and package it was registered with.
        /// </summary>
        public IDictionary<string, object> dicNameTrans { get; } = new Dictionary<string, object>();

        public void Register(string user, string pkgName, TransferInfo trans)
        {
            lock (_lock)
            {
                _active.RemoveAll(t => t.TransId == trans.TransId);
                _active.Add(trans);
                dicNameTrans[trans.TransId] = user + "/" + pkgName;
                if (!_all.Contains(trans))
                    lock (((ICollection)_all).SyncRoot)
                        _all.Add(trans);
            }
        }

        public void UnRegister(string id)
        {
            lock (_lock)
            {
                _active.RemoveAll(t => t.TransId == id);
                dicNameTrans.Remove(id ?? string.Empty);
                _started.Remove(id ?? string.Empty);
            }
        }

        public TransferInfo Find(string id)
        {
            lock (_lock)
                return _active.FirstOrDefault(t => t.TransId == id);
        }

        /// <summary>
        /// The transfer to run next: the earliest registered one that waits to run and that this
        /// queue starts itself. It stays waiting until its own code starts it.
        /// </summary>
        public TransferInfo PickNextTrans()
        {
            lock (_lock)
                return _active.FirstOrDefault(t => t.TranState == EmTransState.WillTransmit && CanStart(t));
        }

        /// <summary>
        /// Counts a picked transfer as running from the moment its code starts it, before its
        /// progress reports it transmitting, until it is unregistered.
        /// </summary>
        public void SetStarted(string id)
        {
            lock (_lock)
                _started.Add(id);
        }

        /// <summary>
        /// On the Wi-Fi and Bluetooth channel this PC starts only what it sends; received files
        /// are pushed by the peer.
        /// </summary>
        protected virtual bool CanStart(TransferInfo trans)
        {
            return trans.TransDir == EmTransDir.Send;
        }

        /// <summary>
        /// The earliest sent transfer whose request the peer has received and that waits to run.
        /// </summary>
        public TransferInfo GetWillPostData()
        {
            lock (_lock)
                return _active.FirstOrDefault(t => t.TransDir == EmTransDir.Send && t.TranState == EmTransState.WillTransmit && t.HasAskTransQuest);
        }

        /// <summary>
        /// The latest finished transfer of the same content (same md5) in the same direction.
        /// </summary>
        public TransferInfo FindHasTransedFile(TransferInfo trans)
        {
            if (string.IsNullOrEmpty(trans.PackageMd5))
                return null;
            lock (_lock)
                return _all.LastOrDefault(t => t != trans && t.TranState == EmTransState.Finish
                    && t.TransDir == trans.TransDir && t.PackageMd5 == trans.PackageMd5);
        }

        /// <summary>
        /// Transfers are added to it under its SyncRoot, on whichever thread registers them.
        /// </summary>
        public ObservableCollection<TransferInfo> GetAllTrans()
        {
            return _all;
        }

        /// <summary>
        /// Drops every active transfer; the list of all transfers is kept.
        /// </summary>
        public void ClearAll()
        {
            lock (_lock)
            {
                _active.Clear();
                dicNameTrans.Clear();
                _started.Clear();
            }
        }

        public int Count
        {
            get { lock (_lock) return _active.Count; }
        }

        public int TransingNum
        {
            get { return CountActive(t => t.TranState == EmTransState.Transmitting || _started.Contains(t.TransId)); }
        }

        public int TransDirCount(EmTransDir dir)
        {
            return CountActive(t => t.TransDir == dir);
        }

        /// <summary>
        /// Active transfers that still wait or run.
        /// </summary>
        public int GetPreSendCount()
        {
            return CountActive(t => t.TranState == EmTransState.WillTransmit || t.TranState == EmTransState.Transmitting);
        }

        public void DebugPrintList()
        {
            lock (_lock)
            {
                foreach (TransferInfo t in _active)
                    _logger.Debug("queue item {0} {1}", t, dicNameTrans.ContainsKey(t.TransId) ? dicNameTrans[t.TransId] : null);
            }
        }

        protected int CountActive(System.Func<TransferInfo, bool> match)
        {
            lock (_lock)
                return _active.Count(match);
        }
    }
}
