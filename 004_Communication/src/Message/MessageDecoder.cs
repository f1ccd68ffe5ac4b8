using Communication.Model;
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;

namespace Communication.Message
{
    /// <summary>
    /// Cuts the frames written by MessageEncoder back out of a byte stream that arrives in
    /// pieces. There is one decoder per connection; it keeps the bytes of an unfinished frame
    /// until the rest arrives.
    /// </summary>
    public class MessageDecoder
    {
        private static readonly ConditionalWeakTable<object, MessageDecoder> _decoders = new ConditionalWeakTable<object, MessageDecoder>();
        private static readonly NLog.Logger _logger = NLog.LogManager.GetCurrentClassLogger();

        private readonly object _lock = new object();
        private readonly Queue<MessageData> _ready = new Queue<MessageData>();
        private byte[] _buffer = new byte[1024];
        private int _count;

        public static MessageDecoder GetInstance(object connection)
        {
            return _decoders.GetValue(connection, c => new MessageDecoder());
        }

        /// <summary>
        /// Adds received bytes; true when at least one whole message is waiting for PopData.
        /// </summary>
        public bool DecodeData(byte[] data)
        {
            lock (_lock)
            {
                if (data != null && data.Length > 0)
                {
                    if (_count + data.Length > _buffer.Length)
                        Array.Resize(ref _buffer, Math.Max(_count + data.Length, _buffer.Length * 2));
                    Buffer.BlockCopy(data, 0, _buffer, _count, data.Length);
                    _count += data.Length;
                }

                while (_count >= MessageEncoder.HeaderLength)
                {
                    long length = 0;
                    for (int i = 0; i < 8; i++)
                        length = (length << 8) | _buffer[i];
                    int type = _buffer[8];
                    if (length < 0 || length > int.MaxValue - MessageEncoder.HeaderLength || !Enum.IsDefined(typeof(EmNettyMsgType), type))
                    {
                        _logger.Error("bad frame header, type " + type + " length " + length);
                        _count = 0;
                        break;
                    }
                    int frame = MessageEncoder.HeaderLength + (int)length;
                    if (_count < frame)
                        break;

                    byte[] payload = new byte[length];
                    Buffer.BlockCopy(_buffer, MessageEncoder.HeaderLength, payload, 0, (int)length);
                    _ready.Enqueue(new MessageData((EmNettyMsgType)type, payload));
                    _count -= frame;
                    Buffer.BlockCopy(_buffer, frame, _buffer, 0, _count);
                }
                return _ready.Count > 0;
            }
        }

        /// <summary>
        /// The oldest whole message, or null when none is waiting.
        /// </summary>
        public MessageData PopData()
        {
            lock (_lock)
                return _ready.Count > 0 ? _ready.Dequeue() : null;
        }

        /// <summary>
        /// Drops the bytes of an unfinished frame; whole messages stay queued.
        /// </summary>
        public void Reset()
        {
            lock (_lock)
                _count = 0;
        }
    }
}
