using System;
using System.Diagnostics;
using System.IO;
using System.Reflection;
using System.Text;
using System.Threading;
using Communication.Model;
using Newtonsoft.Json.Linq;
using wclBluetooth;
using ZalreFen.League;
using Xunit;

namespace League.Tests
{
    /// <summary>
    /// Files a phone sends to this PC (the PC is the WebSocket client). The phone's sendRequest
    /// goes through TransManager.Client_OnMessage, which queues onto WPF's Application dispatcher
    /// and so does not run under Mono: each test raises TransManager's offer (OnReceiveTransInfo) of
    /// the transfer that the request gives (the phone's download URL on the linked host and port),
    /// as the dispatcher would, or hands that transfer to LeagueCommunication.
    /// </summary>
    public class ReceiveFileTests
    {
        private const string TaskId = "39597131371942";

        [Theory]
        [InlineData(true, 1, EmTransState.Success)]
        [InlineData(false, 2, EmTransState.Fail)]
        public void AcceptDownloadsThePhonesFileAndSendsItsStatus(bool phoneHasFile, int statusType, EmTransState state)
        {
            byte[] bytes = { 9, 8, 7, 6, 5, 4, 3 };
            LeagueCommunication icomm = LeagueCommunication.GetInstance();
            // The program starts it, and its connection prompt starts it again.
            icomm.Initilize(0);
            icomm.Initilize(0);
            using (var phone = new PhoneStandIn(phoneHasFile ? TaskId : "other", bytes))
            using (var changed = new ManualResetEventSlim())
            {
                TransferInfo trInfo = Link(phone);
                Action<TransferInfo> onChanged = t => { if (t == trInfo && t.TranState == state) changed.Set(); };
                int accepts = 0;
                // The League program accepts each offer (AppManager.Start).
                Action<TransferInfo> accept = t => { accepts++; icomm.DoAcceptTrans(t); };
                icomm.OnFileTransferStatusChanged += onChanged;
                icomm.OnReceiveTransInfo += accept;
                string saved = null;
                try
                {
                    ((Action<TransferInfo>)typeof(TransManager).GetField("OnReceiveTransInfo", BindingFlags.Instance | BindingFlags.NonPublic).GetValue(TransManager.Instance))(trInfo);

                    MiProtocalData status = MiProtocalData.ParseString(Next(phone, f => f.Contains(":status?")));
                    Assert.True(changed.Wait(10000));
                    saved = ((PacketFile)trInfo.Package).FileFullPath;
                    Assert.Equal(EmHeadType.Action, status.HeadType);
                    Assert.Equal(TaskId, status.Extra.taskId);
                    Assert.Equal(statusType, status.Extra.type);
                    Assert.Equal(1, accepts);
                    if (phoneHasFile)
                        Assert.Equal(bytes, File.ReadAllBytes(saved));
                }
                finally
                {
                    icomm.OnFileTransferStatusChanged -= onChanged;
                    icomm.OnReceiveTransInfo -= accept;
                    Unlink();
                    if (saved != null && File.Exists(saved))
                        File.Delete(saved);
                }
            }
        }

        [Fact]
        public void RejectTellsThePhoneTheTaskIsCancelledAndRefuses()
        {
            using (var phone = new PhoneStandIn(TaskId, new byte[1]))
            {
                TransferInfo trInfo = Link(phone);
                try
                {
                    LeagueCommunication.GetInstance().DoRejectTrans(trInfo);

                    MiProtocalData status = MiProtocalData.ParseString(Next(phone, f => f.Contains(":status?")));
                    JObject refuse = JObject.Parse(Next(phone, f => f.StartsWith("{")));
                    Assert.Equal(TaskId, status.Extra.taskId);
                    Assert.Equal(3, status.Extra.type);
                    Assert.Equal(1, (int)refuse["type"]);
                    Assert.Equal(4, (int)refuse["action"]);
                }
                finally
                {
                    Unlink();
                }
            }
        }

        [Fact]
        public void APhoneStartedLinkIsTakenUp()
        {
            using (var phone = new PhoneStandIn(TaskId, new byte[1]))
            {
                try
                {
                    Link(phone);

                    Assert.Equal(EmWorkState.Receiving_WebSocketOk, TransStateHolder.Instance.WorkState);
                    Assert.True(WebSocketPorter.Instance.IsCurrentHostAlive());
                }
                finally
                {
                    Unlink();
                }
            }
        }

        /// <summary>
        /// The phone starts the link: it writes its link details to this PC's GATT server, and the
        /// PC opens its WebSocket to the phone (as TransManager.ServerWriteValue does; that method
        /// names WPF's Application and does not run under Mono). Waits for the phone's handshake to
        /// make it the linked client; returns the transfer the phone's sendRequest for TaskId gives.
        /// </summary>
        private static TransferInfo Link(PhoneStandIn phone)
        {
            BlueUserManger.Instance.InitGattServer();
            var write = new wclGattUuid { LongUuid = BlueToothDevice.WRITE_UUID };
            try
            {
                wclRemoteDevices.Add(0x0A0B0C0D0E01, "Pad").WriteLocal(write, Encoding.UTF8.GetBytes($"{{\"name\":\"Pad\",\"port\":{phone.Port}}}"));
            }
            catch (FileNotFoundException)
            {
                // PresentationFramework, which ServerWriteValue names
            }
            TransManager.Instance.G_PhonePort = phone.Port;
            WebSocketPorter.Instance.ConnectToServer(TransManager.Instance, "127.0.0.1", phone.Port);
            Stopwatch watch = Stopwatch.StartNew();
            while (WebSocketPorter.Instance.clientForHeartBeatTimers == null && watch.ElapsedMilliseconds < 10000)
                Thread.Sleep(20);
            Assert.NotNull(WebSocketPorter.Instance.clientForHeartBeatTimers);

            string url = $"https://{WebSocketPorter.Instance.HostIP}:{TransManager.Instance.G_PhonePort}/download?taskId={TaskId}";
            var package = new PacketFile { Name = "league-recv.bin", FileFullPath = url, OriginalPath = url };
            return new TransferInfo { TransDir = EmTransDir.Receive, TransId = TaskId, Package = package };
        }

        private static string Next(PhoneStandIn phone, Func<string, bool> wanted)
        {
            string frame;
            while (phone.Received.TryTake(out frame, 10000))
            {
                if (wanted(frame))
                    return frame;
            }
            throw new TimeoutException("the phone received no such frame");
        }

        private static void Unlink()
        {
            WebSocketPorter.Instance.NeedToReconnectByPing = false;
            WebSocketPorter.Instance.PingTimerStop();
            WebSocketPorter.Instance.RemoveAllClients(false);
            TransStateHolder.Instance.WorkState = EmWorkState.None;
        }
    }
}
