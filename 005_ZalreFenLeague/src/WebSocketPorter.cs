/*
 * Runs a singleton that carries a text and JSON protocol over WebSocketSharp in one of two roles.
 * As sender, it hosts an HTTPS server that serves files, thumbnails and zips and has a
 * "/websocket" service. As receiver, it opens wss client connections keyed by host, picks one of
 * them as the heartbeat connection, and pings it every 4000 ms. Incoming frames go to the
 * IWebSocketHandle stored by ServerStart or ConnectToServer, and non-empty replies are sent back
 * on the same socket. Close, error and failed-ping paths share NeedToReconnectByPing under
 * _ConnectLock, so only the first of them disposes the MQTT client, marks the work state failed
 * and pops the device search window.
 */
using Communication.Model;
using Communication.Common;
using Newtonsoft.Json.Linq;
using NLog;
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Security;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Timers;
using System.Windows;
using Windows.Devices.WiFiDirect;
using WebSocketSharp;
using WebSocketSharp.Net;
using WebSocketSharp.Server;

namespace ZalreFen.League
{
    /// <summary>
    /// 端口封装
    /// </summary>
    public class WebSocketPorter
    {
        /// <summary>
        /// Created eagerly through the private constructor; the nested behavior classes are
        /// instantiated by WebSocketSharp, so they reach coreHandle and ServiceHost through this
        /// static reference.
        /// </summary>
        protected static WebSocketPorter _instance = new WebSocketPorter();

        private static NLog.Logger _logger = NLog.LogManager.GetCurrentClassLogger();

        /// <summary>
        /// Role of the porter: ServerStart sets ServerAsSend and ConnectToServer sets
        /// ClientAsReceive; SendMessage reads it to choose the outgoing channel.
        /// </summary>
        private enum EmDir
        {
            ServerAsSend,
            ClientAsReceive
        }

        private EmDir _EmDir;

        /// <summary>
        /// Guards NeedToReconnectByPing, which close, error and timer callbacks can test and clear
        /// from different threads.
        /// </summary>
        private object _ConnectLock = new object();

        /// <summary>
        /// Client connections keyed by the host string passed to ConnectToServer and removed by
        /// Url.Host in the close and error handlers; every access here locks on the dictionary
        /// itself.
        /// </summary>
        private Dictionary<string, WebSocket> websocketClients = new Dictionary<string, WebSocket>();

        private HttpServer httpserver = null;
        private IWebSocketHandle coreHandle = null;

        public static WebSocketPorter Instance => _instance;

        /// <summary>
        /// Replaced by ConnectToServer with the host it is asked to connect to; HostIP exposes the
        /// latest value.
        /// </summary>
        private string hostip = "192.168.49.1";


        public string HostIP => hostip;

        private int nport = 8080;
        public int Port => nport;
        /// <summary>
        /// Set only after httpserver.Start returns and cleared by ServerStop, so a second
        /// ServerStart while running returns at once.
        /// </summary>
        private bool IsServerRunning = false;

        /// <summary>
        /// Raised from ws_OnMsg with Receiving_WebSocketOk when the first negotiation frame (type
        /// 0, action 0) arrives on a client connection.
        /// </summary>
        public event Action<EmWorkState> OnDeviceFoundChanged;

        private WebSocketPorter()
        {
        }

        public class wsActive : WebSocketBehavior
        {
            private static NLog.Logger _logger = NLog.LogManager.GetCurrentClassLogger();
            protected override void OnOpen()
            {
                base.OnOpen();
                _logger.Info("wsActive  ");
                // Greeting sent on every new connection; a peer reply beginning
                // "ack:0:versionNegotiation" is what OnMessage forwards to coreHandle.
                string send1 = "action:0:versionNegotiation?{\"versions\":[1],\"version\":1} ";
                _logger.Info("send:   " + send1);
                byte[] ss = Encoding.UTF8.GetBytes(send1);
                base.Send(send1);
            }
            protected override void OnMessage(MessageEventArgs e)
            {
                base.OnMessage(e);
                var strData = e.Data;
                _logger.Info("[on message]" + strData);
                // Only two kinds of frame are handled; any other message is logged and dropped.
                // BeginInvoke queues the coreHandle call on the WPF dispatcher, so the reply is
                // sent after this handler has returned.
                if (strData.StartsWith("ack:0:versionNegotiation"))
                {
                    Application.Current.Dispatcher.BeginInvoke(new Action(() =>
                    {
                        var strSend = WebSocketPorter._instance.coreHandle.Server_OnMessage(strData);
                        _logger.Debug("OnMessage_Send:" + strSend);
                        if (!string.IsNullOrEmpty(strSend))
                        {
                            base.Send(strSend);
                        }
                    }));
                }
                else if (strData.Contains(":status?"))
                {
                    Application.Current.Dispatcher.BeginInvoke(new Action(() =>
                    {
                        var strSend = WebSocketPorter._instance.coreHandle.Server_OnMessage(strData);
                        _logger.Info("222:" + strSend);
                        base.Send(strSend);
                        _logger.Info("send :" + strSend);
                    }));
                }
            }

            /// <summary>
            /// Appends Random.Next(10000), a value from 0 to 9999, with no zero padding, so a draw
            /// of 42 adds two digits and a draw of 1234 adds four.
            /// </summary>
            private string GetRandomId()
            {
                string strRes = "395971313719";
                strRes += new Random().Next(10000);

                return strRes;
            }
        }


        /// <summary>
        /// Behavior registered at "/websocket" by ServerStart; in the server role each accepted
        /// peer becomes the ServiceHost that SendMessage writes to.
        /// </summary>
        public class wsServiceHost : WebSocketBehavior
        {
            private static NLog.Logger _logger = NLog.LogManager.GetCurrentClassLogger();
            protected override void OnOpen()
            {
                base.OnOpen();
                // The latest connection wins: a newer peer replaces the reference, so SendMessage
                // only reaches the most recently opened session.
                WebSocketPorter._instance.ServiceHost = this;
                _logger.Info("websocket 已经连接 ");
                 // Work state is set before the dispatcher call runs, so it already reads
                 // Sending_WebSocketOk before coreHandle's opening frame is sent.
                 TransStateHolder.Instance.WorkState = EmWorkState.Sending_WebSocketOk;
                Application.Current.Dispatcher.BeginInvoke(new Action(() =>
                {
                    _logger.Debug("OnOpen");
                    var strRes = WebSocketPorter._instance.coreHandle.Server_OnOpen();
                    // Goes through the wrapper Send below, so a failed send is logged instead of
                    // thrown on the dispatcher thread.
                    Send(strRes);
                }));
            }
            protected override void OnClose(CloseEventArgs e)
            {
                _logger.Debug("OnClose:");
                base.OnClose(e);
                // Tells the handle the session is over; ServiceHost still points at this instance
                // afterwards, and later SendMessage calls reach it through Send's catch.
                WebSocketPorter._instance.coreHandle.Server_Finish();
            }
            protected override void OnMessage(MessageEventArgs e)
            {
                base.OnMessage(e);
                var strData = e.Data;
                _logger.Debug("OnMessage2:" + strData);
                // Every frame is forwarded in arrival order of the queued dispatcher items; only
                // non-empty replies are sent.
                Application.Current.Dispatcher.BeginInvoke(new Action(() =>
                {
                    var strSend = WebSocketPorter._instance.coreHandle.Server_OnMessage(strData);
                    _logger.Debug("OnMessage_Send:" + strSend);
                    if (!string.IsNullOrEmpty(strSend))
                    {
                        Send(strSend);
                    }
                }));
            }
            /// <summary>
            /// Wrapper over the base Send, so exceptions from a closed or failing session are
            /// logged rather than reaching the dispatcher or a SendMessage caller.
            /// </summary>
            public void Send(string str)
            {
                try
                {
                    base.Send(str);
                }
                catch(Exception e1)
                {
                    _logger.Error(e1);
                }
            }
        }

        /// <summary>
        /// Set by wsServiceHost.OnOpen; null until the first peer connects in the server role, in
        /// which case SendMessage sends nothing.
        /// </summary>
        public wsServiceHost ServiceHost { get; private set; }

        /// <summary>
        /// Created by PingTimerStart and stopped by PingTimerStop; raises TimePingServer on
        /// thread-pool threads.
        /// </summary>
        public System.Timers.Timer pingtimer;

        /// <summary>
        /// Cleared in Ws_OnOpen. While true, Ws_OnClose goes straight to the failure UI without the
        /// heartbeat checks, and Ws_OnError only logs.
        /// </summary>
        public bool isMqttError = false;
        /// <summary>
        /// In the client role the message is sent only on the heartbeat connection and only while
        /// it is Open, otherwise it is dropped with a log line; in the server role it goes to the
        /// current ServiceHost.
        /// </summary>
        public void SendMessage(string send1)
        {
            _logger.Info($"State {_EmDir} {send1}");
            if (_EmDir == EmDir.ClientAsReceive)
            {
                if (clientForHeartBeatTimers != null && clientForHeartBeatTimers.ReadyState == WebSocketState.Open)
                {
                    clientForHeartBeatTimers.Send(send1);
                }                
                else
                {
                    _logger.Info("Send Message not found availible client.");
                }
            }
            else if (ServiceHost != null)
            {
                ServiceHost.Send(send1);
            }
        }

        /// <summary>
        /// Starts an asynchronous close for each stored client, then empties the map, so the later
        /// close events find no entry to remove.
        /// </summary>
        public void ClearAllClients()
        {
            _logger.Info($"ClearAllClients {websocketClients.Count}");
            lock (this.websocketClients)
            {
                foreach (var user in websocketClients.Keys)
                {
                    websocketClients[user].CloseAsync();
                }
                this.websocketClients.Clear();
            }
        }

        /// <summary>
        /// Returns the first live client in dictionary enumeration order, or null when the map is
        /// empty or no client is alive.
        /// </summary>
        public WebSocket GetAvailibleClient()
        {
            lock (this.websocketClients)
            {
                foreach (var user in websocketClients.Keys)
                {
                    if (websocketClients[user].IsAlive)
                        return websocketClients[user];
                }
            }

            return null;
        }

        /// <summary>
        /// 保持服务器端口ping
        /// </summary>
        /// <param name="ip"></param>
        /// <param name="port"></param>
        /// <returns></returns>
        public bool PingServer(string ip, int port)
        {

            // A throwaway connection: Connect blocks for the handshake, Ping is tried only when
            // the connection came up, and the socket is closed before returning in both cases.
            WebSocket client = new WebSocket($"wss://{ip}:{port}/websocket");
            _logger.Info($"==Ping connect this server connect {client.Url}");
            client.Connect();

            bool ret = client.IsAlive;
            if (ret)
            {
                _logger.Info($"==Ping this server connect {client.Url} {client.IsAlive}");
                ret = client.Ping();
                _logger.Info($"==Ping this server connect {client.Url} ret:{ret}");
            }
            else
            {
                _logger.Info($"==connect this server connect {client.Url} failed.");
            }
            client.Close();
            return ret;
        }

        public bool PingServerContinuous()
        {
            // False when no heartbeat client is set; otherwise the result of a ping on it, which
            // TimePingServer uses as its liveness test.
            if (clientForHeartBeatTimers != null && clientForHeartBeatTimers.Ping())
            {
                return true;
            }
            return false;
        }

        /// <summary>
        /// 连接服务器端
        /// </summary>
        /// <param name="handle"></param>
        /// <param name="host"></param>
        /// <param name="port"></param>
        public void ConnectToServer(IWebSocketHandle handle, string host, int port)
        {
            // Only an Open heartbeat client stops a new connection; a heartbeat client in any
            // other state lets the call go on.
            if (clientForHeartBeatTimers != null && clientForHeartBeatTimers.ReadyState == WebSocketState.Open)
            {
                _logger.Info($"==ignore this server connect for client state is {clientForHeartBeatTimers.ReadyState}");
                return;
            }
                // Handle and role are stored before the host is parsed, so they stay set even when
                // parsing throws and the catch only logs.
                coreHandle = handle;
            _EmDir = EmDir.ClientAsReceive;
            try
            {
                hostip = host;

                // The host must be a literal IP address; a hostname makes Parse throw a
                // FormatException, which ends in the catch below.
                System.Net.IPAddress address = System.Net.IPAddress.Parse(host);
                IPEndPoint ipe = new IPEndPoint(address, port);

                bool bval = false;

                lock (this.websocketClients)
                {
                    // A new connection is wanted when there is no entry for the host or the stored
                    // one is not alive.
                    bval = !websocketClients.ContainsKey(hostip)
                    || !websocketClients[hostip].IsAlive;
                }
                if (bval)
                {
                    WebSocket client = null;
                    lock (this.websocketClients)
                    {
                        // Re-checked under a second lock: any existing entry, alive or not,
                        // returns here, so a dead entry blocks reconnection until Ws_OnClose or
                        // Ws_OnError removes it.
                        if (websocketClients.ContainsKey(host))
                        {
                            _logger.Info($"Websocket already connected to :{host} {websocketClients[host].GetHashCode()}");
                            return;

                        }
                        {
                            {
                                // Handlers are attached before the entry is stored and before
                                // Connect, so open, error and close events from the handshake
                                // reach this class.
                                client = new WebSocket($"wss://{host}:{port}/websocket");
                                _logger.Info($"Websocket connect to :{host} {port} {client.GetHashCode()} totalCount:{websocketClients.Count}");
                                client.OnMessage += ws_OnMsg;
                                client.OnOpen += Ws_OnOpen;
                                client.OnError += Ws_OnError;
                                client.OnClose += Ws_OnClose;
                                websocketClients.Add(host, client);
                            }
                        }
                    }


                    if (client != null)
                    {
                        // Connect runs after the lock is released, so the blocking handshake does
                        // not hold the dictionary lock that Ws_OnClose and Ws_OnError take.
                        client.Connect();
                    }                    
                }
            }
            catch (Exception e)
            {
                _logger.Error(e);
            }
        }

        public void RemoveAllClients(bool ifNeedToDisposeGatt)
        {
            // Client-role teardown inside a single try: an exception in any step skips the
            // remaining steps and is only logged.
            try{          
            _logger.Info($"RemoveAllClients");
            if (ifNeedToDisposeGatt)
            {
                // GATT disposal happens only when the caller asks for it; the close, error and
                // ping-failure paths all pass true.
                GattExplorer.Instance.DisposeGattService();
            }

            lock (websocketClients)
            {
                if(websocketClients != null)
                {
                    _logger.Info($"clear websocket client");
                    // Unlike ClearAllClients, entries are dropped without being closed; only the
                    // heartbeat client is closed and set to null.
                    websocketClients.Clear();
                }

                if (clientForHeartBeatTimers != null)
                {
                    _logger.Info($"clear clientForHeartBeatTimers");
                    clientForHeartBeatTimers.Close();
                    clientForHeartBeatTimers = null;

                }
            }


            // Disposes every device in the Wi-Fi Direct hotspot's connected list, ending those
            // peer connections at the device level.
            List<WiFiDirectDevice> connectedDevices = ZalreFen.League.LegacyAp.LegacyAp.Instance.wiFiDirectHotspotManager_.ConnectedDevices;
                foreach (var connectedDevice in connectedDevices)
                {
                    _logger.Info($"===connectedDevice === " + connectedDevice + " , " + connectedDevice.ConnectionStatus+ connectedDevice.DeviceId);
                    connectedDevice.Dispose();

                }
            }catch(Exception e1)
            {
                _logger.Error("RemoveAllClients: " + e1.Message);
            }
        }

        private void Ws_OnClose(object sender, CloseEventArgs e)
        {
            WebSocket ws = (WebSocket)sender;

            // Handles the closing of any client connection, including ones that are not the
            // heartbeat connection.
            _logger.Info($"Ws_OnClose .. host:{ws.Url.Host} {ws.Url.Port} {ws.GetHashCode()} ..{e.Code} {e.Reason} {e.WasClean}");
            lock (websocketClients)
            {
                // Entries are keyed by the host string given to ConnectToServer, so removal by
                // Url.Host matches only when both are the same text.
                if (websocketClients.ContainsKey(ws.Url.Host))
                {
                    _logger.Info($"Ws_OnClose ....{ws.Url.Host} isAlive:{websocketClients[ws.Url.Host].IsAlive} client:{websocketClients[ws.Url.Host].GetHashCode()} this:{sender.GetHashCode()}");
                    websocketClients.Remove(ws.Url.Host);
                }
            }

            // While isMqttError is set, the heartbeat and NeedToReconnectByPing checks are skipped
            // and the failure UI is shown directly.
            if (isMqttError)
            {
                PingTimerStop();
                TransStateHolder.Instance.WorkState = EmWorkState.Receiving_WebSocketFailed;
                if (SearchDeviceWindow.GetInstance().GetSelectedShareEndUser() != null)
                {
                    SearchDeviceWindow.GetInstance().GetSelectedShareEndUser().UserState = EmUserUIState.Destroy;
                }
                _logger.Info($"Ws_OnClose ByPing Inside@@@@{NeedToReconnectByPing}");
                Application.Current.Dispatcher.BeginInvoke(new Action(() =>
                {
                    AppManager.Instance.SearchDevicesWindowPop(1, 0);
                }));
            }
            else
            {
                // Only losing the heartbeat connection leads to teardown; closing any other client
                // only removes its entry.
                if (ws != clientForHeartBeatTimers)
                {
                    _logger.Info("Ws_Onclose_  client != clientForHeartBeatTimers");
                }
                else
                {
                    // The first of the close, error and ping-failure paths to get here clears the
                    // flag and goes on; later ones see false and return.
                    lock (_ConnectLock)
                    {
                        PingTimerStop();
                        if (!NeedToReconnectByPing)
                        {
                            _logger.Info($"TryToReconnectAfterPing .. NeedToReconnectByPing:{NeedToReconnectByPing}");
                            return;
                        }
                        else
                        {
                            NeedToReconnectByPing = false;
                        }
                    }

                    // Once this path owns the teardown, the MQTT client is disposed whatever the
                    // work state is.
                    MyServer.GetInstance().DisposeMQTTClient();

                    // The failure UI appears only if the connection had reached
                    // Receiving_WebSocketOk and no deliberate disconnect was flagged.
                    if (TransStateHolder.Instance.WorkState == EmWorkState.Receiving_WebSocketOk && !TransManager.Instance.isDisConnect)
                    {
                        TransStateHolder.Instance.WorkState = EmWorkState.Receiving_WebSocketFailed;
                        if (SearchDeviceWindow.GetInstance().GetSelectedShareEndUser() != null)
                        {
                            SearchDeviceWindow.GetInstance().GetSelectedShareEndUser().UserState = EmUserUIState.Destroy;
                        }
                        _logger.Info($"Ws_closeByPing Inside@@@@{NeedToReconnectByPing}");
                        RemoveAllClients(true);
                        Application.Current.Dispatcher.BeginInvoke(new Action(() =>
                        {
                            AppManager.Instance.SearchDevicesWindowPop(1, 0);
                        }));
                    }

                    // Reset after each handled heartbeat close, so the next unexpected close
                    // counts as a failure; the early return above skips this.
                    TransManager.Instance.isDisConnect = false;
                }
            }
        }

        private void Ws_OnError(object sender, WebSocketSharp.ErrorEventArgs e)
        {
            WebSocket ws = (WebSocket)sender;
            _logger.Error($"Ws_OnError  host:{ws.Url.Host}  {e.Message} ");

            _logger.Error($"Ws_OnError  isMqttError:{isMqttError} ");
            // Mirrors Ws_OnClose with the condition reversed: when isMqttError is set the error is
            // only logged. Unlike the close path, isDisConnect is not reset here.
            if (!isMqttError)
            {
                lock (websocketClients)
                {
                    if (websocketClients.ContainsKey(ws.Url.Host))
                    {
                        _logger.Info($"Ws_OnError ....{ws.Url.Host} isAlive:{websocketClients[ws.Url.Host].IsAlive} client:{websocketClients[ws.Url.Host].GetHashCode()} this:{sender.GetHashCode()}");
                        websocketClients.Remove(ws.Url.Host);
                    }
                }

                _logger.Info($"Ws_OnError .. host:{ws.Url.Host} ping host:{clientForHeartBeatTimers.Url.Host} curHost:{Wifi.DiscoveryWrapper.GetInstance().HostIP} WorkState:{TransStateHolder.Instance.WorkState} isDisCon:{TransManager.Instance.isDisConnect}");
                if (ws != clientForHeartBeatTimers)
                {
                    _logger.Info("Ws_Onerror_  client != clientForHeartBeatTimers");
                }
                else
                {
                    lock (_ConnectLock)
                    {
                        PingTimerStop();
                        if (!NeedToReconnectByPing)
                        {
                            _logger.Info($"TryToReconnectAfterPing .. NeedToReconnectByPing:{NeedToReconnectByPing}");
                            return;
                        }
                        else
                        {
                            NeedToReconnectByPing = false;
                        }
                    }

                    MyServer.GetInstance().DisposeMQTTClient();

                    if (!TransManager.Instance.isDisConnect && TransStateHolder.Instance.WorkState == EmWorkState.Receiving_WebSocketOk)
                    {
                        TransStateHolder.Instance.WorkState = EmWorkState.Receiving_WebSocketFailed;
                        if (SearchDeviceWindow.GetInstance().GetSelectedShareEndUser() != null)
                        {
                            SearchDeviceWindow.GetInstance().GetSelectedShareEndUser().UserState = EmUserUIState.Destroy;
                        }
                        _logger.Info($"Ws_OnError ByPing Inside@@@@{NeedToReconnectByPing}");
                        RemoveAllClients(true);
                        Application.Current.Dispatcher.BeginInvoke(new Action(() =>
                        {
                            AppManager.Instance.SearchDevicesWindowPop(1, 0);
                        }));
                    }
                }
            }
        }

        /// <summary>
        /// Chosen by ws_OnMsg on the first negotiation frame; it is the target of client-role
        /// SendMessage and of the pings, and the only connection whose loss triggers teardown.
        /// </summary>
        public WebSocket clientForHeartBeatTimers = null;

        /// <summary>
        /// Set to 1 by each TimePingServer tick and back to 0 by PingTimerStop.
        /// </summary>
        public int intPingTimer = 0;


        /// <summary>
        /// Marks a ping in progress; System.Timers.Timer can raise Elapsed again on another thread
        /// while the previous ping is still blocked.
        /// </summary>
        public  bool TimerPingServerRunning = false;


        /// <summary>
        /// Starts true and is cleared by the first failure path that takes the teardown, so the
        /// teardown runs once.
        /// </summary>
        public bool NeedToReconnectByPing = true;


        /// <summary>
        /// Detaches the close and error handlers from the heartbeat client, so the Close done later
        /// by RemoveAllClients does not run the Ws_OnClose teardown a second time, then does the
        /// one-shot teardown.
        /// </summary>
        private void TryToReconnectAfterPing()
        {
            _logger.Info($"TryToReconnectAfterPing .. ping host:{clientForHeartBeatTimers.Url.Host}");
            _logger.Info($"TryToReconnectAfterPing ..ping host:{clientForHeartBeatTimers.Url.Host}  curHost:{Wifi.DiscoveryWrapper.GetInstance().HostIP} WorkState:{TransStateHolder.Instance.WorkState} isDisCon:{TransManager.Instance.isDisConnect}");

            {
                // Removal works with a new delegate because delegates compare equal when target
                // and method match.
                clientForHeartBeatTimers.OnClose -= new EventHandler<CloseEventArgs>(Ws_OnClose);
                clientForHeartBeatTimers.OnError -= new EventHandler<WebSocketSharp.ErrorEventArgs>(Ws_OnError);
            }

            lock (_ConnectLock)
            {
                if (!NeedToReconnectByPing)
                {
                    _logger.Info($"TryToReconnectAfterPing .. NeedToReconnectByPing:{NeedToReconnectByPing}");
                    return;
                }
                MyServer.GetInstance().DisposeMQTTClient();
                NeedToReconnectByPing = false;
            }

            // Unlike the close and error paths, the failure UI depends on a selected user whose
            // state is not Ready rather than on the work state.
            if (!TransManager.Instance.isDisConnect && SearchDeviceWindow.GetInstance().GetSelectedShareEndUser() != null && SearchDeviceWindow.GetInstance().GetSelectedShareEndUser().UserState != Communication.Model.EmUserUIState.Ready)
            {
                TransStateHolder.Instance.WorkState = EmWorkState.Receiving_WebSocketFailed;
                if (SearchDeviceWindow.GetInstance().GetSelectedShareEndUser() != null)
                {
                    SearchDeviceWindow.GetInstance().GetSelectedShareEndUser().UserState = EmUserUIState.Destroy;
                }
                _logger.Info($"NeedToReconnectByPing Inside@@@@{NeedToReconnectByPing}");
                RemoveAllClients(true);
                Application.Current.Dispatcher.BeginInvoke(new Action(() =>
                {
                    AppManager.Instance.SearchDevicesWindowPop(1, 0);
                }));
            }
        }
        /// <summary>
        /// 当达到指定时间时进行相应指定操作
        /// </summary>
        /// <param name="source"></param>
        /// <param name="e"></param>
        public void TimePingServer(object source, ElapsedEventArgs e)
        {
            // A tick that finds the previous ping still running is treated as a hung connection,
            // and the same teardown runs as for a failed ping.
            if (!TimerPingServerRunning)
            {
                TimerPingServerRunning = true;
                intPingTimer = 1;
                // Ping blocks while waiting for the pong; a wait longer than the 4000 ms interval
                // lets the next tick arrive while the flag is still set.
                bool bping = Instance.PingServerContinuous();
                if (!bping)
                {           
                    // The timer is stopped before teardown, so no new ticks are raised while the
                    // connection is torn down.
                    PingTimerStop();
                    TimerPingServerRunning = false;
                    MyServer.GetInstance().DisplayMessage("lst ping失败断开@");
                    _logger.Info($"lst ping失败@ {clientForHeartBeatTimers.Url.Host}");
                    TryToReconnectAfterPing();
                }
                else
                    TimerPingServerRunning = false;
            }
            else
            {
                PingTimerStop();
                TimerPingServerRunning = false;
                MyServer.GetInstance().DisplayMessage("lst ping still running 失败@");
                _logger.Info($"lst ping still running@ {clientForHeartBeatTimers.Url.Host}");
                TryToReconnectAfterPing();
            }
        }
        /// <summary>
        /// Only records the connection; it attaches no handlers and starts no timer, so
        /// PingTimerStart is a separate call.
        /// </summary>
        public void InitHearBeatPing(WebSocket client)
        {
            clientForHeartBeatTimers = client;
        }

        public void PingTimerStart()
        {
            // Stopping first keeps a restart from leaving two timers raising TimePingServer; the
            // old timer is replaced but not disposed.
            PingTimerStop();
            pingtimer = new System.Timers.Timer();
            // With the default AutoReset the timer repeats every 4000 ms until stopped.
            pingtimer.Interval = 4000;
            pingtimer.Elapsed += new ElapsedEventHandler(TimePingServer); //设置指定时间时所要调用的方法
            pingtimer.Start();
            // Reads clientForHeartBeatTimers.Url, so the heartbeat client must be set before the
            // timer starts.
            _logger.Info($"lst pingtimer start@{clientForHeartBeatTimers.Url.Host}");
        }

        public void PingTimerStop()
        {
            // A null timer is allowed; the counter is reset either way.
            if (pingtimer != null)
            {
                pingtimer.Stop();

                _logger.Info($"lst pingtimer stop");
            }

            intPingTimer = 0;
        }

        public string GetCurrentHost()
        {
            // Returns an empty string when there is no live heartbeat client.
            if (IsCurrentHostAlive())
            {
                return clientForHeartBeatTimers.Url.Host;
            }

            return "";
        }

        public bool IsCurrentHostAlive()
        {
            return clientForHeartBeatTimers != null && clientForHeartBeatTimers.IsAlive;
        }

        private void Ws_OnOpen(object sender, EventArgs e)
        {

            // Only clears the MQTT error flag and logs; the move to Receiving_WebSocketOk waits
            // for the negotiation frame in ws_OnMsg.
            isMqttError = false;
            WebSocket ws = (WebSocket)sender;
            _logger.Info($"Ws_OnOpen ... host:{ws.Url.Host} ..{ws.ReadyState} current state {TransStateHolder.Instance.WorkState} sender:{sender.GetHashCode()}");
            if (TransStateHolder.Instance.WorkState == EmWorkState.Receiving_WebSocketOk) {
                _logger.Info($"Ws_OnOpen multi-instance ... host:{ws.Url.Host} ..{ws.ReadyState} current state {TransStateHolder.Instance.WorkState} sender:{sender.GetHashCode()}");
            }
        }

        private void ws_OnMsg(object sender, MessageEventArgs arg)
        {
            try
            {
                WebSocket ws = (WebSocket)sender;
                _logger.Info($"ws_OnMsg host:{ws.Url.Host}:{arg.Data}");

                // With no work state active, incoming frames are not handled and the connection is
                // closed.
                if(TransStateHolder.Instance.WorkState == EmWorkState.None)
                {
                    _logger.Info($"ws_OnMsg EmWorkState.None close client Close !!!!!");
                    ws.Close();
                    return;
                }

                // Only JSON control frames carry type and action; text-protocol frames
                // ("action:..." / "ack:...") go straight to Client_OnMessage.
                JObject json = null;
                int type = -1;
                int action = -1;
                // type and action stay -1 for non-JSON frames, which skips the negotiation block.
                // A JSON frame without an integer "type" or "action" throws into the catch.
                if (arg.Data.StartsWith("{"))
                {
                    json = JObject.Parse(arg.Data);
                    type = json["type"].Value<int>();
                    action = json["action"].Value<int>();
                }

                // The first type 0, action 0 frame sets up the heartbeat connection, the discovery
                // host, the MQTT client with its retry count reset, the state and the event. A
                // repeat while already Receiving_WebSocketOk returns without reaching coreHandle.
                if (action == 0 && type == 0)
                {
                    if (TransStateHolder.Instance.WorkState != EmWorkState.Receiving_WebSocketOk)
                    {
                        _logger.Info($"====收到协商请求 workstate {TransStateHolder.Instance.WorkState}");
                        Instance.InitHearBeatPing(ws);
                        ZalreFen.League.Wifi.DiscoveryWrapper.GetInstance().HostIP = ws.Url.Host;
                        MyServer.GetInstance().retryNum = 0;
                        MyServer.GetInstance().InitMQTTClient();
                        TransStateHolder.Instance.WorkState = EmWorkState.Receiving_WebSocketOk;                                                          
                        _logger.Info($"Ws_OnOpen .. host:{ws.Url.Host} ..{ws.ReadyState} sender:{sender.GetHashCode()}");
                        OnDeviceFoundChanged?.Invoke(EmWorkState.Receiving_WebSocketOk);
                    }
                    else {
                        _logger.Info($"====重复收到协商请求 workstate {TransStateHolder.Instance.WorkState}");                        
                        return;
                    }
                }

                // All other frames, and the first negotiation frame, go to the client handler; an
                // empty reply ends handling.
                var strSend = coreHandle.Client_OnMessage(arg.Data);
                if (!string.IsNullOrEmpty(strSend))
                {
                    if (ws.ReadyState == WebSocketState.Open)
                    {
                        // The reply is sent first. When it is JSON naming a WifiDirect
                        // Send_NegotiationReq and the current user is sending, a GATT connect
                        // request for its uuid follows as a second frame; uuid is null when the
                        // reply has none.
                        ws.SendAsync(strSend, null);
                        if (!strSend.StartsWith("{"))
                            return;
                        json = JObject.Parse(strSend);
                        type = json["type"].Value<int>();
                        action = json["action"].Value<int>();
                        string uuid = null;
                        if (json["uuid"] != null)
                        {
                            uuid = json["uuid"].Value<string>();
                        }
                        if (action == (int)EmHandling.Send_NegotiationReq && type == (int)EmDataType.WifiDirect && TransManager.Instance.CurrentUser.EmTransDirType == EmTransDir.Send)
                        {
                            var strms = TransManager.Instance.RequestGattConnect(uuid);
                            ws.SendAsync(strms, null);
                        }
                    }
                }
            }
            catch (Exception e)
            {
                _logger.Error(e);
            }
        }
        private static bool ValidateServerCertificate(object sender, X509Certificate certificate, System.Security.Cryptography.X509Certificates.X509Chain chain, System.Net.Security.SslPolicyErrors sslPolicyErrors)
        {
            return true;
        }

        public bool RemoteCertificateValidationCallback1(object sender, X509Certificate certificate, System.Security.Cryptography.X509Certificates.X509Chain chain, System.Net.Security.SslPolicyErrors sslPolicyErrors)
        {
            _logger.Info($"RemoteCertificateValidationCallback1 true");
            return true;
        }

        /// <summary>
        /// Resolves root and request to full paths and requires the request to stay under the root;
        /// a separator is appended so root "C:\srv\" does not match "C:\srvx\a". Example: "/../x"
        /// resolves outside the root and returns false.
        /// </summary>
        private static bool IsWithinDocumentRoot(string rootPath, string requestPath)
        {
            try
            {
                string root = Path.GetFullPath(string.IsNullOrEmpty(rootPath) ? "." : rootPath);
                if (!root.EndsWith(Path.DirectorySeparatorChar.ToString()))
                    root += Path.DirectorySeparatorChar;
                string child = requestPath.StartsWith("/") ? requestPath.Substring(1) : requestPath;
                // A rooted child would replace the root in Path.Combine, so it is refused
                // outright.
                if (Path.IsPathRooted(child))
                    return false;
                string full = Path.GetFullPath(Path.Combine(root, child));
                return full.StartsWith(root, StringComparison.OrdinalIgnoreCase);
            }
            catch (Exception)
            {
                // Any resolution failure, such as invalid path characters, counts as outside the
                // root.
                return false;
            }
        }

        internal void ServerStop()
        {
            // The flag is cleared even when no server exists; setting httpserver to null makes the
            // next ServerStart build a new one.
            IsServerRunning = false;
            if (httpserver != null) { 
                httpserver.Stop();
                httpserver = null;
            }
        }

        public void ServerStart(IWebSocketHandle handle)
        {
            _logger.Info("WebSocket ServerStart");

            // While running, a repeated call returns before the handle or the role is replaced.
            if (IsServerRunning) return;
            _EmDir = EmDir.ServerAsSend;
            coreHandle = handle;


            // Binds every IPv4 interface on Port; the secure flag makes the server speak HTTPS and
            // WSS using the certificate from ServerCertificate.Load.
            httpserver = new HttpServer(System.Net.IPAddress.Parse("0.0.0.0"), Port, true);
            RemoteCertificateValidationCallback remoteCertificateValidationCallback = new RemoteCertificateValidationCallback(RemoteCertificateValidationCallback1);
            httpserver.SslConfiguration.ServerCertificate = ServerCertificate.Load();
            httpserver.SslConfiguration.ClientCertificateRequired = false;
            httpserver.SslConfiguration.CheckCertificateRevocation = false;
            httpserver.SslConfiguration.ClientCertificateValidationCallback += remoteCertificateValidationCallback;

            httpserver.Log.Level = WebSocketSharp.LogLevel.Trace;
            // Relative to the process working directory, which is also the root
            // IsWithinDocumentRoot resolves.
            httpserver.DocumentRootPath = ".\\";
            httpserver.OnConnect += (sender, e) =>
            {

                _logger.Info($"http server on connect");
            };

            httpserver.OnGet += (sender, e) =>
            {
                var req = e.Request;
                var res = e.Response;

                _logger.Info("https url: " + req.RawUrl);

                string path = req.RawUrl;
                // A request for "/" serves index.html.
                if (path == "/")
                    path += "index.html";

                byte[] contents;
                // Thumbnail and download match anywhere in the raw URL, are served from coreHandle
                // rather than from disk, and come before the document-root check; taskId is null
                // when the query lacks it.
                if (path.Contains("thumbnail"))
                {
                    string taskId = e.Request.QueryString["taskId"];
                    res.ContentType = "image/png";
                    var buf = coreHandle.GetThumbById(taskId);
                    res.ContentLength64 = buf.Length;
                    res.Close(buf, true);
                    return;
                }
                else if (path.Contains("download"))
                {
                    string taskId = e.Request.QueryString["taskId"];
                    res.ContentType = "application/zip";
                    byte[] buf;
                    var fpath = coreHandle.GetZipFilePathById(taskId);
                    // The whole zip is read into memory before it is written out.
                    buf = File.ReadAllBytes(fpath);
                    res.ContentLength64 = buf.Length;
                    res.Close(buf, true);
                    return;
                }

                // Disk files are served only after the path check and the read both succeed;
                // otherwise the response is a 404.
                if (!IsWithinDocumentRoot(httpserver.DocumentRootPath, path))
                {
                    res.StatusCode = (int)System.Net.HttpStatusCode.NotFound;
                    return;
                }

                if (!e.TryReadFile(path, out contents))
                {
                    res.StatusCode = (int)System.Net.HttpStatusCode.NotFound;
                    return;
                }

                // Only .html and .js get an explicit content type and UTF-8 encoding; other files
                // are sent without one being set here.
                if (path.EndsWith(".html"))
                {
                    res.ContentType = "text/html";
                    res.ContentEncoding = Encoding.UTF8;
                }
                else if (path.EndsWith(".js"))
                {
                    res.ContentType = "application/javascript";
                    res.ContentEncoding = Encoding.UTF8;
                }

                res.ContentLength64 = contents.Length;
                res.Close(contents, true);
            };
            // The service must be registered before Start; "/websocket" is the path the client
            // role connects to.
            httpserver.AddWebSocketService<wsServiceHost>("/websocket");
            httpserver.Start();
            // Set only once Start has returned, so a failed start leaves the server marked as not
            // running.
            IsServerRunning = true;
            _logger.Info("Server start over");
        }
    }



}
