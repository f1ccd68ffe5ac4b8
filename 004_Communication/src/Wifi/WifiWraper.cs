using Communication.Common;
using Communication.Model;
using NLog;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.NetworkInformation;
using System.Threading.Tasks;

namespace Communication.Wifi
{
    /// <summary>
    /// The Wi-Fi side of a connection: runs the file server (CNettyFileServer) and feeds its
    /// events to TransManager, opens the command channel to the phone once both the link and the
    /// phone's answer are there, and sends files over the phone's file channel.
    /// </summary>
    public class WifiWraper
    {
        private static readonly Logger _logger = LogManager.GetCurrentClassLogger();
        private static readonly WifiWraper _instance = new WifiWraper();

        private readonly object _lock = new object();
        private readonly HashSet<string> _sending = new HashSet<string>();
        private readonly List<ShareEndUser> _cmdUsers = new List<ShareEndUser>();
        private bool _wired;
        private bool _fileServerRunning;
        private bool _pcHostReady;
        private string _netAtStart;
        // Wi-Fi Direct flow: the command channel waits for the link and for the phone's answer.
        private bool _waitLink;
        private bool _linkConfirmed;
        private bool _responseConfirmed;

        private WifiWraper()
        {
        }

        public static WifiWraper GetInstance()
        {
            return _instance;
        }

        /// <summary>
        /// A text from the phone's command channel.
        /// </summary>
        public event Action<ShareEndUser, string> OnRevCommandData;

        /// <summary>
        /// Port of the file server, 0 while it is not running.
        /// </summary>
        public int FileServerPort { get; private set; }

        #region WLAN adapter

        /// <summary>
        /// True when a WLAN adapter is enabled.
        /// </summary>
        public static bool GetWlanState()
        {
            try
            {
                return WlanAdapters().Any(n => n.OperationalStatus != OperationalStatus.NotPresent);
            }
            catch (Exception ex)
            {
                _logger.Error(ex);
                return false;
            }
        }

        /// <summary>
        /// Enables or disables the WLAN adapters.
        /// </summary>
        public static void ChangeWlanState(bool on)
        {
            try
            {
                foreach (NetworkInterface nic in WlanAdapters())
                    EvritraBusiness.Run("netsh", "interface set interface name=\"" + nic.Name + "\" admin=" + (on ? "enabled" : "disabled"));
            }
            catch (Exception ex)
            {
                _logger.Error(ex);
            }
        }

        private static IEnumerable<NetworkInterface> WlanAdapters()
        {
            return NetworkInterface.GetAllNetworkInterfaces().Where(n => n.NetworkInterfaceType == NetworkInterfaceType.Wireless80211);
        }

        #endregion

        /// <summary>
        /// Wires the file server's events into TransManager and starts the server.
        /// </summary>
        public void Initialize()
        {
            lock (_lock)
            {
                if (!_wired)
                {
                    _wired = true;
                    CNettyFileServer server = CNettyFileServer.GetInstance();
                    server.OnPort += port => { FileServerPort = port; _fileServerRunning = true; };
                    server.OnChannelChange += (blue, status, info) => TransManager.Instance.OnWifiClientConnect(blue, status, info);
                    server.OnProcessChange += (blue, id, name, total, done, index, count) =>
                        TransManager.Instance.NotifyReceiveFileDataChanged(id, name, total, done, index, count);
                    server.OnResult += (blue, flag, id, index, count) => TransManager.Instance.NotifyReceiveFileResult(id, flag, index, count);
                    server.OnClientSendProcessChange += (blue, id, total, done, index, count) =>
                        TransManager.Instance.NotifyReceiveFileDataChanged(id, null, total, done, index, count);
                    server.OnClientSendProcessResult += OnClientSendProcessResult;
                }
            }
            StartFileServer();
        }

        private Task StartFileServer()
        {
            string v;
            int port = 0;
            if (EvritraBusiness.LocalConfigTryGet("fileport", out v))
                int.TryParse(v, out port);
            return CNettyFileServer.GetInstance().StartFileServer(port);
        }

        /// <summary>
        /// Result of sending part index of total: 0 done, 1 transfer error, 2 file error.
        /// </summary>
        private void OnClientSendProcessResult(ulong blue, string id, int index, int total, long status)
        {
            if (status == 0)
            {
                if (index + 1 >= total)
                {
                    lock (_lock)
                        _sending.Remove(id);
                    TransManager.Instance.DoSenderFinished(id);
                }
            }
            else
            {
                lock (_lock)
                    _sending.Remove(id);
                TransManager.Instance.DoSenderFailed(id, status == 2 ? EmTransState.FileError : EmTransState.NetError);
            }
        }

        /// <summary>
        /// True when this PC's network differs from the one of the last StartWifiMantual.
        /// </summary>
        public bool IsNetChanged
        {
            get { return _netAtStart != null && CurrentNet() != _netAtStart; }
        }

        private static string CurrentNet()
        {
            return EvritraBusiness.GetLocalIP() + "|" + EvritraBusiness.GetSSID();
        }

        /// <summary>
        /// Address and password of this PC's own access point, empty when it runs none.
        /// </summary>
        public Tuple<string, string> GetNetAndPwdInfor()
        {
            string addr = string.Empty;
            string pwd = string.Empty;
            try
            {
                NetworkInterface ap = NetworkInterface.GetAllNetworkInterfaces().FirstOrDefault(n => n.OperationalStatus == OperationalStatus.Up
                    && n.Description.IndexOf("Hosted Network Virtual Adapter", StringComparison.OrdinalIgnoreCase) >= 0);
                if (ap != null)
                {
                    var ip = ap.GetIPProperties().UnicastAddresses.FirstOrDefault(a => a.Address.AddressFamily == System.Net.Sockets.AddressFamily.InterNetwork);
                    addr = ip == null ? string.Empty : ip.Address.ToString();
                    foreach (string line in EvritraBusiness.Run("netsh", "wlan show hostednetwork setting=security").Split('\n'))
                    {
                        int colon = line.IndexOf(':');
                        if (colon > 0 && line.Substring(0, colon).Trim() == "User security key")
                            pwd = line.Substring(colon + 1).Trim();
                    }
                }
            }
            catch (Exception ex)
            {
                _logger.Error(ex);
            }
            return Tuple.Create(addr, pwd);
        }

        /// <summary>
        /// Readies the Wi-Fi side for a new connect: notes the network, points Wi-Fi Direct at the
        /// phone and (with <paramref name="startFileServer"/>) makes sure the file server runs.
        /// </summary>
        public async Task StartWifiMantual(bool startFileServer, string targetWifiAddr)
        {
            _netAtStart = CurrentNet();
            lock (_lock)
            {
                _waitLink = false;
                _linkConfirmed = false;
                _responseConfirmed = false;
            }
            if (!string.IsNullOrEmpty(targetWifiAddr))
                WifiDirectServer.Instance.setTargetWifiAddr(targetWifiAddr);
            if (EvritraBusiness.CompatOldPhoneP2p)
                StartPcHost(targetWifiAddr);
            if (startFileServer && !_fileServerRunning)
                await StartFileServer();
        }

        /// <summary>
        /// Old phones join a group this PC owns: it is hosted while connecting, and stopped when
        /// the phone answers that it owns the group. The native library is set up once.
        /// </summary>
        private void StartPcHost(string targetWifiAddr)
        {
            try
            {
                if (!_pcHostReady)
                {
                    WifiDirectServer.Instance.Init(targetWifiAddr);
                    _pcHostReady = true;
                }
                WifiDirectServer.Instance.PcHostStart();
            }
            catch (Exception ex)
            {
                _logger.Error(ex);
            }
        }

        /// <summary>
        /// Drops the Wi-Fi Direct link and its discovery.
        /// </summary>
        public void StopWifiServer()
        {
            _logger.Info("stop wifi server");
            lock (_lock)
                _waitLink = false;
            try
            {
                WifiDirectServer.Instance.Stop();
                if (_pcHostReady)
                    WifiDirectServer.Instance.PcHostStop();
            }
            catch (Exception ex)
            {
                _logger.Error(ex);
            }
        }

        public void StopFileTransServer()
        {
            CNettyFileServer.GetInstance().StopServer();
            _fileServerRunning = false;
            FileServerPort = 0;
        }

        public void CloseAll()
        {
            List<ShareEndUser> users;
            lock (_lock)
                users = _cmdUsers.ToList();
            foreach (ShareEndUser u in users)
                CommandChnlDisConnect(u);
            StopFileTransServer();
            StopWifiServer();
        }

        #region command channel

        /// <summary>
        /// The phone is the Wi-Fi Direct group owner: the command channel now waits for the link.
        /// </summary>
        public void RestUpdateConfirm()
        {
            lock (_lock)
            {
                _waitLink = true;
                _linkConfirmed = false;
                _responseConfirmed = false;
            }
        }

        /// <summary>
        /// The Wi-Fi Direct link is up.
        /// </summary>
        public void UpdateConnectConfirm()
        {
            lock (_lock)
                _linkConfirmed = true;
        }

        /// <summary>
        /// The phone's answer with its address and ports has arrived.
        /// </summary>
        public void UpdateResponseConfirm()
        {
            lock (_lock)
                _responseConfirmed = true;
        }

        /// <summary>
        /// Opens the command channel once everything it needs has been confirmed.
        /// </summary>
        public void ConnectAdapter(ShareEndUser user)
        {
            if (user == null)
                return;
            lock (_lock)
            {
                if (!_responseConfirmed || (_waitLink && !_linkConfirmed))
                {
                    _logger.Info($"command channel waits: answer {_responseConfirmed}, link {(_waitLink ? _linkConfirmed.ToString() : "not used")}");
                    return;
                }
            }
            ConnectAdapter_CmdServer(user);
        }

        /// <summary>
        /// Connects the command channel to the phone's address and command port.
        /// </summary>
        public async void ConnectAdapter_CmdServer(ShareEndUser user)
        {
            if (user == null)
                return;
            string host = user.Equipment.SDLHostIP;
            int port = user.Equipment.CommandPort;
            if (string.IsNullOrEmpty(host) || port <= 0)
            {
                _logger.Error($"no command address for {user}: {host}:{port}");
                return;
            }
            CommandChnlDisConnect(user);
            string session = TransManager.Instance.SessionId;
            user.ConntionState = EmConnState.Wifi_Connecting;

            CommandChannel channel;
            try
            {
                channel = await CommandChannel.ConnectAsync(host, port, 10000);
            }
            catch (Exception ex)
            {
                _logger.Error($"command channel to {host}:{port} failed: {ex.Message}");
                user.ConntionState = EmConnState.Wifi_ConnectError;
                TransManager.Instance.OnWifiCmdChannelError(session, user);
                return;
            }

            channel.OnText += text => OnRevCommandData?.Invoke(user, text);
            channel.OnBroken += () => OnCommandChannelBroken(session, user, channel);
            user.CmdChannel = channel;
            lock (_lock)
            {
                if (!_cmdUsers.Contains(user))
                    _cmdUsers.Add(user);
            }
            channel.Start();

            user.ConntionState = user.BlueClient.IsConnected ? EmConnState.Wifi_Connected : EmConnState.Wifi_Connedted_With_BlueErr;
            user.UserState = EmUserUIState.Connected;
            _logger.Info($"command channel up {user} {host}:{port}");
            // As Connect does with FireWIFIStatusChanged: the link is up whatever the listeners
            // do, and an exception must not leave this async void method.
            try
            {
                CommunicationLayer.Instance.FireConnectStatusChanged(session, user, EmUserUIState.Connected);
            }
            catch (Exception ex)
            {
                _logger.Error(ex);
            }
        }

        /// <summary>
        /// With the phone's file channel still up only the command channel is reconnected;
        /// otherwise the network is taken as lost.
        /// </summary>
        private void OnCommandChannelBroken(string session, ShareEndUser user, CommandChannel channel)
        {
            if (user.CmdChannel != channel)
                return;
            user.CmdChannel = null;
            CClientDevice file = CNettyFileServer.GetInstance().GetClientChannel(user.BleAddr);
            bool fileUp = file != null && file.GetChannel() != null && file.GetChannel().Active;
            _logger.Info($"command channel of {user} broke, file channel {(fileUp ? "up" : "down")}");
            if (fileUp)
                TransManager.Instance.OnWifiCmdChannelError_Only(session, user);
            else
                TransManager.Instance.OnWifiCmdChannelError(session, user);
        }

        public void CommandChnlSendMsg(ShareEndUser user, string json)
        {
            CommandChannel channel = user?.CmdChannel;
            if (channel == null)
            {
                _logger.Info($"no command channel to {user}, not sent: {EvritraBusiness.StringCut(json, 40)}");
                return;
            }
            channel.SendText(json);
        }

        public void CommandChnlDisConnect(ShareEndUser user)
        {
            if (user == null)
                return;
            CommandChannel channel = user.CmdChannel;
            user.CmdChannel = null;
            lock (_lock)
                _cmdUsers.Remove(user);
            channel?.Stop();
        }

        #endregion

        #region file channel

        /// <summary>
        /// Sends the package's files over the phone's file channel, one after another. Without a
        /// file channel the transfer keeps waiting until the phone connects one.
        /// </summary>
        public void SendFileWithWifiNetty(TransferInfo trinfo)
        {
            if (trinfo == null || trinfo.EndUser == null)
                return;
            CClientDevice device = CNettyFileServer.GetInstance().GetClientChannel(trinfo.EndUser.BleAddr);
            if (device == null)
            {
                _logger.Info($"no file channel from {trinfo.EndUser} yet, {trinfo} waits");
                return;
            }
            List<string> files = new List<string>();
            if (trinfo.Package is PacketFile)
                files.Add(((PacketFile)trinfo.Package).FileFullPath);
            else if (trinfo.Package is PacketMultiFile)
                files.AddRange(((PacketMultiFile)trinfo.Package).InnerFiles.Select(f => f.FileFullPath));

            lock (_lock)
                _sending.Add(trinfo.TransId);
            trinfo.TranState = EmTransState.Transmitting;
            trinfo.StartTime = DateTime.Now;
            Task.Run(async () =>
            {
                for (int i = 0; i < files.Count; i++)
                {
                    if (trinfo.TranState == EmTransState.Cancel)
                        break;
                    PacketMultiFile multi = trinfo.Package as PacketMultiFile;
                    if (multi != null)
                        multi.CurrentFileFullPath = files[i];
                    int ret = await device.SendFile(trinfo.TransId, files[i], i, files.Count);
                    if (ret == -1)
                    {
                        lock (_lock)
                            _sending.Remove(trinfo.TransId);
                        TransManager.Instance.DoSenderFailed(trinfo.TransId, EmTransState.FileError);
                        break;
                    }
                    // -3: the result event has reported the failure.
                    if (ret != 0)
                        break;
                }
            });
        }

        /// <summary>
        /// Stops a transfer that is running on the file channel. The channel has no cancel of its
        /// own, so it is closed; the phone connects a new one.
        /// </summary>
        public async Task SendFileNettyCanel(TransferInfo trinfo)
        {
            if (trinfo == null || trinfo.EndUser == null)
                return;
            bool running;
            lock (_lock)
                running = _sending.Remove(trinfo.TransId);
            if (!running && trinfo.TransDir == EmTransDir.Receive)
                running = !string.IsNullOrEmpty(trinfo.TempSaveFile) && System.IO.File.Exists(trinfo.TempSaveFile);
            if (!running)
                return;
            CClientDevice device = CNettyFileServer.GetInstance().GetClientChannel(trinfo.EndUser.BleAddr);
            if (device != null)
            {
                _logger.Info($"cancel {trinfo}: closing the file channel");
                await device.CloseAsync();
            }
        }

        #endregion
    }
}
