using ZalreFen.League;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace League.Tests
{
    public class TextProtocolTests
    {
        [Fact]
        public void SendRequestFrameGivesHeadPidActionAndExtra()
        {
            var pro = MiProtocalData.ParseString("action:7:sendRequest?{\"taskId\":\"t1\",\"senderName\":\"Pad\",\"fileName\":\"a.jpg\",\"fileCount\":2,\"totalSize\":1234,\"type\":1}");

            Assert.Equal(EmHeadType.Action, pro.HeadType);
            Assert.Equal(7, pro.Pid);
            Assert.Equal(EMActionName.sendRequest, pro.ActionName);
            Assert.Equal("t1", pro.Extra.taskId);
            Assert.Equal("Pad", pro.Extra.senderName);
            Assert.Equal(2, pro.Extra.fileCount);
            Assert.Equal(1234L, pro.Extra.totalSize);
        }

        [Fact]
        public void AckWithoutJsonIsAcknowledgementWithNoExtra()
        {
            var pro = MiProtocalData.ParseString("ack:0:versionNegotiation");

            Assert.Equal(EmHeadType.Acknowledgement, pro.HeadType);
            Assert.Equal(0, pro.Pid);
            Assert.Equal(EMActionName.versionNegotiation, pro.ActionName);
            Assert.Null(pro.Extra);
        }

        [Theory]
        [InlineData("status:1:status?{}")]
        [InlineData("action:1status")]
        [InlineData("action:x:status")]
        [InlineData("ack:2:status?{\"taskId\":")]
        public void MalformedFrameParsesToNull(string frame)
        {
            Assert.Null(MiProtocalData.ParseString(frame));
        }
    }
}
