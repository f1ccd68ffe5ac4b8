using Communication.Message;
using Communication.Model;
using System;
using System.IO;
using System.Linq;
using Xunit;

namespace Communication.Tests
{
    public class MessageCodecTests
    {
        [Fact]
        public void TextAndFileFramesComeBackWhole()
        {
            string file = Path.GetTempFileName();
            byte[] content = Enumerable.Range(0, 3000).Select(i => (byte)i).ToArray();
            File.WriteAllBytes(file, content);
            byte[] stream = MessageEncoder.SerializeText("{\"type\":3,\"name\":\"电脑\"}").Concat(MessageEncoder.SerializeFileMessage(file)).ToArray();
            File.Delete(file);

            MessageDecoder decoder = MessageDecoder.GetInstance(new object());
            Assert.True(decoder.DecodeData(stream));
            MessageData text = decoder.PopData();
            Assert.Equal(EmNettyMsgType.Text, text.Type);
            Assert.Equal("{\"type\":3,\"name\":\"电脑\"}", text.GetText());
            MessageData data = decoder.PopData();
            Assert.Equal(EmNettyMsgType.File, data.Type);
            Assert.Equal(content, data.Data);
            Assert.Null(decoder.PopData());
        }

        [Fact]
        public void SplitInputWaitsForTheRest_AndResetDropsAPartialFrame()
        {
            byte[] frame = MessageEncoder.SerializeText("hello");
            MessageDecoder decoder = MessageDecoder.GetInstance(new object());

            // Header split in two, then the body.
            Assert.False(decoder.DecodeData(frame.Take(4).ToArray()));
            Assert.False(decoder.DecodeData(frame.Skip(4).Take(6).ToArray()));
            Assert.True(decoder.DecodeData(frame.Skip(10).ToArray()));
            Assert.Equal("hello", decoder.PopData().GetText());

            Assert.False(decoder.DecodeData(frame.Take(7).ToArray()));
            decoder.Reset();
            Assert.True(decoder.DecodeData(frame));
            Assert.Equal("hello", decoder.PopData().GetText());
            Assert.Null(decoder.PopData());

            // A header of an unknown type is dropped instead of swallowing what follows.
            byte[] bad = (byte[])frame.Clone();
            bad[8] = 9;
            Assert.False(decoder.DecodeData(bad));
            Assert.True(decoder.DecodeData(frame));
            Assert.Equal("hello", decoder.PopData().GetText());
        }
    }
}
