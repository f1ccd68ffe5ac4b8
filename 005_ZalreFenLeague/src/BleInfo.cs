using System;
using System.IO;
using System.Text;

namespace ZalreFen.League
{
    /// <summary>
    /// A League BLE advertisement. This base form is the PC's own broadcast: its short id, its
    /// work-state flags and as much of its name as fits. BleInfoRequest and BleInfoRespson write
    /// their own packets from the same fields.
    /// </summary>
    public class BleInfo
    {
        /// <summary>
        /// Name bytes a broadcast carries, so that it is never longer than a request (23 bytes).
        /// </summary>
        private const int MaxNameBytes = 9;

        /// <summary>
        /// Bytes of a broadcast before the name.
        /// </summary>
        private const int HeadLength = 14;

        public string Name { get; set; }
        public ushort ShortId { get; set; }
        public ushort OtherShortId { get; set; }
        public ushort TaskId { get; set; }
        public ushort NonceId { get; set; }
        public EmWorkStateBeacon app0Data0;

        protected byte[] nameBytes;
        protected int nameBytes_length;
        protected byte name_len_byte;
        protected byte data_length;
        protected byte adtype;
        protected byte version;
        protected byte apps;
        protected byte isServer;

        /// <summary>
        /// Keeps whole UTF-8 characters of Name up to MaxNameBytes. The name field byte has 3 in
        /// the low nibble and the byte count in the high one; the length byte counts the whole
        /// packet.
        /// </summary>
        protected virtual void calcNameLength()
        {
            nameBytes = new byte[MaxNameBytes];
            nameBytes_length = 0;
            var _bytes = new byte[4];
            for (int i = 0; Name != null && i < Name.Length; i++)
            {
                var _count = Encoding.UTF8.GetBytes(Name, i, 1, _bytes, 0);
                if (nameBytes_length + _count > MaxNameBytes)
                {
                    break;
                }
                Array.Copy(_bytes, 0, nameBytes, nameBytes_length, _count);
                nameBytes_length += _count;
            }
            name_len_byte = (byte)(3 | (nameBytes_length << 4));
            data_length = (byte)(HeadLength + nameBytes_length);
        }

        internal virtual byte[] ToBtyes()
        {
            calcNameLength();
            using (MemoryStream _mems = new MemoryStream())
            {
                using (BinaryWriter _bw = new BinaryWriter(_mems))
                {
                    _bw.Write(data_length);
                    _bw.Write(adtype);
                    _bw.Write(version);
                    _bw.Write(apps);
                    _bw.Write(isServer);
                    _bw.Write((byte)EmDesType.FlagField);
                    _bw.Write(ShortId);
                    _bw.Write((byte)app0Data0);
                    _bw.Write(TaskId);
                    _bw.Write(NonceId);
                    _bw.Write(name_len_byte);
                    _bw.Write(nameBytes, 0, nameBytes_length);
                }
                return _mems.ToArray();
            }
        }
    }

    /// <summary>
    /// Describes a transfer task offered over BLE; CreateTransRequest takes it.
    /// </summary>
    public class TaskInfo
    {
    }
}
