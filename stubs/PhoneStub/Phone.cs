// Stand-in for the phone app on the Wi-Fi side of Communication.dll (004_Communication): the
// command server the PC connects to and the file channel the phone opens to the PC's file server.
// Both carry frames of an 8-byte big-endian length, a 1-byte type (1 text, 2 file data, 3 device
// info) and the payload; a file-data frame is followed by exactly `length` raw bytes, and the text
// frame before it is the file header both sides build with EvritraBusiness.GetPhoneSpaceName. The
// hello answer gives the address and port the command server really listens on and the file port
// the phone really connected to. Files the PC sends are taken or refused by the caller's decision
// and saved in a folder; files the phone offers go out once the PC accepts them.
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Communication.Common;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace Stubs
{
    public sealed class Phone : IDisposable
    {
        const byte Text = 1, FileData = 2, DeviceInfo = 3;
        // Message types: the phone's file request and the answer to a file request.
        const int FileRequest = 4, FileResponse = 5;

        readonly TcpListener listener;
        readonly string pcHost;
        readonly object writeLock = new object();
        readonly List<JObject> messages = new List<JObject>();
        readonly List<string> files = new List<string>();
        readonly ConcurrentDictionary<string, string[]> offered = new ConcurrentDictionary<string, string[]>();
        readonly ManualResetEventSlim commandUp = new ManualResetEventSlim();
        readonly ManualResetEventSlim commandDown = new ManualResetEventSlim();
        readonly ManualResetEventSlim fileDown = new ManualResetEventSlim();
        NetworkStream command;
        NetworkStream fileChannel;
        TcpClient commandClient, fileClient;

        /// <param name="listenAddress">Address the command server listens on.</param>
        /// <param name="pcHost">Address of the PC whose file server the phone connects to.</param>
        /// <param name="folder">Where files from the PC are saved.</param>
        public Phone(string listenAddress, string pcHost, string folder, string name)
        {
            this.pcHost = pcHost;
            Folder = folder;
            Name = name;
            byte[] mac = new byte[8];
            new Random().NextBytes(mac);
            BlueAddr = BitConverter.ToUInt64(mac, 0) & 0xFFFFFFFFFFFFUL;
            Directory.CreateDirectory(folder);
            listener = new TcpListener(IPAddress.Parse(listenAddress), 0);
            listener.Start();
            Task.Run(AcceptLoop);
        }

        public string Name { get; }
        public string Folder { get; }
        public ulong BlueAddr { get; }

        /// <summary>The phone user's choice on a file request from the PC.</summary>
        public Func<JObject, bool> AcceptFiles { get; set; } = request => true;

        /// <summary>
        /// Answers the PC's hello: opens the file channel to the file port the hello names, then
        /// gives the command server's address and port.
        /// </summary>
        public string AnswerHello(string hello)
        {
            int fileport = JObject.Parse(hello).Value<int>("fileport");
            fileClient = new TcpClient();
            fileClient.Connect(pcHost, fileport);
            fileChannel = fileClient.GetStream();
            string addr = string.Join(":", Enumerable.Range(0, 6).Select(i => ((BlueAddr >> (40 - 8 * i)) & 0xFF).ToString("X2")));
            Write(fileChannel, DeviceInfo, Json(new JObject { ["name"] = Name, ["addr"] = addr }));
            Task.Run(FileLoop);

            IPEndPoint ep = (IPEndPoint)listener.LocalEndpoint;
            return new JObject
            {
                ["type"] = 3,
                ["status"] = 1,
                ["name"] = Name,
                ["ip"] = ep.Address.ToString(),
                ["commandport"] = ep.Port.ToString(),
                ["fileport"] = fileport,
                ["nettype"] = 2
            }.ToString(Formatting.None);
        }

        /// <summary>Sends a message on the command channel.</summary>
        public void Send(JObject message)
        {
            Write(command, Text, Json(message));
        }

        /// <summary>
        /// Asks the PC to take the files; they go over the file channel once it accepts. Returns
        /// the transfer id.
        /// </summary>
        public string Offer(params string[] paths)
        {
            string uuid = Guid.NewGuid().ToString();
            offered[uuid] = paths;
            JObject request = new JObject
            {
                ["type"] = FileRequest,
                ["uuid"] = uuid,
                ["filename"] = Path.GetFileName(paths[0]),
                ["filesize"] = paths.Sum(p => new FileInfo(p).Length),
                ["count"] = paths.Length,
                ["action"] = 0
            };
            if (paths.Length == 1)
                using (MD5 md5 = MD5.Create())
                    request["md5"] = BitConverter.ToString(md5.ComputeHash(File.ReadAllBytes(paths[0]))).Replace("-", "").ToLowerInvariant();
            Send(request);
            return uuid;
        }

        public bool WaitCommandConnected(int ms) => commandUp.Wait(ms);

        public bool WaitCommandClosed(int ms) => commandDown.Wait(ms);

        public bool WaitFileChannelClosed(int ms) => fileDown.Wait(ms);

        /// <summary>The first message from the PC that matches, or null after the timeout.</summary>
        public JObject WaitFor(Func<JObject, bool> match, int ms)
        {
            return WaitIn(messages, match, ms);
        }

        /// <summary>Path of the saved file with that name, or null after the timeout.</summary>
        public string WaitForFile(string name, int ms)
        {
            return WaitIn(files, f => Path.GetFileName(f) == name, ms);
        }

        static T WaitIn<T>(List<T> list, Func<T, bool> match, int ms) where T : class
        {
            DateTime end = DateTime.UtcNow.AddMilliseconds(ms);
            lock (list)
            {
                while (true)
                {
                    T found = list.FirstOrDefault(match);
                    TimeSpan left = end - DateTime.UtcNow;
                    if (found != null || left <= TimeSpan.Zero)
                        return found;
                    Monitor.Wait(list, left);
                }
            }
        }

        static void Add<T>(List<T> list, T item)
        {
            lock (list)
            {
                list.Add(item);
                Monitor.PulseAll(list);
            }
        }

        void AcceptLoop()
        {
            try
            {
                while (true)
                {
                    TcpClient client = listener.AcceptTcpClient();
                    commandClient = client;
                    command = client.GetStream();
                    commandDown.Reset();
                    commandUp.Set();
                    Task.Run(() => CommandLoop(client.GetStream()));
                }
            }
            catch (Exception)
            {
                // Listener stopped.
            }
        }

        void CommandLoop(NetworkStream stream)
        {
            try
            {
                while (ReadHeader(stream, out long length, out byte type))
                {
                    byte[] payload = new byte[length];
                    if (!ReadExactly(stream, payload, payload.Length))
                        break;
                    if (type == Text)
                        Handle(JObject.Parse(Encoding.UTF8.GetString(payload)));
                }
            }
            catch (IOException)
            {
            }
            catch (ObjectDisposedException)
            {
            }
            if (stream == command)
                commandDown.Set();
        }

        void Handle(JObject message)
        {
            int type = message.Value<int>("type");
            string uuid = message.Value<string>("uuid");
            if (type == FileRequest)
            {
                bool accept = AcceptFiles(message);
                Send(new JObject { ["type"] = FileResponse, ["status"] = accept ? 1 : 2, ["uuid"] = uuid, ["filename"] = message["filename"] });
            }
            else if (type == FileResponse && uuid != null && offered.TryRemove(uuid, out string[] paths))
            {
                if (message.Value<int>("status") == 1)
                    Task.Run(() => SendFiles(uuid, paths));
            }
            Add(messages, message);
        }

        void SendFiles(string uuid, string[] paths)
        {
            for (int i = 0; i < paths.Length; i++)
            {
                byte[] content = File.ReadAllBytes(paths[i]);
                string head = EvritraBusiness.GetPhoneSpaceName(uuid, Path.GetFileName(paths[i]), content.LongLength, i, paths.Length);
                lock (writeLock)
                {
                    Write(fileChannel, Text, Encoding.UTF8.GetBytes(head));
                    Write(fileChannel, FileData, content.LongLength, null);
                    fileChannel.Write(content, 0, content.Length);
                }
            }
        }

        void FileLoop()
        {
            NetworkStream stream = fileChannel;
            string name = null;
            try
            {
                while (ReadHeader(stream, out long length, out byte type))
                {
                    if (type == FileData)
                    {
                        string path = Path.Combine(Folder, Path.GetFileName(name ?? "unnamed"));
                        using (FileStream fs = File.Create(path))
                        {
                            byte[] buffer = new byte[64 * 1024];
                            for (long left = length; left > 0;)
                            {
                                int n = stream.Read(buffer, 0, (int)Math.Min(buffer.Length, left));
                                if (n <= 0)
                                    throw new IOException("file channel closed inside a file");
                                fs.Write(buffer, 0, n);
                                left -= n;
                            }
                        }
                        Add(files, path);
                        continue;
                    }
                    byte[] payload = new byte[length];
                    if (!ReadExactly(stream, payload, payload.Length))
                        break;
                    if (type == Text)
                        name = JObject.Parse(Encoding.UTF8.GetString(payload)).Value<string>("filename");
                }
            }
            catch (IOException)
            {
            }
            catch (ObjectDisposedException)
            {
            }
            fileDown.Set();
        }

        static byte[] Json(JObject o) => Encoding.UTF8.GetBytes(o.ToString(Formatting.None));

        void Write(NetworkStream stream, byte type, byte[] payload)
        {
            lock (writeLock)
                Write(stream, type, payload.LongLength, payload);
        }

        static void Write(NetworkStream stream, byte type, long length, byte[] payload)
        {
            byte[] frame = new byte[9 + (payload?.Length ?? 0)];
            for (int i = 0; i < 8; i++)
                frame[i] = (byte)(length >> (56 - 8 * i));
            frame[8] = type;
            payload?.CopyTo(frame, 9);
            stream.Write(frame, 0, frame.Length);
        }

        static bool ReadHeader(NetworkStream stream, out long length, out byte type)
        {
            byte[] head = new byte[9];
            length = 0;
            type = 0;
            if (!ReadExactly(stream, head, 9))
                return false;
            for (int i = 0; i < 8; i++)
                length = (length << 8) | head[i];
            type = head[8];
            return true;
        }

        static bool ReadExactly(NetworkStream stream, byte[] buffer, int count)
        {
            for (int done = 0; done < count;)
            {
                int n = stream.Read(buffer, done, count - done);
                if (n <= 0)
                    return false;
                done += n;
            }
            return true;
        }

        public void Dispose()
        {
            listener.Stop();
            commandClient?.Close();
            fileClient?.Close();
        }
    }
}
