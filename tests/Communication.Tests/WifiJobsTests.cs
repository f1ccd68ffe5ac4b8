using Communication.Common;
using Communication.Model;
using Communication.Wifi;
using Newtonsoft.Json.Linq;
using Stubs;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Xunit;

namespace Communication.Tests
{
    /// <summary>
    /// The Wi-Fi jobs against the phone stand-in. Under Mono the steps that go through the WPF
    /// dispatcher (the hello answer's hand-over to the UI thread, the UI notifications, finishing
    /// bookkeeping) cannot run; the tests check everything on either side of them.
    /// </summary>
    [Collection(CommunicationCollection.Name)]
    public class WifiJobsTests : IDisposable
    {
        private const int Wait = 10000;
        private readonly string _dir = Path.Combine(Path.GetTempPath(), "wifi_" + Guid.NewGuid().ToString("N"));
        private readonly List<Phone> _phones = new List<Phone>();
        private readonly List<ShareEndUser> _users = new List<ShareEndUser>();
        private readonly CommunicationStart _start;

        public WifiJobsTests(CommunicationStart start)
        {
            _start = start;
        }

        private Phone NewPhone()
        {
            Phone phone = new Phone("127.0.0.1", "127.0.0.1", Path.Combine(_dir, "phone" + _phones.Count), "phone" + _phones.Count);
            _phones.Add(phone);
            return phone;
        }

        private string NewFile(string name, int size)
        {
            string path = Path.Combine(_dir, "pc", name);
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            byte[] content = new byte[size];
            new Random().NextBytes(content);
            File.WriteAllBytes(path, content);
            return path;
        }

        /// <summary>
        /// Connect's Wi-Fi steps, then the hello and the phone's answer. The answer reaches the
        /// UI thread through the WPF dispatcher, which Mono lacks, so it is handed over at the
        /// method that dispatcher runs.
        /// </summary>
        private async Task<ShareEndUser> Connect(Phone phone)
        {
            ShareEndUser user = new ShareEndUser { UserName = phone.Name, BleAddr = phone.BlueAddr, EndType = EmEndType.Phone };
            _users.Add(user);
            TransManager.Instance.SessionCreateNew();
            await WifiWraper.GetInstance().StartWifiMantual(true, null);

            JObject answer = JObject.Parse(phone.AnswerHello(TransMngScreenCopy.Build_Hello_MSG(false)));
            new TransMngScreenCopy().OnMessageSDRReceivePhoneInfo(user, answer.Value<string>("ip"), int.Parse(answer.Value<string>("commandport")),
                answer.Value<string>("port"), answer.Value<int>("fileport"), answer.Value<int>("nettype"), 27);

            Assert.True(Until(() => user.ConntionState == EmConnState.Wifi_Connedted_With_BlueErr));
            Assert.True(phone.WaitCommandConnected(Wait));
            // The phone's file channel is taken up under its Bluetooth address. A file accepted
            // before that waits for the channel, and only a phone found over Bluetooth (which
            // this one skipped) gets it sent when the channel joins.
            Assert.True(Until(() => CNettyFileServer.GetInstance().GetClientChannel(phone.BlueAddr) != null));
            return user;
        }

        private static bool Until(Func<bool> condition) => SpinWait.SpinUntil(condition, Wait);

        [Fact]
        public void InitilizeStartsTheFileServer_AndReportsTheRadio()
        {
            Assert.True(_start.FileServerPort > 0);
            Assert.True(_start.State.HasFlag(EmDeviceState.BlueAvailable));
        }

        [Fact]
        public async Task ConnectOpensTheCommandChannelToTheAnsweredPort_AndAnswersHeartbeats()
        {
            Phone phone = NewPhone();
            ShareEndUser user = await Connect(phone);

            Assert.Equal("127.0.0.1", user.Equipment.SDLHostIP);
            Assert.Equal(EmWifiWay.LocalNetWork, user.WifiWay);
            Assert.Equal(EmUserUIState.Connected, user.UserState);

            phone.Send(new JObject { ["type"] = 999 });
            JObject beat = phone.WaitFor(m => m.Value<int>("type") == 999, Wait);
            Assert.NotNull(beat);
            Assert.False(string.IsNullOrEmpty(beat.Value<string>("time")));
        }

        [Fact]
        public async Task FilesGoToThePhoneWhenItAccepts_NotWhenItRefuses()
        {
            Phone phone = NewPhone();
            ShareEndUser user = await Connect(phone);
            string[] files = { NewFile("a.bin", 300000), NewFile("b.txt", 1000) };
            // Progress while sending; the end goes through the WPF dispatcher.
            List<double> progress = new List<double>();
            Action<TransferInfo> onStatus = t => { lock (progress) if (t.TranState == EmTransState.Transmitting) progress.Add(t.Progress); };
            CommunicationLayer.Instance.OnFileTransferStatusChanged += onStatus;
            try
            {
                CommunicationLayer.Instance.SendFile(user, CommunicationLayer.Instance.CreatePackageFrom(files));

                JObject request = phone.WaitFor(m => m.Value<int>("type") == (int)EmP2pProtocal.MSG_DATA, Wait);
                Assert.Equal(2, request.Value<int>("count"));
                foreach (string f in files)
                {
                    string got = phone.WaitForFile(Path.GetFileName(f), Wait);
                    Assert.NotNull(got);
                    Assert.True(Until(() => new FileInfo(got).Length == new FileInfo(f).Length));
                    Assert.Equal(File.ReadAllBytes(f), File.ReadAllBytes(got));
                }
                Assert.True(Until(() => { lock (progress) return progress.Contains(100.0); }));
            }
            finally
            {
                CommunicationLayer.Instance.OnFileTransferStatusChanged -= onStatus;
            }

            phone.AcceptFiles = r => false;
            string refused = NewFile("c.bin", 5000);
            PackageBase package = CommunicationLayer.Instance.CreatePackageFrom(refused);
            CommunicationLayer.Instance.SendFile(user, package);
            TransferInfo trans = user.TransmissionList.Single(t => t.Package == package);
            Assert.True(Until(() => trans.TranState == EmTransState.Refuse && TransManager.Queue.Find(trans.TransId) == null));
            Assert.Null(phone.WaitForFile("c.bin", 300));
        }

        [Theory]
        [InlineData("photo.jpg", 400000)]
        // An empty file is a header with no body after it.
        [InlineData("empty.txt", 0)]
        public async Task AFileFromThePhoneIsSavedUnderItsNameWhenAccepted(string name, int size)
        {
            Phone phone = NewPhone();
            ShareEndUser user = await Connect(phone);
            string source = NewFile(name, size);
            string saveDir = Path.Combine(_dir, "saved");
            Directory.CreateDirectory(saveDir);
            TransferInfo asked = null;
            Action<TransferInfo> onAsk = t =>
            {
                asked = t;
                t.SavePath = saveDir;
                CommunicationLayer.Instance.DoAcceptTrans(t);
            };
            CommunicationLayer.Instance.OnReceiveTransInfo += onAsk;
            try
            {
                string uuid = phone.Offer(source);

                Assert.True(Until(() => asked != null && asked.TranState == EmTransState.Finish));
                Assert.Equal(uuid, asked.TransId);
                Assert.Equal(EmTransDir.Receive, asked.TransDir);
                string saved = Path.Combine(saveDir, name);
                Assert.Equal(saved, ((PacketFile)asked.Package).FileFullPath);
                Assert.Equal(File.ReadAllBytes(source), File.ReadAllBytes(saved));
                Assert.Empty(Directory.GetFiles(saveDir, "*.temp"));
            }
            finally
            {
                CommunicationLayer.Instance.OnReceiveTransInfo -= onAsk;
            }
        }

        [Fact]
        public async Task RefusalAndCancelOfAPhoneFileReachTheOtherSide()
        {
            Phone phone = NewPhone();
            ShareEndUser user = await Connect(phone);
            string source = NewFile("doc.pdf", 2000);
            TransferInfo asked = null;
            TransferInfo cancelled = null;
            Action<TransferInfo> onAsk = t => asked = t;
            Action<TransferInfo> onCancel = t => cancelled = t;
            CommunicationLayer.Instance.OnReceiveTransInfo += onAsk;
            CommunicationLayer.Instance.ReceivedTransCancel += onCancel;
            try
            {
                Func<string, int> answerTo = uuid => phone.WaitFor(m => m.Value<int>("type") == (int)EmP2pProtocal.ASK_SENDTF && m.Value<string>("uuid") == uuid, Wait).Value<int>("status");

                // The PC refuses.
                string first = phone.Offer(source);
                Assert.True(Until(() => asked?.TransId == first));
                CommunicationLayer.Instance.DoRejectTrans(asked);
                Assert.Equal(2, answerTo(first));
                Assert.Null(TransManager.Queue.Find(first));

                // The PC cancels a request it has not answered.
                string second = phone.Offer(source);
                Assert.True(Until(() => asked?.TransId == second));
                CommunicationLayer.Instance.DoCancelTrans(asked);
                Assert.Equal((int)EmBlueStateType.CANCELED, answerTo(second));

                // The phone withdraws its request.
                string third = phone.Offer(source);
                Assert.True(Until(() => asked?.TransId == third));
                phone.Send(new JObject { ["type"] = (int)EmP2pProtocal.ASK_SENDTF, ["status"] = 3, ["uuid"] = third });
                Assert.True(Until(() => cancelled == asked));
                Assert.Equal(EmTransState.Cancel, cancelled.TranState);
                Assert.Null(TransManager.Queue.Find(third));
            }
            finally
            {
                CommunicationLayer.Instance.OnReceiveTransInfo -= onAsk;
                CommunicationLayer.Instance.ReceivedTransCancel -= onCancel;
            }
        }

        [Fact]
        public async Task RemoteCommandsGoOutOnTheCommandChannel()
        {
            Phone phone = NewPhone();
            ShareEndUser user = await Connect(phone);
            Func<int, JObject> next = type => phone.WaitFor(m => m.Value<int>("type") == type, Wait);

            CommunicationLayer.Instance.SendKeyChar(user, 'c');
            Assert.Equal("c", next(7).Value<string>("key"));

            CommunicationLayer.Instance.SendSettings(user, new Dictionary<string, string> { ["lockscreen"] = "2", ["navbar"] = "1", ["unset"] = null });
            JObject settings = next((int)EMChlMsgType.YZT_CONFIG);
            Assert.Equal(JTokenType.Integer, settings["lockscreen"].Type);
            Assert.Equal(2, settings.Value<int>("lockscreen"));
            Assert.Equal("1", settings.Value<string>("navbar"));
            Assert.False(settings.ContainsKey("unset"));

            CommunicationLayer.Instance.SetVideoStreamMode(user, true, false);
            Assert.Equal((int)EmPCSessionMode.Locked, next((int)EMChlMsgType.YZT_PROJECTION_OPERATE).Value<int>("status"));

            CommunicationLayer.Instance.PhoneOpenAsyncScreen(user, true);
            Assert.Equal(1, next((int)EMChlMsgType.YZT_ASYNC_PROJECTION_OPERATE).Value<int>("status"));

            TransferInfo sent = new TransferInfo { EndUser = user, Package = new PacketFile { Name = "a.bin" } };
            CommunicationLayer.Instance.NavPhoneFile(sent);
            JObject locate = next((int)EMChlMsgType.YZT_LOCATE_FILE_REQUEST);
            Assert.Equal(sent.TransId, locate.Value<string>("uuid"));
            Assert.Equal("a.bin", locate.Value<string>("filename"));
        }

        [Fact]
        public async Task DisconnectFromThePcTellsThePhone_FromThePhoneReleasesTheLinks()
        {
            Phone phone = NewPhone();
            ShareEndUser user = await Connect(phone);
            CommunicationLayer.Instance.DisConnect(user);
            JObject bye = phone.WaitFor(m => m.Value<int>("type") == 2, Wait);
            Assert.Equal(3, bye.Value<int>("status"));
            Assert.True(phone.WaitCommandClosed(Wait));
            Assert.True(phone.WaitFileChannelClosed(Wait));
            Assert.True(Until(() => WifiWraper.GetInstance().FileServerPort == 0));
            Assert.Null(user.CmdChannel);
            Assert.Equal(EmConnState.DisConnecting, user.ConntionState);

            phone = NewPhone();
            user = await Connect(phone);
            phone.Send(new JObject { ["type"] = 2, ["status"] = 2 });
            Assert.True(phone.WaitCommandClosed(Wait));
            Assert.True(phone.WaitFileChannelClosed(Wait));
            Assert.True(Until(() => WifiWraper.GetInstance().FileServerPort == 0));
            Assert.Null(user.CmdChannel);
            Assert.Equal(EmConnState.None, user.ConntionState);
        }

        public void Dispose()
        {
            // The PC closes first, so no channel counts as broken.
            foreach (ShareEndUser user in _users)
                WifiWraper.GetInstance().CommandChnlDisConnect(user);
            foreach (Phone phone in _phones)
                phone.Dispose();
            // A transfer whose end passes the WPF dispatcher stays registered, and the next
            // accepted file would pick it as the one to send.
            TransManager.Queue.ClearAll();
            try
            {
                Directory.Delete(_dir, true);
            }
            catch (IOException)
            {
            }
        }
    }
}
