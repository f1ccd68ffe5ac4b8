using DotNetty.Buffers;
using DotNetty.Common.Utilities;
using DotNetty.Transport.Channels;
using NLog;
using System;

namespace Communication.Wifi
{
    /// <summary>
    /// Pipeline handler of each phone connection to the file server: hands the connection and
    /// its bytes to CNettyFileServer.
    /// </summary>
    public class ServerInBoundHandler : ChannelHandlerAdapter
    {
        private static readonly Logger _logger = LogManager.GetCurrentClassLogger();

        public override void ChannelActive(IChannelHandlerContext context)
        {
            CNettyFileServer.GetInstance().AddChannelListObject(context);
            base.ChannelActive(context);
        }

        public override void ChannelInactive(IChannelHandlerContext context)
        {
            CNettyFileServer.GetInstance().DelFromChannelListObject(context);
            base.ChannelInactive(context);
        }

        public override void ChannelRead(IChannelHandlerContext context, object message)
        {
            try
            {
                IByteBuffer buffer = message as IByteBuffer;
                if (buffer != null)
                    CNettyFileServer.GetInstance().ChannelRead(context, buffer);
            }
            finally
            {
                ReferenceCountUtil.Release(message);
            }
        }

        public override void ExceptionCaught(IChannelHandlerContext context, Exception exception)
        {
            _logger.Error(exception, "file channel error, closing it");
            context.CloseAsync();
        }
    }
}
