using System;
using System.Linq;
using ZalreFen.League;
using Xunit;

namespace League.Tests
{
    public class BleInfoTests
    {
        [Fact]
        public void RequestCarriesIdsCountAndTwoNameBytes()
        {
            var request = new BleInfoRequest { Name = "ab", ShortId = 0x1234, OtherShortId = 0x5678, TaskId = 0x9ABC, NonceId = 0x0102, FileCount = 3 };

            byte[] bytes = request.ToBtyes();

            Assert.Equal(23, bytes.Length);
            Assert.Equal(bytes.Length, bytes[0]);
            Assert.Equal((byte)EmDesType.FlagField, bytes[5]);
            Assert.Equal(0x1234, BitConverter.ToUInt16(bytes, 6));
            Assert.Equal(0xB9, bytes[8]);
            Assert.Equal((byte)EmBleInfoCode.TranType, bytes[9]);
            Assert.Equal(3, bytes[10]);
            Assert.Equal(0x5678, BitConverter.ToUInt16(bytes, 12));
            Assert.Equal(0x9ABC, BitConverter.ToUInt16(bytes, 14));
            Assert.Equal(0x0102, BitConverter.ToUInt16(bytes, 16));
            Assert.Equal(new byte[] { (byte)'a', (byte)'b', 47, 0, 0 }, bytes.Skip(18).ToArray());
        }

        [Fact]
        public void RequestKeepsWholeCharactersAndCapsTheCount()
        {
            var request = new BleInfoRequest { Name = "éx", FileCount = 300 };

            byte[] bytes = request.ToBtyes();

            Assert.Equal(23, bytes.Length);
            Assert.Equal(255, bytes[10]);
            Assert.Equal(new byte[] { 0xC3, 0xA9 }, bytes.Skip(18).Take(2).ToArray());
        }

        [Fact]
        public void ResponseCarriesAnswerAndIds()
        {
            var response = new BleInfoRespson { ShortId = 0x1111, Action = EmAction.Agree, OtherShortId = 0x2222, TaskId = 0x3333 };

            byte[] bytes = response.ToBtyes();

            Assert.Equal(14, bytes.Length);
            Assert.Equal(0x1111, BitConverter.ToUInt16(bytes, 6));
            Assert.Equal((byte)EmBleInfoCode.TaskACK, bytes[8]);
            Assert.Equal((byte)EmAction.Agree, bytes[9]);
            Assert.Equal(0x2222, BitConverter.ToUInt16(bytes, 10));
            Assert.Equal(0x3333, BitConverter.ToUInt16(bytes, 12));
        }
    }
}
