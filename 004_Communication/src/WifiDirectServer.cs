/*
 * Controls Wi-Fi Direct for the app in two roles. As a client, it drives a DiscoveryWrapper
 * watcher and re-checks for the target on a timed retry chain. As a PC host, it calls into the
 * native libWifiDirect.dll through P/Invoke. A single lazily created instance holds the end user,
 * target address and watcher flag that these paths share. Init must run before the host actions,
 * since it registers the native callback. A helper executable chosen by OS bitness is run before
 * the host starts and also answers a capability check through its exit code.
 */
using Communication.Wifi;
using System;
using System.Runtime.InteropServices;
using System.Text;

namespace Communication
{
    public class WifiDirectServer
    {
        /// <summary>
        /// Backing field for Instance, created on the first read of that property.
        /// </summary>
        private static WifiDirectServer instance = null;
        private bool _watcherStarted = false;
        /// <summary>
        /// Guards the check-then-set of _watcherStarted in StartDiscovery and StopDiscovery, so two
        /// concurrent starts cannot both start the watcher.
        /// </summary>
        private object _watcherLock = new object();
        public static WifiDirectServer Instance
        {
            get
            {
                if (instance == null)
                {
                    instance = new WifiDirectServer();
                }
                return instance;
            }

        }

        /// <summary>
        /// Set by Start or setCurrentUser; RetryDiscovery passes it to
        /// DiscoveryWrapper.RetryIsAborted to decide whether to stop retrying, and it appears in
        /// the discovery logs.
        /// </summary>
        private Model.ShareEndUser endUser = null;

        public Model.ShareEndUser getCurrentUser()
        {
            return endUser;
        }

        public void setCurrentUser(Model.ShareEndUser _endUser)
        {
            endUser = _endUser;
        }

        private string _targetWifiAddr = null;

        public void setTargetWifiAddr(string targetWifiAddr)
        {
            // Both the local copy and DiscoveryWrapper's copy are updated, so getTargetWifiAddr
            // and the watcher agree on the target.
            _targetWifiAddr = targetWifiAddr;
            DiscoveryWrapper.GetInstance().setTargetWifiAddr(_targetWifiAddr);
        }

        public string getTargetWifiAddr()
        {
            return _targetWifiAddr;
        }

        public void Init(string targetWifiAddr)
        {
            _logger.Info("====== Init WifiDirectServer ================");
            _targetWifiAddr = targetWifiAddr;
            DiscoveryWrapper.GetInstance().setTargetWifiAddr(_targetWifiAddr);
            // The delegate is kept in a static field so the garbage collector cannot collect it
            // while native code still holds the function pointer it was marshalled to.
            function_direct = new fp_wifi_direct_callback(WIFI_DIRECT_CALLBACK);
            // 导入动态链接库的函数定义
            wifi_direct_init(function_direct);
        }

        /// <summary>
        /// StartDiscovery and StopDiscovery read and write this flag under _watcherLock; this
        /// setter itself takes no lock.
        /// </summary>
        public bool WatcherStarted
        {
            get { return _watcherStarted; }
            set { _watcherStarted = value; }
        }

        /// <summary>
        /// Number of watcher restarts in the current retry chain; it goes back to 0 when the target
        /// is found, when the chain is cancelled, or when StartDiscovery begins a new chain.
        /// </summary>
        private int retryCount = 0;

        public void RetryDiscovery()
        {
            // Each call only schedules one check after the 5 * 1000 delay. Starting from
            // retryCount 0, checks 1 to 5 each restart the watcher and raise the count to 5, and
            // check 6 cancels, so a chain does at most five restarts and six checks.
            Common.DelayWorker.DelayInvoke(5 * 1000, new Action(() =>
            {
                if (DiscoveryWrapper.GetInstance().findTarget())
                {
                    _logger.Info("Target device already found.");
                    retryCount = 0;
                }
                else if (DiscoveryWrapper.RetryIsAborted(endUser) || retryCount >= 5)
                {
                    // Reached when RetryIsAborted reports true for the current user or five
                    // restarts have already been done; the counter is cleared for the next chain.
                    _logger.Info($"====Cancel RetryDiscovery >>>>>>>>>>>{endUser} === retryCount:{retryCount} ");
                    retryCount = 0;
                }
                else
                {
                    _logger.Info($"====RetryDiscovery >>>>>>>>>>>{endUser} === retryCount:{retryCount} ");
                    // 重置扫描器，防止扫描已缓存
                    DiscoveryWrapper.GetInstance().StartWatcher(Windows.Devices.WiFiDirect.WiFiDirectDeviceSelectorType.AssociationEndpoint);
                    // The count is raised before the next check is scheduled, so that check sees
                    // the new value when it tests the limit.
                    retryCount++;
                    RetryDiscovery();
                }

            }));
        }

        public void StartDiscovery()
        {
            // The early return lets repeated Start calls reuse a running watcher instead of
            // restarting it and opening a second retry chain.
            lock (_watcherLock)
            {
                _logger.Info($"wifi direct start---begin >>>>>>>>>>>{WatcherStarted} ");
                if (WatcherStarted)
                    return;
                _logger.Info($"wifi direct start---StartWatcher >>>>>>>>>>>{WatcherStarted} {endUser}");
                DiscoveryWrapper.GetInstance().StartWatcher(Windows.Devices.WiFiDirect.WiFiDirectDeviceSelectorType.AssociationEndpoint);
                WatcherStarted = true;
                // A fresh chain always starts at 0, even if an earlier chain left the counter
                // higher.
                retryCount = 0;
                RetryDiscovery();
            }
        }

        public void StopDiscovery()
        {
            lock (_watcherLock)
            {
                if (WatcherStarted)
                {
                    // The flag is cleared only after StopWatcher returns, so a later
                    // StartDiscovery can start the watcher again.
                    DiscoveryWrapper.GetInstance().StopWatcher();
                    WatcherStarted = false;
                }
            }
        }

        public void DisConnectP2P()
        {
            DiscoveryWrapper.GetInstance().DisConnectP2P();
        }

        public int Start(Model.ShareEndUser user)
        {
            // The user is stored before StartDiscovery so the retry chain and its logs see this
            // user; the method always returns 0.
            endUser = user;
            StartDiscovery();
            _logger.Info("wifi direct start---begin >>>>>>>>>>> ");
            int result = 0;
            _logger.Info($"wifi direct start ---end {result}");
            return result;
        }

        /// <summary>
        /// 获取支持模块的路径
        /// </summary>
        /// <returns></returns>
        private string getZalreFenHelperPath()
        {
            // Every call deletes MurocApi.dll from the app directory if it exists, before it
            // builds the helper path.
            string directory = Common.EvritraBusiness.GetAppPath();
            string murocDllPath = directory + "\\MurocApi.dll";
            if (System.IO.File.Exists(murocDllPath))
            {
                System.IO.File.Delete(murocDllPath);
            }
            // Chosen by OS bitness, not process bitness: on a 64-bit OS it gives
            // <appdir>\ZalreFen.SubProc64.exe, and otherwise the 32-bit helper.
            if (Environment.Is64BitOperatingSystem)
            {
                directory += @"\ZalreFen.SubProc64.exe";
            }
            else
            {
                directory += @"\ZalreFen.SubProc32.exe";
            }
            return directory;
        }

        /// <summary>
        /// 判断是否支持5G
        /// </summary>
        /// <returns></returns>
        public bool IsSupport5G()
        {
            // Returns true only when the helper exists, starts, and reports exit code 1; any other
            // code, a missing helper or an exception gives false.
            try
            {
                string directory = getZalreFenHelperPath();
                if (System.IO.File.Exists(directory))
                {
                    _logger.Info("设置5G");
                    System.Diagnostics.ProcessStartInfo procStartInfo = new System.Diagnostics.ProcessStartInfo();
                    procStartInfo.FileName = directory;
                    procStartInfo.Arguments = "----checkwifi";
                    procStartInfo.RedirectStandardOutput = true;
                    procStartInfo.RedirectStandardError = true;
                    procStartInfo.UseShellExecute = false;
                    procStartInfo.CreateNoWindow = true;
                    procStartInfo.WindowStyle = System.Diagnostics.ProcessWindowStyle.Hidden;
                    System.Diagnostics.Process process = new System.Diagnostics.Process();
                    process.StartInfo = procStartInfo;
                    process.EnableRaisingEvents = true;
                    try
                    {
                        process.Start();
                        // If the helper has not exited within 2000 ms, reading ExitCode throws
                        // InvalidOperationException, which the outer catch turns into false.
                        process.WaitForExit(2000);
                        int ret = process.ExitCode;
                        _logger.Info($"Get support 5G ret:{ret}");
                        if (ret == 1)
                            return true;
                    }
                    catch (Exception ex)
                    {
                        _logger.Error(ex);
                        // Rethrown after logging, so the outer catch logs it again and the method
                        // returns false.
                        throw;
                    }

                }
            }
            catch (Exception ex)
            {
                _logger.Error(ex);
            }
            return false;
        }

        /// <summary>
        /// Runs the helper with the config argument; its exit code is only logged, and all failures
        /// are swallowed so PcHostStart carries on.
        /// </summary>
        private void Set5GConfig()
        {
            try
            {
                string directory = getZalreFenHelperPath();
                if (System.IO.File.Exists(directory))
                {
                    _logger.Info("设置5G");
                    System.Diagnostics.ProcessStartInfo procStartInfo = new System.Diagnostics.ProcessStartInfo();
                    procStartInfo.FileName = directory;
                    procStartInfo.Arguments = "----wificonfig";
                    procStartInfo.RedirectStandardOutput = true;
                    procStartInfo.RedirectStandardError = true;
                    procStartInfo.UseShellExecute = false;
                    procStartInfo.CreateNoWindow = true;
                    procStartInfo.WindowStyle = System.Diagnostics.ProcessWindowStyle.Hidden;
                    System.Diagnostics.Process process = new System.Diagnostics.Process();
                    process.StartInfo = procStartInfo;
                    process.EnableRaisingEvents = true;
                    try
                    {
                        process.Start();
                        process.WaitForExit(2000);
                        int ret = process.ExitCode;
                        _logger.Info($"设置5G ret:{ret}");
                    }
                    catch (Exception ex)
                    {
                        _logger.Error(ex);
                        throw;
                    }

                }
            }
            catch (Exception ex)
            {
                _logger.Error(ex);
            }
        }

        public int Stop()
        {
            _logger.Info($"wifi p2p client stop, isKeep alive:{Common.TransManager.Instance.IsKeepP2PAlive()}");
            StopDiscovery();
            // The P2P link is dropped only when TransManager does not ask to keep it alive; the
            // watcher is stopped in both cases.
            if (!Common.TransManager.Instance.IsKeepP2PAlive())
            {
                DisConnectP2P();
            }
            return 0;
        }

        public int PcHostStart()
        {
            // The helper config runs first, then native action 1 with a null parameter; the native
            // result is returned unchanged.
            Set5GConfig();
            _logger.Info("wifi direct start---begin ");
            int result = wifi_direct_do_action(WIFI_DIRECT_ACTION_STATR, null);
            _logger.Info($"wifi direct start ---end {result}");
            return result;
        }

        public int PcHostStop()
        {
            // The native stop call runs on its own thread, and the caller waits at most 3 seconds.
            // The method returns 0 even if that call is still running or has failed.
            System.Threading.Thread thd = new System.Threading.Thread(() =>
            {
                try
                {
                    int result = wifi_direct_do_action(WIFI_DIRECT_ACTION_STOP, null);
                    _logger.Info($"wifi direct stop {result}");
                }
                catch (Exception e)
                {
                    _logger.Error(e);
                }
            });
            thd.Start();
            thd.Join(TimeSpan.FromSeconds(3));
            return 0;
        }

        public int Reset()
        {
            // Reset and Quit call the native action directly on the caller's thread and return its
            // result.
            int result = wifi_direct_do_action(WIFI_DIRECT_ACTION_RESET, null);
            _logger.Info($"wifi direct reset {result}");
            return result;
        }

        public int Quit()
        {
            int result = wifi_direct_do_action(WIFI_DIRECT_ACTION_QUIT, null);
            _logger.Info($"wifi direct quit {result}");
            return result;
        }

        /// <summary>
        /// Native code calls this with a category code and a message. Only category 5 (ADV_ABORTED)
        /// is acted on: the first time it comes, StartTryed is set and a retry message is logged.
        /// It always returns 1.
        /// </summary>
        public static int WIFI_DIRECT_CALLBACK(int category, [MarshalAs(UnmanagedType.LPTStr)] string content)
        {
            _logger.Info($"wifi callback cat:{category} {content}");
            if (category == 5 && !StartTryed)
            {
                StartTryed = true;
                _logger.Info("wifi try again!");
            }
            return 1;
        }

        /// <summary>
        /// Category codes delivered to WIFI_DIRECT_CALLBACK; of these, the shown code tests only 5.
        /// </summary>
        private const int WIFI_DIRECT_CATEGORY_DEVICE_CONNECTED = 1;
        private const int WIFI_DIRECT_CATEGORY_DEVICE_DISCONNECTED = 2;
        private const int WIFI_DIRECT_CATEGORY_ADV_STARTED = 3;
        private const int WIFI_DIRECT_CATEGORY_ADV_STOPED = 4;
        private const int WIFI_DIRECT_CATEGORY_ADV_ABORTED = 5;
        private const int WIFI_DIRECT_CATEGORY_ADV_EXCEPTION = 6;
        private const int WIFI_DIRECT_CATEGORY_LOG = 7;
        private const int WIFI_DIRECT_CATEGORY_CONNECT_INCOMMINT = 8;

        /// <summary>
        /// Action codes passed as the first argument to wifi_direct_do_action.
        /// </summary>
        private const int WIFI_DIRECT_ACTION_STATR = 1;
        private const int WIFI_DIRECT_ACTION_STOP = 2;
        private const int WIFI_DIRECT_ACTION_RESET = 3;
        private const int WIFI_DIRECT_ACTION_QUIT = 4;

        private static NLog.Logger _logger = NLog.LogManager.GetCurrentClassLogger();
        /// <summary>
        /// Never reset in this class, so the "try again" message is logged at most once per
        /// process.
        /// </summary>
        private static bool StartTryed = false;


        /// <summary>
        /// The callback is declared StdCall, while the two imports below use Cdecl.
        /// </summary>
        [UnmanagedFunctionPointer(CallingConvention.StdCall)]
        public delegate int fp_wifi_direct_callback(int category, [MarshalAs(UnmanagedType.LPTStr)] string content);
        private static fp_wifi_direct_callback function_direct;

        /// <summary>
        /// Registers the managed callback with the native library; Init calls it with the delegate
        /// held in function_direct.
        /// </summary>
        [DllImport(@"libWifiDirect.dll", EntryPoint = "wifi_direct_init", CallingConvention = CallingConvention.Cdecl)]
        public static extern int wifi_direct_init(fp_wifi_direct_callback callback);

        [DllImport(@"libWifiDirect.dll", EntryPoint = "wifi_direct_do_action", CallingConvention = CallingConvention.Cdecl)]
        public static extern int wifi_direct_do_action(int action, [MarshalAs(UnmanagedType.LPTStr)] StringBuilder parameter);
    }
}
