using Communication.Model;
using MediaDevices;
using System;
using System.IO;
using System.Linq;

namespace Communication.MediaDevices
{
    /// <summary>
    /// The suite's own additions to the MediaDevices package: copies that report their progress
    /// on a transfer, and folder helpers of the phone file browser.
    /// </summary>
    public static class MediaDeviceExtensions
    {
        /// <summary>
        /// Copies a phone file to this PC; progress goes to <paramref name="info"/> when given.
        /// </summary>
        public static void DownloadFile(this MediaDevice device, string source, string destination, TransferInfo info)
        {
            long total = info?.Package?.Size ?? 0;
            using (FileStream file = File.Create(destination))
            using (ProgressStream stream = new ProgressStream(file, total, info))
                device.DownloadFile(source, stream);
        }

        /// <summary>
        /// Copies a file of this PC to the phone; progress goes to <paramref name="info"/> when given.
        /// </summary>
        public static void UploadFile(this MediaDevice device, string source, string destination, TransferInfo info)
        {
            using (FileStream file = File.OpenRead(source))
            using (ProgressStream stream = new ProgressStream(file, file.Length, info))
                device.UploadFile(stream, destination);
        }

        /// <summary>
        /// Name of the phone's first storage folder.
        /// </summary>
        public static string GetOriginalName(this MediaDevice device, MediaDevice target)
        {
            MediaDirectoryInfo first = target.GetRootDirectory().EnumerateDirectories().FirstOrDefault();
            return first == null ? string.Empty : first.Name;
        }

        public static int GetChildrenCount(this MediaDirectoryInfo directory)
        {
            return directory.EnumerateFileSystemInfos().Count();
        }

        /// <summary>
        /// Passes reads and writes through and counts the bytes for the transfer's progress.
        /// </summary>
        private class ProgressStream : Stream
        {
            private readonly Stream _inner;
            private readonly long _total;
            private readonly TransferInfo _info;
            private long _done;

            public ProgressStream(Stream inner, long total, TransferInfo info)
            {
                _inner = inner;
                _total = total;
                _info = info;
            }

            private void Count(int n)
            {
                _done += n;
                if (_info != null && n > 0)
                    _info._SocketSendClient_OnProcessChange(_total, Math.Min(_done, _total > 0 ? _total : _done), 0, 1);
            }

            public override int Read(byte[] buffer, int offset, int count)
            {
                int n = _inner.Read(buffer, offset, count);
                Count(n);
                return n;
            }

            public override void Write(byte[] buffer, int offset, int count)
            {
                _inner.Write(buffer, offset, count);
                Count(count);
            }

            public override bool CanRead => _inner.CanRead;
            public override bool CanSeek => _inner.CanSeek;
            public override bool CanWrite => _inner.CanWrite;
            public override long Length => _inner.Length;
            public override long Position { get => _inner.Position; set => _inner.Position = value; }
            public override void Flush() => _inner.Flush();
            public override long Seek(long offset, SeekOrigin origin) => _inner.Seek(offset, origin);
            public override void SetLength(long value) => _inner.SetLength(value);
        }
    }
}
