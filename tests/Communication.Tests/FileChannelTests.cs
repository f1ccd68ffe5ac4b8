using Communication.Common;
using Communication.Model;
using Communication.Wifi;
using System;
using System.IO;
using System.Linq;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Xunit;

namespace Communication.Tests
{
    public class FileChannelTests
    {
        private static byte[] Frame(int type, long length, byte[] payload)
        {
            byte[] head = BitConverter.GetBytes(length).Reverse().Concat(new[] { (byte)type }).ToArray();
            return head.Concat(payload).ToArray();
        }

        [Fact]
        public async Task FileHeaderFromGetPhoneSpaceNameIsParsedByTheFileServer()
        {
            string dir = Path.Combine(Path.GetTempPath(), "comm_" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(dir);
            TransferInfo trans = new TransferInfo
            {
                TransDir = EmTransDir.Receive,
                SavePath = dir,
                Package = new PacketFile { Name = "photo.jpg" }
            };
            TransManager.Queue.Register("phone", "photo.jpg", trans);

            byte[] content = Enumerable.Range(0, 300000).Select(i => (byte)(i * 7)).ToArray();
            CNettyFileServer server = CNettyFileServer.GetInstance();
            int port = 0;
            ulong channelOwner = 0;
            object[] result = null;
            ManualResetEventSlim bound = new ManualResetEventSlim(), done = new ManualResetEventSlim();
            Action<int> onPort = p => { port = p; bound.Set(); };
            Action<ulong, int, string> onChannel = (blue, status, info) => channelOwner = blue;
            Action<ulong, int, string, int, int> onResult = (blue, flag, id, index, total) => { result = new object[] { blue, flag, id, index, total }; done.Set(); };
            server.OnPort += onPort;
            server.OnChannelChange += onChannel;
            server.OnResult += onResult;
            try
            {
                await server.StartFileServer(0);
                Assert.True(bound.Wait(10000));

                string header = EvritraBusiness.GetPhoneSpaceName(trans.TransId, "photo.jpg", content.Length, 0, 1);
                byte[] device = Encoding.UTF8.GetBytes("{\"name\":\"phone\",\"addr\":\"AA:BB:CC:DD:EE:01\"}");
                byte[] text = Encoding.UTF8.GetBytes(header);
                using (TcpClient phone = new TcpClient())
                {
                    phone.Connect("127.0.0.1", port);
                    NetworkStream s = phone.GetStream();
                    byte[] all = Frame(3, device.Length, device).Concat(Frame(1, text.Length, text)).Concat(Frame(2, content.Length, content)).ToArray();
                    // Written in uneven pieces, as a network delivers them.
                    for (int i = 0; i < all.Length; i += 7001)
                        s.Write(all, i, Math.Min(7001, all.Length - i));
                    Assert.True(done.Wait(10000));
                }

                Assert.Equal(0xAABBCCDDEE01UL, channelOwner);
                Assert.Equal(new object[] { 0xAABBCCDDEE01UL, 0, trans.TransId, 0, 1 }, result);
                Assert.Equal(Path.Combine(dir, "photo.jpg.temp"), trans.TempSaveFile);
                Assert.Equal(content, File.ReadAllBytes(trans.TempSaveFile));
                Assert.Equal(EmTransState.Transmitting, trans.TranState);
            }
            finally
            {
                server.OnPort -= onPort;
                server.OnChannelChange -= onChannel;
                server.OnResult -= onResult;
                server.StopServer();
                TransManager.Queue.UnRegister(trans.TransId);
                Directory.Delete(dir, true);
            }
        }
    }
}
