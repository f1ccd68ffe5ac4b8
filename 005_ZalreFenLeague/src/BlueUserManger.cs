/*
 * Keeps one shared object that runs Bluetooth scanning, broadcasting and the GATT server through
 * the BlueToothDevice singleton, and keeps an observable list of scanned peers in which repeated
 * sightings are merged by classic Bluetooth address. When the app's current device reappears under
 * a new BLE address while the work state is None or Sending_GattConnect, it writes the new address
 * to that device and asks AppManager to reconnect. Callers reach the object through Instance,
 * which creates it and runs InitiazeSession; that method sets worker and the random ids that
 * BroadCastStart later sends. A second path uses the wclBluetooth manager and GATT client
 * directly: it runs a BLE discovery into the main window's device list and answers pairing
 * prompts. The same path answers GATT reads with the LocalWifiMacAddr value and the WebSocket
 * port, and it joins a soft access point by SSID and password.
 */
using Newtonsoft.Json;
using NLog;
using System;
using System.ComponentModel;
using System.Collections.ObjectModel;
using System.Diagnostics;
using System.Linq;
using System.Management;
using System.Net.NetworkInformation;
using System.Runtime.InteropServices.WindowsRuntime;
using System.Text;
using System.Windows;
using wclBluetooth;
using wclCommunication;
using Windows.Devices.Bluetooth.Advertisement;
using System.Runtime.InteropServices;
using System.Windows.Interop;
using System.Windows.Threading;
using Communication.Model;
using Communication.Wifi;
using Communication.Common;

namespace ZalreFen.League
{
    /// <summary>
    /// Implements IScanDeviceCallback so that BlueToothDevice can report scanned peers through
    /// ScanedDeviceName. PropertyChanged is raised only when RaisePropertyChanged is called
    /// explicitly.
    /// </summary>
    public class BlueUserManger : INotifyPropertyChanged, IScanDeviceCallback
    {
        /// <summary>
        /// Created on demand by GetRadio or BLEScan, opened in BLEScan, and closed by Dispose or
        /// UninitBluetooth.
        /// </summary>
        private wclBluetoothManager FManager = null;
        private wclGattServer FServer = null;
        /// <summary>
        /// Set to true by FServer_OnStarted and to false by FServer_OnStopped, so it follows the
        /// server events rather than the StartGattServer call.
        /// </summary>
        public bool Started = false;
        /// <summary>
        /// BLEScan replaces this with a new client on every call; Dispose disconnects whichever
        /// client is current.
        /// </summary>
        public wclBluetooth.wclGattClient Client = null;
        private wclBluetooth.wclBluetoothRadio Radio;
        /// <summary>
        /// Assigned in InitiazeSession. StartGattServer, StopGattServer and Dispose call it without
        /// a null check, so InitiazeSession must have run first.
        /// </summary>
        private BlueToothDevice worker = null;

        private static BlueUserManger instance;
        public event DelegateShareUserChanged ShareUserChanged;
        /// <summary>
        /// The first access creates the object and runs InitiazeSession; later accesses return the
        /// same instance.
        /// </summary>
        public static BlueUserManger Instance
        {
            get
            {
                if (instance == null)
                {
                    instance = new BlueUserManger();
                    instance.InitiazeSession();
                }
                return instance;
            }
        }

        /// <summary>
        /// Sets worker and registers the callbacks: TransManager receives GATT server invocations,
        /// and this object receives scan results.
        /// </summary>
        public void InitiazeSession()
        {
            worker = BlueToothDevice.GetInstance();
            BlueToothDevice.GetInstance().RegisterIGattServerInvokeCallback(TransManager.Instance);
            BlueToothDevice.GetInstance().RegisterIScanDeviceCallBack(this);

            // Random.Next(0xfefe) returns 0 to 0xfefd, so adding 0x0100 keeps SelfShortId between
            // 0x0100 and 0xfffd; for example, a draw of 0 gives 0x0100.
            SelfShortId = (ushort)(new Random().Next(0xfefe) + 0x0100);
            // The upper bound of Next is exclusive, so NonceId falls between 0 and 0xfffe.
            NonceId = (ushort)new Random().Next(0xffff);
            MachineName = Environment.MachineName;
        }

        /// <summary>
        /// Initializes the device layer before opening Bluetooth, then starts the GATT server
        /// through worker.
        /// </summary>
        public void InitGattServer()
        {
            BlueToothDevice.GetInstance().Initialize();
            BlueToothDevice.GetInstance().OpenBlueTooth();
            StartGattServer();
        }

        internal void ScanStart()
        {
            // Clearing first means the list holds only peers reported since this scan began. No
            // ShareUserChanged event is raised for the entries removed here.
            users.Clear();
            BlueToothDevice.GetInstance().OpenBlueTooth();
            BlueToothDevice.GetInstance().Initialize();
            BlueToothDevice.GetInstance().ScanStart();
            StartGattServer();
        }

        internal void ScanStop()
        {
            // Numbered log lines bracket each teardown call, so the log shows which step was
            // reached if one of the calls stalls or throws.
            _logger.Info(string.Format("==ScanStop 1=="));
            BlueToothDevice.GetInstance().CloseBlueTooth();
            _logger.Info(string.Format("==ScanStop 2=="));
            BlueToothDevice.GetInstance().ScanStop();
            _logger.Info(string.Format("==ScanStop 3=="));
            StopGattServer();
            _logger.Info(string.Format("==ScanStop 4=="));
            GattExplorer.Instance.DisposeGattService();
            _logger.Info(string.Format("==ScanStop 5=="));
            // Dispose disconnects the GATT client, closes FManager and calls CloseAll on worker
            // before the device layer is closed again below.
            Dispose();
            _logger.Info(string.Format("==ScanStop 6=="));
            BlueToothDevice.GetInstance().CloseAll();
            _logger.Info(string.Format("==ScanStop 7=="));
        }

        /// <summary>
        /// Handed out by GetDevicesList. ScanedDeviceName matches entries by BluetoothAddr, while
        /// DeleteDevice removes them by BleAddr.
        /// </summary>
        private ObservableCollection<ShareEndUser> users = new ObservableCollection<ShareEndUser>();

        public ushort SelfShortId { get; set; }

        /// <summary>
        /// BroadCastStart copies this value into the advertisement; nothing in this class assigns
        /// it.
        /// </summary>
        public ushort TaskId { get; set; }

        public ushort NonceId { get; set; }

        public string MachineName = string.Empty;

        /// <summary>
        /// Returns the live collection, not a copy, so additions and removals made here show up
        /// wherever the collection is bound.
        /// </summary>
        public ObservableCollection<ShareEndUser> GetDevicesList()
        {
            return users;
        }

        public void RaisePropertyChanged(string propertyName)
        {
            if (PropertyChanged != null)
            {
                PropertyChanged(this, new PropertyChangedEventArgs(propertyName));
            }
        }

        public event PropertyChangedEventHandler PropertyChanged;

        public bool FindNewUuidDevice(long Address, int Rssi)
        {
            return false;
        }

        /// <summary>
        /// Merges one scan result into users. A known BluetoothAddr is updated in place and the
        /// method returns false; a new one is appended, announced through ShareUserChanged, and the
        /// method returns true. In both cases, if the current device has this classic address but a
        /// different BLE address, the new BLE address is written to it and a reconnect starts. This
        /// happens only when TransManager is not flagged as disconnected, the UI state is not
        /// RemoteSettingEnd, and the work state is None or Sending_GattConnect.
        /// </summary>
        public bool ScanedDeviceName(long bleAddress, long bluetoothAddress, string Name, string dType) 
        {
            _logger.Debug(string.Format("ScanedDeviceName {0} {1} {2}", bleAddress, Name, dType));
            // The signed addresses are reinterpreted as unsigned. The (long) casts in the checks
            // below convert back, so comparisons with the stored ulong values match bit for bit.
            ulong uBleAddress = (ulong)bleAddress;
            ulong uBluetoothAddress = (ulong)bluetoothAddress;
            // Any dType other than PC or PAD keeps the default EmEndType value, while EndTypeName
            // still stores the raw string.
            EmEndType uType = default(EmEndType);
            if (dType == "PC")
            {
                uType = EmEndType.Windows;
            }
            else if (dType == "PAD")
            {
                uType = EmEndType.Android;
            }
            string uName = Name;
            string strType = dType;
            // The UI state comes from the user selected in SearchDeviceWindow, not from the
            // matched device. It stays Displayable when nothing is selected.
            EmUserUIState uStatus = EmUserUIState.Displayable;
            if (SearchDeviceWindow.GetInstance().GetSelectedShareEndUser() != null)
                uStatus = SearchDeviceWindow.GetInstance().GetSelectedShareEndUser().UserState;

            // Matching uses the classic address because the BLE address can differ between
            // sightings. For example, a peer stored with BleAddr 0xA and reported again with 0xB
            // is updated here, not added twice.
            foreach (ShareEndUser device in users)
            {
                if (device.BluetoothAddr == uBluetoothAddress)
                {
                    device.UserName = Name;
                    device.EndType = uType;
                    device.BleAddr = uBleAddress;
                    device.EndTypeName = strType;
                    device.LastActiveTime = DateTime.Now;
                    _logger.Info(string.Format("更新 {0} {1} {2} = {3} WorkState = {4} isDisconnect = {5} UserState:{6}"
                        , bleAddress, bluetoothAddress, device.UserName, Name,
                        TransStateHolder.Instance.WorkState, TransManager.Instance.isDisConnect, uStatus));
                    // The current device's classic address matches but its BLE address differs,
                    // meaning it has reappeared under a new BLE address.
                    if (AppManager.Instance.GetCurrentDevice() != null
                         && (long)AppManager.Instance.GetCurrentDevice().BluetoothAddr == bluetoothAddress
                         && (long)AppManager.Instance.GetCurrentDevice().BleAddr != bleAddress
                         && TransManager.Instance.isDisConnect == false
                         && (uStatus != EmUserUIState.RemoteSettingEnd)
                         && (TransStateHolder.Instance.WorkState == EmWorkState.None || TransStateHolder.Instance.WorkState == EmWorkState.Sending_GattConnect))
                    {
                        _logger.Info(string.Format("重新发起连接请求 {0} changed from {1} {2} {3} = {4}"
                            , bleAddress, AppManager.Instance.GetCurrentDevice().BleAddr, bluetoothAddress, device.UserName, Name));
                        // Writing the new BleAddr before ConnectingClick points the reconnect at
                        // that address. It also makes the BLE address check fail on the next
                        // sighting with the same address, so one address change triggers only one
                        // reconnect.
                        AppManager.Instance.GetCurrentDevice().BleAddr = (ulong)bleAddress;
                        AppManager.Instance.ConnectingClick(AppManager.Instance.GetCurrentDevice(), true);
                    }
                    // Returning false tells the caller that the peer was already known.
                    return false;
                }
            }
            ShareEndUser newDevice = new ShareEndUser();
            newDevice.UserName = Name;
            newDevice.EndType = uType;
            newDevice.EndTypeName = strType;
            newDevice.BleAddr = uBleAddress;
            newDevice.BluetoothAddr = uBluetoothAddress;
            newDevice.LastActiveTime = DateTime.Now;
            users.Add(newDevice);
            // Listeners are notified only about new peers; the in-place updates above raise no
            // event.
            ShareUserChanged?.Invoke(newDevice, true);
            _logger.Info(string.Format("新增 {0} {1} {2} = {3} WorkState = {4}"
                , bleAddress.ToString("X"), bluetoothAddress.ToString("X"), newDevice.UserName, Name,
                TransStateHolder.Instance.WorkState));
            // Same reconnect check as in the update branch, applied to a peer seen for the first
            // time.
            if (AppManager.Instance.GetCurrentDevice() != null
                && (long)AppManager.Instance.GetCurrentDevice().BluetoothAddr == bluetoothAddress
                && (long)AppManager.Instance.GetCurrentDevice().BleAddr != bleAddress 
                && TransManager.Instance.isDisConnect == false
                && (uStatus != EmUserUIState.RemoteSettingEnd)
                &&(TransStateHolder.Instance.WorkState == EmWorkState.None || TransStateHolder.Instance.WorkState == EmWorkState.Sending_GattConnect))
            {
                _logger.Info(string.Format("重新发起连接请求 {0} changed from {1} {2} {3} = {4}"
                    , bleAddress, AppManager.Instance.GetCurrentDevice().BleAddr, bluetoothAddress, newDevice.UserName, Name));
                AppManager.Instance.GetCurrentDevice().BleAddr = (ulong)bleAddress;
                AppManager.Instance.ConnectingClick(AppManager.Instance.GetCurrentDevice(), true);
            }
            return true;
        }

        /// <summary>
        /// Walks backwards so that RemoveAt does not shift items that have not been visited yet. It
        /// removes every entry with this BLE address, not only the first.
        /// </summary>
        public void DeleteDevice(long bleAddress)
        {
            for (int index = users.Count - 1; index >= 0; index--)
            {
                if ((long)users[index].BleAddr == bleAddress)
                {
                    _logger.Error(string.Format("界面删除 {0} {1}", users[index], users[index].UserName));
                    users.RemoveAt(index);
                }
            }
        }

        internal void ResiterCallBack(IGattInvoke instance)
        {
            GattExplorer.Instance.ResiterCallBack(instance);
        }

        internal void GattClientConnect(ShareEndUser device)
        {
            GattExplorer.Instance.GattClientConnect(device);
        }

        public BleInfo CreateTransRequest(TaskInfo info, int filecount)
        {
            return null;
        }

        /// <summary>
        /// Client and FManager are skipped when they are null, but worker is used unchecked.
        /// </summary>
        internal void Dispose()
        {
            if (Client != null) Client.Disconnect();
            if (FManager != null)
                FManager.Close();
            worker.CloseAll();
        }

        /// <summary>
        /// Builds the advertisement from the machine name and the three ids, ORs the CANBEFOUND and
        /// ISFULLNAME beacon flags into app0Data0, and passes the serialized bytes to the device
        /// layer.
        /// </summary>
        internal void BroadCastStart()
        {
            BleInfo bleinfo = new BleInfo();
            bleinfo.Name = System.Environment.MachineName;
            bleinfo.ShortId = SelfShortId;
            bleinfo.TaskId = TaskId;
            bleinfo.NonceId = NonceId;
            bleinfo.app0Data0 |= EmWorkStateBeacon.CANBEFOUND;
            bleinfo.app0Data0 |= EmWorkStateBeacon.ISFULLNAME; 
            BlueToothDevice.GetInstance().BroadCastStart(bleinfo.ToBtyes());
        }

        internal void StartGattServer()
        {
            worker.StartGattServer();
        }

        public void StopGattServer()
        {
            worker.StopGattServer();
        }

        /// <summary>
        /// Expects FManager to be non-null. It closes the manager only if it is active but always
        /// drops the reference, so GetRadio or BLEScan will create a new one.
        /// </summary>
        private void UninitBluetooth()
        {
            _logger.Info("Close Bluetooth manager");
            if (FManager.Active) FManager.Close();
            FManager = null;
        }

        [Obsolete]
        private bool InitServer(wclBluetooth.wclBluetoothRadio Radio)
        {
            FServer = new wclBluetooth.wclGattServer();
            FServer.OnStarted += FServer_OnStarted;
            FServer.OnStopped += FServer_OnStopped;
            FServer.OnWrite += FServer_OnWrite;// 奇怪的回调
            FServer.OnRead += FServer_OnRead;
            FServer.OnSubscribed += FServer_OnSubscribed;
            FServer.OnUnsubscribed += FServer_OnUnsubscribed;

            _logger.Info("Initialize server");
            int Res = FServer.Initialize(Radio);
            if (Res != 0)
            {
                _logger.Info("Initialize server failed: {0}", Res.ToString("X8"));
                FServer = null;
                return false;
            }

            _logger.Info("Server initialized");

            return true;
        }

        /// <summary>
        /// Expects FServer to be set. The reference is cleared even when Uninitialize reports an
        /// error.
        /// </summary>
        private void UninitServer()
        {
            _logger.Info("Uninitializing server");
            int Res = FServer.Uninitialize();
            if (Res != 0)
                _logger.Info("Uninitialize server failed: {0}", Res.ToString("X8"));
            FServer = null;
        }

        // 先配置了两个Server
         private bool AddServices()
        {
            _logger.Info("Preparing services");
            wclGattUuid Uuid = default(wclGattUuid);
            Uuid.IsShortUuid = false;

            // 确认
            Uuid.LongUuid = Guid.Parse("{00009955-0000-1000-8000-00805f9b34fb}");
            wclGattUuid Uuid1 = default(wclGattUuid);
            Uuid1.IsShortUuid = false;

            Uuid1.LongUuid = Guid.Parse("{00003331-0000-1000-8000-008123456789}");
            _logger.Info("Add service");

            wclGattLocalService FService;
            int Res = FServer.AddService(Uuid1, out FService);
            if (Res != 0)
            {
                _logger.Info("Failed to add service: {0}", Res.ToString("X8"));
                return false;
            }
            wclGattLocalService FService1;
            Res = FServer.AddService(Uuid, out FService1);
            if (Res != 0)
            {
                _logger.Info("Failed to add service: {0}", Res.ToString("X8"));
                return false;
            }
            _logger.Info("Service has been added");
            return AddCharacteristics(FService1);
        }

        /// <summary>
        /// Adds one read-only and one write-only characteristic to the given service, reusing the
        /// same Uuid and Params values between the two calls. The first nonzero result stops the
        /// method.
        /// </summary>
        private bool AddCharacteristics(wclGattLocalService Service)
        {
            _logger.Info("Adding characteristics services");
            wclGattUuid Uuid = default(wclGattUuid);
            Uuid.IsShortUuid = false;
            wclGattLocalCharacteristicParameters Params = default(wclGattLocalCharacteristicParameters);

            _logger.Info("Add readable characteristic");
            Uuid.LongUuid = Guid.Parse("{00009954-0000-1000-8000-00805f9b34fb}");
            Params.Props = wclGattLocalCharacteristicProperty.Read;
            // The second call overwrites this out reference, and neither reference is kept.
            wclGattLocalCharacteristic FCharacteristic;
            int Res = Service.AddCharacteristic(Uuid, Params, out FCharacteristic);
            if (Res != 0)
            {
                _logger.Info("Failed to add readable characteristic: {0}", Res.ToString("X8"));
                return false;
            }

            _logger.Info("Add writable characteristic");
            Uuid.LongUuid = Guid.Parse("{00009953-0000-1000-8000-00805f9b34fb}");
            Params.Props = wclGattLocalCharacteristicProperty.Write;
            Res = Service.AddCharacteristic(Uuid, Params, out FCharacteristic);
            if (Res != 0)
            {
                _logger.Info("Failed to add writable characteristic: {0}", Res.ToString("X8"));
                return false;
            }
            _logger.Info("All charactertistics were added");
            return true;
        }

        private void FManager_AfterOpen(object sender, EventArgs e)
        {
            _logger.Info("Bluetooth Manager has been opened");
        }

        private void FManager_BeforeClose(object sender, EventArgs e)
        {
            _logger.Info("Bluetooth Manager is closing");
        }

        private void FServer_OnStarted(object sender, EventArgs e)
        {
            _logger.Info("Server has been started");
            Started = true;
        }

        [Obsolete]
        private void FServer_OnStopped(object sender, EventArgs e)
        {
            _logger.Info("Server has been stopped");
            Started = false;
        }

        [Obsolete]
        private void FServer_OnWrite(object Sender, wclGattLocalCharacteristic Characteristic, long Address, byte[] Data)
        {
        }

        /// <summary>
        /// Answers a read with JSON text built by hand. The doubled braces escape the format
        /// string, so a port of 8080 gives {"state":0,"mac":"&lt;mac&gt;","port":8080}.
        /// </summary>
        private void FServer_OnRead(object Sender, wclGattLocalCharacteristic Characteristic, long Address, wclGattLocalCharacteristicValue Value)
        {
            _logger.Info("Read request from " + Address.ToString("X12"));
            
            string message = EvritraBusiness.LocalWifiMacAddr;
            int port = WebSocketPorter.Instance.Port;
            String submessage = string.Format("{{\"state\":0,\"mac\":\"{0}\",\"port\":{1}}}", message, port);
            // Encoding.ASCII replaces any non-ASCII character in the text with a question mark.
            byte[] sendata = Encoding.ASCII.GetBytes(submessage);
            int res = Value.SetData(sendata);
            if (res != 0) _logger.Info("Set data failed: " + res.ToString("X8"));
        }

        private void FServer_OnSubscribed(object Sender, wclGattLocalCharacteristic Characteristic, long Address)
        {
            _logger.Info("Client subscribed :" + Address.ToString("X12"));

            // Every subscriber gets the same fixed five-byte notification right after subscribing;
            // a failure is only logged.
            byte[] Data = new byte[] { 0, 1, 2, 3, 4 };
            int Res = Characteristic.Notify(0, Data);
            if (Res != 0)
                _logger.Info("Notification failed: " + Res.ToString("X8"));
        }

        private void FServer_OnUnsubscribed(object Sender, wclGattLocalCharacteristic Characteristic, long Address)
        {
            _logger.Info("Client unsubscribed :" + Address.ToString("X12"));
        }


        public delegate void DeleteFlagUserChanged(EmFlagChanged isDelete, ShareEndUser shareEndUser);

        public event DeleteFlagUserChanged fireUserFlagChangeEvent;

        /// <summary>
        /// Raises fireUserFlagChangeEvent only when a handler is attached.
        /// </summary>
        private void fireUserFlagChanged(EmFlagChanged createNew, ShareEndUser shareEndUser)
        {
            if (fireUserFlagChangeEvent != null)
            {
                  fireUserFlagChangeEvent(createNew, shareEndUser);
            }
        }

        /// <summary>
        /// Returns the first radio whose Available flag is set, or null if there is none. It
        /// creates FManager if needed but does not open it.
        /// </summary>
        private wclBluetooth.wclBluetoothRadio GetRadio()
        {
            //Lazy initialization
            if (FManager == null)
                FManager = new wclBluetooth.wclBluetoothManager();
            for (int i = 0; i < FManager.Count; i++)
                if (FManager[i].Available)
                    return FManager[i];

            _logger.Info("No one Bluetooth Radio found.");
            return null;
        }
        internal void BLEScan()
        {
            // Each call creates a new client and attaches the change, connect and disconnect
            // handlers to it.
            Client = new wclGattClient();
            if (FManager == null) FManager = new wclBluetoothManager();
            if (!FManager.Active)
            {
                int Res = FManager.Open();
                // An open failure resets the button caption but does not return, so the method
                // still goes on to GetRadio and Discover.
                if (Res != 0)
                {
                    _logger.Info("Bluetooth Manager open failed: 0x" + Res.ToString("X8"));
                    MainWindow.instance.btnBLEScan.Content = "BLEScan";
                }
            }

            // Detaching before attaching keeps exactly one subscription per handler on the reused
            // FManager, however many times BLEScan runs.
            FManager.OnNumericComparison -= Manager_OnNumericComparison;
            FManager.OnPasskeyNotification -= Manager_OnPasskeyNotification;
            FManager.OnPasskeyRequest -= Manager_OnPasskeyRequest;
            FManager.OnPinRequest -= Manager_OnPinRequest;
            FManager.OnDeviceFound -= Manager_OnDeviceFound;
            FManager.OnDiscoveringCompleted -= Manager_OnDiscoveringCompleted;
            FManager.OnDiscoveringStarted -= Manager_OnDiscoveringStarted;
            FManager.OnNumericComparison += Manager_OnNumericComparison;
            FManager.OnPasskeyNotification += Manager_OnPasskeyNotification;
            FManager.OnPasskeyRequest += Manager_OnPasskeyRequest;
            FManager.OnPinRequest += Manager_OnPinRequest;
            FManager.OnDeviceFound += Manager_OnDeviceFound;
            FManager.OnDiscoveringCompleted += Manager_OnDiscoveringCompleted;
            FManager.OnDiscoveringStarted += Manager_OnDiscoveringStarted;

            Client.OnCharacteristicChanged += Client_OnCharacteristicChanged;
            Client.OnConnect += Client_OnConnect;
            Client.OnDisconnect += Client_OnDisconnect;

            // 初始化BLERadio
            wclBluetoothRadio Radio = GetRadio();// detect Bluetooth Radio

            //Continue inintializing
            if (Radio != null)
            {
                int Res = Radio.Discover(10, wclBluetoothDiscoverKind.dkBle);//10 seconds BLE Devices Discover
                if (Res != 0)
                    _logger.Info("Error starting discovering: 0x" + Res.ToString("X8"));
            }
            else
            {
                _logger.Info("No one Bluetooth Radio found.");
                Cleanup();
            }
        }

        /// <summary>
        /// Stops a running discovery on the first available radio; a nonzero result is only logged.
        /// </summary>
        internal void BLEScanstop()
        {
            wclBluetoothRadio Radio = GetRadio();
            if (Radio != null)
            {
                int Res = Radio.Terminate();
                if (Res != 0)
                    _logger.Info("Error terminating discovering: 0x" + Res.ToString("X8"));
            }
        }

        private  void Cleanup()
        {
        }

        /// <summary>
        /// Confirm is true only when the user clicks Yes, and the modal box holds the event until
        /// the user answers.
        /// </summary>
        private void Manager_OnNumericComparison(object Sender, wclBluetooth.wclBluetoothRadio Radio, Int64 Address, uint Number, out bool Confirm)
        {
            Confirm = MessageBox.Show(string.Format("Address: {0:X12}, Numeric comparison: {1}", Address, Number),
                "Bluetooth", MessageBoxButton.YesNo) == MessageBoxResult.Yes;
            _logger.Info("Address: {0:X12}, Numeric comparison: {1}", Address, Number.ToString());
        }

        private void Manager_OnPasskeyNotification(object Sender, wclBluetooth.wclBluetoothRadio Radio, Int64 Address, uint Passkey)
        {
            _logger.Info("Address: {0:X12}, Passkey notification: {1}", Address, Passkey.ToString());
        }

        /// <summary>
        /// TryParse also sets Passkey to 0 when the typed text is not a valid uint, so a cancelled
        /// or mistyped entry sends 0 as well.
        /// </summary>
        private void Manager_OnPasskeyRequest(object Sender, wclBluetooth.wclBluetoothRadio Radio, Int64 Address, out uint Passkey)
        {
            // The passkey is the one the other device shows, typed in by the user (0 when none is).
            uint.TryParse(Microsoft.VisualBasic.Interaction.InputBox(string.Format("Address: {0:X12}, Passkey:", Address), "Bluetooth"), out Passkey);
            _logger.Info("Address: {0:X12}, Passkey request: {1}", Address, Passkey.ToString());
        }

        /// <summary>
        /// The PIN is whatever the user typed, or an empty string if the box is cancelled, and it
        /// is also written to the log.
        /// </summary>
        private void Manager_OnPinRequest(object Sender, wclBluetooth.wclBluetoothRadio Radio, Int64 Address, out string Pin)
        {
            Pin = Microsoft.VisualBasic.Interaction.InputBox(string.Format("Address: {0:X12}, PIN:", Address), "Bluetooth");
            _logger.Info("Address: {0:X12}, Pin request: {1}", Address, Pin);
        }

        /// <summary>
        /// Every found device is logged, but only BLE devices go into the main window list, with
        /// Name left empty until OnDiscoveringCompleted fills it in. The address is stored as
        /// twelve hex digits, so 255 becomes "0000000000FF".
        /// </summary>
        private void Manager_OnDeviceFound(object Sender, wclBluetooth.wclBluetoothRadio Radio, Int64 Address)
        {
            wclBluetoothDeviceType DevType = wclBluetoothDeviceType.dtMixed;
            int Res = Radio.GetRemoteDeviceType(Address, out DevType);//Get Remote Device Type

            //Add this device to the list
            DeviceItem Item = new DeviceItem();
            Item.Address = Address.ToString("X12");
            Item.Name = "";
            Item.Radio = Radio;
            // If the type lookup fails, the item gets an error text and is not added to the list.
            if (Res != 0) Item.Type = "Error: " + Res.ToString("X8");
            else switch (DevType)
                {
                    case wclBluetoothDeviceType.dtClassic:
                        Item.Type = "Classic";
                        break;
                    case wclBluetoothDeviceType.dtBle:
                        Item.Type = "BLE";
                        MainWindow.instance.lvDevices.Items.Add(Item);
                        break;
                    case wclBluetoothDeviceType.dtMixed:
                        Item.Type = "Mixed";
                        break;
                    default:
                        Item.Type = "Unknown";
                        break;
                }
            _logger.Info(string.Format("Address: {0}, Device found: {1} * {2}", Address, Item.Name, Item.Type));
        }

        /// <summary>
        /// Looks up the name of each listed device on the radio that reported completion. The
        /// button caption is reset only when at least one device was found.
        /// </summary>
        private void Manager_OnDiscoveringCompleted(object Sender, wclBluetooth.wclBluetoothRadio Radio, int Error)
        {
            if (MainWindow.instance.lvDevices.Items.Count == 0)
                _logger.Info("No BLE devices were found.");
            else
            {
                //Getting the devices names
                for (int i = 0; i < MainWindow.instance.lvDevices.Items.Count; i++)
                {
                    DeviceItem Item = (DeviceItem)(MainWindow.instance.lvDevices.Items[i]);
                    // Parses the twelve-digit hex text written by OnDeviceFound back into the
                    // address; "0000000000FF" gives 255.
                    Int64 Addr = Convert.ToInt64(Item.Address, 16);

                    string Name;
                    int Res = Radio.GetRemoteName(Addr, out Name);//Get Remote Name
                    if (Res != 0) Item.Name = "Error: " + Res.ToString("X8");
                    else Item.Name = Name;
                }
                MainWindow.instance.lvDevices.Items.Refresh();
                MainWindow.instance.btnBLEScan.Content = "BLEScan";
            }
            _logger.Info("Discovering completed");
        }

        private void Manager_OnDiscoveringStarted(object Sender, wclBluetooth.wclBluetoothRadio Radio)
        {
            // Clearing the list at start means the completion handler sees only devices from this
            // run.
            MainWindow.instance.lvDevices.Items.Clear();

            _logger.Info("Discovering started");
        }

        internal void HttpServerStart()
        {

        }

        /// <summary>
        /// Logs the handle as four hex digits and the value as concatenated two-digit hex bytes;
        /// for example, {0x0A, 0xFF} is logged as 0AFF.
        /// </summary>
        private void Client_OnCharacteristicChanged(object Sender, ushort Handle, byte[] Value)
        {
            _logger.Info("{0} ValueChanged,Handle: {1}", ((wclGattClient)Sender).Address, Handle.ToString("X4"));
            if (Value == null) _logger.Info("Value is null");
            else if (Value.Length == 0) _logger.Info("Value is 0");
            else
            {
                String strvalue = "";
                for (int i = 0; i < Value.Length; i++) strvalue += Value[i].ToString("X2");
                _logger.Info("Value: " + strvalue);
            }
        }

        private void Client_OnConnect(object Sender, int Error)
        {
            _logger.Info("{0} Connected Error: {1}", ((wclGattClient)Sender).Address, Error.ToString("X8"));
        }

        private void Client_OnDisconnect(object Sender, int Reason)
        {
            _logger.Info("{0} Disconnected Reason: {1}", ((wclGattClient)Sender).Address, Reason.ToString("X8"));
            Cleanup();
        }

        /// <summary>
        /// Makes one connection attempt, then up to three retries with a two-second pause before
        /// each, blocking the calling thread throughout. The outcome is only logged.
        /// </summary>
        internal void ConnectToSoftAp(string username, string pswd)
        {
            _logger.Info("Conn_Query");

            string SSID = username;
            string PASSWORD = pswd;

            CWiFiSoftApClient SOC = new CWiFiSoftApClient();
            _logger.Info("开始连接到远程Ap with " + SSID);

            SOC.OpenWifiSoftApClient(SSID, PASSWORD);
            int retryTimes = 0;
            // The post-increment lets retryTimes 0, 1 and 2 through, giving three retries at most.
            // Once bSoftClientCon is true, short-circuit evaluation ends the loop without
            // incrementing the counter.
            while ((SOC.bSoftClientCon == false) && retryTimes++ < 3)
            {
                System.Threading.Thread.Sleep(2000);
                SOC.OpenWifiSoftApClient(SSID, PASSWORD);
                _logger.Info("Retry conn with " + SSID);
            }
            _logger.Info(string.Format("连接状态: {0} ", SOC.bSoftClientCon));
        }

        /// <summary>
        /// Static logger named after this class and shared by all code in it.
        /// </summary>
        private static NLog.Logger _logger = NLog.LogManager.GetCurrentClassLogger();
    }
}
