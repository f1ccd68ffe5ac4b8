using Communication.BlueTooth;
using System;
using System.ComponentModel;

namespace Communication.Model
{
    /// <summary>
    /// One transfer of a package with a peer, in either direction. The id is made here; a
    /// transfer the peer asked for takes the peer's id instead.
    /// </summary>
    public class TransferInfo : INotifyPropertyChanged
    {
        private EmTransState _tranState = EmTransState.WillTransmit;
        private double _progress;
        private long _speed;
        private BlueSaver _blueSaver;
        private BlueSender _blueSender;

        public event PropertyChangedEventHandler PropertyChanged;

        public TransferInfo()
        {
            TransId = Guid.NewGuid().ToString();
            StartTime = DateTime.Now;
        }

        public string TransId { get; set; }

        public ShareEndUser EndUser { get; set; }

        public PackageBase Package { get; set; }

        public EmTransDir TransDir { get; set; } = EmTransDir.Send;

        public EmTransState TranState
        {
            get { return _tranState; }
            set { _tranState = value; OnPropertyChanged(nameof(TranState)); }
        }

        /// <summary>
        /// Percent done, 0 to 100.
        /// </summary>
        public double Progress
        {
            get { return _progress; }
            set { _progress = value; OnPropertyChanged(nameof(Progress)); }
        }

        /// <summary>
        /// Bytes per second.
        /// </summary>
        public long Speed
        {
            get { return _speed; }
            set { _speed = value; OnPropertyChanged(nameof(Speed)); }
        }

        public DateTime StartTime { get; set; }

        public DateTime FinishTime { get; set; }

        /// <summary>
        /// True once the transfer request has gone to the peer.
        /// </summary>
        public bool HasAskTransQuest { get; set; }

        public string PackageMd5 { get; set; }

        public EmTransAction TransAction { get; set; }

        public EmGesture TransGesture { get; set; }

        /// <summary>
        /// Folder a received package is saved in.
        /// </summary>
        public string SavePath { get; set; }

        /// <summary>
        /// Full name chosen by the user for a received single file; empty for the default name.
        /// </summary>
        public string SaveAsFileName { get; set; }

        /// <summary>
        /// The ".temp" file a received file is written to before it gets its name.
        /// </summary>
        public string TempSaveFile { get; set; } = string.Empty;

        /// <summary>
        /// Records the file on this PC that part <paramref name="index"/> of the package goes to.
        /// </summary>
        public void SetCurFile(int index, string path)
        {
            if (Package is PacketFile)
                ((PacketFile)Package).FileFullPath = path;
            else if (Package is PacketMultiFile)
                ((PacketMultiFile)Package).CurrentFileFullPath = path;
        }

        /// <summary>
        /// The writer of a Bluetooth block transfer; made on the first call and kept.
        /// </summary>
        public BlueSaver TempCreateBlueSaver(string file, int blocks)
        {
            if (_blueSaver == null)
                _blueSaver = new BlueSaver(file, blocks);
            return _blueSaver;
        }

        /// <summary>
        /// The reader of a Bluetooth block transfer; made on the first call and kept.
        /// </summary>
        public BlueSender TempCreateBlueSender(string file)
        {
            if (_blueSender == null)
                _blueSender = new BlueSender(file);
            return _blueSender;
        }

        /// <summary>
        /// Progress of part <paramref name="index"/> of <paramref name="count"/>: done of total
        /// bytes of that part.
        /// </summary>
        public void _SocketSendClient_OnProcessChange(long total, long done, int index, int count)
        {
            if (TranState == EmTransState.WillTransmit)
                TranState = EmTransState.Transmitting;
            if (count < 1) count = 1;
            double part = total > 0 ? (double)done / total : 1.0;
            Progress = Math.Min(100.0, (index + part) * 100.0 / count);
            double ms = (DateTime.Now - StartTime).TotalMilliseconds;
            if (ms > 0)
                Speed = (long)(done * 1000 / ms);
        }

        public override string ToString()
        {
            return string.Format("{0} {1} {2} {3}", TransId, Package?.Name, TransDir, TranState);
        }

        private void OnPropertyChanged(string name)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));
        }
    }
}
