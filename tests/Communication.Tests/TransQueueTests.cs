using Communication.Common;
using Communication.Model;
using Xunit;

namespace Communication.Tests
{
    public class TransQueueTests
    {
        private static TransferInfo Add(TransQueue queue, EmTransDir dir, EmTransState state, string md5 = null)
        {
            TransferInfo t = new TransferInfo { TransDir = dir, TranState = state, PackageMd5 = md5, Package = new PacketFile { Name = "f" } };
            queue.Register("phone", "f", t);
            return t;
        }

        [Fact]
        public void NextTransferIsTheEarliestWaitingSend_AndPickingLeavesItWaiting()
        {
            TransQueue queue = new TransQueue();
            Add(queue, EmTransDir.Receive, EmTransState.WillTransmit);
            Add(queue, EmTransDir.Send, EmTransState.Transmitting);
            TransferInfo first = Add(queue, EmTransDir.Send, EmTransState.WillTransmit);
            TransferInfo second = Add(queue, EmTransDir.Send, EmTransState.WillTransmit);

            Assert.Same(first, queue.PickNextTrans());
            Assert.Same(first, queue.PickNextTrans());
            Assert.Equal(EmTransState.WillTransmit, first.TranState);
            Assert.Equal(1, queue.TransingNum);
            Assert.Equal(4, queue.Count);
            Assert.Equal(3, queue.TransDirCount(EmTransDir.Send));

            queue.UnRegister(first.TransId);
            Assert.Same(second, queue.PickNextTrans());
            Assert.Null(queue.Find(first.TransId));
            Assert.Equal(3, queue.Count);

            // The list the screens show keeps every transfer; only the active ones are dropped.
            queue.ClearAll();
            Assert.Equal(0, queue.Count);
            Assert.Null(queue.PickNextTrans());
            Assert.Equal(4, queue.GetAllTrans().Count);
        }

        [Fact]
        public void UsbQueueStartsReceivedFilesToo_AndCountsWaitingOnes()
        {
            USBTransQueue queue = new USBTransQueue();
            TransferInfo pull = Add(queue, EmTransDir.Receive, EmTransState.WillTransmit);
            Add(queue, EmTransDir.Send, EmTransState.WillTransmit);
            Add(queue, EmTransDir.Send, EmTransState.Transmitting);

            Assert.Same(pull, queue.PickNextTrans());
            Assert.Equal(2, queue.WillTransingNum);
            Assert.Equal(1, queue.TransingNum);
        }

        [Fact]
        public void AnEarlierFinishedTransferOfTheSameContentIsFound()
        {
            TransQueue queue = new TransQueue();
            TransferInfo done = Add(queue, EmTransDir.Receive, EmTransState.Finish, "abc");
            queue.UnRegister(done.TransId);
            Add(queue, EmTransDir.Receive, EmTransState.Cancel, "abc");
            TransferInfo again = Add(queue, EmTransDir.Receive, EmTransState.WillTransmit, "abc");
            TransferInfo other = Add(queue, EmTransDir.Receive, EmTransState.WillTransmit, "def");

            Assert.Same(done, queue.FindHasTransedFile(again));
            Assert.Null(queue.FindHasTransedFile(other));
        }
    }
}
