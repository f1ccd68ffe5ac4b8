using System;
using System.IO;
using System.IO.Compression;
using System.Net;
using System.Linq;
using System.Security.Cryptography.X509Certificates;
using Communication.Model;
using Newtonsoft.Json.Linq;
using ZalreFen.League;
using Xunit;

namespace League.Tests
{
    public class GattAndTransferTests
    {
        [Fact]
        public void GattConnectRequestAdvertisesThePortServed()
        {
            TransManager.Instance.isAutoConnect = true;
            JObject request = JObject.Parse(TransManager.Instance.ClientWriteValue());
            JObject named = JObject.Parse(TransManager.Instance.RequestGattConnect("u1"));
            TransManager.Instance.isAutoConnect = false;

            Assert.Equal(0, (int)request["type"]);
            Assert.Equal(1, (int)request["action"]);
            Assert.False(string.IsNullOrEmpty((string)request["uuid"]));
            Assert.Equal(WebSocketPorter.Instance.Port, (int)request["port"]);
            Assert.True((bool)request["auto-connect"]);
            Assert.Equal("u1", (string)named["uuid"]);
        }

        [Fact]
        public void FileQueuedForAPhoneIsServedOverHttps()
        {
            string file = Path.Combine(Path.GetTempPath(), "league-send.bin");
            File.WriteAllBytes(file, new byte[] { 1, 2, 3, 4, 5 });
            LeagueCommunication icomm = LeagueCommunication.GetInstance();
            icomm.Initilize(0);
            var phone = new ShareEndUser { UserName = "Pad", BleAddr = 0x0102030405 };

            icomm.SendFile(phone, icomm.CreatePackageFrom(file));

            TransferInfo queued = icomm.GetTransferList().Single(t => t.EndUser == phone);
            byte[] served = Download(queued.TransId);
            Assert.Equal(new byte[] { 1, 2, 3, 4, 5 }, served);
            Assert.Equal(EmTransState.Wait, queued.TranState);
        }

        [Fact]
        public void SeveralFilesQueuedForAPhoneAreServedAsOneZip()
        {
            string[] files = { Path.Combine(Path.GetTempPath(), "league-a.bin"), Path.Combine(Path.GetTempPath(), "league-b.bin") };
            File.WriteAllBytes(files[0], new byte[] { 1, 2 });
            File.WriteAllBytes(files[1], new byte[] { 3 });
            LeagueCommunication icomm = LeagueCommunication.GetInstance();
            icomm.Initilize(0);
            var phone = new ShareEndUser { UserName = "Tab", BleAddr = 0x0102030406 };

            icomm.SendFile(phone, icomm.CreatePackageFrom(files));

            TransferInfo queued = icomm.GetTransferList().Single(t => t.EndUser == phone);
            using (var zip = new ZipArchive(new MemoryStream(Download(queued.TransId))))
            {
                Assert.Equal(new[] { "league-a.bin", "league-b.bin" }, zip.Entries.Select(e => e.FullName));
                Assert.Equal(2, zip.Entries[0].Length);
                Assert.Equal(1, zip.Entries[1].Length);
            }
        }

        /// <summary>
        /// The phone's GET of /download from this PC's HTTPS server; stops the server after.
        /// </summary>
        private static byte[] Download(string taskId)
        {
            var get = (HttpWebRequest)WebRequest.Create($"https://127.0.0.1:{WebSocketPorter.Instance.Port}/download?taskId={taskId}");
            string served = null;
            get.ServerCertificateValidationCallback = (s, c, ch, e) => { served = c.GetCertHashString(); return true; };
            get.Timeout = 10000;
            try
            {
                using (WebResponse response = get.GetResponse())
                using (var body = new MemoryStream())
                {
                    response.GetResponseStream().CopyTo(body);
                    // The server's certificate is this install's own, kept in the user's ZalreFen folder.
                    string own = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "ZalreFen", "League.pfx");
                    Assert.Equal(new X509Certificate2(File.ReadAllBytes(own)).GetCertHashString(), served);
                    return body.ToArray();
                }
            }
            finally
            {
                WebSocketPorter.Instance.ServerStop();
            }
        }
    }
}
