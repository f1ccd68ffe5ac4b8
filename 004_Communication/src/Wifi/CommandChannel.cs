using Communication.Message;
using Communication.Model;
using NLog;
using System;
using System.Net.Sockets;
using System.Threading.Tasks;

namespace Communication.Wifi
{
    /// <summary>
    /// The command channel to a phone: a TCP connection from this PC to the phone's command port
    /// carrying JSON texts in the frames of MessageEncoder.
    /// </summary>
    public class CommandChannel
    {
        private static readonly Logger _logger = LogManager.GetCurrentClassLogger();

        private readonly TcpClient _client;
        private readonly NetworkStream _stream;
        private readonly object _writeLock = new object();
        private volatile bool _stopped;

        /// <summary>
        /// A text message arrived (raised on the channel's reader thread).
        /// </summary>
        public event Action<string> OnText;

        /// <summary>
        /// The connection ended without Stop being called.
        /// </summary>
        public event Action OnBroken;

        private CommandChannel(TcpClient client)
        {
            _client = client;
            _client.NoDelay = true;
            _stream = client.GetStream();
        }

        public static async Task<CommandChannel> ConnectAsync(string host, int port, int timeoutMs)
        {
            TcpClient client = new TcpClient();
            Task connect = client.ConnectAsync(host, port);
            if (await Task.WhenAny(connect, Task.Delay(timeoutMs)) != connect)
            {
                client.Close();
                throw new TimeoutException("command channel " + host + ":" + port);
            }
            await connect;
            return new CommandChannel(client);
        }

        /// <summary>
        /// Starts reading; texts are raised through OnText.
        /// </summary>
        public void Start()
        {
            Task.Factory.StartNew(ReadLoop, TaskCreationOptions.LongRunning);
        }

        private void ReadLoop()
        {
            MessageDecoder decoder = MessageDecoder.GetInstance(this);
            byte[] buffer = new byte[8192];
            try
            {
                while (!_stopped)
                {
                    int n = _stream.Read(buffer, 0, buffer.Length);
                    if (n <= 0)
                        break;
                    byte[] chunk = new byte[n];
                    Buffer.BlockCopy(buffer, 0, chunk, 0, n);
                    if (!decoder.DecodeData(chunk))
                        continue;
                    for (MessageData m = decoder.PopData(); m != null; m = decoder.PopData())
                    {
                        if (m.Type != EmNettyMsgType.Text)
                            continue;
                        try
                        {
                            OnText?.Invoke(m.GetText());
                        }
                        catch (Exception ex)
                        {
                            _logger.Error(ex);
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                if (!_stopped)
                    _logger.Info("command channel read ended: " + ex.Message);
            }
            if (!_stopped)
            {
                _stopped = true;
                _client.Close();
                OnBroken?.Invoke();
            }
        }

        public void SendText(string text)
        {
            byte[] frame = MessageEncoder.SerializeText(text);
            try
            {
                lock (_writeLock)
                    _stream.Write(frame, 0, frame.Length);
            }
            catch (Exception ex)
            {
                _logger.Error("command channel write failed: " + ex.Message);
                // The reader sees the broken connection and reports it.
                _client.Close();
            }
        }

        public void Stop()
        {
            _stopped = true;
            _client.Close();
        }
    }
}
