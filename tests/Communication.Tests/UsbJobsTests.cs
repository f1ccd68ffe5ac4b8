using Communication.Model;
using Communication.USBDevice;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Xunit;

namespace Communication.Tests
{
    /// <summary>
    /// The USB jobs over the adb stand-in (stubs/adb/adb), put first on PATH; each test gets its
    /// own folder of phones.
    /// </summary>
    [Collection("DelayWorker")]
    public class UsbJobsTests : IDisposable
    {
        private readonly string _root = Path.Combine(Path.GetTempPath(), "usb_" + Guid.NewGuid().ToString("N"));
        private readonly string _pc;
        private readonly ConcurrentQueue<Tuple<string, EmTransState, double>> _events = new ConcurrentQueue<Tuple<string, EmTransState, double>>();
        private readonly Action<TransferInfo> _onStatus;

        static UsbJobsTests()
        {
            string dir = Path.GetDirectoryName(typeof(UsbJobsTests).Assembly.Location);
            while (!File.Exists(Path.Combine(dir, "stubs", "adb", "adb")))
                dir = Path.GetDirectoryName(dir.TrimEnd(Path.DirectorySeparatorChar));
            Environment.SetEnvironmentVariable("PATH", Path.Combine(dir, "stubs", "adb") + Path.PathSeparator + Environment.GetEnvironmentVariable("PATH"));
            USBCommLayer.Instance.Initilize(1);
        }

        public UsbJobsTests()
        {
            _pc = Path.Combine(_root, ".pc");
            Directory.CreateDirectory(_pc);
            Environment.SetEnvironmentVariable("ADB_STUB_ROOT", _root);
            Environment.SetEnvironmentVariable("ADB_STUB_UNAUTHORIZED", null);
            Environment.SetEnvironmentVariable("ADB_STUB_BPS", null);
            _onStatus = t => _events.Enqueue(Tuple.Create(t.Package.Name, t.TranState, t.Progress));
            USBCommLayer.Instance.OnFileTransferStatusChanged += _onStatus;
        }

        public void Dispose()
        {
            USBCommLayer.Instance.OnFileTransferStatusChanged -= _onStatus;
            try { Directory.Delete(_root, true); } catch (IOException) { }
        }

        private void Phone(string serial, string model)
        {
            Directory.CreateDirectory(Path.Combine(_root, serial, "sdcard", "Download"));
            File.WriteAllText(Path.Combine(_root, serial + ".prop"), "ro.product.model=" + model + "\nro.product.brand=brand-" + serial + "\n");
        }

        private ShareEndUser Attach(string serial)
        {
            Phone(serial, "Model " + serial);
            USBCommLayer.Instance.ScanDevices();
            return USBCommLayer.Instance.GetDeviceList().Single(u => u.DeviceId == serial);
        }

        private string PcFile(string name, int size, int seed)
        {
            string path = Path.Combine(_pc, name);
            File.WriteAllBytes(path, Enumerable.Range(0, size).Select(i => (byte)(i * seed + i / 251)).ToArray());
            return path;
        }

        /// <summary>
        /// Polls without holding a pool thread: under Mono each running adb already keeps some
        /// blocked, and the transfer code queues its own work there.
        /// </summary>
        private static async Task WaitFor(Func<bool> done, int ms = 15000)
        {
            DateTime end = DateTime.Now.AddMilliseconds(ms);
            while (!done())
            {
                Assert.True(DateTime.Now < end, "timed out");
                await Task.Delay(20);
            }
        }

        private bool Finished(string name)
        {
            return _events.Any(e => e.Item1 == name && e.Item2 == EmTransState.Finish);
        }

        [Fact]
        public void ScanListsPhones_AuthorisationAndNameFollowAdb_UnpluggedOneIsRemoved()
        {
            Phone("SER-A", "Pixel 7");
            Phone("SER-B", "Mate 40");
            Environment.SetEnvironmentVariable("ADB_STUB_UNAUTHORIZED", "SER-B");
            List<Tuple<string, bool>> changes = new List<Tuple<string, bool>>();
            Action<ShareEndUser, bool> onList = (u, added) => changes.Add(Tuple.Create(u.DeviceId, added));
            USBCommLayer.Instance.OnDeviceListChanged += onList;
            try
            {
                USBCommLayer.Instance.ScanDevices();
                ShareEndUser a = USBCommLayer.Instance.GetDeviceList().Single(u => u.DeviceId == "SER-A");
                ShareEndUser b = USBCommLayer.Instance.GetDeviceList().Single(u => u.DeviceId == "SER-B");
                Assert.Contains(Tuple.Create("SER-A", true), changes);
                Assert.Contains(Tuple.Create("SER-B", true), changes);
                Assert.True(a.IsUSBAuth);
                Assert.Equal("Pixel 7", a.UserName);
                Assert.Equal("brand-SER-A", a.PhoneTypeName);
                Assert.Equal(EmChannelType.USB, a.EmChannelType);
                Assert.False(b.IsUSBAuth);
                Assert.Equal("SER-B", b.UserName);

                // The user allows debugging on the phone: its name can now be read.
                Environment.SetEnvironmentVariable("ADB_STUB_UNAUTHORIZED", null);
                Assert.Same(b, USBEquipment.RefreshAuthorizingDeviceId("SER-B"));
                Assert.True(b.IsUSBAuth);
                Assert.Equal("Mate 40", b.UserName);
                Assert.Null(USBEquipment.RefreshAuthorizingDeviceId("SER-X"));

                Directory.Delete(Path.Combine(_root, "SER-A"), true);
                USBCommLayer.Instance.ScanDevices();
                Assert.Contains(Tuple.Create("SER-A", false), changes);
                Assert.DoesNotContain(USBCommLayer.Instance.GetDeviceList(), u => u.DeviceId == "SER-A");
                Assert.Equal(2, changes.Count(c => c.Item2));
            }
            finally
            {
                USBCommLayer.Instance.OnDeviceListChanged -= onList;
            }
        }

        [Fact]
        public async Task FilesPushedToThePhoneAndPulledBackKeepTheirContent()
        {
            ShareEndUser phone = Attach("SER-P");
            string one = PcFile("one.bin", 300000, 7), two = PcFile("two.txt", 5000, 3), three = PcFile("three.txt", 4000, 5);

            // Several files go as one package; the main program joins folder and name with '\'.
            // Another drop follows at once.
            USBCommLayer.Instance.SendFile(phone, USBCommLayer.Instance.CreateUSBPackageFrom(new[] { one, two }, new[] { one, two },
                new[] { "/sdcard/Download\\one.bin", "/sdcard/Download\\two.txt" }, new[] { 300000L, 5000L }));
            USBCommLayer.Instance.SendFile(phone, USBCommLayer.Instance.CreateUSBPackageFrom(three, three, "/sdcard/Download/three.txt", 4000));
            await WaitFor(() => Finished("one.bin") && Finished("two.txt") && Finished("three.txt"));
            // Each file went once: no numbered second copy on the phone, one finish each.
            Assert.Equal(new[] { "one.bin", "three.txt", "two.txt" },
                Directory.GetFiles(Path.Combine(_root, "SER-P", "sdcard", "Download")).Select(Path.GetFileName).OrderBy(n => n, StringComparer.Ordinal));
            Assert.Equal(3, _events.Count(e => e.Item2 == EmTransState.Finish));
            Assert.Equal(File.ReadAllBytes(one), File.ReadAllBytes(Path.Combine(_root, "SER-P", "sdcard", "Download", "one.bin")));
            Assert.Equal(File.ReadAllBytes(two), File.ReadAllBytes(Path.Combine(_root, "SER-P", "sdcard", "Download", "two.txt")));
            Assert.Contains(_events, e => e.Item1 == "one.bin" && e.Item3 > 0 && e.Item3 < 100);

            string back = Path.Combine(_pc, "back", "one.bin");
            Directory.CreateDirectory(Path.GetDirectoryName(back));
            USBCommLayer.Instance.USBSendFileToPC(phone, USBCommLayer.Instance.CreateUSBPackageFrom("", "/sdcard/Download/one.bin", back, 300000));
            await WaitFor(() => _events.Count(e => e.Item1 == "one.bin" && e.Item2 == EmTransState.Finish) == 2);
            Assert.Equal(File.ReadAllBytes(one), File.ReadAllBytes(back));
            TransferInfo pulled = phone.TransmissionList.Last();
            Assert.Equal(EmTransDir.Receive, pulled.TransDir);
            Assert.Equal(EmTransState.Finish, pulled.TranState);
            Assert.Equal(100, pulled.Progress);
            Assert.Equal(back, ((PacketFile)pulled.Package).FileFullPath);
        }

        [Fact]
        public async Task PushOntoAnExistingName_GoesToTheNextFreeNumberedName()
        {
            ShareEndUser phone = Attach("SER-C");
            string download = Path.Combine(_root, "SER-C", "sdcard", "Download");
            File.WriteAllText(Path.Combine(download, "note.txt"), "old");

            for (int i = 1; i <= 2; i++)
            {
                string local = Path.Combine(_pc, "note.txt");
                File.WriteAllText(local, "new " + i);
                PackageBase package = USBCommLayer.Instance.CreateUSBPackageFrom(local, local, "/sdcard/Download/note.txt", 5);
                USBCommLayer.Instance.SendFile(phone, package);
                string expected = "note(" + i + ").txt";
                await WaitFor(() => Finished(expected));
                Assert.Equal(expected, package.Name);
                Assert.Equal("new " + i, File.ReadAllText(Path.Combine(download, expected)));
            }
            Assert.Equal("old", File.ReadAllText(Path.Combine(download, "note.txt")));
        }

        [Fact]
        public async Task CancelledPull_StopsAdbAndDropsThePartFile_ThenTheQueuedPushRuns()
        {
            ShareEndUser phone = Attach("SER-D");
            string phoneDir = Path.Combine(_root, "SER-D");
            File.WriteAllBytes(Path.Combine(phoneDir, "sdcard", "Download", "movie.mp4"), new byte[1024 * 1024]);
            Environment.SetEnvironmentVariable("ADB_STUB_BPS", (256 * 1024).ToString());

            string target = Path.Combine(_pc, "movie.mp4");
            USBCommLayer.Instance.USBSendFileToPC(phone, USBCommLayer.Instance.CreateUSBPackageFrom("", "/sdcard/Download/movie.mp4", target, 1024 * 1024));
            TransferInfo pull = phone.TransmissionList.Last();
            await WaitFor(() => pull.TranState == EmTransState.Transmitting && pull.Progress > 0);
            string local = PcFile("after.txt", 3000, 5);
            USBCommLayer.Instance.SendFile(phone, USBCommLayer.Instance.CreateUSBPackageFrom(local, local, "/sdcard/Download/after.txt", 3000));

            USBCommLayer.Instance.DoCancelTrans(pull);
            await WaitFor(() => Finished("after.txt"));
            Assert.Equal(File.ReadAllBytes(local), File.ReadAllBytes(Path.Combine(phoneDir, "sdcard", "Download", "after.txt")));
            await WaitFor(() => !File.Exists(target), 5000);
            Assert.Equal(EmTransState.Cancel, pull.TranState);
            Assert.DoesNotContain(_events, e => e.Item1 == "movie.mp4" && e.Item2 == EmTransState.Finish);
        }
    }
}
