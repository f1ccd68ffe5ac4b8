using System;
using System.Threading;
using PcToPhoneWindow;
using Xunit;

namespace ZalreFen.Tests
{
    /// <summary>
    /// A connect attempt is one ConnectSession: AppManager.Connect creates it or, on a retry of the
    /// same phone, renews its id; its state tells AndroidWatcher, the timeouts and the drop handling
    /// where the connection is.
    /// </summary>
    public class ConnectSessionTests
    {
        [Fact]
        public void RetryKeepsThePhoneAndTakesANewId()
        {
            ConnectSession session = ConnectSession.CreateSession("SERIAL01");
            string first = session.SessionId;
            DateTime created = session.CreateTime;
            Thread.Sleep(20);

            session.Reset();

            Assert.Equal("SERIAL01", session.DeviceId);
            Assert.False(string.IsNullOrEmpty(first));
            Assert.NotEqual(first, session.SessionId);
            Assert.True(session.CreateTime > created);
            Assert.NotEqual(first, ConnectSession.CreateSession("SERIAL01").SessionId);
        }
    }
}
