/*
 * Runs a Wi-Fi Direct soft access point for the application and links each connecting peer to the
 * WebSocket transport. A shared instance owns a WiFiDirectHotspotManager, subscribes to its
 * advertisement and device events and to NetworkChange, and records in a static flag whether the
 * AP is running. WifiLegacyAPStart first scans local adapters with checkHotspotStatus. Only when
 * no matching adapter is found does it build a new SSID from a numeric suffix, save that suffix to
 * config.ini beside the executable, and start the manager. When a peer connects, its host is cut
 * from the event message and a background task pings it and connects to it; losing network
 * availability tears down transport state, stops the AP and marks the selected share user offline
 * on the UI thread.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Diagnostics;
using System.Threading;
using System.Timers;
using System.IO;
using System.IO.Compression;
using System.Text;
using System.Net.Sockets;
using System.Net.NetworkInformation;
using System.Security.Cryptography;

using Communication;
using Communication.Model;
using Communication.Common;

using Newtonsoft.Json;
using NLog;
using System.Threading.Tasks;
using System.Runtime.InteropServices;
using System.Windows.Threading;

namespace ZalreFen.League.LegacyAp
{
    /// <summary>
    /// This Event Arg class is used to pass the Wifi Direct device that 
    /// triggered the event along with a message.
    /// </summary>
    
    public class DeviceEventArgs : EventArgs
    {
        /// <summary>
        /// Contructor
        /// </summary>
        
        public DeviceEventArgs(Windows.Devices.WiFiDirect.WiFiDirectDevice device, string message)
        {
            // Both values are stored as given; both device handlers read Device.DeviceId and
            // OnDeviceConnected parses Message, so callers are expected to pass non-null values.
            this.Device = device;
            this.Message = message;
        }

        /// <summary>
        /// WiFiDirect device
        /// </summary>
        public Windows.Devices.WiFiDirect.WiFiDirectDevice Device { get; }

        /// <summary>
        /// Message
        /// </summary>
        public string Message { get; }
    }

    /// <summary>
    /// Each construction attaches its handlers to its own manager and to the process-wide
    /// NetworkChange event; other code reaches the shared object through Instance.
    /// </summary>
    public class LegacyAp
    {
        // WiFiDirectHotspotManager reference
        public WiFiDirectHotspotManager wiFiDirectHotspotManager_;
        
        // 日志工具对象
        private static Logger _logger = LogManager.GetCurrentClassLogger();

        /// <summary>
        /// Result of checkHotspotStatus. NONE means no matching adapter, EXIST means an adapter
        /// matched and in-memory ssid and passphrase are set, NEED_RESTART means an adapter matched
        /// and config.ini holds a saved suffix, and ERROR means an adapter matched but neither
        /// source has credentials.
        /// </summary>
        public enum EmLegacyExist
        {
            NONE= 0,
            EXIST=1,
            NEED_RESTART=2,
            ERROR=3,
    }
       /// <summary>
       /// WifiLegacyAPStart only logs this property; its switch acts on a fresh result of
       /// checkHotspotStatus instead.
       /// </summary>
       public EmLegacyExist emLegacyExist { get; set; }

        /// <summary>
        /// Static, so it is shared by every instance; OnAdvertisementStarted sets it, while the
        /// abort and stop callbacks and the network-loss handler clear it.
        /// </summary>
        private static bool LegacyAPRunning = false;

        /// <summary>
        /// Filled by WifiLegacyAPSetting, or rebuilt from config.ini on NEED_RESTART;
        /// checkHotspotStatus treats both fields being non-empty as this process owning the running
        /// hotspot.
        /// </summary>
        public string ssid = string.Empty;
        public string passphrase = string.Empty;

        /// <summary>
        /// 用于保证 单例 的线程锁
        /// </summary>
        private static readonly object _legacyappppp = new object();
        /// <summary>
        /// 单例
        /// </summary>
        private static LegacyAp _instance;

        /// <summary>
        /// 单例实例
        /// </summary>
        public static LegacyAp Instance
        {
            get
            {
                // Fast path: once the instance exists, no lock is taken.
                if (_instance == null)
                {
                    lock (_legacyappppp)
                    {
                        // Checked again inside the lock so two threads that both saw null still
                        // create only one instance.
                        if (_instance == null)
                            _instance = new LegacyAp();
                    }
                }
                return _instance;
            }
        }

        /// <summary>
        /// Legacy的init函数
        /// </summary>
        public LegacyAp()
        {
            // Handlers are attached right after the manager is created, so no event it raises is
            // missed; the destructor detaches the same set.
            wiFiDirectHotspotManager_ = new WiFiDirectHotspotManager();
            wiFiDirectHotspotManager_.AdvertisementAborted += OnAdvertisementAborted;
            wiFiDirectHotspotManager_.AdvertisementStarted += OnAdvertisementStarted;
            wiFiDirectHotspotManager_.AdvertisementStopped += OnAdvertisementStopped;
            wiFiDirectHotspotManager_.AsyncException += OnAsyncException;
            wiFiDirectHotspotManager_.DeviceConnected += OnDeviceConnected;
            wiFiDirectHotspotManager_.DeviceDisconnected += OnDeviceDisconnected;
            
             // NetworkAvailabilityChanged is a static .NET event raised for machine-wide
             // availability changes; its handler drives the teardown path below.
             NetworkChange.NetworkAvailabilityChanged += NetworkChange_NetworkAvailabilityChanged;
        }

        /// <summary>
        /// Win32 INI helpers used to keep the SSID suffix in config.ini, under section config and
        /// key legacynum.
        /// </summary>
        [DllImport("kernel32")]
        public static extern int GetPrivateProfileString(string section, string key, string def, StringBuilder retVal, int size, string filePath);
        [DllImport("kernel32")]
        public static extern long WritePrivateProfileString(string section, string key, string val, string filePath);

        /// <summary>
        /// Legacy的析构函数
        /// </summary>
        ~LegacyAp()
        {
            // Detaches exactly the handlers attached in the constructor.
            wiFiDirectHotspotManager_.AdvertisementAborted -= OnAdvertisementAborted;
            wiFiDirectHotspotManager_.AdvertisementStarted -= OnAdvertisementStarted;
            wiFiDirectHotspotManager_.AdvertisementStopped -= OnAdvertisementStopped;
            wiFiDirectHotspotManager_.AsyncException -= OnAsyncException;
            wiFiDirectHotspotManager_.DeviceConnected -= OnDeviceConnected;
            wiFiDirectHotspotManager_.DeviceDisconnected -= OnDeviceDisconnected;
            NetworkChange.NetworkAvailabilityChanged -= NetworkChange_NetworkAvailabilityChanged;
        }

        /// <summary>
        /// Hotspot中止的回调
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="message"></param>
        private void OnAdvertisementAborted(object sender, string message)
        {
            _logger.Info("Soft AP aborted: " + message);
            // An abort clears the running flag just as a normal stop does.
            LegacyAPRunning = false;

        }
        /// <summary>
        /// Hotspot开始的回调
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="message"></param>
        private void OnAdvertisementStarted(object sender, string message)
        {
            _logger.Info("Soft AP started!");
            // After WifiLegacyAPSetting this is DIRECT_LDPP_ plus the saved suffix; the passphrase
            // itself is kept out of the log.
            _logger.Info("Peers can connect to: " + wiFiDirectHotspotManager_.Ssid);
            _logger.Info("Passphrase: ********");
            LegacyAPRunning = true;

        }

        /// <summary>
        /// Hotspot停止的回调
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="message"></param>
        
        public void OnAdvertisementStopped(object sender, string message)
        {
            // Public, unlike the other handlers, so it can also be called directly to clear the
            // running flag.
            _logger.Info("Soft AP stopped: " + message);
            LegacyAPRunning = false;
        }

        /// <summary>
        /// 回调函数
        /// </summary>
        private void OnAsyncException(object sender, string message)
        {
            // Exceptions from the manager's asynchronous work are only logged; no state is reset
            // here.
            _logger.Info("Caught exception in asynchronous method: " + message);
        }


        /// <summary>
        /// Device连接后的回调
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        
        private void OnDeviceConnected(object sender, DeviceEventArgs e)
        {
            // Only when TransManager has no successful ping yet does this side reach out to the
            // newly connected peer.
            _logger.Info("legacy connected, isPingSuccess" + TransManager.Instance.isPingSuccess.ToString());
            //Legacy 隧道发送端主动ping server，推送端触发获取ip的操作
            if (TransManager.Instance.isPingSuccess == false)
            {
                _logger.Info(e.Message+ " " + e.Device.DeviceId);
                string messageFinal = e.Message;
                //截取ip地址信息
                string messageFinal2 = messageFinal.Replace(" connected.", "");
                _logger.Info("######################messagefinal: " + messageFinal2);
                // Read once, before the background task starts, so every retry uses the same port.
                int port = TransManager.Instance.PhonePort;
                //接收端才自动连接对端，发送端只是开启服务端监听，主要操作交由客户端执行
                if (messageFinal2.Length > 0)
                {
                    // Runs on the thread pool so the event callback returns at once instead of
                    // blocking during retries.
                    Task.Run(() =>
                    {
                        // Up to five attempts, each after a 100 ms wait, give the peer roughly
                        // half a second plus ping time to start listening; an exception is logged
                        // and counts as a failed attempt.
                        for(int i =0; i < 5; i++)
                        {
                            Thread.Sleep(100);
                            try
                            {
                                if (WebSocketPorter.Instance.PingServer(messageFinal2, port))
                                {
                                    // The first successful ping connects with TransManager as the
                                    // handler and ends the retry loop.
                                    WebSocketPorter.Instance.ConnectToServer(TransManager.Instance, messageFinal2, port);
                                    break;
                                }
                                   
                            }
                            catch(Exception ec)
                            {
                                _logger.Error("PingServer failed : " + ec.Message);
                            }
                        }
                    });
                }
            }
            


        }

        /// <summary>
        /// 设备断开连接的回调函数
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>

        private void OnDeviceDisconnected(object sender, DeviceEventArgs e)
        {
            _logger.Info(e.Message);
            _logger.Info("LegacyAP disconnected" + e.Message + " " + e.Device.DeviceId);
            // The device from the event is disposed after logging, so it must not be used once
            // this callback returns.
            e.Device.Dispose();
            
        }

        /// <summary>
        /// wifi legacy的启动函数
        /// </summary>

        public void WifiLegacyAPStart()
        {
            try
            {
                _logger.Info("WifiLegacyAPStart Starting soft AP -- "+ emLegacyExist.ToString());

                // Acts on a fresh adapter scan; only NONE configures and starts a new hotspot.
                switch (checkHotspotStatus())
                {
                    case EmLegacyExist.NONE:
                        _logger.Info("Starting soft AP -- NONE");
                        // Settings are applied before Start so the manager already holds the SSID
                        // and passphrase when it begins advertising.
                        WifiLegacyAPSetting();
                        wiFiDirectHotspotManager_.Start();
                        break;
                    // The hotspot is already up and this instance knows its credentials, so
                    // nothing changes.
                    case EmLegacyExist.EXIST:
                        _logger.Info("Starting soft AP -- EXIST");
                        break;
                    case EmLegacyExist.NEED_RESTART:
                        _logger.Info("Starting soft AP -- NEED_RESTART");
                        // Rebuilds the SSID from config.ini and restores the fixed passphrase in
                        // memory without touching the manager; the next checkHotspotStatus then
                        // reports EXIST.
                        ssid = GetDBLegacySsid();
                        passphrase = "12345678";
                        break;
                    // No credentials are available, so the state is only logged.
                    case EmLegacyExist.ERROR:
                        _logger.Info("Starting soft AP -- ERROR");
                        break;
                }
            }
            catch (WlanHostedNetworkException e)
            {
                _logger.Error("Caught Exception_WifiStart: " + e.Message);
            }
        }

        /// <summary>
        /// wifi legacy 的关闭函数
        /// </summary>

        public void WifiLegacyAPStop()
        {
            try
            {
                // Stop is only issued when an adapter with the hotspot address is found; without
                // one this just logs "hotspot not exist".
                if (checkHotspotExist())
                {
                    _logger.Info("Stopping soft AP");
                    wiFiDirectHotspotManager_.Stop();
                }
              
            }
            catch (WlanHostedNetworkException e)
            {
                _logger.Error("Caught Exception_WifiStop: " + e.Message);
            }
        }


        /// <summary>
        /// WifiLegacyApSetting的函数，配置热点
        /// </summary>
        public void WifiLegacyAPSetting()
        {
            try
            {
                _logger.Info("Setting SSID & password...");
                ssid = "test";    
                string randName = EvritraBusiness.GenerateShortUuidNumber();
                // The placeholder above is replaced at once; the SSID is a fixed prefix plus the
                // short number from EvritraBusiness.GenerateShortUuidNumber.
                ssid = "DIRECT_LDPP_" + randName;
                // Only the suffix is saved; GetDBLegacySsid adds the same prefix back when reading
                // it.
                SetDBLegacySsid(randName);
                _logger.Info("随机生成的ssid：" + ssid);
                passphrase = "12345678";
                // Both values are passed to the manager together with their Provided flags.
                wiFiDirectHotspotManager_.Ssid = ssid;
                wiFiDirectHotspotManager_.PassphraseProvided = true;
                wiFiDirectHotspotManager_.SsidProvided = true;
                wiFiDirectHotspotManager_.Passphrase = passphrase;
            }
            catch (WlanHostedNetworkException e)
            {
                _logger.Error("Caught Exception_Wifisetting: " + e.Message);
            }
        }

        /// <summary>
        /// Digit alphabet used by GetRandomSSIDOrPwd.
        /// </summary>
        private static char[] constant ={
  '0', '1', '2', '3', '4', '5', '6', '7', '8', '9'
};

        /// <summary>
        /// 生成随机的wifi SSID或密码
        /// </summary>
        /// <param name="Length"></param>
        /// <returns></returns>
        public string GetRandomSSIDOrPwd(int Length)
        {
            // The capacity of 10 is only an initial size; the builder grows for longer lengths.
            System.Text.StringBuilder newRandom = new System.Text.StringBuilder(10);
            using (RandomNumberGenerator rd = RandomNumberGenerator.Create())
            {
                byte[] buffer = new byte[1];
                // A Length of zero or less returns an empty string.
                for (int i = 0; i < Length; i++)
                {
                    // Bytes 250 to 255 are drawn again so that buffer[0] % 10 stays uniform, since
                    // 0 to 249 holds exactly 25 of each digit; for example byte 137 gives '7',
                    // while byte 252 is discarded.
                    do { rd.GetBytes(buffer); } while (buffer[0] >= 250);
                    newRandom.Append(constant[buffer[0] % 10]);
                }
            }
            return newRandom.ToString();
        }

        /// <summary>
        /// 网络变化的回调
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void NetworkChange_NetworkAvailabilityChanged(object sender, NetworkAvailabilityEventArgs e)
        {
            _logger.Info(string.Format("Network has become available , {0}", e.IsAvailable));

            // Regaining availability is only logged; the hotspot is not restarted here.
            if (e.IsAvailable)
            {
                _logger.Info("Network has become available");
            }
            else
            {
                try
                { 
                    // Teardown order: mark the AP stopped, reset the work state, finish the
                    // client, turn off ping-based reconnect, detach and stop the ping timer, drop
                    // all clients, then stop the AP.
                    LegacyAPRunning = false;//本地客户端没有启动
                    TransStateHolder.Instance.WorkState = EmWorkState.None;
                    TransManager.Instance.Client_Finish();
                    //对方IP变化时，需要重新启动服务端和重连服务端
                    WebSocketPorter.Instance.NeedToReconnectByPing = false;
                    if (WebSocketPorter.Instance.pingtimer != null)
                    {
                        //关闭ping 对端出使自己的ip信息给对端
                        WebSocketPorter.Instance.pingtimer.Elapsed -= new System.Timers.ElapsedEventHandler(WebSocketPorter.Instance.TimePingServer);
                    }
                    WebSocketPorter.Instance.PingTimerStop();
                    WebSocketPorter.Instance.RemoveAllClients(true);
                    // WifiLegacyAPStop scans the adapters again and stops only if the hotspot
                    // address is still present.
                    WifiLegacyAPStop();
                    // UI objects are changed through the WPF dispatcher because this event can
                    // arrive off the UI thread; the queued action runs later, outside the
                    // surrounding try.
                    System.Windows.Application.Current.Dispatcher.BeginInvoke(new Action(() =>
                    {
                        // The selected share user is looked up again before setting its state, and
                        // nothing happens when none is selected.
                        if (SearchDeviceWindow.GetInstance().GetSelectedShareEndUser() != null)
                    {
                        SearchDeviceWindow.GetInstance().GetSelectedShareEndUser().UserState = EmUserUIState.offline;
                    }
                }));

                }
                catch (Exception err)
                {
                    // Any exception stops the remaining teardown steps and is only logged.
                    _logger.Error(err);
                }            
            }
        }

        public bool checkHotspotExist()
        {
            bool b_hotspotExist = false;
            NetworkInterface[] n_adapters = NetworkInterface.GetAllNetworkInterfaces();

            for (int j = 0; j < n_adapters.Length; j++)
            {
                IPInterfaceProperties ip_properties = n_adapters[j].GetIPProperties();
                UnicastIPAddressInformationCollection ip_collection = ip_properties.UnicastAddresses;
                string s_dnssuffix = ip_properties.DnsSuffix.ToString();

                // Status and type are compared through their enum names, "Up" and "Wireless80211".
                if (n_adapters[j].OperationalStatus.ToString().Equals("Up") && n_adapters[j].NetworkInterfaceType.ToString().Equals("Wireless80211"))
                {
                    foreach (UnicastIPAddressInformation ip in ip_collection)
                    {
                        // Only IPv4 addresses are compared with the hotspot address.
                        if (ip.Address.AddressFamily == AddressFamily.InterNetwork)
                        {
                            if (n_adapters[j].Description.Contains("Wi-Fi Direct"))
                            {
                                if (ip.Address.ToString() == "192.168.137.1")
                                {
                                    return true;

                                }
                            }
                        }
                    }
                }
            }
            _logger.Info("hotspot not exist");
            return b_hotspotExist;


        }
        /// <summary>
        /// Uses the same adapter match as checkHotspotExist; once one matches, in-memory
        /// credentials are checked first and the saved suffix second.
        /// </summary>
        public EmLegacyExist checkHotspotStatus()
        {
            NetworkInterface[] n_adapters = NetworkInterface.GetAllNetworkInterfaces();

            for (int j = 0; j < n_adapters.Length; j++)
            {
                IPInterfaceProperties ip_properties = n_adapters[j].GetIPProperties();
                UnicastIPAddressInformationCollection ip_collection = ip_properties.UnicastAddresses;
                string s_dnssuffix = ip_properties.DnsSuffix.ToString();

                if (n_adapters[j].OperationalStatus.ToString().Equals("Up") && n_adapters[j].NetworkInterfaceType.ToString().Equals("Wireless80211"))
                {
                    foreach (UnicastIPAddressInformation ip in ip_collection)
                    {
                        if (ip.Address.AddressFamily == AddressFamily.InterNetwork)
                        {
                            if (n_adapters[j].Description.Contains("Wi-Fi Direct"))
                            {
                                if (ip.Address.ToString() == "192.168.137.1")
                                {
                                    if (!string.IsNullOrEmpty(ssid) && !string.IsNullOrEmpty(passphrase))
                                    {
                                        _logger.Info("hotspot exist");
                                        return EmLegacyExist.EXIST;
                                    }
                                    else if(!string.IsNullOrEmpty(GetDBLegacySsid()))
                                    {
                                        return EmLegacyExist.NEED_RESTART;
                                    }
                                    else
                                    {
                                        return EmLegacyExist.ERROR;
                                    }

                                }
                            }
                        }
                    }
                }
            }
            _logger.Info("hotspot not exist");
            // No adapter carried the hotspot address, which WifiLegacyAPStart takes as the signal
            // to create a new AP.
            return EmLegacyExist.NONE;
        }
        /// <summary>
        /// 获取DB中保存的Legacy 的 SSID
        /// </summary>
        /// <returns></returns>
        public string GetDBLegacySsid()
        {

            string bssid = "";
            // The INI path is config.ini in the folder of the running executable, since Parent of
            // the executable's path is that folder.
            string filepath = Process.GetCurrentProcess().MainModule.FileName;
            DirectoryInfo dirInfo = new DirectoryInfo(filepath);
            string fileDire = dirInfo.Parent.FullName + "\\config.ini";
            Console.WriteLine(fileDire);
            StringBuilder tempStr = new StringBuilder(1024);
           
            // The empty default means a missing key or file leaves tempStr empty and the method
            // returns an empty string; values are read into a 1024-character buffer.
            int rect = GetPrivateProfileString("config", "legacynum", "", tempStr, 1024, fileDire);

            if (tempStr.Length > 0)
            {
                // A value that was found replaces Legacynum before the prefix is added.
                Legacynum = tempStr.ToString();
                _logger.Info("Legacynum:" + Legacynum);
                bssid = "DIRECT_LDPP_" + Legacynum;
                _logger.Info("LegacyAp.Instance.ssid:" + bssid);
                return bssid;
            }
            else
                return "";

        }

        /// <summary>
        /// Written only by GetDBLegacySsid with the last suffix read from config.ini, and used
        /// there only for logging.
        /// </summary>
        private string Legacynum = "12345678";

        /// <summary>
        /// 保存Legacy的SSID到 DB
        /// </summary>
        /// <param name="ssid"></param>
        /// <returns></returns>
        public bool SetDBLegacySsid(string ssid)
        {
            // A null argument writes nothing and returns false; any other value, including an
            // empty string, is written and true is returned.
            if (ssid != null)
            {
                _logger.Info("SetDBLegacySsid, ssid != null");
                string filepath = Process.GetCurrentProcess().MainModule.FileName;
                DirectoryInfo dirInfo = new DirectoryInfo(filepath);
                string fileDire = dirInfo.Parent.FullName + "\\config.ini";
                Console.WriteLine(fileDire);
                // Writes key legacynum in section config; WritePrivateProfileString creates the
                // section or file when it does not exist.
                long code = WritePrivateProfileString("config", "legacynum", ssid, fileDire);
                return true;
            }
            else
            {
                return false;
            }

        }
    }
}
