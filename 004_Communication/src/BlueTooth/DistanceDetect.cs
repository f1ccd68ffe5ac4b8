using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;

namespace Communication.BlueTooth
{
    /// <summary>
    /// Tells from the beacon signal strength of a connected peer when it has moved away: the mean
    /// of the last samples falls below a limit. Once away, a peer that goes silent for a while
    /// raises LongTimeNoLowSingle.
    /// </summary>
    public class DistanceDetect
    {
        private const int SampleCount = 5;
        private const int FarRssi = -85;
        private const int SilenceMs = 10000;

        private readonly Queue<sbyte> _samples = new Queue<sbyte>();
        private readonly Timer _silence;
        private bool _far;

        public event Action LongTimeNoLowSingle;

        public DistanceDetect()
        {
            _silence = new Timer(OnSilence, null, Timeout.Infinite, Timeout.Infinite);
        }

        /// <summary>
        /// Adds one sample; true when the peer counts as too far away.
        /// </summary>
        public bool Watch(sbyte rssi)
        {
            lock (_samples)
            {
                _samples.Enqueue(rssi);
                while (_samples.Count > SampleCount)
                    _samples.Dequeue();
                _far = _samples.Count == SampleCount && _samples.Average(s => (int)s) < FarRssi;
                _silence.Change(_far ? SilenceMs : Timeout.Infinite, Timeout.Infinite);
                return _far;
            }
        }

        private void OnSilence(object state)
        {
            lock (_samples)
            {
                if (!_far)
                    return;
                _far = false;
                _samples.Clear();
            }
            LongTimeNoLowSingle?.Invoke();
        }
    }
}
