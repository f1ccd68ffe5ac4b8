/*
 * Runs the desktop application's startup, single-instance control, tray integration and shutdown.
 * The constructor first checks named mutexes to see whether another instance is running. A later
 * instance only forwards its command-line request as a window message and exits, except for a
 * restart request, which waits for the older instance to release its mutex. The first instance
 * sets up logging, the view models, the tray icon or an external tray program, the main window and
 * hot keys. The `mutex`, `trayIcon`, `tm` and `isdisposed` fields are shared by the startup, tray
 * menu and `APPShuwdown` paths, and `APPShuwdown` ends the process with a timed forced kill.
 */
using ZalreFen.Multilanguage;
using Microsoft.Win32;
using NLog;
using NLog.Config;
using NLog.Targets;
using PcToPhoneWindow.Common;
using PcToPhoneWindow.View;
using PcToPhoneWindow.ViewModel;
using System;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Reflection;
using System.Text;
using System.Threading;
using System.Windows;
using System.Windows.Forms;
using System.Windows.Input;
using System.Windows.Interop;
using Communication;
using Communication.Common;

namespace PcToPhoneWindow
{
    /// <summary>
    /// App.xaml 的交互逻辑
    /// </summary>
    public partial class App : System.Windows.Application
    {
        /// <summary>
        /// Parameterless constructor with no setup; all startup logic lives in the overload that
        /// takes the command-line arguments.
        /// </summary>
        public App()
        { }
        /// <summary>
        /// Order matters here: the crash handler is hooked first, the mutex check happens before
        /// any UI or logging exists, and a non-first instance exits before touching shared state.
        /// </summary>
        public App(string[] args)
        {

            // Becomes false when any argument contains "tray", so the main window starts hidden.
            bool showwindow = true;
            AppDomain.CurrentDomain.UnhandledException += new UnhandledExceptionEventHandler(CurrentDomain_UnhandledException);
            InitializeComponent();
            //检查是否有程序实例开启：互斥体代替，没实例开启时执行其他方法，已找到实例时将消息传过去
            bool isfirstwindow = IsFirstZalreFenLiteWindow();
            // Only the first matching argument decides the code; see `ConvertMsgCode` for the
            // precedence between keywords.
            int uiMessage = ConvertMsgCode(args);
            if (!isfirstwindow)
            {
                //如果已开启且重新连接，等待之前的关闭干净后，启动新程序界面
                if (uiMessage == AToW_RESTART)
                {
                    // The new process started by `APPRestart` passes "restart", so it polls every
                    // 500 ms until the old instance's mutex is gone. Each failed attempt drops any
                    // mutex it created, so the next call creates the Lite mutex afresh instead of
                    // reusing a handle that did not come out as new.
                    while (!IsFirstZalreFenLiteWindow())
                    {
                        mutex?.Dispose();
                        mutex = null;
                        Thread.Sleep(500);
                    }
                }
                else if (uiMessage == AToW_EachOther)
                {
                    // `args[1]` is the file path that the shell passes as "%1" after "eachother",
                    // as registered by `AddFileContextMenuItem`. It goes to the running instance
                    // through WM_COPYDATA, because `PostMessage` carries only a code.
                    SendMsgToMainForm_eachother(uiMessage, args[1]);
                    Environment.Exit(0);
                    return;
                }
                else
                {
                    // Every other code, including `AToW_InitShell` when an instance is already
                    // running, is posted as a bare window message to the existing main window.
                    SendMsgToMainForm(uiMessage);
                    Environment.Exit(0);
                    return;
                }

            }
            //初始化右键文件传输的注册表
            if (isfirstwindow && uiMessage == AToW_InitShell)
            {
                // Registry setup runs only in a first instance and ends the process at once, so no
                // window or tray icon is created for this call.
                AddFileContextMenuItem();
                Environment.Exit(0);
                return;
            }
            //初始化当前执行路径
            Directory.SetCurrentDirectory(AppDomain.CurrentDomain.BaseDirectory);
            // 初始化日志
            InitiateLogger();
            // Per-monitor DPI awareness is set before any window exists, since it affects how
            // windows created afterwards are scaled.
            WindowDPI.SetPerMonitorDPIAware();
            PROCESS_DPI_AWARENESS l = WindowDPI.GetPerMonitorDPIAware();
            _logger.Debug(string.Format("DPI LEVEL IS: {0}", l));
            //通报
            BigDataMethod.Init();
            // `Initialize` must run before the handlers below, because they subscribe to events on
            // `MainViewModel`, which it prepares.
            AppManager.Instance.Initialize();
            // Unsubscribing before subscribing keeps the handler attached only once, even if this
            // code runs more than once.
            AppManager.Instance.MainViewModel.VMConnectWindow -= MainViewModel_VMConnectWindow;
            AppManager.Instance.MainViewModel.VMConnectWindow += MainViewModel_VMConnectWindow;
            // When an external tray program is configured, the tray menu is the WPF `TrayMenu`
            // window `tm` shown at a point, instead of a `NotifyIcon` context menu.
            if (AppManager.Instance.MainViewModel.TestStatus.ShowEvritraTray)
            {
                AppManager.Instance.MainViewModel.VMShowTrayMenu -= MainViewModel_VMShowTrayMenu;
                AppManager.Instance.MainViewModel.VMShowTrayMenu += MainViewModel_VMShowTrayMenu;
            }

            // All arguments are lowercased and joined with leading spaces. For example,
            // {"--uwp","ZalreFen:--tray"} becomes " --uwp zalrefen:--tray". Any argument
            // containing "tray", a file path included, starts the window hidden.
            string arg = "";
            foreach (var item in args)
            {
                arg += " " + item.ToLower();
            }
            if (arg.Contains("tray"))
            {
                showwindow = false;
            }
            if (arg.Contains("--uwp"))
            {
                // The "--uwp" flag only marks the run mode and hides one setting. Window
                // visibility is still decided by the "tray" check above.
                AppManager.Instance.RunAsUWP = true;
                // The auto-start setting stays visible only when launched through the
                // "zalrefen:--tray" form.
                if (!arg.Contains("zalrefen:--tray"))//如果是登录进来的，则不显示此选项
                {
                    AppManager.Instance.MainViewModel.SettingVM.ShowAutoStartupSetting = false;
                }
            }

            // The tray icon is created before the main window, so the tray exists even when the
            // window starts hidden.
            AddTrayIcon();

            // The style dictionary is merged before `MainWindow` is constructed so its resources
            // resolve at load.
            AddResourceDictionary();
            window = new MainWindow(showwindow);
            window.APPShuwdownEvent -= Window_APPShuwdownEvent;
            window.APPShuwdownEvent += Window_APPShuwdownEvent;

            // The window is shown, even in hidden mode, before the hot-key threads start. They
            // need a native window handle from `WindowInteropHelper`.
            window.Show();

            if (AppManager.Instance.MainViewModel.TestStatus.ShowHotKey)
            {
                // Debug hot keys run only when `TestStatus.ShowHotKey` is set, and `AddHotKey`
                // additionally requires the "hotkey" config value "1".
                Thread t = new Thread(AddHotKey);
                t.Start();
            }

            //增加自定义热键
            Thread t1 = new Thread(AddUserHotKey);
            // The worker thread only queues the registration onto the UI dispatcher, so the hot
            // keys are bound on the thread that owns the window.
            t1.Start();
            // `Instance` is assigned only after all setup succeeds. Paths that exit earlier leave
            // it null, and `APPRestart` depends on it.
            Instance = this;
        }


        /// <summary>
        /// 开机自启动启用后，第一次安装因为没有进程，默认会输出打开界面，开机启动后默认显示界面的问题修改 
        /// --自启动问题解决办法：平时是show +1 =2，自启动时tray +2=3.。  2 show, 1 tray,win10 0 no, 3 未安装过
        /// </summary>
        /// <param name="arg"></param>
        private void SetStartUp(string arg)
        {
            // The registry value "AToWIsStartUp1" encodes start-up state per the summary above.
            // Only 0 or 1 are acted on; 2 and 3 leave everything unchanged.
            string regPath = "Software\\Evritra\\ZalreFenLite";
            var result = RegeditReadHelper.GetCurrentUserRegValue(regPath, "AToWIsStartUp1", 0);
            int isstart = (int)result;
            //show 2 1 ； 3 0  默认不启动
            if (isstart == 0 || isstart == 1)
            {
                // Example: a stored 1 and an argument containing "show" store 2, copy 1 into
                // "AToWIsStartUp" and set `AToWIsStartUp` to true. Any other argument stores 1 and
                // 0 and then shuts the application down.
                if (arg.Contains("show"))
                {
                    RegeditReadHelper.SetOrCreateCurrentUser(regPath, "AToWIsStartUp1", "2");
                    RegeditReadHelper.SetOrCreateCurrentUser(regPath, "AToWIsStartUp", isstart.ToString());
                    AppManager.Instance.MainViewModel.SettingVM.AToWIsStartUp = isstart == 1;
                }
                else
                {
                    RegeditReadHelper.SetOrCreateCurrentUser(regPath, "AToWIsStartUp1", "1");
                    RegeditReadHelper.SetOrCreateCurrentUser(regPath, "AToWIsStartUp", "0");
                    _logger.Info("APPShuwdown-SetStartUp");
                    APPShuwdown();
                }
            }
        }

        /// <summary>
        /// 检查是否存在其它进程
        /// </summary>
        /// <returns></returns>
        internal bool IsFirstZalreFenWindow()
        {
            // Returns true only when this call created the mutex named "ZalreFenMutex" as new. If
            // `mutex` is already set, it returns false without checking again.
            bool result = false;
            if (mutex == null)
            {
                string mutexName = "ZalreFenMutex";
                mutex = new Mutex(true, mutexName, out result);
            }
            return result;
        }

        /// <summary>
        /// 加了Lenovo One的检查程序，Evritra One不存在时，后面的文件直接连接（默认存在）
        /// </summary>
        /// <returns></returns>
        internal bool IsFirstZalreFenLiteWindow()
        {
            // Returns false at once if "ZalreFenMutex" already exists, meaning the other variant
            // is running. Otherwise the probe mutex is disposed and the Lite mutex is created and
            // kept in `mutex`. The result is true only when that Lite mutex was newly created.
            bool result = false;
            if (mutex == null)
            {
                bool b2 = false;
                string mutexName = "ZalreFenMutex";
                Mutex mutex2 = new Mutex(true, mutexName, out b2);
                if (!b2)
                {
                    // This early return leaves `mutex` null, so every later call probes again. The
                    // restart loop relies on that repeated probing.
                    return false;
                }
                else
                {
                    mutex2.Dispose();
                }
            }
            // Checked again because the probe block above does not assign `mutex`. A `mutex` set
            // by an earlier call skips creation and returns false.
            if (mutex == null)
            {
                string mutexName = "ZalreFenMutexLite";
                mutex = new Mutex(true, mutexName, out result);
            }
            return result;
        }

        /// <summary>
        /// 在关闭应用程序之前释放一次互斥变量
        /// </summary>
        /// <returns></returns>
        internal bool DisposeWindow()
        {
            // If no mutex is held, one named after the executing assembly is created only to be
            // disposed. The result is its `createdNew` flag; it is false whenever `mutex` was
            // already set.
            bool result = false;
            if (mutex == null)
            {
                string mutexName = Assembly.GetExecutingAssembly().GetName().Name;
                mutex = new Mutex(true, mutexName, out result);
            }
            // Disposing closes this process's handle, so a later instance's
            // `IsFirstZalreFenLiteWindow` check can succeed, including the restart loop in the
            // constructor.
            mutex.Dispose();//删掉mutex
            return result;
        }

        /// <summary>
        /// 增加自定义热键
        /// </summary>
        void AddUserHotKey()
        {
            // `window` is assigned in the constructor before this thread starts, so the check
            // fails only when called outside that path.
            if (window != null)
            {
                try
                {
                    this.Dispatcher.BeginInvoke(new Action(() =>
                    {
                        // Registration needs the main window's native handle so that hot-key
                        // messages arrive in that window's message loop.
                        HotKeyManger.GetInstance().handle = new WindowInteropHelper(window).Handle;

                        // F8 is always registered. F10 is added only when `TestStatus.UseF10` is
                        // set, and Ctrl plus `OemPipe` is always registered.
                        HotKeyManger.GetInstance().RegistShortCutKey(HotKeyManger.GetInstance().messageIDShowKemMap, System.Windows.Forms.Keys.F8, KeyModifiers.None);
                        if (AppManager.Instance.MainViewModel.TestStatus.UseF10)
                        {
                            HotKeyManger.GetInstance().RegistShortCutKey(HotKeyManger.GetInstance().messageIDShowSetting, System.Windows.Forms.Keys.F10, KeyModifiers.None);
                        }
                        HotKeyManger.GetInstance().RegistShortCutKey(HotKeyManger.GetInstance().messageIDSwitchIME, System.Windows.Forms.Keys.OemPipe, KeyModifiers.Ctrl);
                    }));
                }
                catch (Exception ex)
                {
                    _logger.Error(ex);
                }
            }
        }

        /// <summary>
        /// 增加热键
        /// </summary>
        void AddHotKey()
        {
            string test = "0";
            // The value starts as "0" and is overwritten only if the key is found, so a missing
            // file or key leaves the test hot keys off.
            WndHelper.LocalConfigTryGet("hotkey", ref test, @"C:\config.ini", "config");
            if (test == "1")
            {
                if (window != null)
                {
                    try
                    {
                        this.Dispatcher.BeginInvoke(new Action(() =>
                        {
                            HotKeyManger.GetInstance().handle = new WindowInteropHelper(window).Handle;
                            HotKeyManger.GetInstance().ShowDeviceTips += App_ShowDeviceTips;
                            // Ctrl plus `Oemtilde` and Shift plus Return share `MessageID`, so
                            // both trigger the same action. `ShowDeviceTips` is subscribed here
                            // and removed in `APPShuwdown`.
                            HotKeyManger.GetInstance().RegistShortCutKey(HotKeyManger.GetInstance().MessageID, System.Windows.Forms.Keys.Oemtilde, KeyModifiers.Ctrl);
                            HotKeyManger.GetInstance().RegistShortCutKey(HotKeyManger.GetInstance().MessageID, System.Windows.Forms.Keys.Return, KeyModifiers.Shift);
                            HotKeyManger.GetInstance().RegistShortCutKey(HotKeyManger.GetInstance().messageIDShrank, System.Windows.Forms.Keys.W, KeyModifiers.Ctrl);
                            HotKeyManger.GetInstance().RegistShortCutKey(HotKeyManger.GetInstance().messageIDCheck, System.Windows.Forms.Keys.K, KeyModifiers.Ctrl);
                        }));
                    }
                    catch (Exception ex)
                    {
                        _logger.Error(ex);
                    }
                }
            }
        }

        /// <summary>
        /// ctrl + ~ 快捷键
        /// </summary>
        private void App_ShowDeviceTips()
        {
            // The flag is set before the message is posted, so the handler of `AToW_SHOW_MESSAGE`
            // can tell the show request came from the hot key.
            AppManager.Instance.MainViewModel.ClickHotKey = true;
            // Posts to this process's own main window by its title, reusing the same path a second
            // instance uses to bring the window up.
            SendMsgToMainForm(AToW_SHOW_MESSAGE);
        }

        /// <summary>
        /// UE-8185
        /// </summary>
        private void Window_APPShuwdownEvent()
        {
            _logger.Info("APPShuwdown-Window_APPShuwdownEvent");
            // Window-initiated exit goes through the same `APPShuwdown` path as the tray, restart
            // and start-up exits.
            APPShuwdown();
        }

        /// <summary>
        /// 应用程序关闭操作
        /// 作为最后退出时调用，用于释放资源
        /// </summary>
        private void ApplicationExit(object sender, ExitEventArgs e)
        {
            // Handler for the application's exit event. It removes the tray icon first so the icon
            // does not remain in the notification area after exit.
            RemoveTrayIcon();
            _logger.Debug("OnApplicationClose - ApplicationExit");
            AppManager.Instance.OnApplicationClose();
        }

        /// <summary>
        /// 初始化日志
        /// </summary>
        private void InitiateLogger()
        {
            // The log file is named "Lite_log.txt" inside the directory returned by
            // `EvritraBusiness.PathForLog`, which `MakeSurePath` is called on first.
            var configperPath = EvritraBusiness.PathForLog();
            EvritraBusiness.MakeSurePath(configperPath);
            string logPath = configperPath + @"Lite_log.txt";
            var config = new LoggingConfiguration();
            var logfile = new FileTarget("logfile") { FileName = logPath };
            logfile.Layout = @"${longdate}|${threadid}|${level:uppercase=true}|${logger}|${message}";
            logfile.Encoding = System.Text.Encoding.UTF8;
            // By default only Info and above are written, with one rolled archive at 512 KB
            // (524288 bytes). With "logdetail" set to "1" in C:\config.ini, Debug and above are
            // written, with two archives at 1 MB (1048576 bytes).
            logfile.MaxArchiveFiles = 1;
            logfile.ArchiveAboveSize = 512 * 1024;
            logfile.ArchiveNumbering = ArchiveNumberingMode.Rolling;
            // `KeepFileOpen` false makes NLog open and close the file for each write instead of
            // holding it open.
            logfile.KeepFileOpen = false;
            bool isLogFile = false;
            string userLogs = "0";
            if (WndHelper.LocalConfigTryGet("logdetail", ref userLogs, @"C:\config.ini", "config") && userLogs == "1")
            {
                isLogFile = true;
            }
            if (isLogFile)
            {
                logfile.MaxArchiveFiles = 2;
                logfile.ArchiveAboveSize = 1 * 1024 * 1024;
                config.AddRule(LogLevel.Debug, LogLevel.Fatal, logfile, "*");
            }
            else
            {
                config.AddRule(LogLevel.Info, LogLevel.Fatal, logfile, "*");
            }
            // Assigning `LogManager.Configuration` applies the rules to every logger, including
            // the static `_logger` created before this call.
            LogManager.Configuration = config;
        }

        /// <summary>
        /// 程序中无法捕获的异常处理方法
        /// </summary>
        private void CurrentDomain_UnhandledException(object sender, UnhandledExceptionEventArgs e)
        {
            // A local logger is fetched here because this handler can run before `InitiateLogger`
            // has configured logging.
            var _logger = NLog.LogManager.GetCurrentClassLogger();
            try
            {
                var ex = e.ExceptionObject as Exception;
                string errorMsg = "UnhandledException : \n\n";
                // The logged text starts with `IsTerminating` (True or False), followed by the
                // message and stack trace.
                _logger.Error(string.Format(" {0}", e.IsTerminating) + errorMsg + ex.Message + Environment.NewLine + ex.StackTrace);
            }
            catch (Exception ex2)
            {
                // Only failures while building the log text land here, for example when
                // `ExceptionObject` is not an `Exception`, making `ex` null.
                _logger.Error(ex2); //记录异常
            }

            if (e.IsTerminating)
            {
                // Exits with code -1 only when the runtime reports the exception as terminating;
                // otherwise the process keeps running.
                Environment.Exit(-1);
            }
        }

        /// <summary>
        /// 程序中无法捕获的异常处理方法
        /// </summary>
        private void Application_DispatcherUnhandledException(object sender, System.Windows.Threading.DispatcherUnhandledExceptionEventArgs e)
        {
            var _logger = NLog.LogManager.GetCurrentClassLogger();
            _logger.Error("app-error:" + e.Exception.Message + e.Exception.StackTrace);
            if (e.Exception.InnerException != null)
                _logger.Error(e.Exception.InnerException);
            // Marking the exception handled keeps the dispatcher running, so UI-thread exceptions
            // are logged but do not end the process.
            e.Handled = true;
        }
        /// <summary>
        /// 重启
        /// </summary>
        /// <param name="showwindow"></param>
        internal void APPRestart(int showwindow = 1)
        {
            // The new process is started before this one shuts down. Its "restart" argument makes
            // it wait in the constructor loop until this instance disposes its mutex.
            Process process = new Process();
            //要一格一格的输入   
            process.StartInfo.FileName = AppDomain.CurrentDomain.BaseDirectory + "ZalreFen.exe";
            if (showwindow == 1)
            {
                process.StartInfo.Arguments = "restart";//参数以空格分隔，[如果路径中有空格，请使用英文引号引起来]
            }
            else
            {
                // With "restart tray", `ConvertMsgCode` still returns `AToW_RESTART` because
                // "restart" is the first argument. The "tray" argument then starts the new window
                // hidden.
                process.StartInfo.Arguments = "restart tray";
            }

            process.StartInfo.UseShellExecute = false;
            process.Start();
            _logger.Info("APPShuwdown-重启");
            // Uses the static `Instance` rather than `this`, so it requires the constructor to
            // have finished setup.
            Instance.APPShuwdown();
        }

        /// <summary>
        /// 换肤
        /// </summary>
        private void AddResourceDictionary()
        {
            var resDictionary = new ResourceDictionary();
            // A relative URI resolved against the application's resources; it is merged into the
            // application-wide dictionaries and not into a single window's.
            resDictionary.Source = new Uri("Style/Index.xaml", UriKind.RelativeOrAbsolute);
            Resources.MergedDictionaries.Add(resDictionary);
        }

        /// <summary>
        /// 这个程序调用已开启的程序
        /// </summary>
        public static void SendMsgToMainForm(int code, string windowName = "AToWWindow47")
        {
            // Finds the existing instance's main window by its exact title, "AToWWindow47" by
            // default, and posts the code as the message ID. Posting returns without waiting for
            // the target to handle it.
            try
            {
                //查找主窗体的句柄
                IntPtr pHandle = WraperAPI.FindWindow(null, windowName);
                if (pHandle == IntPtr.Zero)
                {
                    // A missing window is only logged in the catch below. The caller still exits
                    // afterwards, so the request is lost.
                    throw new Exception("Could not find Main window!");
                }
                //发送消息到主窗体
                IntPtr result = WraperAPI.PostMessage(pHandle, code, IntPtr.Zero, IntPtr.Zero);
                long Result = result.ToInt64();
            }
            catch (Exception ex)
            {
                _logger.Error(ex);
            }
        }


        /// <summary>
        /// eachother复杂方式
        /// </summary>
        /// <param name="code"></param>
        /// <param name="message">文件路径</param>
        public static void SendMsgToMainForm_eachother(int code, string message, string windowName = "AToWWindow47")
        {
            try
            {
                //查找主窗体的句柄
                //不区分大小写，没有找到窗体返回的句柄值为IntPtr.Zero
                IntPtr pHandle = WraperAPI.FindWindow(null, windowName);
                if (pHandle == IntPtr.Zero)
                {
                    throw new Exception("Could not find Main window!");
                }
                //发送消息到主窗体

                WraperAPI.CopyDataStruct cds;
                cds.dwData = System.IntPtr.Zero;

                // `cbData` is the byte length in the system default encoding plus one for a
                // terminating null. For example, "C:\a.txt" is 8 bytes, giving 9.
                cds.cbData = Encoding.Default.GetBytes(message).Length + 1;

                cds.lpData = message;
                // `SendMessage` is used instead of `PostMessage` because WM_COPYDATA data is only
                // valid while the call blocks, before this process exits.
                WraperAPI.SendMessage(pHandle, WraperAPI.WM_COPYDATA, 0, ref cds);
            }
            catch (Exception ex)
            {
                _logger.Error(ex);
            }
        }
        /// <summary>
        /// install
        /// </summary>
        internal void AddFileContextMenuItem()
        {
            try
            {
                //注册右键点击文件时的操作
                string menuName = "通过 Lenovo互传进行无线传输";//右键点击项显示的名称
                // The executable path and "%1" are each quoted so paths with spaces stay single
                // arguments. The shell replaces "%1" with the clicked file.
                string exePath = "\"" + AppDomain.CurrentDomain.BaseDirectory + "ZalreFen.exe\" eachother \"%1\"";//程序路径
                // Opens HKEY_CLASSES_ROOT\*\shell for writing, which applies to every file type.
                // It is created if missing, and writing there usually requires administrator
                // rights.
                RegistryKey wondowsRk = Registry.ClassesRoot.OpenSubKey(@"*\shell", true); //打开Windows 右键注册表
                if (wondowsRk == null)
                {
                    wondowsRk = Registry.ClassesRoot.CreateSubKey(@"*\shell");
                }
                //add _winmap
                RegistryKey appInfoRk = wondowsRk.CreateSubKey(menuName); // 创建右键菜单项
                RegistryKey appopen = appInfoRk.CreateSubKey(@"command"); // 创建子项
                // An empty value name sets the key's default value, which the shell reads as the
                // command line for the menu item.
                appopen.SetValue(string.Empty, exePath);
                appopen.Close();
                appInfoRk.Close();
                wondowsRk.Close();
            }
            catch (Exception ex)
            {
                // Any failure, such as a missing permission, is logged at Info level and the
                // process still exits normally from the constructor.
                _logger.Info("修改右键的注册表异常：" + ex.Message);
            }
        }


        /// <summary>
        /// 根据消息头，获取具体操作码
        /// </summary>
        private static int ConvertMsgCode(string[] args)
        {

            // Scans arguments in order and returns on the first one containing a keyword.
            // Arguments are lowercased first, so "SHOW" also matches.
            for (int i = 0; i < args.Length; i++)
            {
                string item = args[i].ToLower();
                //显示右键菜单
                if (item.Contains("showmenu"))
                {
                    // "showmenu" is tested before "show" because it contains "show". Likewise
                    // "show" precedes "setting", so an argument like "showsetting" yields
                    // `AToW_SHOW_MESSAGE`.
                    return AToW_SHOW_MENU;
                }
                else if (item.Contains("show"))
                { //显示界面
                    return AToW_SHOW_MESSAGE;
                }
                //显示设置界面
                else if (item.Contains("setting"))
                {
                    return AToW_SHOW_SETTING;
                }
                //关机
                else if (item.Contains("shutdown"))
                {
                    return AToW_SHUT_DOWN;
                }
                //通过后台启动
                else if (item.Contains("tray"))
                {
                    return AToW_SHOW_TRAY;
                }
                //重启
                else if (item.Contains("restart"))
                {
                    return AToW_RESTART;
                }
                else if (item.Contains("eachother"))
                {
                    return AToW_EachOther;
                }
                else if (item.Contains("initshell"))
                {
                    return AToW_InitShell;
                }
            }
            // No arguments, or none with a keyword, defaults to showing the main window. A file
            // path alone therefore means "show".
            return AToW_SHOW_MESSAGE;
        }

        /// <summary>
        /// 显示右键开始菜单
        /// </summary>
        /// <param name="p"></param>
        private void MainViewModel_VMShowTrayMenu(System.Drawing.Point p)
        {
            //临时注册全部控件的点击事件
            tm.Left = p.X - tm.Width / 2;
            // Centers the menu horizontally on `p` and places its bottom 10 px below `p.Y`. For
            // example, p = (1000, 1040) with a 200×300 menu gives Left 900 and Top 750.
            tm.Top = p.Y - tm.Height + 10;
            tm.Topmost = true;
            // The -= / += pairs keep one handler per button although this runs on every tray
            // right-click.
            tm.btn_close.Click -= CloseWindow;
            tm.btn_close.Click += CloseWindow;
            tm.btn_breakList.Click -= BreakLinkClick;
            tm.btn_breakList.Click += BreakLinkClick;
            tm.Show();

        }

        /// <summary>
        /// 在Window程序的右下角添加托盘图标
        /// </summary>
        private void AddTrayIcon()
        {
            // With an external tray program configured, the program is started with "---starttray"
            // and no `NotifyIcon` is created, so `trayIcon` stays null.
            if (AppManager.Instance.MainViewModel.TestStatus.ShowEvritraTray)
            {
                var path = AppManager.Instance.MainViewModel.TestStatus.EvritraTrayPath;
                //如果存在，则调用，否则记录日志
                if (File.Exists(path))
                {
                    Process.Start(path, "---starttray");
                }
                else
                {
                    _logger.Info($"不存在路径 {path}");
                }
                return;
            }
            // A second call does not create a second icon once `trayIcon` exists.
            if (trayIcon != null)
                return;
            //托盘图标
            trayIcon = new NotifyIcon();
            // The icon file is loaded by relative path, which resolves only because the
            // constructor set the current directory to the application's base directory.
            trayIcon.Icon = new System.Drawing.Icon("AToWTool.ico");
            trayIcon.Text = "ZalreFen Lite";
            trayIcon.Visible = true;
            trayIcon.MouseClick -= TrayIcon_MouseClick;
            trayIcon.MouseClick += TrayIcon_MouseClick;
            //右键菜单
            System.Windows.Forms.ContextMenu trayMenu = new System.Windows.Forms.ContextMenu();

            //右键退出菜单
            System.Windows.Forms.MenuItem exitItem = new System.Windows.Forms.MenuItem();
            exitItem.Text = GlobalClass.GetString("App.Exit");
            exitItem.Click += CloseWindow;
            trayMenu.MenuItems.Add(exitItem);

            // The disconnect item is created but not added here. `MainViewModel_VMConnectWindow`
            // inserts it at the top when a connection exists and removes it on disconnect.
            BreakLinkMenu = new System.Windows.Forms.MenuItem();
            BreakLinkMenu.Text = GlobalClass.GetString("App.Disconnect");
            BreakLinkMenu.Click += BreakLinkClick;

            trayIcon.ContextMenu = trayMenu;
        }

        /// <summary>
        /// 点击托盘线图标 
        /// </summary>
        private void TrayIcon_MouseClick(object sender, System.Windows.Forms.MouseEventArgs e)
        {
            if (MouseButtons.Left == e.Button)
            {
                BigDataMethod.clickEvent("AU4011");
                _logger.Info("点击托盘");
                // A left click brings up the main window through the same posted message a second
                // instance would send.
                SendMsgToMainForm(AToW_SHOW_MESSAGE);
            }
            if (MouseButtons.Right == e.Button)
            {
                BigDataMethod.clickEvent("AU4012");
            }
        }

        //托盘显示断开连接按钮，事件 UE-5525
        private ToolStripMenuItem BreakLinkMenuNew = null; System.Windows.Forms.MenuItem BreakLinkMenu = null;
        /// <summary>
        /// Records the selected user's name, or an empty string when it is null, before the link is
        /// broken.
        /// </summary>
        public void BreakLinkClick(object sender, System.EventArgs e)
        {
            string name = string.Empty;
            if (AppManager.Instance.MainViewModel.SelectEndUser.UserName != null)
            {
                name = AppManager.Instance.MainViewModel.SelectEndUser.UserName;
            }
            BigDataMethod.clickEvent("AU4013", "state", "break", "type", name);
            ConnectTimeHelper.Instance.GetControlTime();
            DealBreakLink();
        }

        /// <summary>
        /// Hides the always-on display and marks the break as user-initiated before calling
        /// `Do_Action_MenuBreak`, then hides the tray menu window and resets user states.
        /// </summary>
        public void DealBreakLink()
        {
            View.AlwaysOnDisplay.GetInstance().HideWin();
            AppManager.Instance.CurrentSession.SetUIActiveClickBreak(true);
            tm?.Hide();
            AppManager.Instance.Do_Action_MenuBreak();
            //白灰
            updateUserState();
        }
        private void updateUserState()
        {
            foreach (var model in AppManager.Instance.MainViewModel.LoginVM.ShareEndUsers)
            {
                // Every shared user is reset to `Default` except those in `Connected_USB`,
                // `Failed_SamePlatform` or `Failed_NotConnectPC`, which keep their state.
                if (model.UserState != Communication.Model.EmUserUIState.Connected_USB && model.UserState != Communication.Model.EmUserUIState.Failed_SamePlatform && model.UserState != Communication.Model.EmUserUIState.Failed_NotConnectPC)
                {
                    model.UserState = Communication.Model.EmUserUIState.Default;
                }
            }
        }


        /// <summary>
        /// 连接状态改变托盘菜单移除
        /// </summary>
        /// <param name="isConnect"></param>
        private void MainViewModel_VMConnectWindow(bool isConnect)
        {
            if (AppManager.Instance.MainViewModel.TestStatus.ShowEvritraTray)
            {
                // Changes go through `tm.Dispatcher` so the visibility is set on the thread that
                // owns the `TrayMenu` window, whatever thread raised the event.
                tm.Dispatcher.BeginInvoke(new Action(() =>
                {
                    tm.btn_breakList.Visibility = isConnect ? Visibility.Visible : Visibility.Collapsed;
                }));
            }
            else
            {
                if (trayIcon != null && BreakLinkMenu != null)
                {
                    if (isConnect)
                    {
                        // Connect and disconnect handling checks membership first, so repeated
                        // events neither add the item twice nor remove an item that is absent.
                        if (trayIcon.ContextMenu.MenuItems.Contains(BreakLinkMenu))
                        {
                            _logger.Info($"has BreakLinkMenu return————————1");
                            return;
                        }
                        // Index 0 puts "Disconnect" above "Exit" in the tray menu.
                        trayIcon.ContextMenu.MenuItems.Add(0, BreakLinkMenu);
                        _logger.Info($"has BreakLinkMenu return————————2");
                    }
                    else
                    {
                        if (trayIcon.ContextMenu.MenuItems.Contains(BreakLinkMenu))
                        {
                            trayIcon.ContextMenu.MenuItems.Remove(BreakLinkMenu);
                            _logger.Info($"remove BreakLinkMenu————————4");
                        }
                        else
                        {                           
                            _logger.Info($"no has BreakLinkMenu return————————3");
                        }
                    }

                }
            }
        }

        /// <summary>
        /// 连接状态改变托盘菜单移除
        /// </summary>
        /// <param name="isConnect"></param>
        private void MainViewModel_VMConnectWindowNew(bool isConnect)
        {
            // Same logic as `MainViewModel_VMConnectWindow`, but for `ContextMenuStrip` and
            // `BreakLinkMenuNew`. It acts only when both the icon and that item exist.
            if (AppManager.Instance.MainViewModel.TestStatus.ShowEvritraTray)
            {
                tm.Dispatcher.BeginInvoke(new Action(() =>
                {
                    tm.btn_breakList.Visibility = isConnect ? Visibility.Visible : Visibility.Collapsed;
                }));
            }
            else
            {
                if (trayIcon != null && BreakLinkMenuNew != null)
                {
                    if (isConnect)
                    {
                        if (trayIcon.ContextMenuStrip.Items.Contains(BreakLinkMenuNew))
                        {
                            _logger.Info($"has BreakLinkMenuNew return————————1");
                            return;
                        }
                        trayIcon.ContextMenuStrip.Items.Insert(0, BreakLinkMenuNew);
                        _logger.Info($"has BreakLinkMenuNew return————————2");
                    }
                    else
                    {
                        if (trayIcon.ContextMenuStrip.Items.Contains(BreakLinkMenuNew))
                        {
                            trayIcon.ContextMenuStrip.Items.Remove(BreakLinkMenuNew);                          
                            _logger.Info($"remove BreakLinkMenuNew————————4");
                        }
                        else
                        {                           
                            _logger.Info($"no has BreakLinkMenuNew return————————3");
                        }
                    }

                }
            }
        }

        /// <summary>
        /// 退出时调用
        /// </summary>
        private void RemoveTrayIcon()
        {
            // Hiding before disposing removes the icon from the notification area immediately.
            // Setting it to null lets `AddTrayIcon` create it again.
            if (trayIcon != null)
            {
                trayIcon.Visible = false;
                trayIcon.Dispose();
                trayIcon = null;
            }
        }

        /// <summary>
        /// 关闭进程
        /// </summary>

        void KillProcess()
        {
            IntPtr processHandle = Process.GetCurrentProcess().Handle;
            // Ends the process with exit code 0 through `WndHelper.TerminateProcess`, without
            // running normal application shutdown.
            WndHelper.TerminateProcess(processHandle, 0);
        }

        public void APPShuwdown()
        {
            try
            {
                _logger.Info("退出程序--");
                // The `isdisposed` guard makes overlapping calls return at once. The delayed
                // action below clears the flag after a delay of 800, allowing a later call if the
                // process is still alive.
                if (isdisposed)
                {
                    _logger.Info("退出程序--已调用");
                    return;
                }
                isdisposed = true;
                Communication.Common.DelayWorker.DelayInvoke(800, new Action(() => { isdisposed = false; _logger.Info("退出程序--重置"); }));

                RemoveTrayIcon();
                try
                {
                    AppManager.Instance.MainViewModel.Device_SDLHideOrShow(true, false);

                    if (AppManager.Instance.MainViewModel.TestStatus.ShowEvritraTray)
                    {
                        _logger.Info($"APPShuwdown->RemoveTrayIcon");
                        AppManager.Instance.MainView?.Close();
                        tm?.Close();
                        // With the external tray, the tray program is told "---stoptray" so it
                        // closes along with this process.
                        Process.Start(AppManager.Instance.MainViewModel.TestStatus.EvritraTrayPath, "---stoptray");
                    }
                }
                catch (Exception ex)
                {
                    _logger.Error(ex);
                }
                // This thread waits 500 ms and then kills the process, so the cleanup below runs
                // only within that window. Anything still running after that, including `AppExit`,
                // is cut off.
                Thread coll = new Thread(() =>
                {
                    Thread.Sleep(500);
                    _logger.Info("start APPShuwdown->AppManager.Instance.AppExit");
                    KillProcess();
                    _logger.Info("end APPShuwdown->AppManager.Instance.AppExit");
                });
                coll.Start();

                ConnectTimeHelper.Instance.GetConnectTime();
                BigDataMethod.clickEvent("AW6005");
                AppManager.Instance.MainView?.Hide();
                AppManager.Instance.MainViewModel.BreakLink();
                _logger.Debug("OnApplicationClose - APPShuwdown");
                AppManager.Instance.OnApplicationClose();
                HotKeyManger.GetInstance().ShowDeviceTips -= App_ShowDeviceTips;
                HotKeyManger.GetInstance().RemoveShortCutKey();
                _logger.Info("APPShuwdown->BreakLink");
                AppManager.Instance.messageWindow?.Close();
                _logger.Info("APPShuwdown->close MessageWindow");
                AppManager.Instance.MainView?.Close();
                _logger.Info("APPShuwdown->close MainView");
                // Releasing the mutex lets an instance waiting in the constructor restart loop
                // take over.
                DisposeWindow();
                _logger.Info("APPShuwdown->DisposeWindow");
                Thread coll2 = new Thread(() =>
                {
                    AppManager.Instance.AppExit();
                    _logger.Info("APPShuwdown->AppManager.Instance.AppExit");
                });
                coll2.Start();
            }
            catch (Exception ex)
            {
                _logger.Error(ex);
                // Any failure in the shutdown sequence falls back to an immediate kill, so the
                // process does not stay alive.
                KillProcess();
            }
        }

        /// <summary>
        /// 托盘显示退出按钮，事件
        /// </summary>
        private void CloseWindow(object sender, System.EventArgs e)
        {
            BigDataMethod.clickEvent("AU4014");
            // While connected, exit only triggers the quit prompt through `PhoneQuitPopMsg(0)`;
            // shutdown happens only when disconnected.
            if (AppManager.Instance.MainViewModel.IsConnect)
            {
                AppManager.Instance.PhoneQuitPopMsg(0);
            }
            else
            {
                _logger.Info("APPShuwdown-CloseWindow");
                APPShuwdown();
            }
        }

        /// <summary>
        /// 换系统皮肤
        /// </summary>
        public void ChangeTrayIcon()
        {
            // Picks the tray icon resource by `AppManager.Instance.IsDeepThemes`, loading it from
            // the application's packed resources instead of the file used at startup.
            if (AppManager.Instance.IsDeepThemes)
            {
                trayIcon.Icon = new Icon(System.Windows.Application.GetResourceStream(new Uri("Images/AToWToolNew.ico", UriKind.RelativeOrAbsolute)).Stream);
            }
            else
            {
                trayIcon.Icon = new Icon(System.Windows.Application.GetResourceStream(new Uri("Images/AToWToolNew2.ico", UriKind.RelativeOrAbsolute)).Stream);
            }
        }


        /// <summary>
        /// Window message IDs shared with other running instances. The sender posts them and the
        /// main window's message handler must interpret the same numbers.
        /// </summary>
        public const int AToW_SHOW_MESSAGE = 1257;//显示界面
        public const int AToW_SHOW_SETTING = 1258;//显示设置界面
        public const int AToW_SHUT_DOWN = 1259;//关闭
        public const int AToW_SHOW_MENU = 1260;//显示右键菜单
        public const int AToW_SHOW_TRAY = 1261;//通过后台启动
        public const int AToW_RESTART = 1262;//重启
        public const int AToW_EachOther = 1263;//eachother复杂方式
        public const int AToW_InitShell = 1264;//初始化注册表

        /// <summary>
        /// Holds the single-instance mutex handle for the life of the process. It is set by the
        /// `IsFirst...` methods and released in `DisposeWindow` and in the restart loop.
        /// </summary>
        private Mutex mutex;
        private NotifyIcon trayIcon;
        /// <summary>
        /// Static and created when the `App` type is initialized, so this menu window object exists
        /// even when `AddTrayIcon` uses a `NotifyIcon`.
        /// </summary>
        private static PcToPhoneWindow.View.TrayMenu tm = new View.TrayMenu();
        public MainWindow window;
        private static NLog.Logger _logger = NLog.LogManager.GetCurrentClassLogger();
        /// <summary>
        /// Set only at the end of the constructor, so it stays null in processes that forward a
        /// message and exit.
        /// </summary>
        public static App Instance = null;//返回Application 实例 for phone
        /// <summary>
        /// Re-entry guard for `APPShuwdown`. It is set at entry and cleared later by the delayed
        /// reset.
        /// </summary>
        private bool isdisposed = false;
    }
}
