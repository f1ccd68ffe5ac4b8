using Communication.Model;
using System;
using System.IO;
using System.Text;

namespace Communication.Message
{
    /// <summary>
    /// Builds the frames of the Bluetooth and command-channel streams, laid out as on the Wi-Fi
    /// file channel: 8-byte big-endian payload length, 1-byte type, payload.
    /// </summary>
    public static class MessageEncoder
    {
        public const int HeaderLength = 9;

        public static byte[] SerializeText(string text)
        {
            return Frame(EmNettyMsgType.Text, Encoding.UTF8.GetBytes(text ?? string.Empty));
        }

        /// <summary>
        /// A File frame holding the whole file; null when the file does not exist.
        /// </summary>
        public static byte[] SerializeFileMessage(string path)
        {
            if (string.IsNullOrEmpty(path) || !File.Exists(path))
                return null;
            return Frame(EmNettyMsgType.File, File.ReadAllBytes(path));
        }

        private static byte[] Frame(EmNettyMsgType type, byte[] payload)
        {
            byte[] frame = new byte[HeaderLength + payload.Length];
            long length = payload.Length;
            for (int i = 7; i >= 0; i--)
            {
                frame[i] = (byte)(length & 0xff);
                length >>= 8;
            }
            frame[8] = (byte)type;
            Buffer.BlockCopy(payload, 0, frame, HeaderLength, payload.Length);
            return frame;
        }
    }
}
