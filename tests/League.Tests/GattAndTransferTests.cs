using System.IO;
using System.Net;
using System.Linq;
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
            ServicePointManager.ServerCertificateValidationCallback = (s, c, ch, e) => true;
            var get = (HttpWebRequest)WebRequest.Create($"https://127.0.0.1:{WebSocketPorter.Instance.Port}/download?taskId={queued.TransId}");
            get.Timeout = 10000;
            byte[] served;
            using (WebResponse response = get.GetResponse())
            using (var body = new MemoryStream())
            {
                response.GetResponseStream().CopyTo(body);
                served = body.ToArray();
            }
            WebSocketPorter.Instance.ServerStop();
            Assert.Equal(new byte[] { 1, 2, 3, 4, 5 }, served);
            Assert.Equal(EmTransState.Wait, queued.TranState);
        }
    }
}
