/*
 * Serializes BLE info packets into byte arrays with a BinaryWriter. BleInfoRequest first calls
 * calcNameLength so that its length and descriptor bytes match the trimmed Name, then writes the
 * header, the counters and the name bytes. BleInfoRespson writes a fixed acknowledgement layout
 * that carries the Action code. WifiLinkRequest only holds the phone's address, port and name.
 */
using System;
using System.IO;
using System.Linq;
using System.Text;

namespace ZalreFen.League
{
    public class BleInfoRequest : BleInfo
    {
        public int FileCount { set; get; }
        /// <summary>
        /// Copies Name one character at a time into a 2-byte buffer and stops at the first
        /// character whose UTF-8 bytes would not fit, so a multibyte character is never split. For
        /// example, "Ab" gives 2 bytes, while a 3-byte character first gives 0. An empty or null
        /// Name returns early and leaves the earlier lengths as they were.
        /// </summary>
        protected override void calcNameLength()
        {
            if (string.IsNullOrEmpty(Name)) return;
            if (null == nameBytes) nameBytes = new byte[2];
            Array.Clear(nameBytes, 0, nameBytes.Length);
            var _bytes = new byte[4];
            this.nameBytes_length = 0;
            for (int i = 0; i < Name.Length; i++)
            {
                var _count = Encoding.UTF8.GetBytes(Name, i, 1, _bytes, 0);
                if (this.nameBytes_length + _count > 2)
                {
                    break;
                }
                Array.Copy(_bytes, 0, this.nameBytes, this.nameBytes_length, _count);
                this.nameBytes_length += _count;
            }
            // The low nibble is 3 and the high nibble is the name byte count, so a count of 2
            // gives 3 | 0x20 = 0x23.
            this.name_len_byte = (byte)(3 | (this.nameBytes_length << 4));
            // The high nibble is 9 plus the name count, so a count of 2 gives 9 | (11 << 4) =
            // 0xB9.
            this.includestringbyte = (byte)(9 | ((9 + this.nameBytes_length) << 4));
            // The packet length byte grows with the name, so a count of 2 gives 23.
            this.data_length = (byte)(21 + this.nameBytes_length);
        }

        byte includestringbyte = 0;

        internal override byte[] ToBtyes()
        {
            // Recomputing here keeps data_length, name_len_byte and includestringbyte in step with
            // any Name set since the last call.
            this.calcNameLength();
            byte[] _result = null;
            using (MemoryStream _mems = new MemoryStream())
            {
                using (BinaryWriter _bw = new BinaryWriter(_mems))
                {
                    _bw.Write(this.data_length);
                    _bw.Write(this.adtype);
                    _bw.Write(this.version);
                    _bw.Write(this.apps);
                    _bw.Write(this.isServer);
                    _bw.Write((byte)EmDesType.FlagField);
                    _bw.Write(this.ShortId);
                    _bw.Write(this.includestringbyte);
                    _bw.Write((byte)EmBleInfoCode.TranType);
                    // Any count above 250 is written as the single value 255.
                    _bw.Write((byte)(this.FileCount > 250 ? 255 : this.FileCount));
                    _bw.Write((byte)0);
                    _bw.Write(this.OtherShortId);
                    _bw.Write(this.TaskId);
                    _bw.Write(this.NonceId);
                    // Writes only the bytes filled by calcNameLength, not the whole buffer.
                    _bw.Write(this.nameBytes, 0, this.nameBytes_length);
                    _bw.Write((byte)47);
                    _bw.Write((byte)0);
                    _bw.Write((byte)0);
                    _result = _mems.ToArray();
                }
            }
            return _result;
        }
    }

    public class BleInfoRespson : BleInfo
    {
        public EmAction Action { set; get; }
        internal override byte[] ToBtyes()
        {
            byte[] _result = null;
            using (MemoryStream _mems = new MemoryStream())
            {
                using (BinaryWriter _bw = new BinaryWriter(_mems))
                {
                    // The response has no variable-length name, so its length byte is the constant
                    // 19.
                    _bw.Write((byte)19);
                    _bw.Write(this.adtype);
                    _bw.Write(this.version);
                    _bw.Write(this.apps);
                    _bw.Write(this.isServer);
                    _bw.Write((byte)EmDesType.FlagField);
                    _bw.Write(this.ShortId);
                    _bw.Write((byte)EmBleInfoCode.TaskACK);
                    _bw.Write((byte)this.Action);
                    _bw.Write(this.OtherShortId);
                    _bw.Write(this.TaskId);
                    _result = _mems.ToArray();
                }
            }
            return _result;
        }

    }


    public class WifiLinkRequest
    {
        public string PhoneMac { set; get; }
        public int PhonePort { set; get; }
        public string PhoneName { set; get; }
    }
}
