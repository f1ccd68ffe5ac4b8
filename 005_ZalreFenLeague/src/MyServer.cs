using NLog;

namespace ZalreFen.League
{
    /// <summary>
    /// Relays the League link status ("connecting", "connected", "disconnected") and the status
    /// client's life. No listener for the status is part of this program and no messaging library
    /// is named, so the relay writes each status to the log.
    /// </summary>
    internal class MyServer
    {
        private static NLog.Logger _logger = LogManager.GetCurrentClassLogger();
        private static readonly MyServer instance = new MyServer();

        /// <summary>
        /// Connection attempts of the status client; reset when the phone's handshake arrives.
        /// </summary>
        public int retryNum = 0;

        private bool clientStarted = false;

        public static MyServer GetInstance()
        {
            return instance;
        }

        public void PushMessage(string status)
        {
            _logger.Info($"status: {status} (client started: {clientStarted})");
        }

        public void InitMQTTClient()
        {
            clientStarted = true;
            _logger.Info($"status client started, retry {retryNum}");
        }

        public void DisposeMQTTClient()
        {
            clientStarted = false;
            _logger.Info("status client stopped");
        }

        public void DisplayMessage(string message)
        {
            _logger.Info(message);
        }
    }
}
