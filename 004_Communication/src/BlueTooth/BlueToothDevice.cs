/*
 * Runs the local Bluetooth stack as one shared object that holds the manager, the RFCOMM server,
 * the LE beacon watcher and the beacon advertiser, so event handlers and public methods work on
 * the same fields. Initialize creates and wires these objects. Opening the manager, or a radio
 * becoming available, schedules SearchStart one second later; the watcher's start then schedules
 * BeginListen, which starts the RFCOMM server and, if enabled, the beacon. Manufacturer frames
 * seen by the watcher are parsed into peers and registered in the shared BlueToothQueue, and
 * Connect opens outgoing RFCOMM clients to those peers. Bytes arriving on server and client links
 * pass through a MessageDecoder for each connection and come out as events.
 */
using Communication.Common;
using Communication.Message;
using Communication.Model;
using NLog;
using System;
using System.Data;
using System.Data.Common;
using System.Text;
using System.Threading;
using System.Windows;
using System.Windows.Threading;
using wclBluetooth;
using wclCommunication;
using System.Linq;
using Communication.BlueTooth;

namespace Communication.BlueTooth
{
    /// <summary>
    /// Reached through GetInstance; the fields hold the stack objects between calls, and CloseAll
    /// followed by Initialize replaces them.
    /// </summary>
    class BlueToothDevice
    {
        /// <summary>
        /// Created on the first GetInstance call and kept for the life of the process.
        /// </summary>
        private static BlueToothDevice _instance;
        static NLog.Logger _logger = LogManager.GetCurrentClassLogger();

        /// <summary>
        /// The first call constructs the object, which also fetches the BlueToothQueue singleton
        /// through the blueConns field initializer.
        /// </summary>
        public static BlueToothDevice GetInstance()
        {
            if (_instance == null)
                _instance = new BlueToothDevice();
            return _instance;
        }

        /// <summary>
        /// Reads through _instance, so GetInstance must have been called at least once before this
        /// property is used.
        /// </summary>
        public static BlueToothQueue BlueConns
        {
            get { return _instance.blueConns; }
        }


        /// <summary>
        /// Starts at 0 and becomes 1 only after SearchStart has started the beacon watcher without
        /// error.
        /// </summary>
        public int BlueState = 0;//是否搜索蓝牙

        /// <summary>
        /// Raised once for each decoded text message on the server side; the peer argument is
        /// whatever blueConns.Find returns for the sender's address, and it is passed on unchecked.
        /// </summary>
        public event Action<ShareEndUser, String> OnSeriveReceiveData;//服务器收到MSG
        /// <summary>
        /// Raised with the path of the thumbnail file written for each received File message.
        /// </summary>
        public event Action<ShareEndUser, String> OnFileReceiveData;//服务器收到file

        /// <summary>
        /// Raised only when the sending address is found in blueConns; otherwise the message is
        /// logged and dropped.
        /// </summary>
        public event Action<ShareEndUser, String> OnClientReceiveData;//客户端收到MSG
        /// <summary>
        /// Raised on the WPF dispatcher with the connect result code, 0 meaning the link is up.
        /// </summary>
        public event Action<ShareEndUser, int> OnClientConnected;//客户端连到某一个客户端


        /// <summary>
        /// Receives true from AfterOpen or when a radio becomes available, and false when the radio
        /// becomes unavailable.
        /// </summary>
        public event Action<Boolean> OnBlueDeviceStateChanged;//检测到本设备的蓝牙状态变化

        /// <summary>
        /// Created by Initialize and set to null by CloseAll, so members that use it need
        /// Initialize (or TurnOn) to have run since the last CloseAll.
        /// </summary>
        wclBluetooth.wclBluetoothManager wclBluetoothManager;
        wclBluetooth.wclBluetoothLeBeaconWatcher wclBluetoothLeBeaconWatcher;

        /// <summary>
        /// Advertises this machine from BeginListen and is stopped by EndListen.
        /// </summary>
        MultiBeacon mBeacon;


        /// <summary>
        /// Evaluates to (4 &lt;&lt; 3) | 5 = 32 + 5 = 37.
        /// </summary>
        public const Byte SdpServiceNameAttributeType = (4 << 3) | 5;

        /// <summary>
        /// Service class that ConnectToService asks for on outgoing RFCOMM links; the local server
        /// listens on the standard serial port UUID instead.
        /// </summary>
        System.Guid SERIALPORTSERIVCECLASS = new Guid("{5e8945bf-1397-a5e2-02c5-0800200c9a67}");// 随便写的

        //////////////////////--------预备给客户端的连接信息列表------////////////////////

        
        BlueToothQueue blueConns = BlueToothQueue.GetInstance();

        //////////////////////--------一个客户端的链接信息------////////////////////

        wclBluetooth.wclRfCommServer Server;

        /// <summary>
        /// Set by BeginListen to the first available radio and used there for both Listen and
        /// StartBeacon.
        /// </summary>
        wclBluetooth.wclBluetoothRadio Radio;

        const UInt32 CLIENT_LINK_TIME_OUT = 3000;

        /// <summary>
        /// Published as the service name of the RFCOMM server in BeginListen.
        /// </summary>
        const String SERVICE_NAME = "LENOVOPOST";

        const UInt64 UFLAG = 87232116311372UL;

        /// <summary>
        /// Overwritten by every File message, so it holds only the most recent thumbnail path.
        /// </summary>
        public string lastThumbfile;

        String WIFIPWDSTR = "EVRITRA";

        Byte[] BSWIFIPWDSTR;

        /// <summary>
        /// Scratch buffers shared by every beacon frame; they are cleared before each 6-byte copy
        /// so the two top bytes stay zero when BitConverter reads all 8 as a UInt64.
        /// </summary>
        Byte[] g_bsaddr = new Byte[8];
        Byte[] g_pcaddr = new Byte[8];

        #region server
        /// <summary>
        /// Builds fresh server, manager, watcher and beacon objects and attaches their handlers,
        /// but opens nothing; calling it again replaces the previous objects without closing them.
        /// </summary>
        public void Initialize()
        {
            String _remoteName = String.Empty;

            BSWIFIPWDSTR = Encoding.ASCII.GetBytes(WIFIPWDSTR);

            Server = new wclBluetooth.wclRfCommServer();
            Server.OnConnect += Server_OnConnect;
            Server.OnData += Server_OnData;
            Server.OnDisconnect += Server_OnDisconnect;

            wclBluetoothManager = new wclBluetooth.wclBluetoothManager();
            // These manager events start the chain that ends in SearchStart and then BeginListen.
            wclBluetoothManager.AfterOpen += new System.EventHandler(wclBluetoothManager_AfterOpen);
            wclBluetoothManager.BeforeClose += new System.EventHandler(wclBluetoothManager_BeforeClose);
            wclBluetoothManager.OnStatusChanged += new wclBluetooth.wclBluetoothEvent(wclBluetoothManager_OnStatusChanged);


            wclBluetoothLeBeaconWatcher = new wclBluetooth.wclBluetoothLeBeaconWatcher();
            // Every manufacturer frame reaches the parser below, which drops frames from other
            // company ids first.
            wclBluetoothLeBeaconWatcher.OnManufacturerRawFrame += wclBluetoothLeBeaconWatcher_OnManufacturerRawFrame;//为蓝牙信息准备的处理函数
            wclBluetoothLeBeaconWatcher.OnStarted += new System.EventHandler(wclBluetoothLeBeaconWatcher_OnStarted);
            wclBluetoothLeBeaconWatcher.OnStopped += new System.EventHandler(wclBluetoothLeBeaconWatcher_OnStopped);

            ///////准备多播信息收发器////////
            mBeacon = new MultiBeacon();
        }

        /// <summary>
        /// Order matters: the server is closed and the watcher stopped while the manager is still
        /// open, then all three references are cleared.
        /// </summary>
        internal void CloseAll()
        {
            _logger.Info("bluetooth CloseAll");
            //////////server关闭//////
            if (Server != null)
            {
                Server.Close();
                Server = null;
            }
            //////////关闭发现设备//////
            wclBluetoothLeBeaconWatcher.Stop();
            wclBluetoothLeBeaconWatcher = null;

            //////////关闭蓝牙//////
            wclBluetoothManager.Close();
            wclBluetoothManager = null;

        }

        /// <summary>
        /// Removes the peer that was registered for this server-side connection.
        /// </summary>
        private void Server_OnDisconnect(Object Sender, wclRfCommServerClientConnection Client, Int32 Reason)
        {
            _logger.Info(String.Format("Server_OnDisconnect {0}  {1}", Client.Address.ToString("X12"), Reason));
            blueConns.UnRegisterRemoteClient(Client);
        }

        /// <summary>
        /// Registers an incoming peer under the name the radio reports for its address.
        /// </summary>
        private void Server_OnConnect(Object Sender, wclRfCommServerClientConnection Client, Int32 Error)
        {
            _logger.Info("Server_OnConnect " + Client.Address.ToString("X12"));

            wclBluetooth.wclBluetoothRadio radio = GetRadio();
            string _remoteName;
            radio.GetRemoteName(Client.Address, out _remoteName);

            blueConns.RegisterRemoteClient(Client, _remoteName);
        }

        #region 解析Message 有整体逻辑处理（文本，图片，录音）
        /// <summary>
        /// A packet may hold part of a message or several messages: the decoder for this connection
        /// buffers bytes until DecodeData reports a complete message, then the loop drains every
        /// finished message. File messages become a temp thumbnail plus OnFileReceiveData; text
        /// messages go to OnSeriveReceiveData; other types are popped and ignored.
        /// </summary>
        private void Server_OnData(Object Sender, wclRfCommServerClientConnection Client, Byte[] Data)
        {
            {
                // One decoder per connection object keeps partial data from different peers apart.
                MessageDecoder d = MessageDecoder.GetInstance(Client);
                if (d.DecodeData(Data))
                {
                }
                else
                {
                    _logger.Info("解析不完整，等下一个包");
                    return;
                }
                {
                    // Loops until PopData returns null, so several messages finished by one packet
                    // are all delivered.
                    MessageData mdata = d.PopData();
                    while (mdata != null)
                    {
                        if (mdata.Type == EmNettyMsgType.File)
                        {
                            lastThumbfile = EvritraBusiness.WriteTempThumb(mdata.Data);
                            _logger.Info("写入缩率图文件 " + lastThumbfile);
                            ShareEndUser p = blueConns.Find((ulong)(Client.Address));

                            if (OnFileReceiveData != null)
                                OnFileReceiveData(p, lastThumbfile);

                            // Only the file branch resets the decoder; text messages leave its
                            // state as it is.
                            d.Reset();
                        }
                        else if (mdata.Type == EmNettyMsgType.Text)
                        {
                            String str = mdata.GetText();
                            // Logs at most 200 characters; Math.Min keeps Substring in range, so a
                            // 50-character text is logged whole.
                            _logger.Debug("Server_OnData c:[" + Client.Address.ToString("X") + "] " + str.Substring(0, Math.Min(200, str.Length)) + " " );

                            // Subscriber exceptions are logged here so the loop still pops the
                            // remaining messages.
                            try
                            {
                                String ret = String.Empty;
                                ShareEndUser p = blueConns.Find((ulong)(Client.Address));
                                if (OnSeriveReceiveData != null)
                                    OnSeriveReceiveData(p, str);
                            }
                            catch (Exception e)
                            {
                                _logger.Error(e);
                            }
                        }
                        mdata = d.PopData();
                    }
                }
            }
        }
    #endregion 
    #endregion
        #region 本机蓝牙
        /// <summary>
        /// Returns true only when Open reports 0; a successful open also raises AfterOpen, which
        /// schedules SearchStart.
        /// </summary>
        public bool OpenBlueTooth()
        {
            Int32 Error = wclBluetoothManager.Open();
            if (Error != 0)
            {
                _logger.Error("Open Error: 0x" + Error.ToString("X8"));
            }
            return Error == 0;
        }
        /// <summary>
        /// Returns false and logs the code when Close reports a nonzero error.
        /// </summary>
        public bool CloseBlueTooth()
        {
            _logger.Info("blue tooth closebluetooth");
            Int32 Error = wclBluetoothManager.Close();
            if (Error != 0)
            {
                _logger.Error("Open Error: 0x" + Error.ToString("X8"));
                return false;
            }
            return true;
        }
        //获取蓝牙开关状态
        public bool CheckBluetoothState()
        {
            return wclBluetoothManager.Active;
        }

        //打开 蓝牙开关
        public Int32 StartWorking(bool state)
        {
            _logger.Info(String.Format("StartWorking {0}", state));
            if (state)
            {
                Int32 Error = wclBluetoothManager.Open();
                if (Error != 0)
                {
                    _logger.Error("Open Error: 0x" + Error.ToString("X8"));
                    return Error;
                }
                wclBluetooth.wclBluetoothRadio radio = GetRadio();
                if (radio != null)
                    Error = radio.Discover(10, wclBluetooth.wclBluetoothDiscoverKind.dkClassic);
                return Error;
            }
            else
            {
                Int32 Error = wclBluetoothManager.Close();
                if (Error != 0)
                {
                    _logger.Error("Stop Error: 0x" + Error.ToString("X8"));
                }
                return Error;
            }
        }
        //是否有蓝牙设备
        public wclBluetooth.wclBluetoothRadio GetRadio()
        {
            if (wclBluetoothManager == null)
                return null;
            for (int i = 0; i < wclBluetoothManager.Count; i++)
            {
                if (wclBluetoothManager[i].Available)
                    return wclBluetoothManager[i];
            }
            return null;
        }

        #endregion
        #region (device)  打开厂商的蓝牙设备并搜索设备等 可能是一个通用类型

        //打开开关后收到此事件
        private void wclBluetoothManager_AfterOpen(System.Object sender, System.EventArgs e)
        {
            // Reports the state first, then runs SearchStart after 1000 ms through DelayWorker.
            if (OnBlueDeviceStateChanged != null)
                OnBlueDeviceStateChanged(true);
            DelayWorker.DelayInvoke(1000, new Action(() =>
            {
                SearchStart();
            }));
        }
        //关闭开关前收到
        private void wclBluetoothManager_BeforeClose(System.Object sender, System.EventArgs e)
        {
            _logger.Info("wclBluetoothManager_BeforeClose");
        }



        //本机的开关状态变化
        private void wclBluetoothManager_OnStatusChanged(Object Sender, wclBluetoothRadio Radio)
        {
            // The available branch repeats the AfterOpen steps, so when both events fire
            // SearchStart is scheduled twice.
            String status;
            if (Radio.Available)
            {
                if (OnBlueDeviceStateChanged != null)
                    OnBlueDeviceStateChanged(true);
                DelayWorker.DelayInvoke(1000, new Action(() =>
                {
                    SearchStart();
                }));
                status = "AVAILABLE";
            }
            else
            {
                status = "UNAVAILABLE";
                if (OnBlueDeviceStateChanged != null)
                    OnBlueDeviceStateChanged(false);
            }
            _logger.Info("wclBluetoothManager_OnStatusChanged " + status);
        }


        /// <summary>
        /// Recreates all stack objects through Initialize, then asks the first available radio to
        /// turn on; the result is -1 when none is available, else the radio's own code.
        /// </summary>
        public int TurnOn()
        {
            _logger.Info("bluetooth turn on");
            Initialize();
            int ret = -1;
            wclBluetoothRadio radio = GetRadio();
            if (radio != null)
                ret = radio.TurnOn();
            return ret;
        }

        public int TurnOff()
        {
            _logger.Info("bluetooth turn off");
            // The radio is turned off before CloseAll nulls the manager; the result is -1 when no
            // radio is available.
            int ret = -1;
            wclBluetoothRadio radio = GetRadio();
            if (radio != null)
                ret = radio.TurnOff();
            // After this, TurnOn is needed before the manager, server or watcher can be used
            // again.
            CloseAll();
            return ret;
        }
        /// <summary>
        /// True when at least one radio reports Available.
        /// </summary>
        public bool IsAvailable()
        {
            return GetRadio() != null;
        }

        
        #endregion


    #region 监听（device）
        /// <summary>
        /// Restarts listening: the beacon is stopped first, the manager must be open with exactly
        /// one radio, the RFCOMM server listens with authentication on and encryption off, and the
        /// beacon is rebuilt and started if enabled. Called from the watcher's OnStarted, so each
        /// watcher start runs it again.
        /// </summary>
        public void BeginListen()
        {
            EndListen();

            if (!wclBluetoothManager.Active)
            {
                _logger.Error("Bluetooth Manager was not opened ");
                return;
            }
            // More than one radio raises a plain Exception rather than picking one.
            if (wclBluetoothManager.Count > 1)
            {
                throw new Exception();
            }
            if (wclBluetoothManager.Count == 0)
            {
                _logger.Error("No one Bluetooth Radio found ");
                return;
            }
            Radio = GetRadio();
            if (Radio != null)
            {
                Server.Authentication = true;
                Server.Encryption = false;
                Server.Service = wclUUIDs.SerialPortServiceClass_UUID;
                Server.ServiceName = SERVICE_NAME;
                // A listen error is only logged; the beacon step below still runs.
                Int32 Error = Server.Listen(Radio);
                if (Error != 0)
                {
                    _logger.Info("LENOVOPOST Error: 0x" + Error.ToString("X8"));
                }
            }
            // The beacon payload is rebuilt on each start, so each advertisement uses the data
            // built at that point.
            if (EvritraBusiness.IsStartBeacon)
            {
                mBeacon.BuildBeaconData();
                mBeacon.StartBeacon(Radio);
            }
        }

        /// <summary>
        /// Concatenates into a new array, e.g. {1,2} and {3} give {1,2,3}; a null argument throws
        /// on Length.
        /// </summary>
        public static byte[] Combine(byte[] first, byte[] second)
        {
            byte[] bytes = new byte[first.Length + second.Length];
            Buffer.BlockCopy(first, 0, bytes, 0, first.Length);
            Buffer.BlockCopy(second, 0, bytes, first.Length, second.Length);
            return bytes;
        }
        /// <summary>
        /// Only the beacon stops; the RFCOMM server keeps listening.
        /// </summary>
        public void EndListen()
        {
            mBeacon.StopBeacon();
        }
        #region 搜索其他蓝牙设备
        //开始搜索附近的蓝牙
        public void SearchStart()
        {
            // The watcher is started on radio index 0 of the manager, not on the radio GetRadio
            // would pick; the Count check keeps that index valid.
            if (!wclBluetoothManager.Active)
            {
                _logger.Warn("Bluetooth Manager was not opened");
                return;
            }
            if (wclBluetoothManager.Count == 0)
            {
                _logger.Warn("No one Bluetooth Radio found");
                return;
            }
            _logger.Warn(String.Format("Bluetooth watch {0}",wclBluetoothLeBeaconWatcher.Monitoring));
            int Error = wclBluetoothLeBeaconWatcher.Start(wclBluetoothManager[0]);
            if (Error != 0)
            {
                _logger.Info("Error: 0x" + Error.ToString("X8"));
                // This code sets BlueState back to 0; every other error returns with BlueState
                // unchanged.
                if (Error == 327685)//已在使用
                {
                    BlueState = 0;
                }
                return;
            }
            BlueState = 1;
        }
        //不继续搜索了
        public void SearchStop()
        {
            if (!wclBluetoothManager.Active)
            {
                _logger.Info("Bluetooth Manager was not opened");
                return;
            }
            // Errors from Stop are logged only; BlueState is not changed here.
            Int32 Error = wclBluetoothLeBeaconWatcher.Stop();
            if (Error != 0)
            {
                _logger.Info("Error: 0x" + Error.ToString("X8"));
            }
        }
        #endregion
        /// <summary>
        /// Frames whose company id differs from this value are dropped first in the frame handler.
        /// </summary>
        public static UInt16 COMPANY_ID = 0x02c5;
        /// <summary>
        /// Returns an empty string only when no radio is available; on a failed lookup it returns
        /// whatever the call left in the out parameter, with a warning logged.
        /// </summary>
        private string GetRealRemoteName(long Address)
        {
            wclBluetoothRadio radio = GetRadio();
            String _remoteName = String.Empty;
            if (radio != null)
            {
                int Error = radio.GetRemoteName(Address, out _remoteName);
                if (Error != 0)
                {
                    _logger.Warn("no find remote name");
                }
            }
            return _remoteName;
        }
        // 解析广告的信息，收到对方的基本信息
        private void wclBluetoothLeBeaconWatcher_OnManufacturerRawFrame(Object Sender, Int64 Address, Int64 Timestamp, SByte Rssi, UInt16 CompanyId, Byte[] Data)
        {
            // Three frame layouts are handled, and anything else is dropped. A phone frame (byte 0
            // not 0xff, byte 6 below 10) carries the sender address in bytes 0-5, sendtype in byte
            // 6 and the part index in byte 7; part 1 adds an address in bytes 8-13 and a name from
            // byte 14, later parts a name from byte 8. A PC frame starts with 0xff and is
            // registered inside its branch. Phone frames are registered after the try, once the
            // parts are collected.
            if (CompanyId != COMPANY_ID)
            {
                return;
            }
            String _remoteName = String.Empty;
            UInt64 lastpchexaddr = 0;//从上个pc获取到的地址
            UInt64 calcMax = 0;
            string aa;
            string fullname = string.Empty;
            int sendtype = 1; byte partindex = 1;

            try
            {
                // The 6 address bytes are reversed before reading: bytes 11 22 33 44 55 66 become
                // 66 55 44 33 22 11 00 00, which BitConverter on a little-endian machine reads as
                // 0x112233445566.
                if (Data.Length >= 8 && Data[6] < 10 && Data[0] != 0xff) //发送者，连续数据位置
                {
                    sendtype = Data[6];
                    partindex = Data[7];
                    
                    Array.Clear(g_bsaddr, 0, 8);
                    Buffer.BlockCopy(Data, 0, g_bsaddr, 0, 6);
                    Array.Reverse(g_bsaddr, 0, 6);
                    lastpchexaddr = BitConverter.ToUInt64(g_bsaddr, 0);
                    if (partindex == 1)
                    {
                        Array.Clear(g_bsaddr, 0, 8);
                        Buffer.BlockCopy(Data, 8, g_bsaddr, 0, 6);
                        Array.Reverse(g_bsaddr, 0, 6);
                        UInt64 lastaddr = BitConverter.ToUInt64(g_bsaddr, 0);//pc的地址
                        calcMax = lastaddr;
                        // The name length comes from GetZeroByteLength starting at the same offset
                        // used for decoding.
                        int index = EvritraBusiness.GetZeroByteLength(Data, 14);
                        _remoteName = Encoding.UTF8.GetString(Data, 14, index);
                    }
                    else
                    {
                        int index = EvritraBusiness.GetZeroByteLength(Data, 8);
                        _remoteName = Encoding.UTF8.GetString(Data, 8, index);
                    }
                    // In demo mode phone frames are parsed but never registered.
                    if (EvritraBusiness.IsBlueToothDemo) return;
                }
                else if (Data.Length >= 8 && Data[6] == 0 && Data[7] == 0)//手机地址和名字
                {
                    UInt64 lastaddr = BitConverter.ToUInt64(Data, 0);//addr get phone addr
                    calcMax = lastaddr;
                    fullname = Encoding.UTF8.GetString(Data, 8, Data.Length - 8);
                    aa = calcMax.ToString("X");
                    _logger.Info("scan.bluetooth ..addr:" + aa + " <" + fullname + "> (" + _remoteName + ")");
                }
                else if (Data[0] == 0xff)
                {
                    // PC frames are ignored unless PC scanning is enabled; here sendtype is byte 8
                    // and the part index byte 7, and a frame is dropped only when both exceed 3.
                    if (!EvritraBusiness.IsScanPC) return;
                    sendtype = Data[8];
                    partindex = Data[7];
                    if (sendtype > 3 && partindex > 3) return;
                    
                    Array.Clear(g_pcaddr, 0, 8);
                    // Unlike phone frames the address bytes are not reversed: bytes 11 22 33 44 55
                    // 66 at offsets 1-6 read as 0x665544332211 on a little-endian machine.
                    Buffer.BlockCopy(Data, 1, g_pcaddr, 0, 6);
                    UInt64 lastaddr = BitConverter.ToUInt64(g_pcaddr, 0);//pc的地址
                    calcMax = lastaddr;
                    int index = EvritraBusiness.GetZeroByteLength(Data, 9);
                    _remoteName = Encoding.UTF8.GetString(Data, 9, index);
                    // A PC is registered only when the beacon is not already known and
                    // CollectionPartName returns a result; its last-address argument is 0.
                    if (blueConns.CheckExistBeacon(calcMax, Address, lastpchexaddr, Rssi) == EmBlueState.None)
                    {
                        BlueToothQueue.CollName retColl = blueConns.CollectionPartName(lastaddr, calcMax, sendtype, partindex, Data, 9);//仅用来记录历史
                        if (retColl != null)
                        {
                            blueConns.RegisterLocateClient(null, retColl.blueaddr, Address, 0, retColl.RemoteName, fullname, EmEndType.Pc);// 添加自己发现的终端，后面会根据rssi排序
                            _logger.Info("scan[pc].. <" + retColl.blueaddr.ToString("X") + "> (" + retColl.RemoteName + ")");
                        }
                    }
                    return;
                }
                else
                {
                    return;
                }
            }
            catch (Exception e)
            {
                _logger.Error(e);
            }
            // Phone registration runs after the try, so a frame whose parsing threw is still
            // checked here with whatever values were set before the exception.
            if (blueConns.CheckExistBeacon(calcMax, Address, lastpchexaddr, Rssi) == EmBlueState.None)
            {
                if (Data[0] != 0xff)//手机信息
                {
                    // The name offset passed on matches the parse above: 14 for part 1, 8 for
                    // later parts.
                    BlueToothQueue.CollName retColl = blueConns.CollectionPartName(lastpchexaddr, calcMax, sendtype, partindex, Data, (partindex == 1) ? 14 : 8);
                    if (retColl != null)
                        blueConns.RegisterLocateClient(null, retColl.blueaddr, Address, lastpchexaddr, retColl.RemoteName, fullname, EmEndType.Phone);// 添加自己发现的终端，后面会根据rssi排序
                    return;
                }
            }
            return;
        }



    #endregion

    #region client 想找的蓝牙设备

        //wcl的回调函数
        private void Client_OnDestroyProcessor(Object Sender, wclClientDataConnection Connection)
        {
            _logger.Info("Client_OnDestroyProcessor");
        }
        private void Client_OnCreateProcessor(Object Sender, wclClientDataConnection Connection)
        {
            wclBluetooth.wclRfCommClient Client = (wclBluetooth.wclRfCommClient)Sender;
            _logger.Info("Client_OnCreateProcessor " + Client.Address.ToString("X"));
        }

        /// <summary>
        /// Removes the entry registered for this outgoing client.
        /// </summary>
        private void Client_OnDisconnect(Object Sender, Int32 Reason)
        {
            wclBluetooth.wclRfCommClient Client = (wclBluetooth.wclRfCommClient)Sender;

            _logger.Info("Client_OnDisconnect  " + Client.Address.ToString("X"));
            blueConns.UnRegisterLocateClient(Client);
        }

        /// <summary>
        /// Records the outcome of an outgoing connect on the peer. Success sets
        /// BlueTooth_Connected; failure sets BlueTooth_ConnectFailed unless a disconnect is in
        /// progress, moves LastActiveTime six seconds back and maps known codes to a BlueErrorCode,
        /// with two codes also disconnecting the peer. The event is raised even when the address is
        /// not registered, with a null peer.
        /// </summary>
        private void Client_OnConnect(Object Sender, Int32 Error)
        {
            wclBluetooth.wclRfCommClient Client = (wclBluetooth.wclRfCommClient)Sender;
            ShareEndUser p = blueConns.Find((ulong)(Client.Address));
            _logger.Info(String.Format("Client_OnConnect: getinfo {0}  Error:{1} {2}", Client.Address.ToString("X"), Error.ToString("X"), p));
            if (p != null)
            {
                if (Error == 0)
                {
                    p.ConntionState = EmConnState.BlueTooth_Connected;
                }
                else
                {
                    if (p.ConntionState != EmConnState.DisConnecting)
                        p.ConntionState = EmConnState.BlueTooth_ConnectFailed;
                    p.LastActiveTime = DateTime.Now.AddSeconds(-6);
                    if (Error == 0x50020) p.BlueErrorCode = EmBlueErrorCode.TimeOut;
                    else if (Error == 0x50016 || Error == 0x50041) p.BlueErrorCode = EmBlueErrorCode.BrokenNeedRestart;
                    else if (Error == 0x50034 || Error == 0x50029)
                    {
                        _logger.Info("蓝牙正在被使用 " + Error.ToString("X"));
                        long eaddr = Client.Address;
                        ShareEndUser cs = blueConns.Find((ulong)eaddr);
                        if (cs != null)
                        {
                            DisConnect(cs);
                        }
                    }
                    else if (Error == 0x50035)
                    {
                        _logger.Info("协议可能不一致 " + Error.ToString("X"));
                    }
                    else _logger.Info("其他异常情况 " + Error.ToString("X"));
                }


            }

            // BeginInvoke queues the call and returns at once, and it needs a running WPF
            // Application; subscribers run later on the UI thread.
            System.Windows.Application.Current.Dispatcher.BeginInvoke(new Action(() => //全局统一调用线程，确定是UI锁定了这个方法，可以不用加锁
            {
                if (OnClientConnected != null)
                    OnClientConnected(p, Error);
            }));
        }

        /// <summary>
        /// As on the server path, every decoded message is handled per packet, draining the
        /// queue until PopData returns null.
        /// </summary>
        private void Client_OnData(Object Sender, Byte[] Data)
        {
            {
                // The decoder is keyed by the client object, the same way the server keys it by
                // connection.
                MessageDecoder d = MessageDecoder.GetInstance(Sender);
                if (d.DecodeData(Data))
                {
                }
                else
                {
                    return;
                }
                {
                    wclBluetooth.wclRfCommClient Client = (wclBluetooth.wclRfCommClient)Sender;
                    MessageData mdata = d.PopData();
                    while (mdata != null)
                    {
                        // Every decoded message is read as text here; the type is not checked as
                        // it is on the server path.
                        String str = mdata.GetText();
                        if (TransManager.IsLogDetail)
                            _logger.Info("Client_OnData [" + Client.Address.ToString("X") + "] " + str.Substring(0, Math.Min(15, str.Length)) + "...");
                        try
                        {
                            String ret = String.Empty;
                            if (OnClientReceiveData != null)
                            {
                                long fromaddr = Client.Address;
                                ShareEndUser p = blueConns.Find((ulong)fromaddr);
                                if (p != null)
                                {
                                    OnClientReceiveData(p, str);
                                }
                                else
                                {
                                    _logger.Error("can not find bluetooth");
                                }
                            }
                        }
                        catch (Exception e)
                        {
                            _logger.Error(e);
                        }
                        mdata = d.PopData();
                    }

                }
            }
        }
        /// <summary>
        /// Configures the client with authentication on, encryption off, a 10000 timeout and the
        /// SERIALPORTSERIVCECLASS service, then connects through the first available radio. The
        /// returned code covers only the start of the attempt; the final outcome arrives in
        /// Client_OnConnect.
        /// </summary>
        private Int32 ConnectToService(wclRfCommClient Client)
        {
            Int32 Error = -1;
            wclBluetoothRadio radio = GetRadio();
            Client.Authentication = true;
            Client.Encryption = false;
            Client.Timeout = 10000;

            Client.Channel = 0;
            Client.Service = SERIALPORTSERIVCECLASS;
            bool newClient = true;
            if (newClient)
            {
                Error = Client.Connect(radio);
                if (Error != 0)
                    _logger.Error("Error: 0x" + Error.ToString("X8"));
            }
            return Error;
        }
    #endregion

    #region 其他
        /// <summary>
        /// Each watcher start schedules BeginListen 1000 ms later, so listening and the beacon are
        /// restarted on every start.
        /// </summary>
        private void wclBluetoothLeBeaconWatcher_OnStarted(object sender, EventArgs e)
        {
            _logger.Info("wclBluetoothLeBeaconWatcher_OnStarted ");
            DelayWorker.DelayInvoke(1000, new Action(() =>
            {
                //这里要延迟打开监听，不知道为什么，不延迟的话，可能会死锁
                BeginListen();//只要发现蓝牙状态变化，都重启监听
            }));
        }

        private void wclBluetoothLeBeaconWatcher_OnStopped(object sender, EventArgs e)
        {
            _logger.Info("wclBluetoothLeBeaconWatcher_OnStopped ");
        }
        #endregion
        #region GattClient
        /// <summary>
        /// After the GATT link comes up, reads the peer's services and logs each one, takes the
        /// third service, reads its characteristics and writes this PC's SSID as UTF-8 to the first
        /// one with no protection level. A connect error is logged, but the reads are still
        /// attempted.
        /// </summary>
        private void GattClient_OnConnect(Object Sender, Int32 Error)
        {
            _logger.Info("GattClient_OnDisconnect");
            wclBluetooth.wclGattOperationFlag OpFlag = wclBluetooth.wclGattOperationFlag.goReadFromDevice;
            wclBluetooth.wclGattService[] Services;
            wclBluetooth.wclGattCharacteristic[] Characteristics;

            if (Error != 0)
            {
                _logger.Info($"GattClient_OnDisconnect Error {Error}");
            }
            try
            {
                wclBluetooth.wclGattClient Client = (wclBluetooth.wclGattClient)Sender;
                Error = Client.ReadServices(OpFlag, out Services);
                if (Error != 0)
                {
                    _logger.Error("Error: 0x" + Error.ToString("X8"));
                    return;
                }
                if (Services == null)
                    return;

                foreach (var Service in Services)
                {
                    _logger.Info("s2 " + (Service.Uuid.IsShortUuid ? Service.Uuid.ShortUuid.ToString("X4") : Service.Uuid.LongUuid.ToString()) + " " + Service.Uuid.IsShortUuid + " " + Service.Handle.ToString("X4"));
                }
                // With fewer than three services this indexing throws inside the try, and the
                // exception is only logged.
                wclBluetooth.wclGattService Service2 = Services[2];
                {
                    Error = Client.ReadCharacteristics(Service2, OpFlag, out Characteristics);
                    if (Error != 0)
                    {
                        _logger.Error("Error: 0x" + Error.ToString("X8"));
                        return;
                    }
                    if (Characteristics == null)
                        return;
                    int idx = 0;
                    foreach (var ch in Characteristics)
                    {
                        wclBluetooth.wclGattCharacteristic crt = ch;
                        string s2 = (crt.Uuid.IsShortUuid ? crt.Uuid.ShortUuid.ToString("X4") : crt.Uuid.LongUuid.ToString());
                    }
                    _logger.Info("读取第一个属性");
                    wclBluetooth.wclGattCharacteristic Characteristic = Characteristics[idx];
                    string ssid = EvritraBusiness.GetSSID();
                    byte[] buffer = System.Text.Encoding.UTF8.GetBytes(ssid);
                    Error = Client.WriteCharacteristicValue(Characteristic, buffer, wclBluetooth.wclGattProtectionLevel.plNone);
                    if (Error != 0)
                    {
                        _logger.Error("Error: 0x" + Error.ToString("X8"));
                        return;
                    }
                }
            }
            catch (Exception e)
            {
                _logger.Error(e);
            }
        }

        private void GattClient_OnDisconnect(Object Sender, Int32 Reason)
        {
            _logger.Info("GattClient_OnDisconnect");
        }

        /// <summary>
        /// Holds at most one GATT client; ConnectGatt disconnects the previous one before creating
        /// a new one.
        /// </summary>
        wclBluetooth.wclGattClient GattClient;

        /// <summary>
        /// Connects a GATT client to the peer, in place of the previous one; once it is
        /// connected, GattClient_OnConnect writes this PC's SSID to the peer.
        /// </summary>
        internal Int32 ConnectGatt(ShareEndUser bendpoint)
        {
            if (GattClient != null)
                GattClient.Disconnect();
            GattClient = new wclBluetooth.wclGattClient();
            GattClient.OnConnect += new wclCommunication.wclClientConnectionConnectEvent(GattClient_OnConnect);
            GattClient.OnDisconnect += new wclCommunication.wclClientConnectionDisconnectEvent(GattClient_OnDisconnect);
            GattClient.Address = (long)bendpoint.BleAddr;
            Int32 Error = GattClient.Connect(GetRadio());
            if (Error != 0)
                _logger.Error("Gatt Connect Error: 0x" + Error.ToString("X8"));
            return Error;
        }
        #endregion

        #region 发送数据
        /// <summary>
        /// Does nothing and returns -1 when the peer's link is already connected. Otherwise it
        /// builds a new RFCOMM client with all handlers attached, starts the connect and stores the
        /// client on the peer. The state becomes BlueTooth_Connecting even when the connect call
        /// returned an error.
        /// </summary>
        internal Int32 Connect(ShareEndUser bendpoint)
        {
            int ret = -1;
            if (!bendpoint.BlueClient.IsConnected)
            {
                wclRfCommClient c = new wclRfCommClient();
                c.OnConnect += new wclCommunication.wclClientConnectionConnectEvent(Client_OnConnect);
                c.OnData += new wclCommunication.wclConnectionDataEvent(Client_OnData);
                c.OnDisconnect += new wclCommunication.wclClientConnectionDisconnectEvent(Client_OnDisconnect);
                c.OnCreateProcessor += new wclCommunication.wclClientConnectionProcessorEvent(Client_OnCreateProcessor);
                c.OnDestroyProcessor += new wclCommunication.wclClientConnectionProcessorEvent(Client_OnDestroyProcessor);
                c.Address = (long)bendpoint.BleAddr;
                ret = ConnectToService(c);
                bendpoint.BlueClient.ClientSelf = c;
                bendpoint.ConntionState = EmConnState.BlueTooth_Connecting;
                _logger.Warn("开始连接一个client Connect");
            }
            return ret;
        }

        /// <summary>
        /// Delegates to the peer's link object and returns its result.
        /// </summary>
        internal Int32 DisConnect(ShareEndUser bendpoint)
        {
            return bendpoint.BlueClient.DisConnect();
        }

        /// <summary>
        /// The file is serialized into one message buffer and sent on the client link, since
        /// client1server2 keeps its default.
        /// </summary>
        internal int SendMessageFile(ShareEndUser bendpoint, string filename)
        {
            //获取文件长度
            byte[] data = MessageEncoder.SerializeFileMessage(filename);
            return SendMessage(bendpoint, data);
        }

        /// <summary>
        /// Text is framed by MessageEncoder before sending; the raw text is logged only when
        /// detailed logging is on.
        /// </summary>
        internal Int32 SendMessage(ShareEndUser bendpoint, String msg, int client1server2 = 0)
        {
            if (TransManager.IsLogDetail)
                _logger.Debug("sendmessage " + msg);
            byte[] data = MessageEncoder.SerializeText(msg);
            return SendMessage(bendpoint, data, client1server2);
        }

        /// <summary>
        /// Returns 0 when the bytes went out on one of the peer's links, otherwise -1 or the
        /// link's error.
        /// </summary>
        private Int32 SendMessage(ShareEndUser bendpoint, byte[] msg, int client1server2 = 0)//0 是发送client，1是发给server
        {
            int ret = -1;
            if (bendpoint == null)
            {
                _logger.Info("Client may has conn error. bendpoint is null");
                return ret;
            }
            // Nothing is queued for a peer without a live link; the link's details are logged and
            // -1 is returned.
            if (!bendpoint.BlueClient.IsConnected)
            {
                _logger.Info("Client may has conn error. BlueClient is not isConnect");
                _logger.Info(bendpoint.BlueClient.DetailInfo());
                return ret;
            }
            return bendpoint.BlueClient.SendMessage(msg);
        }
        #endregion
    }
}
