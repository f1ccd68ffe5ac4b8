/*
 * Finds a Wi-Fi Direct peer whose device Id ends with a chosen address, connects to it at layer 2,
 * and reports the remote and local IP addresses through ConnectedServer. StartConnect stores the
 * target and starts a DeviceWatcher. Each Added event goes to NewDeviceFound2, which filters by Id
 * suffix and remembers the first match in _discoveredDevice. It then either checks an existing
 * link with a ping or runs ConnectToNewDevice3, TimesConnectDevice4 and InnerConnect5, which pair
 * and open the device with retries. The conn_state flag and _discoveredDevice are shared by these
 * paths, and the watcher is restarted after enumeration completes or stops until a target is found
 * or TransStateHolder's WorkState becomes None.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using Windows.Devices.Enumeration;
using Windows.Devices.WiFiDirect;
using Windows.Foundation;
using Windows.Networking.Sockets;
using System.Threading;
using Windows.Storage.Streams;
using Communication.Model;
using Communication.Wifi;
using ZalreFen.League;
using System.Threading.Tasks;
using Windows.Networking;
using NLog;
using Windows.Networking.Connectivity;

namespace ZalreFen.League.Wifi
{
    /// <summary>
    /// Reached through GetInstance only, because the constructor is private, so every caller shares
    /// one watcher, one remembered device and one set of events.
    /// </summary>
    public class DiscoveryWrapper
    {
        private static NLog.Logger _logger = LogManager.GetCurrentClassLogger();

        /// <summary>
        /// Created in StartWatcher or DoWatcherStart with the five handlers below attached;
        /// DoWatcherStart may replace it with a new watcher, and ResetWatcher clears it.
        /// </summary>
        DeviceWatcher _deviceWatcher;
        WiFiDirectAdvertisementPublisher _publisher;

        /// <summary>
        /// Compared as a case-insensitive suffix of DeviceInformation.Id, so it must be set
        /// (StartConnect does this) before any Added event arrives; a null value makes EndsWith
        /// throw.
        /// </summary>
        private string _targetWifiAddr;

        public readonly object Lock;

        /// <summary>
        /// Tracks the advertisement publisher's state as reported by OnAdvertisementStatusChanged;
        /// it is only read in a log message.
        /// </summary>
        private Boolean _active;
        /// <summary>
        /// Created on the first GetInstance call and returned by every later call.
        /// </summary>
        private static DiscoveryWrapper _instance;

        public delegate void NotificationHandler(string message);

        public delegate void PairingHandler(DevicePairingRequestedEventArgs args);

        public delegate void DeviceListChangedHandler(
                DeviceInformation deviceInfo);

        public delegate void DeviceUpdatedHandler(
            DeviceInformationUpdate deviceInfoUpdate);

        public delegate void DeviceClearHandler();

        public delegate void DiscoveredDeviceConnectHandler(ConnectedDevice device);

        public delegate void DiscoveredDeviceDisconnectHandler(
            WiFiDirectDevice wfdDevice);

        /// <summary>
        /// Every event below is raised with ?.Invoke, so raising it with no subscriber does
        /// nothing.
        /// </summary>
        public event NotificationHandler NotificationEvent;
        public event PairingHandler PairingEvent;
        public event DeviceListChangedHandler OnDeviceAddedEvent;
        public event DeviceUpdatedHandler OnDeviceRemovedEvent;
        public event DeviceUpdatedHandler OnDeviceUpdatedEvent;
        public event DeviceClearHandler OnDeviceClearEvent;

        /// <summary>
        /// Receives the device Id each time _discoveredDevice is set to a newly found target.
        /// </summary>
        public event Action<String> OnTargetDeviceFound;
        /// <summary>
        /// Forwarded from the ConnectionStatusChanged handler that InnerConnect5 attaches to each
        /// opened WiFiDirectDevice.
        /// </summary>
        public event Action<WiFiDirectDevice> OnDevicesConnectionStatusChanged;


        /// <summary>
        /// 0 means no connection attempt is running and 1 means NewDeviceFound2 is inside one; it
        /// goes back to 0 on each exit of that method and whenever the watcher is started again.
        /// OnEnumerationCompleted reads 0 as "target not found".
        /// </summary>
        private int conn_state = 0;

        /// <summary>
        /// The target is stored before the watcher starts because the watcher's Added events are
        /// matched against it.
        /// </summary>
        public void StartConnect(String phoneMac)
        {
            setTargetWifiAddr(phoneMac);
            StartWatcher(WiFiDirectDeviceSelectorType.AssociationEndpoint);
        }

        /// <summary>
        /// Raised with WifiResult(true) and the addresses of the first endpoint pair on success, or
        /// with WifiResult(false) when the retry loop gives up.
        /// </summary>
        public event Action<WifiResult> ConnectedServer;
        private DiscoveredDevice _discoveredDevice;
        /// <summary>
        /// Set on each success in ConnectToNewDevice3; the already-connected path in
        /// NewDeviceFound2 reports addresses without changing it.
        /// </summary>
        public string HostIP;

        public string GetHostIP()
        {
            return HostIP;
        }

        static public DiscoveryWrapper GetInstance()
        {
            if (_instance == null)
                _instance = new DiscoveryWrapper();
            return _instance;
        }

        /// <summary>
        /// Subscribes to the publisher's status changes and starts with conn_state at 0 (idle).
        /// </summary>
        private DiscoveryWrapper()
        {
            _publisher = new WiFiDirectAdvertisementPublisher();
            Lock = new object();

            conn_state = 0;

            _publisher.StatusChanged += OnAdvertisementStatusChanged;
        }

        /// <summary>
        /// Started sets _active, Stopped and Aborted clear it, and any other status leaves it
        /// unchanged; for Aborted, only the radio-off and resource-in-use errors get their own log
        /// line.
        /// </summary>
        private void OnAdvertisementStatusChanged(WiFiDirectAdvertisementPublisher sender,
            WiFiDirectAdvertisementPublisherStatusChangedEventArgs args)
        {
            _logger.Info($" OnAdvertisementStatusChanged================>>{args.Status} {_active}");

            if (args.Status == WiFiDirectAdvertisementPublisherStatus.Started)
            {
                _active = true;
            }
            else if (args.Status == WiFiDirectAdvertisementPublisherStatus.Stopped)
            {
                _active = false;
            }
            else if (args.Status == WiFiDirectAdvertisementPublisherStatus.Aborted)
            {
                _logger.Info($" {args.Error}================>>Aborted.");
                _active = false;

                if (args.Error == WiFiDirectError.RadioNotAvailable)
                {
                    _logger.Info(" The radio was turned off.");
                }
                else if (args.Error == WiFiDirectError.ResourceInUse)
                {
                    _logger.Info(
                        "The stack couldn't accept any additional IEs.  Need to turn off any other applications which could be advertising.");
                }
            }
        }

        public void setTargetWifiAddr(string targetWifiAddr)
        {
            _targetWifiAddr = targetWifiAddr;
        }

        /// <summary>
        /// Tries InnerConnect5 up to 20 times and returns the first non-null device. Thread.Sleep
        /// blocks for one second after every failed try, so when all 20 fail the caller waits at
        /// least 20 seconds plus the pairing and open time of each try before getting null.
        /// </summary>
        public async Task<WiFiDirectDevice> TimesConnectDevice4(DiscoveredDevice device)
        {
            int retryTimes = 20;
            for (int i = 0; i < retryTimes; i++)
            {
                _logger.Info($"TimesConnectDevice4 retryTimes {i} ========");
                var wfdDevice = await InnerConnect5(device);
                _logger.Info($"TimesConnectDevice4 wfdDevice:{wfdDevice}");
                if (wfdDevice != null)
                {
                    return wfdDevice;
                }

                Thread.Sleep(1000);
            }

            return null;
        }

        /// <summary>
        /// Every device the watcher reports is forwarded to subscribers, and only then filtered by
        /// NewDeviceFound2. That method is async void, so this handler returns before any
        /// connection work finishes.
        /// </summary>
        private void OnDeviceAdded(DeviceWatcher deviceWatcher, DeviceInformation deviceInfo)
        {
            OnDeviceAddedEvent?.Invoke(deviceInfo);
            NewDeviceFound2(deviceInfo);
        }


        /// <summary>
        /// Returns true only after ConnectedServer has been raised with a successful result. It
        /// first asks for the current state of the remembered device, replaces that device if
        /// deviceInfo is a different one, then connects through the retry loop or reuses an
        /// existing link.
        /// </summary>
        private async Task<bool> ConnectToNewDevice3(DeviceInformation deviceInfo)
        {
            WiFiDirectDevice dev = null;
            _logger.Info(
                $"ConnectToNewDevice3 _discoveredDevice:{_discoveredDevice}  deviceInfo:{deviceInfo} {deviceInfo.Id}");

            // dev stays null when nothing is remembered or when FromIdAsync throws, and a null dev
            // sends control to the retry loop below.
            if (_discoveredDevice != null)
            {
                Exception ex = null;
                try
                {
                    dev = await WiFiDirectDevice.FromIdAsync(_discoveredDevice.DeviceInfo.Id);
                }
                catch (Exception e)
                {
                    ex = e;
                    _logger.Info($"===>ConnectToNewDevice FromIdAsync {ex}");
                }

                if (dev != null)
                    _logger.Info($"===>查找当前用户的登录状态 {dev.ConnectionStatus} {dev}");
                else _logger.Info("dev is null");
            }


            //设备不一致或者断开重连。应该会有发现时已经连接的情况，需要处理
            if (_discoveredDevice == null || !_discoveredDevice.DeviceInfo.Id.Equals(deviceInfo.Id))
            {
                // Reached when nothing is remembered yet or when the remembered Id differs from
                // deviceInfo.Id.
                _logger.Info("===> _discoveredDevice Reset");
                // When the target changes and the old device is still connected, it is
                // disconnected first. The 3-second sleep gives the radio time to drop the link.
                if (_discoveredDevice != null && dev != null && dev.ConnectionStatus == WiFiDirectConnectionStatus.Connected)
                {
                    await DisConnectP2P();
                    Thread.Sleep(3000);
                }

                // From here on, _discoveredDevice is the device that TimesConnectDevice4 pairs and
                // opens.
                _discoveredDevice = new DiscoveredDevice(deviceInfo);
                OnTargetDeviceFound?.Invoke(deviceInfo.Id);
                _logger.Info($"create discover here:  {deviceInfo} OnTargetDeviceFound:{OnTargetDeviceFound}");
            }

            //连接设备
            if (dev == null || dev.ConnectionStatus == WiFiDirectConnectionStatus.Disconnected)
            {
                // This branch runs when dev is null or reports Disconnected. Both of its outcomes
                // return, so the reuse path below only sees a dev in some other status.
                Exception ex = null;
                try
                {
                    var wfdDevice = await TimesConnectDevice4(_discoveredDevice);
                    var disp = wfdDevice;
                    if (disp != null)
                    {
                        _logger.Info($"===>连接上新设备 {_discoveredDevice}");
                        // Only the first endpoint pair is used: its remote host name becomes
                        // HostIP and WifiResult.HostIP, and its local host name becomes
                        // WifiResult.LocalIP.
                        IReadOnlyList<EndpointPair> endpointPairs = disp.GetConnectionEndpointPairs();
                        HostName ipAddress = endpointPairs[0].RemoteHostName;
                        var HostLocalIP = endpointPairs[0].LocalHostName;
                        HostIP = ipAddress.ToString();
                        var wifiResult = new WifiResult(true);
                        wifiResult.HostIP = ipAddress.ToString();
                        wifiResult.LocalIP = HostLocalIP.ToString();

                        ConnectedServer?.Invoke(wifiResult);
                        return true;
                    }
                    else
                    {
                        _logger.Warn($"===>没有连接上新设备 {_discoveredDevice}");
                        ConnectedServer?.Invoke(new WifiResult(false));
                    }
                }
                catch (Exception e)
                {
                    ex = e;
                    _logger.Info($"===>ConnectToNewDevice {ex}");
                }

                // Reached after all retries failed (ConnectedServer already got a failure) or
                // after an exception, which is only logged.
                return false;
            }

            // dev reports a status other than Disconnected here, so the existing layer-2 link is
            // reused without pairing again.
            _logger.Info($"ConnectToNewDevice connected on L2 layer. {dev.ConnectionStatus}");
            try
            {
                var disp = dev;
                if (disp != null)
                {
                    _logger.Info($"===>连接上新设备2 {_discoveredDevice}");
                    IReadOnlyList<EndpointPair> endpointPairs = disp.GetConnectionEndpointPairs();
                    HostName ipAddress = endpointPairs[0].RemoteHostName;
                    var HostLocalIP = endpointPairs[0].LocalHostName;

                    var wifiResult = new WifiResult(true);
                    wifiResult.HostIP = ipAddress.ToString();
                    wifiResult.LocalIP = HostLocalIP.ToString();

                    HostIP = ipAddress.ToString();
                    ConnectedServer?.Invoke(wifiResult);
                    return true;
                }
                else
                {
                    _logger.Warn($"===>没有连接上新设备2 {_discoveredDevice}");
                    ConnectedServer?.Invoke(new WifiResult(false));
                }
            }
            catch (Exception e)
            {
                _logger.Info($"===>ConnectToNewDevice2 {e}");
            }

            return false;
        }

        /// <summary>
        /// Handles one watcher Added event; it also calls itself after a failed ping. Only the
        /// first device whose Id ends with the target is taken, and conn_state keeps a second call
        /// from starting a connection while one is running.
        /// </summary>
        private async void NewDeviceFound2(DeviceInformation deviceInfo)
        {
            // For example, with the target set to "AB12", Ids ending in "ab12" or "AB12" pass and
            // all others return at once.
            if (!deviceInfo.Id.EndsWith(_targetWifiAddr, StringComparison.CurrentCultureIgnoreCase))
            {
                return;
            }


            // Once a target is remembered, later matching events return here until
            // ResetTargetDevice or DisConnectP2P clears it.
            if (_discoveredDevice != null)
            {
                _logger.Info($"{_discoveredDevice} 已发现设备当前连接状态为 {conn_state}");
                return;
            }

            // The target is remembered and announced before the conn_state check, so it is
            // recorded even when an attempt is already running.
            _discoveredDevice = new DiscoveredDevice(deviceInfo);
            OnTargetDeviceFound?.Invoke(deviceInfo.Id);

            _logger.Info($"发现设备当前连接状态为 {conn_state}");
            if (conn_state == 1) //连接时拒绝再次连接
                return;


            try
            {
                _logger.Info("开始连接1?? " + deviceInfo.Id);
                // Set before the first await, so calls that run during the await see 1 and do not
                // start a second attempt.
                conn_state = 1;

                var dev = await WiFiDirectDevice.FromIdAsync(deviceInfo.Id);
                _logger.Info($"开始连接2 WiFi FromIdAsync: {dev} status:{dev.ConnectionStatus} _discoveredDevice:{_discoveredDevice}"); 
                // _discoveredDevice was set to this Id just before the await. This branch
                // therefore only runs if another path cleared or replaced it while FromIdAsync was
                // pending.
                if (_discoveredDevice == null || !_discoveredDevice.DeviceInfo.Id.Equals(deviceInfo.Id))
                {
                    if (dev.ConnectionStatus == WiFiDirectConnectionStatus.Connected)
                    {
                        _logger.Info($"重新连接to device");
                        await ConnectToNewDevice3(deviceInfo);
                    }

                    if (dev.ConnectionStatus == WiFiDirectConnectionStatus.Connected)
                    {
                        _discoveredDevice = new DiscoveredDevice(deviceInfo);
                    }
                }


                _logger.Info($"连接后的状态 {dev.ConnectionStatus}");
                // The peer is already linked at layer 2, so no pairing is done on this path.
                if (dev.ConnectionStatus == WiFiDirectConnectionStatus.Connected)
                {
                    _logger.Info($"===>已经是连接了设备 {_discoveredDevice} workstate:{TransStateHolder.Instance.WorkState}");
                    // In the two WebSocketOk states and in None, the link is left alone and the
                    // method only resets conn_state. In any other state, the peer is pinged on the
                    // phone port before success is reported.
                    if (TransStateHolder.Instance.WorkState != EmWorkState.Receiving_WebSocketOk
                        && TransStateHolder.Instance.WorkState != EmWorkState.Sending_WebSocketOk
                        && TransStateHolder.Instance.WorkState != EmWorkState.None)
                    {
                        try
                        {
                            IReadOnlyList<EndpointPair> endpointPairs = dev.GetConnectionEndpointPairs();
                            HostName ipAddress = endpointPairs[0].RemoteHostName;
                            var HostLocalIP = endpointPairs[0].LocalHostName;

                            var wifiResult = new WifiResult(true);
                            wifiResult.HostIP = ipAddress.ToString();
                            wifiResult.LocalIP = HostLocalIP.ToString();
                            // PingServer decides whether the existing link is usable. If it
                            // succeeds, subscribers get the addresses; if it fails, the link is
                            // torn down and discovery of this device starts over.
                            var ret = WebSocketPorter.Instance.PingServer(wifiResult.HostIP, TransManager.Instance.G_PhonePort);
                            if (ret)
                            {
                                ConnectedServer?.Invoke(wifiResult);
                            }
                            else
                            {
                                _logger.Info($"===>P2P已连接，尝试连接设备失败，断开P2P连接后重试");
                                // DisConnectP2P clears _discoveredDevice and conn_state is reset,
                                // so the recursive call gets past both early returns and connects
                                // afresh. Each failed ping repeats this cycle, and the recursive
                                // call is not awaited.
                                await DisConnectP2P();
                                await Task.Delay(1000);
                                conn_state = 0;
                                NewDeviceFound2(deviceInfo);
                                return;
                            }
                        }
                        catch (Exception ex)
                        {
                            // An exception from the endpoint lookup or the ping is only logged.
                            // The method then resets conn_state and returns without raising
                            // ConnectedServer.
                            _logger.Error(ex);
                        }
                    }
                    _logger.Info($"开始结束4");
                    conn_state = 0;
                    return;
                }
                else
                {
                    // A device that is not connected falls through to the full connection attempt
                    // below.
                    dev = null;
                }
            }
            catch (Exception e)
            {
                // A failed FromIdAsync also falls through to the full connection attempt.
                _logger.Info($"NewDeviceFound failed:{e}");
            }


            _logger.Info($"ConnectDevice:{deviceInfo.Id}{deviceInfo.Name}, _discoveredDevice:{_discoveredDevice}");

            // conn_state stays 1 for the whole retry loop, which can last 20 seconds or more.
            await ConnectToNewDevice3(deviceInfo);
            _logger.Info($"====!!! ConnectDevice:{deviceInfo.Id}{deviceInfo.Name}, _discoveredDevice:{_discoveredDevice}");
            _logger.Info($"开始结束2");
            conn_state = 0;
        }

        //移除
        private void OnDeviceRemoved(DeviceWatcher deviceWatcher, DeviceInformationUpdate deviceInfoUpdate)
        {
            // Removal is only forwarded and logged; _discoveredDevice is kept even when the
            // removed Id is the remembered device.
            OnDeviceRemovedEvent?.Invoke(deviceInfoUpdate);

            _logger.Info($"OnDeviceRemoved:{deviceInfoUpdate}{deviceInfoUpdate.Id}");
        }

        private void OnDeviceUpdated(DeviceWatcher deviceWatcher, DeviceInformationUpdate deviceInfoUpdate)
        {
            OnDeviceUpdatedEvent?.Invoke(deviceInfoUpdate);
        }

        /// <summary>
        /// Runs when the watcher has listed all devices present at start. With conn_state at 0, no
        /// attempt is running, so the target counts as not found; a Sending_WifiConnect work state
        /// then moves to Receiving_WifiRetry.
        /// </summary>
        private void OnEnumerationCompleted(DeviceWatcher deviceWatcher, object o)
        { 

            _logger.Info($"===>>League OnEnumerationCompleted======");
            if (conn_state == 0)
            {
                _logger.Error($"没有扫描到找到Mac地址 {_targetWifiAddr} 检查:清除已配对的wifi WorkState:{TransStateHolder.Instance.WorkState}");
                if (TransStateHolder.Instance.WorkState == EmWorkState.Sending_WifiConnect)
                {
                    TransStateHolder.Instance.WorkState = EmWorkState.Receiving_WifiRetry;
                }else if (TransStateHolder.Instance.WorkState == EmWorkState.Receiving_WebSocketOk)
                {
                    _logger.Info($"=======OnEnumerationCompleted not found target, but websocket is already ok====");

                }
            }

            // WorkState None means the connection has been given up, so a running watcher is
            // stopped. Any other state calls DoWatcherStart, which swaps in a fresh watcher if the
            // target is still missing.
            if (TransStateHolder.Instance.WorkState == EmWorkState.None)
            {
                _logger.Info($"=======OnEnumerationCompleted not found target, connection has been stopped====");
                if (_deviceWatcher != null &&
                    (_deviceWatcher.Status == DeviceWatcherStatus.Started ||
                     _deviceWatcher.Status == DeviceWatcherStatus.EnumerationCompleted))
                {
                    _deviceWatcher.Stop();
                }
            }
            else DoWatcherStart();//继续寻找
        }

        /// <summary>
        /// Restarts discovery after a stop unless the target has been found or WorkState is None.
        /// It checks and starts the watcher held in _deviceWatcher, which may be a newer one than
        /// the sender.
        /// </summary>
        private void OnWatcherStopped(DeviceWatcher deviceWatcher, object o)
        {
            _logger.Info($"==!!!!======>>OnWatcherStopped:{_discoveredDevice}{deviceWatcher.Status}");
            // A found target needs no restart, so this branch is empty.
            if (IsTargetDeviceFound())
            {
                 
            }else if (TransStateHolder.Instance.WorkState == EmWorkState.None)
            {
                _logger.Info("OnWatcherStopped == >_deviceWatcher 停止");
            }
            else if (
                ((_deviceWatcher.Status == DeviceWatcherStatus.Aborted) ||
                 (_deviceWatcher.Status == DeviceWatcherStatus.Created))
                || _deviceWatcher.Status == DeviceWatcherStatus.Stopped)
            {
                try
                {
                    _logger.Info("OnWatcherStopped == >_deviceWatcher 开始");
                    // The new scan starts with no attempt marked as running.
                    conn_state = 0;
                    _deviceWatcher.Start();
                }
                catch (Exception ec)
                {
                    _logger.Info($"DoWatcherStart failed. {ec}");
                }
            }
        }

        /// <summary>
        /// True only when a device is remembered and its Id still ends with the current target, so
        /// calling setTargetWifiAddr with a new address turns this false.
        /// </summary>
        public bool IsTargetDeviceFound()
        {
            return _discoveredDevice != null &&
                   _discoveredDevice.DeviceInfo.Id.EndsWith(_targetWifiAddr, StringComparison.CurrentCultureIgnoreCase);
        }

        private void StartPublisher()
        {
            _logger.Info($">>===== start advertisement...{_publisher.Status}");
        }

        private void StopPublisher()
        {
        }

        /// <summary>
        /// Drops both references without stopping the watcher, so the next StartWatcher builds a
        /// new watcher and attaches new handlers.
        /// </summary>
        public void ResetWatcher()
        {
            _discoveredDevice = null;
            _deviceWatcher = null;
        }

        /**
         * 开始查找确认上次配对的设备
         */
        public void StartWatcher(WiFiDirectDeviceSelectorType selectorType)
        {
            // The subscriber list is cleared and the remembered target is forgotten, so the first
            // matching Added event of this scan is treated as a new target.
            OnDeviceClearEvent?.Invoke();
            NotificationEvent?.Invoke($"==>Finding Wifi-Direct Target Devices...");
            _logger.Info($"Finding Devices...");
            ResetTargetDevice();

            // Only the first watcher uses the caller's selector type; DoWatcherStart recreates
            // watchers with AssociationEndpoint.
            string deviceSelector = WiFiDirectDevice.GetDeviceSelector(selectorType);
            _logger.Info($"Finding Devices... {deviceSelector}  {selectorType}");

            // DeviceWatcher.Stop does not finish at once. While the status is Stopping,
            // DoWatcherStart cannot start it and returns false, and OnWatcherStopped restarts it
            // once the Stopped event arrives.
            if (_deviceWatcher != null && _deviceWatcher.Status == DeviceWatcherStatus.Started)
            {
                //初始化过程中再次更新本机IP地址，导致该次查找无效。会存在第一次查找不出核对
                _deviceWatcher.Stop();
            }

            // An existing watcher is reused with the handlers it already has; a new one also asks
            // for the Wi-Fi Direct information-element property.
            if (_deviceWatcher == null)
            {
                _deviceWatcher =
                    DeviceInformation.CreateWatcher(deviceSelector,
                        new String[] { "System.Devices.WiFiDirect.InformationElements" });
                _deviceWatcher.Added += OnDeviceAdded;
                _deviceWatcher.Removed += OnDeviceRemoved;
                _deviceWatcher.Updated += OnDeviceUpdated;
                _deviceWatcher.EnumerationCompleted += OnEnumerationCompleted;
                _deviceWatcher.Stopped += OnWatcherStopped;
            }

            _logger.Info($"Init Device Watcher...{_deviceWatcher.Status}");
            if (_deviceWatcher.Status == DeviceWatcherStatus.EnumerationCompleted)
            {
                _deviceWatcher.Stop();
            }

            // One immediate retry is made; if it also returns false, the restart is left to
            // OnWatcherStopped.
            bool start = DoWatcherStart();
            if (!start) //还是无法启动，重试
            {
                _logger.Info("Retry to start Watcher...");
                DoWatcherStart();
            }
        }

        /// <summary>
        /// Returns true only when Start was called without throwing. A watcher that is Started,
        /// Stopping, or EnumerationCompleted with the target already found gives false.
        /// </summary>
        private bool DoWatcherStart()
        {
            if (_deviceWatcher == null)
            {
                return false;
            }

            _logger.Info($"_deviceWatcher {_deviceWatcher.Status}");
            // A watcher that finished enumerating cannot be started again without a stop, so when
            // no target was found it is replaced by a new AssociationEndpoint watcher. That
            // watcher is in Created status and is started below after a blocking one-second sleep.
            if ((_deviceWatcher.Status == DeviceWatcherStatus.EnumerationCompleted))
            {
                if (!IsTargetDeviceFound())
                {
                    String deviceSelector =
                        WiFiDirectDevice.GetDeviceSelector(WiFiDirectDeviceSelectorType.AssociationEndpoint);

                    if (_deviceWatcher != null)
                        _deviceWatcher.Stop();
                    _deviceWatcher =
                        DeviceInformation.CreateWatcher(deviceSelector,
                            new string[] { "System.Devices.WiFiDirect.InformationElements" });
                    _deviceWatcher.Added += OnDeviceAdded;
                    _deviceWatcher.Removed += OnDeviceRemoved;
                    _deviceWatcher.Updated += OnDeviceUpdated;
                    _deviceWatcher.EnumerationCompleted += OnEnumerationCompleted;
                    _deviceWatcher.Stopped += OnWatcherStopped;

                    Thread.Sleep(1000);
                }
            }

            if (_deviceWatcher.Status == DeviceWatcherStatus.Created ||
                _deviceWatcher.Status == DeviceWatcherStatus.Stopped || _deviceWatcher.Status == DeviceWatcherStatus.Aborted)
            {
                try
                {
                    _logger.Info("_deviceWatcher 开始");
                    // Resets conn_state so that OnEnumerationCompleted judges this scan on its
                    // own.
                    conn_state = 0;
                    _deviceWatcher.Start();
                    return true;
                }
                catch (Exception ec)
                {
                    _logger.Info($"DoWatcherStart failed. {ec}");
                    return false;
                }
            }

            return false;
        }

        /// <summary>
        /// Forgets the target without touching any link, so the next matching Added event is
        /// connected again.
        /// </summary>
        public void ResetTargetDevice()
        {
            _discoveredDevice = null;
        }

        /// <summary>
        /// _discoveredDevice is cleared once Close has finished or failed; callers that go on to
        /// remember another device await it.
        /// </summary>
        public async Task DisConnectP2P()
        {
            _logger.Debug($"DisConnectP2P _discoveredDevice: {_discoveredDevice}.");
            // Only a remembered device is closed; Close opens a fresh WiFiDirectDevice for its Id
            // and disposes it. Any exception, such as a failing FromIdAsync, is logged.
            if (_discoveredDevice != null)
            {
                try
                {
                    WiFiDirectDevice device = await Close(_discoveredDevice);
                    _logger.Debug($"DisConnectP2P device {device} {device.ConnectionStatus}");
                }
                catch (Exception e)
                {
                    _logger.Debug($"DisConnectP2P failed _discoveredDevice: {_discoveredDevice} {e}.");
                }
            }

            // Cleared whether Close succeeded, failed or was skipped, which lets NewDeviceFound2
            // accept the same device again.
            _discoveredDevice = null;
        }

        /// <summary>
        /// Stop is called only from Started or EnumerationCompleted; other statuses are left alone.
        /// Because Stop does not finish at once, the closing log line may still show Stopping.
        /// </summary>
        public void StopWatcher()
        {
            _logger.Info("_deviceWatcher 停止");
            if (_deviceWatcher == null)
            {
                _logger.Info("StopWatcher Devices watcher is null...");
                return;
            }

            _logger.Info($"Device watcher stopped {_deviceWatcher.Status}");
            if ((_deviceWatcher.Status == DeviceWatcherStatus.Started) ||
                (_deviceWatcher.Status == DeviceWatcherStatus.EnumerationCompleted))
            {
                _deviceWatcher.Stop();
            }
            NotificationEvent?.Invoke("Device watcher stopped.");
            _logger.Info($"Device watcher stopped {_deviceWatcher.Status}");
        }

        /// <summary>
        /// Pairs through the device's basic DeviceInformationPairing. Any status other than Paired,
        /// including AlreadyPaired for a device paired earlier, gives Paired=false and a
        /// notification.
        /// </summary>
        private async Task<PairResult> RequestPairDeviceAsync(DeviceInformationPairing pairing)
        {
            WiFiDirectConnectionParameters connectionParams = new WiFiDirectConnectionParameters();
            connectionParams.PreferredPairingProcedure = WiFiDirectPairingProcedure.GroupOwnerNegotiation;

            var pairingRequest = pairing.Custom;
            DevicePairingResult result = await pairing.PairAsync();
            _logger.Info($">>>====RequestPairDeviceAsync Status: {result.Status}");
            if (result.Status != DevicePairingResultStatus.Paired)
            {
                NotificationEvent?.Invoke($"配对 PairAsync failed, Status: {result.Status}");
                return new PairResult { Paired = false, Status = result.Status };
            }
            return new PairResult { Paired = true, Status = result.Status };
        }

        /// <summary>
        /// Forwards the custom-pairing request arguments to PairingEvent subscribers.
        /// </summary>
        private void OnPairingRequested(DeviceInformationCustomPairing sender,
            DevicePairingRequestedEventArgs args)
        {
            _logger.Info($"配对 OnPairingRequested Status: {args.PairingKind}");
            PairingEvent?.Invoke(args);
        }

        /// <summary>
        /// Returns an opened WiFiDirectDevice, or null when no device is given or opening throws.
        /// The pairing result is not checked: FromIdAsync, which sets up the layer-2 link, is
        /// called either way.
        /// </summary>
        public async Task<WiFiDirectDevice> InnerConnect5(DiscoveredDevice discoveredDevice)
        {
            WiFiDirectDevice wfdDevice = null;
            if (discoveredDevice == null)
            {
                _logger.Info("No device selected, please select one.");
                NotificationEvent?.Invoke("No device selected, please select one.");
                return null;
            }

            _logger.Info($"InnerConnect5 to {discoveredDevice.DeviceInfo.Name}...");
            NotificationEvent?.Invoke($"Connecting to {discoveredDevice.DeviceInfo.Name}...");

            // The pairing state is only logged; both branches go on to pair the same way.
            if (!discoveredDevice.DeviceInfo.Pairing.IsPaired)
            {
                _logger.Info($"Connecting to {discoveredDevice.DeviceInfo.Name}...is NOT Paired");
            }
            else
            {
                _logger.Info($"Connecting to {discoveredDevice.DeviceInfo.Name}...is Paired");
            }

            var pairingResult = await RequestPairDeviceAsync(discoveredDevice.DeviceInfo.Pairing);

            try
            {
                wfdDevice = await WiFiDirectDevice.FromIdAsync(discoveredDevice.DeviceInfo.Id);
                // Each successful try attaches the status handler to the newly returned device
                // object.
                wfdDevice.ConnectionStatusChanged += OnConnectionStatusChanged;

                IReadOnlyList<EndpointPair> endpointPairs =
                    wfdDevice.GetConnectionEndpointPairs();

                // An empty endpoint list throws here; the general catch turns that into null,
                // which makes TimesConnectDevice4 retry.
                HostName ipAddress = endpointPairs[0].RemoteHostName;
                HostName hostLocalIp = endpointPairs[0].LocalHostName;
                _logger.Info(
                    $"连接成功 Devices connected on L2 layer, connecting to IP Address: {ipAddress}, local IP Address:{hostLocalIp}");

                return wfdDevice;
            }
            catch (TaskCanceledException)
            {
                NotificationEvent?.Invoke($"FromIdAsync was canceled by user");
                _logger.Info($"连接失败 FromIdAsync was canceled by user");
            }
            catch (Exception ex)
            {
                NotificationEvent?.Invoke($"L2 layer connect operation threw an exception: {ex.Message}");
                _logger.Info(
                    $"连接失败 L2 layer connect operation threw an exception: {ex.Message} {ex.GetType().ToString()}");
            }

            return null;
        }

        /// <summary>
        /// Unpairs the given device and reports the status; no field of this class is changed.
        /// </summary>
        public async Task UnPairAsync(DiscoveredDevice device)
        {
            _logger.Info($"UnPairAsync begin.");
            DeviceUnpairingResult result = await device.DeviceInfo.Pairing.UnpairAsync();
            NotificationEvent?.Invoke($"Unpair result: {result.Status}");
            _logger.Info($"Unpair result: {result.Status}");
        }


        /// <summary>
        /// 断开连接
        /// </summary>
        /// <param name="device"></param>
        /// <returns></returns>
        public async Task<WiFiDirectDevice> Close(DiscoveredDevice device)
        {
            _logger.Info("Devices ready to disconnect");
            // Closes the link by disposing a device object obtained for the same Id, then returns
            // that disposed object, whose ConnectionStatus DisConnectP2P logs.
            var wfdDevices = await WiFiDirectDevice.FromIdAsync(device.DeviceInfo.Id);

            var wfdDevice = wfdDevices;
            wfdDevices = null;
            wfdDevice.Dispose();
            NotificationEvent?.Invoke("Devices disconnected");
            _logger.Info($"=============>>>Devices disconnected<<<====== {wfdDevice.ConnectionStatus}");
            return wfdDevice;
        }

        //连接状态变化
        private void OnConnectionStatusChanged(WiFiDirectDevice sender, object arg)
        {
            // Status changes are forwarded both as text through NotificationEvent and as the
            // device object through OnDevicesConnectionStatusChanged.
            _logger.Info($"=====Connection status changed: {sender.ConnectionStatus}");

            NotificationEvent?.Invoke($"Connection status changed: {sender.ConnectionStatus}");

            OnDevicesConnectionStatusChanged?.Invoke(sender);
        }

        /// <summary>
        /// Lets outside code send a message through the same NotificationEvent used by this class.
        /// </summary>
        public void ShowNotification(string s)
        {
            NotificationEvent?.Invoke(s);
        }
    }
}
