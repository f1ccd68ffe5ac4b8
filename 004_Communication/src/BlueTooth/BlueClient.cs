using wclBluetooth;
using wclCommunication;

namespace Communication.BlueTooth
{
    /// <summary>
    /// The RFCOMM links with one peer: ClientSelf is the connection this PC opened, ClientRemote
    /// the one the peer opened to this PC's server. Messages go out on whichever is up.
    /// </summary>
    public class BlueClient
    {
        public wclRfCommClient ClientSelf { get; set; }

        public wclRfCommServerClientConnection ClientRemote { get; set; }

        public bool IsConnected
        {
            get { return SelfConnected || RemoteConnected; }
        }

        private bool SelfConnected
        {
            get { return ClientSelf != null && ClientSelf.State == wclClientState.csConnected; }
        }

        private bool RemoteConnected
        {
            get { return ClientRemote != null && ClientRemote.State == wclClientState.csConnected; }
        }

        /// <summary>
        /// Returns 0 when the bytes were written, otherwise the link's error or -1 without a link.
        /// </summary>
        public int SendMessage(byte[] data)
        {
            if (data == null)
                return -1;
            if (SelfConnected)
                return ClientSelf.Write(data);
            if (RemoteConnected)
                return ClientRemote.Write(data);
            return -1;
        }

        /// <summary>
        /// Closes both links; returns the last result, or -1 when there was none.
        /// </summary>
        public int DisConnect()
        {
            int ret = -1;
            if (SelfConnected)
                ret = ClientSelf.Disconnect();
            if (RemoteConnected)
                ret = ClientRemote.Disconnect();
            return ret;
        }

        public string DetailInfo()
        {
            return string.Format("self:{0} remote:{1}",
                ClientSelf == null ? "none" : ClientSelf.State.ToString(),
                ClientRemote == null ? "none" : ClientRemote.State.ToString());
        }
    }
}
