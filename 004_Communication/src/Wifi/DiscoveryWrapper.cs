/*
 * Finds one Wi‑Fi Direct peer whose device id ends with a target address, pairs with it, opens the
 * link, and hands the result to WifiWraper along with the current user from WifiDirectServer.
 * StartWatcher creates a DeviceWatcher whose Added events reach NewDeviceFound. NewDeviceFound
 * filters by the address given to setTargetWifiAddr. It then either passes an already connected
 * link on directly or goes through ConnectToNewDevice, which retries Connect up to ten times via
 * ConnectDevice. The field _discoveredDevice holds the peer being worked on and is read or
 * replaced by most methods. setTargetWifiAddr must therefore be called before devices are
 * reported.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using Windows.Devices.Enumeration;
using Windows.Devices.WiFiDirect;
using Communication.Model;
using NLog;
using Windows.Foundation;
using Windows.Networking;
using Communication.Common;

namespace Communication.Wifi
{


    /// <summary>
    /// Single shared instance obtained through GetInstance; watcher, publisher and device state
    /// live on that one object and are reused across discovery runs.
    /// </summary>
    public class DiscoveryWrapper
    {
        /// <summary>
        /// Created on the first StartWatcher call and then kept, so its handlers are attached only
        /// once and later calls just stop and restart it.
        /// </summary>
        private DeviceWatcher _deviceWatcher;
        /// <summary>
        /// Created in the constructor; here only its status is read, logged and tracked through
        /// _active.
        /// </summary>
        private WiFiDirectAdvertisementPublisher _publisher;
        public readonly object Lock;
        /// <summary>
        /// Suffix that a device id must end with, compared ignoring case, in both NewDeviceFound
        /// and findTarget.
        /// </summary>
        private string _targetWifiAddr;
        /// <summary>
        /// Follows the publisher: set by the Started status and cleared by the Stopped and Aborted
        /// statuses.
        /// </summary>
        private bool _active;
        private static DiscoveryWrapper _instance;
        /// <summary>
        /// Peer currently being connected. It is replaced when a device with a different id
        /// arrives, and cleared by DisConnectP2P and ResetTargetDevice.
        /// </summary>
        private DiscoveredDevice _discoveredDevice;

        public event NotificationHandler NotificationEvent;
        public event PairingHandler PairingEvent;
        public event DeviceListChangedHandler OnDeviceAddedEvent;
        public event DeviceUpdatedHandler OnDeviceRemovedEvent;
        public event DeviceUpdatedHandler OnDeviceUpdatedEvent;
        public event DeviceClearHandler OnDeviceClearEvent;
      
        /// <summary>
        /// Creates the instance on the first call; every later call returns that same object.
        /// </summary>
        public static DiscoveryWrapper GetInstance()
        {
            if (_instance == null)
                 _instance = new DiscoveryWrapper();
            return _instance;
        }

        /// <summary>
        /// Subscribing here means _active tracks the publisher from the moment the instance exists.
        /// </summary>
        private DiscoveryWrapper()
        {
            _publisher = new WiFiDirectAdvertisementPublisher();
            Lock = new object();
            _publisher.StatusChanged += OnAdvertisementStatusChanged;
        }
    
        /// <summary>
        /// Statuses other than Started, Stopped and Aborted, such as Created, leave _active
        /// unchanged; for Aborted the two recognised error codes get an extra log line.
        /// </summary>
        private void OnAdvertisementStatusChanged(WiFiDirectAdvertisementPublisher sender, WiFiDirectAdvertisementPublisherStatusChangedEventArgs args)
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
                    _logger.Info("The stack couldn't accept any additional IEs.  Need to turn off any other applications which could be advertising.");
                }
            }
        }



        public void setTargetWifiAddr(string targetWifiAddr)
        {
            _targetWifiAddr = targetWifiAddr;

        }
        /// <summary>
        /// True when the current user has cancelled, failed, is disconnecting, or is already Wi‑Fi
        /// connected, meaning further connect attempts are pointless. A null user gives false, so
        /// retries continue when there is no current user.
        /// </summary>
        public static bool RetryIsAborted(ShareEndUser user)
        {
            return (user != null && (user.UserState == EmUserUIState.ConnectCancel
                || user.UserState == EmUserUIState.ConnectCancelByMySelf || user.UserState == EmUserUIState.ConnectFailed
                || user.ConntionState == EmConnState.BlueTooth_ConnectFailed || user.ConntionState == EmConnState.DisConnecting || user.ConntionState == EmConnState.Wifi_Connected || user.ConntionState == EmConnState.Wifi_Connedted_With_BlueErr));
        }


        /// <summary>
        /// Tries Connect up to ten times. Before each try it rereads the current user and stops if
        /// RetryIsAborted says so; it also stops at the first non-null device. For example, two
        /// null results and then a device means three Connect calls and two one-second pauses. The
        /// method returns true in every case, so the outcome is only visible through WifiWraper and
        /// the notifications.
        /// </summary>
        public async Task<bool> ConnectDevice(DiscoveredDevice device)
        {
            int retryTimes = 10;
            for (int i = 0; i < retryTimes; i++)
            {
                var user = WifiDirectServer.Instance.getCurrentUser();
                _logger.Info($"ConnectDevice retryTimes {i} ========{user}==");
                if (RetryIsAborted(user))
                {
                    break;
                }
                _logger.Info($"ConnectDevice retryTimes {i} ========");
                WiFiDirectDevice wfdDevice = await Connect(device);
                _logger.Info($"ConnectDevice wfdDevice:{wfdDevice}");
                if (wfdDevice != null)
                {
                    break;
                }
                // Blocks the thread running this continuation for one second; after the tenth
                // failed attempt it still sleeps once before the loop ends.
                Thread.Sleep(1000);
            }
            
            return true;
        }


        private void OnDeviceAdded(DeviceWatcher deviceWatcher, DeviceInformation deviceInfo)
        {
            // Raised before the target filter, so subscribers see every device the watcher
            // reports, not just the target.
            OnDeviceAddedEvent?.Invoke(deviceInfo);
            NewDeviceFound(deviceInfo);
        }

        /// <summary>
        /// Async void and not awaited by its callers, so it runs alongside whatever called it; its
        /// own failures are logged rather than passed back.
        /// </summary>
        private async void ConnectToNewDevice(DeviceInformation deviceInfo)
        {
            WiFiDirectDevice wfdDevice = null;
            try
            {
                // Looks up the device already held in _discoveredDevice, not deviceInfo. If that
                // lookup throws, including when _discoveredDevice is null, the exception is logged
                // and wfdDevice stays null.
                wfdDevice = await WiFiDirectDevice.FromIdAsync(_discoveredDevice.DeviceInfo.Id);

            }
            catch (Exception e)
            {
                _logger.Info($"===>ConnectToNewDevice FromIdAsync {e}");
            }

            // When a different device arrives, a connected previous peer is disconnected first and
            // given three seconds before the new peer replaces it. DisConnectP2P clears the field,
            // and the next line sets it again.
            if (_discoveredDevice == null ||
                !_discoveredDevice.DeviceInfo.Id.Equals(deviceInfo.Id))
            {
                if (_discoveredDevice != null)
                {
                    if (wfdDevice != null && wfdDevice.ConnectionStatus ==
                        WiFiDirectConnectionStatus.Connected)
                    {
                        await DisConnectP2P();
                        Thread.Sleep(3000);
                    }
                }
                _discoveredDevice = new DiscoveredDevice(deviceInfo);
            }

            // wfdDevice comes from the lookup at the top, made before any replacement. If it is
            // null or disconnected, the retry loop runs for the peer now held; otherwise the link
            // is treated as up and handed to WifiWraper.
            if (wfdDevice == null || wfdDevice.ConnectionStatus ==
                    WiFiDirectConnectionStatus.Disconnected)
            {
                try
                {
                    await ConnectDevice(_discoveredDevice);
                }
                catch (Exception e)
                {
                    _logger.Info($"===>ConnectToNewDevice {e}");
                }
            }
            else
            {
                _logger.Info($"ConnectToNewDevice connected on L2 layer.");
                WifiWraper.GetInstance().UpdateConnectConfirm();
                WifiWraper.GetInstance().ConnectAdapter(WifiDirectServer.Instance.getCurrentUser());
            }
           

         }


        /// <summary>
        /// Called for every added device. Only a device whose id ends with the target address goes
        /// further; the rest return immediately.
        /// </summary>
        private async void NewDeviceFound(DeviceInformation deviceInfo)
        {
            if (!deviceInfo.Id.EndsWith(_targetWifiAddr, StringComparison.CurrentCultureIgnoreCase))
            {
                return;
            }

            try
            {
                WiFiDirectDevice wfdDevice = await WiFiDirectDevice.FromIdAsync(deviceInfo.Id);
                // The loop only logs each pair; the pair at index 0 is the one used below.
                var endpointPairs = wfdDevice.GetConnectionEndpointPairs();
                int n = 0;

                foreach (EndpointPair pair in endpointPairs)
                {
                    _logger.Info($"EndpointPair[{n}] = {pair.RemoteHostName} {endpointPairs[0].LocalHostName}");

                    n++;
                }

                // With no endpoint pairs, indexing at 0 throws, and the catch below sends the
                // device on to ConnectToNewDevice.
                var remoteHostName = endpointPairs[0].RemoteHostName;
                var localName = endpointPairs[0].LocalHostName;
                _logger.Info($"NewDeviceFound connected on L2 layer name:{localName.DisplayName}, status:{wfdDevice.ConnectionStatus}");
                // For a new target that is already connected, ConnectToNewDevice is started
                // without awaiting before _discoveredDevice is set. Both that call and the block
                // below can then reach WifiWraper for the same device.
                if (_discoveredDevice == null ||
                    !_discoveredDevice.DeviceInfo.Id.Equals(deviceInfo.Id))
                {
                    if (wfdDevice.ConnectionStatus == WiFiDirectConnectionStatus.Connected)
                    {
                        ConnectToNewDevice(deviceInfo);

                    }
                    if (wfdDevice.ConnectionStatus == WiFiDirectConnectionStatus.Connected)
                    {
                        _discoveredDevice = new DiscoveredDevice(deviceInfo);
                    }

                }
                // A connected link, whether to a new or the held device, is handed to WifiWraper
                // and the method returns without a connect attempt.
                if (wfdDevice.ConnectionStatus == WiFiDirectConnectionStatus.Connected)
                {
                    WifiWraper.GetInstance().UpdateConnectConfirm();
                    WifiWraper.GetInstance().ConnectAdapter(WifiDirectServer.Instance.getCurrentUser());

                    return;
                }
            }
            catch (Exception e)
            {
                _logger.Info($"NewDeviceFound failed:{e}");
            }

            // Reached when the device is not connected or anything above threw; the connection is
            // started without being awaited.
            _logger.Info($"ConnectDevice:{deviceInfo.Id}{deviceInfo.Name}, _discoveredDevice:{_discoveredDevice}");
            ConnectToNewDevice(deviceInfo);
            _logger.Info($"====!!! ConnectDevice:{deviceInfo.Id}{deviceInfo.Name}, _discoveredDevice:{_discoveredDevice}");
        }
        /// <summary>
        /// Forwards the removal to subscribers; the held _discoveredDevice is not cleared here.
        /// </summary>
        private void OnDeviceRemoved(DeviceWatcher deviceWatcher, DeviceInformationUpdate deviceInfoUpdate)
        {
            OnDeviceRemovedEvent?.Invoke(deviceInfoUpdate);
            _logger.Info($"OnDeviceRemoved:{deviceInfoUpdate}{deviceInfoUpdate.Id}");
        }

        private void OnDeviceUpdated(DeviceWatcher deviceWatcher, DeviceInformationUpdate deviceInfoUpdate)
        {
            OnDeviceUpdatedEvent?.Invoke(deviceInfoUpdate);
        }

        /// <summary>
        /// Only logs; nothing here restarts or stops the watcher.
        /// </summary>
        private void OnEnumerationCompleted(DeviceWatcher deviceWatcher, object o)
        {
           
            _logger.Info($"===>>OnEnumerationCompleted======");
        }

        private void OnWatcherStopped(DeviceWatcher deviceWatcher, object o)
        {
           

            _logger.Info($"==!!!!======>>OnWatcherStopped:{_discoveredDevice}{deviceWatcher.Status}");
        }

        /// <summary>
        /// True only when a device is held and its id ends with the target address; connection
        /// status plays no part.
        /// </summary>
        public bool findTarget()
        {
            return _discoveredDevice != null &&  _discoveredDevice.DeviceInfo.Id.EndsWith(_targetWifiAddr, StringComparison.CurrentCultureIgnoreCase);
        }

        private void StartPublisher()
        {
      
                _logger.Info($">>===== start advertisement...{_publisher.Status}");
                if (_publisher.Status != WiFiDirectAdvertisementPublisherStatus.Started)
                {
                }
          
        }

        private void StopPublisher()
        {
            if (_publisher.Status == WiFiDirectAdvertisementPublisherStatus.Started)
            {
            }
        }

        public void ResetWatcher()
        {
        }
        /// <summary>
        /// Raises the clear event and a notification first, so subscribers empty their lists before
        /// new Added events arrive. The watcher asks for the WiFiDirect information-elements
        /// property so it is available on each reported device.
        /// </summary>
        public void StartWatcher(WiFiDirectDeviceSelectorType selectorType)
        {
            OnDeviceClearEvent?.Invoke();
            NotificationEvent?.Invoke("Finding Devices...");
          
            
            _logger.Info("Finding Devices...");

            string deviceSelector = WiFiDirectDevice.GetDeviceSelector(selectorType);
            _logger.Info($"Finding Devices... {deviceSelector}  {selectorType}");
            if (_deviceWatcher != null && _deviceWatcher.Status ==
                DeviceWatcherStatus.Started)
            {
                _deviceWatcher.Stop();
            }
            if (_deviceWatcher == null)
            {
                _deviceWatcher = DeviceInformation.CreateWatcher(deviceSelector, new[] { "System.Devices.WiFiDirect.InformationElements" });

                _deviceWatcher.Added += OnDeviceAdded;
                _deviceWatcher.Removed += OnDeviceRemoved;
                _deviceWatcher.Updated += OnDeviceUpdated;
                _deviceWatcher.EnumerationCompleted += OnEnumerationCompleted;
                _deviceWatcher.Stopped += OnWatcherStopped;

            }
            _logger.Info($"Init Device Watcher...{_deviceWatcher.Status}");
            // Start is accepted only from Created, Stopped or Aborted, so a watcher that finished
            // enumerating must be stopped before it can restart.
            if (_deviceWatcher.Status == DeviceWatcherStatus.EnumerationCompleted) {
                _deviceWatcher.Stop();
            }
            // Stop leaves a DeviceWatcher in Stopping until its Stopped event fires, so this first
            // start can return false. One delayed retry is scheduled through DelayWorker with 500;
            // if that also fails, nothing further is tried.
            bool res = DoWatcherStart();
            if (!res)
            {
                DelayWorker.DelayInvoke(500, new Action(() => {
                    _logger.Info("Retry to start Watcher...");
                    DoWatcherStart();
                }));

               
            }
           
           
        }

        /// <summary>
        /// Returns true only when Start was called from Created, Stopped or Aborted without
        /// throwing. It returns false for a null watcher, for Started, EnumerationCompleted or
        /// Stopping, and when Start throws.
        /// </summary>
        private bool DoWatcherStart()
        {
            if (_deviceWatcher == null)
            {
                return false;
            }
            
            if ((_deviceWatcher.Status == DeviceWatcherStatus.Aborted || _deviceWatcher.Status == DeviceWatcherStatus.Created)
                || _deviceWatcher.Status == DeviceWatcherStatus.Stopped)
            {
                try{
                    _logger.Info("_deviceWatcher 开始");
                    _deviceWatcher.Start();
                    return true;
                }
                catch(Exception e){
                    _logger.Info($"DoWatcherStart failed. {e}");
                    return false;
                }
              
            }
            return false;
        }

        /// <summary>
        /// Forgets the held peer without closing its link, so the next matching device counts as
        /// new in NewDeviceFound and ConnectToNewDevice.
        /// </summary>
        public void ResetTargetDevice( )
        {
           
                _discoveredDevice = null;
        }

        /// <summary>
        /// Closes the held peer through Close and only logs failures. _discoveredDevice is cleared
        /// afterwards in every case, including when Close throws.
        /// </summary>
        public async Task DisConnectP2P()
        {
      
            _logger.Debug($"DisConnectP2P _discoveredDevice: {_discoveredDevice}.");
            if (_discoveredDevice != null)
            {
                try
                {
                    var device = await Close(_discoveredDevice);
                    _logger.Debug($"DisConnectP2P device {device} {device.ConnectionStatus}");
                }
                catch (Exception e)
                {
                    _logger.Debug($"DisConnectP2P failed _discoveredDevice: {_discoveredDevice} {e}.");
                }
            }
            _discoveredDevice = null;
        }
        /// <summary>
        /// Stops only from Started or EnumerationCompleted and keeps the watcher object so
        /// StartWatcher can restart it. The notification is raised even when no Stop was issued.
        /// </summary>
        public void StopWatcher()
        {
            if (_deviceWatcher == null)
            {
                _logger.Info("StopWatcher Devices watcher is null...");
                return;
            }

            _logger.Info($"Device watcher stopped {_deviceWatcher.Status}");
            if (
                _deviceWatcher.Status == DeviceWatcherStatus.Started ||
                _deviceWatcher.Status == DeviceWatcherStatus.EnumerationCompleted)
            {
                _deviceWatcher.Stop();
            }

          
            NotificationEvent?.Invoke("Device watcher stopped.");
            _logger.Info($"Device watcher stopped {_deviceWatcher.Status}");
        }


        /// <summary>
        /// Calls PairAsync with no arguments and maps its status into a PairResult. Any status
        /// other than Paired, AlreadyPaired included, gives Paired false and also raises a
        /// notification.
        /// </summary>
        private async Task<PairResult> RequestPairDeviceAsync(DeviceInformationPairing pairing)
        {
            var connectionParams = new WiFiDirectConnectionParameters();
            connectionParams.PreferredPairingProcedure = WiFiDirectPairingProcedure.GroupOwnerNegotiation;
            var customPairing = pairing.Custom;
            DevicePairingResult result = await pairing.PairAsync();
            _logger.Info($">>>====RequestPairDeviceAsync Status: {result.Status}");
            if (result.Status != DevicePairingResultStatus.Paired)
            {
                NotificationEvent?.Invoke($"PairAsync failed, Status: {result.Status}");
                return new PairResult()
                {
                    Paired = false,
                    Status = result.Status
                };
            }
            else
            {
                return new PairResult()
                {
                    Paired = true,
                    Status = result.Status
                };
            }
        }

        /// <summary>
        /// Passes custom pairing requests straight to PairingEvent subscribers.
        /// </summary>
        private void OnPairingRequested(DeviceInformationCustomPairing sender, DevicePairingRequestedEventArgs args)
        {
            PairingEvent?.Invoke(args);
        }


        /// <summary>
        /// Returns null for no device, for cancellation or for any other failure; ConnectDevice
        /// treats null as a failed attempt. Pairing is requested first, and FromIdAsync is
        /// attempted whatever the pairing result.
        /// </summary>
        public async Task<WiFiDirectDevice> Connect(DiscoveredDevice discoveredDevice)
        {
			
			
			if (discoveredDevice == null)
            {
                _logger.Info($"No device selected, please select one.");
                NotificationEvent?.Invoke("No device selected, please select one.");
                return null;
            }
			
          
			
            _logger.Info($"Connecting to {discoveredDevice.DeviceInfo.Name}...");
            NotificationEvent?.Invoke($"Connecting to {discoveredDevice.DeviceInfo.Name}...");
			

            if (!discoveredDevice.DeviceInfo.Pairing.IsPaired)
            {
                _logger.Info($"Connecting to {discoveredDevice.DeviceInfo.Name}...is NOT Paired");
            }
            else
            {
                _logger.Info($"Connecting to {discoveredDevice.DeviceInfo.Name}...is Paired");
            }
            PairResult pResult = await RequestPairDeviceAsync(discoveredDevice.DeviceInfo.Pairing);
			


            try
            {

                WiFiDirectDevice wfdDevice = await WiFiDirectDevice.FromIdAsync(discoveredDevice.DeviceInfo.Id);
                // Subscribed on each successful connect, so every status change of this device is
                // logged and raised as a notification.
                wfdDevice.ConnectionStatusChanged += this.OnConnectionStatusChanged;
                var endpointPairs = wfdDevice.GetConnectionEndpointPairs();
                // An empty endpoint list throws here and ends in the general catch, which returns
                // null.
                var remoteHostName = endpointPairs[0].RemoteHostName;
                var localName = endpointPairs[0].LocalHostName;
                _logger.Info($"Devices connected on L2 layer, connecting to IP Address: {remoteHostName}, local IP Address:{localName}");
                // Hands the open link to WifiWraper together with the current user, as
                // NewDeviceFound and ConnectToNewDevice do for links found already connected.
                WifiWraper.GetInstance().UpdateConnectConfirm();
                WifiWraper.GetInstance().ConnectAdapter(WifiDirectServer.Instance.getCurrentUser());
                return wfdDevice;
            }
            catch (TaskCanceledException)
            {
                NotificationEvent?.Invoke("FromIdAsync was canceled by user");
                _logger.Info($"FromIdAsync was canceled by user");
                return null;
            }
            catch (Exception e)
            {
                var ex = e;

                NotificationEvent?.Invoke($"L2 layer connect operation threw an exception: {ex.Message}");
                _logger.Info($"L2 layer connect operation threw an exception: {ex.Message}");
                return null;
            }
        }



        /// <summary>
        /// Exceptions from UnpairAsync are not caught here and reach the caller; the result status
        /// is both notified and logged.
        /// </summary>
        public async Task UnPairAsync(DiscoveredDevice device)
        {
            _logger.Info("UnPairAsync begin.");
            var result = await device.DeviceInfo.Pairing.UnpairAsync();
            NotificationEvent?.Invoke($"Unpair result: {result.Status}");
            _logger.Info($"Unpair result: {result.Status}");
        }


        /// <summary>
        /// Opens a fresh handle for the device id and disposes it. The returned object is already
        /// disposed, so callers only read its ConnectionStatus.
        /// </summary>
        public async Task<WiFiDirectDevice> Close(DiscoveredDevice device)
        {
            _logger.Info("Devices ready to disconnect");
            var wfdDevice = await WiFiDirectDevice.FromIdAsync(device.DeviceInfo.Id);
            wfdDevice.Dispose();
            NotificationEvent?.Invoke("Devices disconnected");

            _logger.Info($"=============>>>Devices disconnected<<<====== {wfdDevice.ConnectionStatus}");
            return wfdDevice;

        }

        /// <summary>
        /// Every status change, connected or disconnected, is logged and raised to
        /// NotificationEvent subscribers.
        /// </summary>
        private void OnConnectionStatusChanged(WiFiDirectDevice sender, object arg)
        {
            if (sender.ConnectionStatus == WiFiDirectConnectionStatus.Disconnected)
            {
            }
            else
            {

            }

            _logger.Info($"=====Connection status changed: {sender.ConnectionStatus}");
            NotificationEvent?.Invoke($"Connection status changed: {sender.ConnectionStatus}");

        }


        /// <summary>
        /// Lets other components push text to the same subscribers that receive this class's own
        /// messages.
        /// </summary>
        public void ShowNotification(string s)
        {
            NotificationEvent?.Invoke(s);
        }

        private static Logger _logger = LogManager.GetCurrentClassLogger();

        /// <summary>
        /// Signatures for the events declared at the top of the class.
        /// </summary>
        public delegate void DeviceClearHandler();
        public delegate void DeviceListChangedHandler(DeviceInformation deviceInfo);
        public delegate void DeviceUpdatedHandler(DeviceInformationUpdate deviceInfoUpdate);
        public delegate void DiscoveredDeviceConnectHandler(ConnectedDevice device);
        public delegate void DiscoveredDeviceDisconnectHandler(WiFiDirectDevice wfdDevice);
        public delegate void NotificationHandler(string message);
        public delegate void PairingHandler(DevicePairingRequestedEventArgs args);
    }

}
