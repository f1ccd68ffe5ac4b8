using Communication.BlueTooth;
using Communication.Common;
using Communication.Model;
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using wclBluetooth;
using Xunit;
using static Communication.Tests.CommunicationStart;

namespace Communication.Tests
{
    [Collection(CommunicationCollection.Name)]
    public class BluetoothJobsTests
    {
        private readonly CommunicationStart _bt;

        public BluetoothJobsTests(CommunicationStart bt)
        {
            _bt = bt;
        }

        private void Hear(long from, sbyte rssi, byte[] frame)
        {
            _bt.On(() => wclBluetoothLeBeaconWatcher.Receive(from, rssi, MultiBeacon.COMPANY_ID, frame));
        }

        [Fact]
        public void ThisPcsBeaconIsReadBackAsAPcWithItsAddressAndName_OnlyWhenPcsAreScanned()
        {
            wclBluetoothLeCustomBeacon beacon = _bt.On(() => wclBluetoothLeAdvertiser.OnAir.OfType<wclBluetoothLeCustomBeacon>().Single());
            Assert.Equal(MultiBeacon.COMPANY_ID, beacon.CompanyId);
            List<ShareEndUser> added = new List<ShareEndUser>();
            Action<ShareEndUser, bool> onChanged = (u, add) => { if (add) added.Add(u); };
            CommunicationLayer.Instance.OnDeviceListChanged += onChanged;
            try
            {
                EvritraBusiness.IsScanPC = false;
                Hear(0x0C54A5AABBCC, -50, beacon.Data);
                Assert.DoesNotContain(Peers, u => u.BleAddr == PcBlueAddr);

                EvritraBusiness.IsScanPC = true;
                Hear(0x0C54A5AABBCC, -50, beacon.Data);
                ShareEndUser pc = Peers.Single(u => u.BleAddr == PcBlueAddr);
                Assert.Equal(Ssid, pc.UserName);
                Assert.Equal(EmEndType.Pc, pc.EndType);
                Assert.Equal(0x0C54A5AABBCC, pc.ActiveAddress);
                Assert.Equal(new[] { pc }, added);
            }
            finally
            {
                EvritraBusiness.IsScanPC = false;
                CommunicationLayer.Instance.OnDeviceListChanged -= onChanged;
            }
        }

        [Fact]
        public void PhoneFramesInPartsMakeOneUserWithNameAndBothAddresses_AfterScanDevicesRestartsTheWatcher()
        {
            _bt.On(() =>
            {
                BlueToothDevice.GetInstance().SearchStop();
                CommunicationLayer.Instance.ScanDevices();
            });
            byte[] wifi = { 0x02, 0x1A, 0x11, 0x22, 0x33, 0x44 };
            byte[] blue = { 0x0A, 0x1B, 0x55, 0x66, 0x77, 0x88 };
            // 19 bytes; the cut after 11 falls inside the fourth character.
            byte[] name = Encoding.UTF8.GetBytes("张三的手机 Pro");
            byte[] part1 = wifi.Concat(new byte[] { 2, 1 }).Concat(blue).Concat(name.Take(11)).ToArray();
            byte[] part2 = wifi.Concat(new byte[] { 2, 2 }).Concat(name.Skip(11)).Concat(new byte[] { 0, 0 }).ToArray();

            Hear(0x4A1B55667788, -60, part2);
            Assert.DoesNotContain(Peers, u => u.BleAddr == 0x0A1B55667788UL);
            Hear(0x4A1B55667788, -60, part1);

            ShareEndUser phone = Peers.Single(u => u.BleAddr == 0x0A1B55667788UL);
            Assert.Equal("张三的手机 Pro", phone.UserName);
            Assert.Equal(0x021A11223344UL, phone.WifiAddrUInt);
            Assert.Equal(0x4A1B55667788, phone.ActiveAddress);
            Assert.Equal(EmEndType.Phone, phone.EndType);

            // Later frames of a known phone only refresh it.
            Hear(0x4A1B55667788, -71, part1);
            Assert.Single(Peers, u => u.BleAddr == 0x0A1B55667788UL);
            Assert.Equal(-71, phone.Rssi);
        }

        [Fact]
        public void AgeOutDropsASilentPeer_KeepsConnectedAndRecentOnes()
        {
            BlueToothQueue queue = BlueToothQueue.GetInstance();
            _bt.On(() =>
            {
                queue.RegisterLocateClient(null, 0x0A00000000A1, 0x4A00000000A1, 0x0200000000A1, "silent", "", EmEndType.Phone);
                queue.RegisterLocateClient(null, 0x0A00000000A2, 0x4A00000000A2, 0x0200000000A2, "connected", "", EmEndType.Phone);
                queue.RegisterLocateClient(null, 0x0A00000000A3, 0x4A00000000A3, 0x0200000000A3, "recent", "", EmEndType.Phone);
            });
            ShareEndUser silent = Peers.Single(u => u.BleAddr == 0x0A00000000A1UL);
            ShareEndUser connected = Peers.Single(u => u.BleAddr == 0x0A00000000A2UL);
            DateTime longAgo = DateTime.Now.AddSeconds(-20);
            silent.LastActiveTime = longAgo;
            connected.LastActiveTime = longAgo;
            connected.ConntionState = EmConnState.BlueTooth_Connected;

            List<ShareEndUser> lost = new List<ShareEndUser>();
            Action<ShareEndUser, bool> onChanged = (u, add) => { if (!add) lost.Add(u); };
            CommunicationLayer.Instance.OnDeviceListChanged += onChanged;
            try
            {
                // What the queue's timer runs every 5 s. Taking the peer off the shown list goes
                // through the WPF application's dispatcher, which does not run here: the decision
                // shows in the events raised before it.
                _bt.On(() => Record.Exception(() => queue.TrimIdleConnect(14)));
            }
            finally
            {
                CommunicationLayer.Instance.OnDeviceListChanged -= onChanged;
            }

            Assert.Equal(new[] { silent }, lost);
            Assert.True(connected.LastActiveTime > longAgo);
        }

        /// <summary>
        /// The Bluetooth-only block transfer is a job of the quick-transfer mode: TransManager
        /// picks its TransMngQuickPost context once, at the start, and the screen-copy start of
        /// this process sends nothing over Bluetooth. A second Initilize would wire every handler
        /// twice, so the job gets a quick-transfer start in an app domain of its own (its own
        /// singletons).
        /// </summary>
        [Fact]
        public void BlockTransferWritesTheBytesItRead()
        {
            string test = typeof(BluetoothJobsTests).Assembly.Location;
            AppDomain domain = AppDomain.CreateDomain("quick transfer", null,
                new AppDomainSetup { ApplicationBase = Path.GetDirectoryName(test), ConfigurationFile = test + ".config" });
            try
            {
                domain.DoCallBack(BlockTransferInQuickTransferMode);
                string failure = (string)domain.GetData("failure");
                if (failure != null)
                    Assert.Fail(failure);
            }
            finally
            {
                AppDomain.Unload(domain);
            }
        }

        private static void BlockTransferInQuickTransferMode()
        {
            try
            {
                using (CommunicationStart start = new CommunicationStart(EMApplicationMode.QuickTrans))
                    BlockTransfer(start);
            }
            catch (Exception ex)
            {
                // The assertion's exception cannot leave its app domain; its text can.
                AppDomain.CurrentDomain.SetData("failure", ex.ToString());
            }
        }

        private static void BlockTransfer(CommunicationStart bt)
        {
            Tuple<wclRfCommLink, ShareEndUser> conn = bt.PhoneConnects(0x0A2B3C4D5E01, "Block phone");
            wclRfCommLink link = conn.Item1;
            string dir = Path.Combine(Path.GetTempPath(), "bt_" + Guid.NewGuid().ToString("N"));
            string saveDir = Path.Combine(dir, "received");
            Directory.CreateDirectory(saveDir);
            string src = Path.Combine(dir, "photo.bin");
            File.WriteAllBytes(src, Enumerable.Range(0, 1300).Select(i => (byte)(i * 31 + 7)).ToArray());

            TransferInfo incoming = null;
            Action<TransferInfo> onOffer = t => incoming = t;
            CommunicationLayer.Instance.OnReceiveTransInfo += onOffer;
            EvritraBusiness.IsBlueToothDemo = true;
            try
            {
                // The phone offers a file; the PC takes it into the folder chosen for it.
                string inId = Guid.NewGuid().ToString();
                bt.Send(link, new { type = 0, uuid = inId, filename = "photo.bin", filesize = 1300, count = 1 });
                Assert.Equal(inId, incoming.TransId);
                incoming.SavePath = saveDir;
                bt.On(() => CommunicationLayer.Instance.DoAcceptTrans(incoming));
                Assert.Contains(Received(link), m => (int)m["type"] == 1 && (int)m["status"] == 1 && (string)m["uuid"] == inId);

                // The PC offers its file; once accepted it sends block 0.
                PackageBase package = CommunicationLayer.Instance.CreatePackageFrom(src);
                bt.On(() => TransManager.Instance.StartTransPack(package, conn.Item2));
                TransferInfo outgoing = conn.Item2.TransmissionList.Single(t => t.Package == package);
                Assert.Equal(outgoing.TransId, (string)Received(link).Single(m => (int)m["type"] == 0)["uuid"]);
                Assert.True(outgoing.HasAskTransQuest);
                bt.Send(link, new { type = 1, status = 1, uuid = outgoing.TransId });

                // The phone hands each block the PC sends back to the PC as a block of the offered
                // file, and asks the sender for the block the receiver asks for next.
                JObject block = Received(link).Single(m => (int)m["type"] == 102);
                int blocks = 1;
                while (true)
                {
                    int index = (int)block["fileindex"], count = (int)block["filecount"];
                    bt.Send(link, new { type = 102, uuid = inId, filename = (string)block["filename"], fileindex = index, filecount = count, filedata = (string)block["filedata"] });
                    List<JObject> asked = Received(link);
                    if (index + 1 == count)
                    {
                        Assert.Empty(asked);
                        break;
                    }
                    Assert.Equal(index + 1, (int)asked.Single(m => (int)m["type"] == 103 && (string)m["uuid"] == inId)["fileindex"]);
                    bt.Send(link, new { type = 103, uuid = outgoing.TransId, fileindex = index + 1, filecount = count });
                    block = Received(link).Single(m => (int)m["type"] == 102 && (string)m["uuid"] == outgoing.TransId);
                    blocks++;
                }

                Assert.Equal(3, blocks);
                Assert.Equal(EmTransState.Finish, incoming.TranState);
                Assert.Equal(File.ReadAllBytes(src), File.ReadAllBytes(Path.Combine(saveDir, "photo.bin")));
            }
            finally
            {
                Directory.Delete(dir, true);
            }
        }

        [Fact]
        public void DispatcherRoutesEachPhoneMessageToItsHandler()
        {
            Tuple<wclRfCommLink, ShareEndUser> conn = _bt.PhoneConnects(0x0A2B3C4D5E02, "Router phone");
            wclRfCommLink link = conn.Item1;
            ShareEndUser phone = conn.Item2;
            string file = Path.GetTempFileName();
            List<TransferInfo> offers = new List<TransferInfo>();
            TransferInfo cancelled = null;
            Action<TransferInfo> onOffer = offers.Add;
            Action<TransferInfo> onCancel = t => cancelled = t;
            CommunicationLayer.Instance.OnReceiveTransInfo += onOffer;
            TransManager.Instance.ReceivedTransCancel += onCancel;
            try
            {
                _bt.Send(link, new { type = 100, devicename = "Router phone", ico = "p.png", wifiserver = "02:00:00:00:5E:02", aptype = 1, apaddr = "192.168.43.1", appwd = "secret" });
                Assert.Equal(new object[] { "p.png", "02:00:00:00:5E:02", 1, "192.168.43.1", "secret" },
                    new object[] { phone.UserIcon, phone.WifiDirectAddr, phone.ApType, phone.ApAddr, phone.ApPassword });

                _bt.Send(link, new { type = 0, uuid = "r-0", filename = "a.txt", filesize = 5, count = 1 });
                _bt.Send(link, new { type = 4, uuid = "r-4", filename = "pictures", filesize = 9, count = 2 });
                Assert.Equal(new[] { "r-0", "r-4" }, offers.Select(t => t.TransId));
                Assert.IsType<PacketFile>(offers[0].Package);
                Assert.IsType<PacketMultiFile>(offers[1].Package);
                Assert.All(offers, t => Assert.Equal(EmTransDir.Receive, t.TransDir));

                _bt.Send(link, new { type = 5, status = 3, uuid = "r-0" });
                Assert.Same(offers[0], cancelled);
                Assert.Equal(EmTransState.Cancel, offers[0].TranState);

                PackageBase package = CommunicationLayer.Instance.CreatePackageFrom(file);
                _bt.On(() => TransManager.Instance.StartTransPack(package, phone));
                TransferInfo outgoing = phone.TransmissionList.Single(t => t.Package == package);
                _bt.Send(link, new { type = 1, status = 2, uuid = outgoing.TransId });
                Assert.Equal(EmTransState.Refuse, outgoing.TranState);

                EvritraBusiness.PhoneAsP2POwner = false;
                _bt.Send(link, new { type = 3, status = 0, p2pAddr = "02:00:00:00:5E:12", alive = true });
                Assert.True(EvritraBusiness.PhoneAsP2POwner);
                Assert.Equal(EmUserUIState.ConnectConfirmed, phone.UserState);

                // Unknown or untyped messages are dropped.
                _bt.Send(link, new { type = 77 });
                _bt.Send(link, new { status = 2 });
                Assert.True(link.Connected);

                // The phone ends the session: the PC drops its link.
                _bt.Send(link, new { type = 2, status = 2 });
                Assert.False(link.Connected);
                Assert.False(phone.BlueClient.IsConnected);
            }
            finally
            {
                EvritraBusiness.PhoneAsP2POwner = false;
                CommunicationLayer.Instance.OnReceiveTransInfo -= onOffer;
                TransManager.Instance.ReceivedTransCancel -= onCancel;
                _bt.On(() => link.Close());
                TransManager.Queue.ClearAll();
                File.Delete(file);
            }
        }

        [Fact]
        public void GattConnectWritesThisPcsSsidToTheFirstCharacteristicOfTheThirdService()
        {
            wclRemoteDevice phone = wclRemoteDevices.Add(0x0A2B3C4D5E03, "Gatt phone");
            phone.AddGattService(new wclGattUuid { IsShortUuid = true, ShortUuid = 0x1800 });
            phone.AddGattService(new wclGattUuid { IsShortUuid = true, ShortUuid = 0x1801 });
            ushort service = phone.AddGattService(new wclGattUuid { LongUuid = Guid.NewGuid() });
            ushort ssid = phone.AddGattCharacteristic(service, new wclGattUuid { LongUuid = Guid.NewGuid() }, false, true, false, null);
            ushort other = phone.AddGattCharacteristic(service, new wclGattUuid { LongUuid = Guid.NewGuid() }, false, true, false, null);

            _bt.On(() => CommunicationLayer.Instance.ConnectGattServer(new ShareEndUser { BleAddr = 0x0A2B3C4D5E03 }, null));

            WaitFor(() => phone.GetGattValue(ssid).Length > 0);
            Assert.Equal(Ssid, Encoding.UTF8.GetString(phone.GetGattValue(ssid)));
            Assert.Empty(phone.GetGattValue(other));
        }
    }
}
