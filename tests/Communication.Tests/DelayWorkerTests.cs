using Communication.Common;
using System;
using System.Threading;
using System.Windows.Threading;
using Xunit;

namespace Communication.Tests
{
    public class DelayWorkerTests
    {
        private bool _cancelledRan;

        private void Cancelled()
        {
            _cancelledRan = true;
        }

        [Fact]
        public void CancelledCallNeverRuns_OthersRunOnTheCallersDispatcher()
        {
            Thread kept = null;
            bool keptOnDispatcherThread = false;
            Thread ui = new Thread(() =>
            {
                Dispatcher dispatcher = Dispatcher.CurrentDispatcher;
                DispatcherFrame frame = new DispatcherFrame();
                DelayWorker.DelayInvoke(30, new Action(Cancelled));
                DelayWorker.DelayInvoke(300, new Action(() =>
                {
                    keptOnDispatcherThread = Thread.CurrentThread == kept;
                    frame.Continue = false;
                }));
                DelayWorker.CancelInvoke(new Action(Cancelled));
                using (new Timer(_ => dispatcher.BeginInvoke(DispatcherPriority.Normal, new Action(() => frame.Continue = false)), null, 5000, Timeout.Infinite))
                    Dispatcher.PushFrame(frame);
            });
            kept = ui;
            ui.IsBackground = true;
            ui.Start();
            Assert.True(ui.Join(10000));

            Assert.True(keptOnDispatcherThread);
            Assert.False(_cancelledRan);
        }
    }
}
