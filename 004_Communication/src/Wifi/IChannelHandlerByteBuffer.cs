/*
 * Contract for code that handles an inbound DotNetty byte buffer together with its channel.
 */
using DotNetty.Buffers;
using DotNetty.Transport.Channels;

namespace Communication.Wifi
{
    public interface IChannelHandlerByteBuffer
    {
        void ChannelContextHandler(IChannel ch, IByteBuffer bufferIn);
    }
}
