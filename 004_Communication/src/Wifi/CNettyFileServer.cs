/*
 * Runs a singleton DotNetty TCP server for file transfer and keeps one S_ChannelHandler per
 * connected channel, keyed by channel id. Connection add, remove and read calls are routed by that
 * id: incoming bytes go to the handler's byte-buffer parser, and the parser reports back through
 * the underscore-prefixed relay methods, which raise the public events. Once a peer reports its
 * device id, SetDeviceId ties that id to the channel and drops any other channel holding the same
 * id, so GetClientChannel can look devices up by id. StartFileServer must run before connections
 * arrive; StopServer closes every channel and shuts both event loop groups down.
 */
using DotNetty.Buffers;
using DotNetty.Transport.Bootstrapping;
using DotNetty.Transport.Channels;
using DotNetty.Transport.Channels.Sockets;
using NLog;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Net;
using System.Threading.Tasks;

namespace Communication.Wifi
{
    public class CNettyFileServer
    {
        IChannel boundChannel = null;
        ServerBootstrap bootstrap=null;
        MultithreadEventLoopGroup bossGroup = null;
        MultithreadEventLoopGroup workerGroup = null;
        List<CClientDevice> channelList = new List<CClientDevice>();
        /// <summary>
        /// Live connections keyed by channel id; a concurrent map because entries are added,
        /// removed, looked up and enumerated from separate calls, and its enumeration tolerates
        /// changes made meanwhile.
        /// </summary>
        readonly ConcurrentDictionary<IChannelId, S_ChannelHandler> serverChannelsHandler = new ConcurrentDictionary<IChannelId, S_ChannelHandler>();
        private CNettyFileServer() { }
        private static Logger _logger = LogManager.GetCurrentClassLogger();


        /// <summary>
        /// Created eagerly with the private constructor, so every caller of GetInstance shares this
        /// one server and its channel map.
        /// </summary>
        private static CNettyFileServer instance = new CNettyFileServer();
        public static CNettyFileServer GetInstance()
        {
            return instance;
        }

        public event Action<ulong, string, string> OnTransRequest;
        public event Action<ulong, string, string> OnRevComfirmed;
        public event Action<ulong, string, long, long, int, int> OnClientSendProcessChange;
        public event Action<ulong, string, int, int, long> OnClientSendProcessResult;
        public event Action<ulong, string, string, long, long, int, int> OnProcessChange;
        public event Action<ulong, int, string,int,int> OnResult;//flag =0 OK  =1 Tran Err    =2 File Err
        public event Action<ulong, int, string> OnChannelChange;//status=1 加入
        public event Action<int> OnPort;

        public void AddChannelListObject(IChannelHandlerContext channel)
        {
            // TryAdd leaves an existing entry in place if the same channel id is already
            // registered, so a repeated add does not replace its handler.
            serverChannelsHandler.TryAdd(channel.Channel.Id, new S_ChannelHandler(channel.Channel));
            if(Communication.Common.TransManager.IsLogDetail) _logger.Debug(string.Format("welcome {0} LocalAddress={1},RemoteAddress={2}", channel.Channel.Id, channel.Channel.LocalAddress, channel.Channel.RemoteAddress));

        }

        //移除链接的通道
        public void DelFromChannelListObject(IChannelHandlerContext channel)
        {
           
            serverChannelsHandler.TryRemove(channel.Channel.Id, out var x);
            // x is null when the id was not registered, so only a handler that was actually
            // removed gets disposed.
            if (x != null) x.Disposed();
            _logger.Info("welcome_un  LocalAddress={0},RemoteAddress={1}", channel.Channel.LocalAddress.ToString(), channel.Channel.RemoteAddress.ToString());
        }

        /// <summary>
        /// 接受客户端发过来的数据
        /// </summary>
        /// <param name="ctx">通道对象</param>
        /// <param name="msg">读取的数据</param>
        public void ChannelRead(IChannelHandlerContext ctx, IByteBuffer msg)
        {
            // Bytes from a channel with no registered handler are dropped without any log.
            if (serverChannelsHandler.TryGetValue(ctx.Channel.Id, out var client))
            {
                client.GetHandleryteBuffer().ChannelContextHandler(ctx.Channel, msg);
            }
        }
        //设备的唯一标示设置
        public void SetDeviceId(IChannelId channelID, ulong deviceID)
        {
            // Ids are collected first and removed after the scan. Example: device 0x1234 is on
            // channel A and reconnects on channel B; SetDeviceId(B, 0x1234) finds A with the same
            // BlueAddr and another key and removes it, leaving B as the device's only entry.
            List<IChannelId> removelist = null;
            foreach(var i in serverChannelsHandler)
            {
                if (i.Value.BlueAddr == deviceID && !i.Key.Equals(channelID))
                {
                    if (removelist == null) removelist = new List<IChannelId>();
                    removelist.Add(i.Key);
                }
            }
            if (removelist != null)
            {
                foreach (var i in removelist)
                {
                    serverChannelsHandler.TryRemove(i, out var removeitem);
                    _logger.Info($"替换移除nettyclient {removeitem}");
                }
            }
            // If channelID itself is not registered, the other entries are still removed but no id
            // is stored.
            if (serverChannelsHandler.TryGetValue(channelID, out var client))
            {
                client.BlueAddr =  deviceID;
                // The client device object, when one exists, is kept in step so GetClientChannel
                // matches on the new id.
                var clientD = client.GetCClientDevicel();
                if (clientD != null) {
                    clientD.BlueAddr = deviceID;
                }
            }
        }

        /// <summary>
        /// Relay methods like this one let the per-channel parsers raise the server's events; each
        /// uses ?. so a missing subscriber is a no-op.
        /// </summary>
        public void _OnChannelChange(ulong blueID, int status, string szJson)
        {
            OnChannelChange?.Invoke(blueID, status, szJson);
        }
        public void _OnProcessChange(ulong blueID, string guid,string filename, long fileTotalsize, long receviesize, int index, int total)
        {
            OnProcessChange?.Invoke(blueID, guid, filename, fileTotalsize, receviesize, index, total);
        }

        public void _OnResult(ulong blueID, int flag, string guid, int index, int total)
        {
            OnResult?.Invoke(blueID, flag, guid, index, total);
        }
        public void _OnTransRequest(ulong blueID, string guid, string filename)
        {
            OnTransRequest?.Invoke(blueID, guid,  filename);
        }
        public void _OnClientSendProcessChange(ulong blueID, string guid, long fileTotalsize, long sendsize, int index, int total)
        {
            OnClientSendProcessChange?.Invoke(blueID, guid, fileTotalsize, sendsize, index, total);
        }
        public void _OnClientSendProcessResult(ulong blueID, string guid, int index, int total,int fileTotalsize)
        {
            OnClientSendProcessResult?.Invoke(blueID, guid, index, total, fileTotalsize);
        }
        public void _OnRevComfirmed(ulong blueID, string guid, string filename)
        {
            OnRevComfirmed?.Invoke(blueID, guid,  filename);
        }
        /// <summary>
        /// Linear scan returning the first client device whose BlueAddr equals the argument, or
        /// null when none matches; entries without a client device are skipped.
        /// </summary>
        public CClientDevice GetClientChannel(ulong szDeviceID = 0UL)
        {

            CClientDevice channel = null;
            foreach (var c in serverChannelsHandler.Values)
            {
                var s=c.GetCClientDevicel();
                if (s != null && s.BlueAddr == szDeviceID)
                {
                    channel = s;
                    break;
                }
            }
            return channel;
        }


        public void SetProcessChange(Action<string, string, long> change, Action<int, string> result)
        {

        }


        public void StopServer()
        {
            _logger.Info($"wifi StopServer");
            try
            {
                // Each close is started but not awaited before the handler is disposed and the map
                // is cleared.
                foreach(var i in serverChannelsHandler)
                {
                    i.Value.GetChannel().CloseAsync();
                    i.Value.Disposed();
                }

                serverChannelsHandler.Clear();
                _logger.Info("clean all netty channel");
                boundChannel?.CloseAsync();
                // The shutdown task is not awaited, so StopServer returns before the groups
                // finish; each group gets a 100 ms quiet period and a one-second timeout.
                Task.WhenAll(
                    bossGroup?.ShutdownGracefullyAsync(TimeSpan.FromMilliseconds(100), TimeSpan.FromSeconds(1)),
                    workerGroup?.ShutdownGracefullyAsync(TimeSpan.FromMilliseconds(100), TimeSpan.FromSeconds(1)));
                _logger.Info("clean all netty channel 2");
            }
            catch (Exception ex)
            {
                _logger.Error(ex, "清理失败");
            }
        }
       
        /// <summary>
        /// Each accepted socket gets its own ServerInBoundHandler in its pipeline. Bind errors are
        /// logged and swallowed, so the returned task completes normally even when the server did
        /// not start.
        /// </summary>
        public async Task StartFileServer(int port)
        {
            bossGroup = new MultithreadEventLoopGroup(1);//接受连接
            workerGroup = new MultithreadEventLoopGroup();//处理事件
            try
            {
                bootstrap = new ServerBootstrap();
                bootstrap.Group(bossGroup, workerGroup);
                bootstrap.Channel<TcpServerSocketChannel>();
                bootstrap
                        .Option(ChannelOption.SoBacklog, 100)             // 初始化服务端可连接队列(类似java nio serversocketchannel 的 backlog 参数) ,指定了队列的大小
                        .Option(ChannelOption.SoKeepalive, true)          // 长连接
                       .Option(ChannelOption.SoReuseaddr, true)          // 允许在同一端口上启动同一服务器的多个实例，只要每个实例捆绑一个不同的本地IP地址即可
                       .Option(ChannelOption.TcpNodelay, true)         //允许小的数据包的立即发送
                       .ChildHandler(new ActionChannelInitializer<ISocketChannel>(channel =>
                    {
                        IChannelPipeline pipeline = channel.Pipeline;
                        pipeline.AddLast(new ServerInBoundHandler());

                    }));
                // With port 0 the operating system picks a free port; the real bound port is read
                // back from the channel's local address.
                boundChannel = await bootstrap.BindAsync(port);

                EndPoint localAddr = boundChannel.LocalAddress;
                IPEndPoint IpEnd = localAddr as IPEndPoint;
                // OnPort is invoked without a null check, so it needs a subscriber before this
                // runs; otherwise the exception lands in the catch below and the startup log line
                // is skipped.
                OnPort.Invoke(IpEnd.Port);
                _logger.Info($"server run IP={IpEnd.Address} ,PORT={IpEnd.Port}");
            }
            catch (Exception ex)
            {
                _logger.Error(ex);
            }
        }
    }
}
