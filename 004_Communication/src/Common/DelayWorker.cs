using System;
using System.Collections.Generic;
using System.Threading;
using System.Windows.Threading;

namespace Communication.Common
{
    /// <summary>
    /// Runs a delegate once after a delay. It runs on the dispatcher of the calling thread, or,
    /// when called from a thread without one, on the first dispatcher thread that used this class
    /// (the UI thread); with no dispatcher known it runs on a pool thread. A pending call can be
    /// cancelled by passing an equal delegate to CancelInvoke.
    /// </summary>
    public static class DelayWorker
    {
        private static readonly NLog.Logger _logger = NLog.LogManager.GetCurrentClassLogger();
        private static readonly List<Entry> _pending = new List<Entry>();
        private static Dispatcher _uiDispatcher;

        private class Entry
        {
            public Delegate Method;
            public object[] Args;
            public Dispatcher Dispatcher;
            public Timer Timer;
        }

        public static void DelayInvoke(int ms, Action action)
        {
            DelayInvoke(ms, (Delegate)action);
        }

        public static void DelayInvoke(int ms, Delegate method, params object[] args)
        {
            if (method == null)
                return;
            Entry entry = new Entry { Method = method, Args = args, Dispatcher = TargetDispatcher() };
            entry.Timer = new Timer(Fire, entry, Timeout.Infinite, Timeout.Infinite);
            lock (_pending)
                _pending.Add(entry);
            entry.Timer.Change(Math.Max(0, ms), Timeout.Infinite);
        }

        /// <summary>
        /// Drops every pending call of a delegate equal to <paramref name="action"/> (same method
        /// on the same target).
        /// </summary>
        public static void CancelInvoke(Action action)
        {
            List<Entry> removed;
            lock (_pending)
            {
                removed = _pending.FindAll(e => e.Method.Equals(action));
                _pending.RemoveAll(e => e.Method.Equals(action));
            }
            foreach (Entry e in removed)
                e.Timer.Dispose();
        }

        private static Dispatcher TargetDispatcher()
        {
            Dispatcher own = Dispatcher.FromThread(Thread.CurrentThread);
            lock (_pending)
            {
                if (own != null && (_uiDispatcher == null || _uiDispatcher.HasShutdownStarted))
                    _uiDispatcher = own;
                return own ?? _uiDispatcher;
            }
        }

        private static void Fire(object state)
        {
            Entry entry = (Entry)state;
            entry.Timer.Dispose();
            Dispatcher dispatcher = entry.Dispatcher;
            if (dispatcher != null && !dispatcher.HasShutdownStarted)
                dispatcher.BeginInvoke(DispatcherPriority.Normal, new Action(() => Run(entry)));
            else
                Run(entry);
        }

        private static void Run(Entry entry)
        {
            // A cancel that came after the timer fired still stops the call.
            lock (_pending)
            {
                if (!_pending.Remove(entry))
                    return;
            }
            try
            {
                if (entry.Method is Action action && (entry.Args == null || entry.Args.Length == 0))
                    action();
                else
                    entry.Method.DynamicInvoke(entry.Args);
            }
            catch (Exception ex)
            {
                _logger.Error(ex, "delayed call failed");
            }
        }
    }
}
