/*
 * Bundles one DotNetty channel with a new ChannelHandler and a CClientDevice built around that
 * same channel, exposing each through getters alongside a public BlueAddr. Disposed forwards to
 * the handler's own Disposed.
 */
using DotNetty.Buffers;
using DotNetty.Transport.Channels;


namespace Communication.Wifi
{ 
    public class S_ChannelHandler {
        public ulong BlueAddr;
        CClientDevice channelDevice = null;
        IChannelHandlerByteBuffer handler = null;
        IChannel channel = null;
        public IChannel GetChannel()
        {
            return channel;
        }
        public CClientDevice GetCClientDevicel()
        {
            return channelDevice;
        }
        public IChannelHandlerByteBuffer GetHandleryteBuffer()
        {
            return handler;
        }

        public S_ChannelHandler(IChannel ch)
        {
            channel = ch;
            handler = new ChannelHandler();
            channelDevice = new CClientDevice(ch);
        }

        /// <summary>
        /// Leaves the channel, handler and device null, so all three getters return null.
        /// </summary>
        public S_ChannelHandler()
        {

        }

        public override string ToString()
        {
            return string.Format("chanll {0} ({1})", BlueAddr.ToString("X12"), channel.Id);
        }

        public void Disposed()
        {
            // The stored interface reference is cast to ChannelHandler to reach its Disposed
            // method.
            if (handler != null)
            {
                ((ChannelHandler)handler).Disposed();
            }
        }
    }


}
