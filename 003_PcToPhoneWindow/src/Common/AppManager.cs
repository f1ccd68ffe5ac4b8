/*
 * Singleton that coordinates a desktop app linking a PC to phones. It wires events from three
 * communication layers into one view model: a USB/adb layer, a Bluetooth and Wi-Fi layer, and a
 * league layer for file exchange. It also tracks the main window's layout, lock and visibility
 * state and passes video and screen changes back to the layer carrying the selected phone. It
 * keeps user choices under one current-user registry key, and stores known phone serials and game
 * data as JSON files in the device-info folder. It reads the phone's foreground package over adb
 * to drive the key-mapping prompts. Initialize must run before any handler or layer call, because
 * it creates the layers and the view model that every other method uses.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Threading;
using Communication;
using Communication.Common;
using Communication.MediaDevices.Common;
using Communication.Model;
using Communication.USBDevice;
using ZalreFen.League;
using Microsoft.Win32;
using EvleRent.Devices;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using NLog;
using PcToPhoneWindow.Control;
using PcToPhoneWindow.View;
using PcToPhoneWindow.ViewModel;

namespace PcToPhoneWindow.Common
{
    /// <summary>
    /// Process-wide coordinator reached through Instance; most members read or change the shared
    /// MainViewModel, so the view model must exist before they are called.
    /// </summary>
    public class AppManager
    {
        /// <summary>
        /// Shared NLog logger; every method logs through it, including the static style switch.
        /// </summary>
        private static Logger _logger = LogManager.GetCurrentClassLogger();
        /// <summary>
        /// Sort-key names kept as mutable static strings next to the three FolderInfo comparers at
        /// the end of the class.
        /// </summary>
        public static string NAME_SORT= "Name";
        public static string DATE_SORT = "Date";
        public static string SIZE_SORT = "Size";

        [DllImport("Avrt.dll")]
        public static extern IntPtr AvSetMmThreadCharacteristicsA([MarshalAs(UnmanagedType.LPStr)]  string TaskName, out UInt32 TaskIndex);

        [DllImport("Avrt.dll")]
        public static extern Boolean AvRevertMmThreadCharacteristics(IntPtr Task);

        [DllImport("kernel32.dll")]
        public static extern uint SetThreadExecutionState(uint esFlags);

        /// <summary>
        /// Set back to true by Initialize on every start; nothing else in this class reads it.
        /// </summary>
        public bool NeedRebuildSDL { get; set; } = true;

        /// <summary>
        /// Updated by updateSettingConfig from the "AToWShowNavigate" registry value, and only
        /// while a phone is connected.
        /// </summary>
        public bool UseTouchButton { get; set; } = true;


        /// <summary>
        /// Backing field for Device_ConnState, the SDL connection state checked before a Wi-Fi
        /// video link is opened.
        /// </summary>
        private EmSDLConnState _sdlConnState;

        /// <summary>
        /// Set to the primary screen when the singleton is built, and read by CahngeSettingStyle
        /// for its height.
        /// </summary>
        public static WpfScreen currentScreen;
        public EmSortRule ListSortRule { get; set; }

        /// <summary>
        /// Private constructor, so the only instance is the one Instance builds; it only records
        /// the primary screen.
        /// </summary>
        private AppManager()
        {
            currentScreen = WpfScreen.Primary;
        }
        /// <summary>
        /// Created on first access to Instance and kept for the life of the process.
        /// </summary>
        private static AppManager _instance;

        /// <summary>
        /// Last package name parsed by checkPackageName from the phone's focused window; GameIsQuit
        /// and IsShowKeyUI read it.
        /// </summary>
        public string CurrentPackageName = "";
        public int Directionlevel = 1;
        /// <summary>
        /// Registry subkey under the current user that holds every setting this class reads or
        /// writes (popup, auto-connect, key-map switches, mouse speed).
        /// </summary>
        public string _KeyPath = @"Software\Evritra\ZalreFenLite";
        public bool IsNotClickOutScreen = true;

        /// <summary>
        /// Current window layout; only LayoutSwitch changes it, and it decides whether a WaitView
        /// is shown.
        /// </summary>
        private EmLayoutMode layoutMode;
        /// <summary>
        /// League layer used for file exchange with other devices; Initialize sets it up with
        /// false, unlike the other two layers.
        /// </summary>
        private ICommunication icomm = LeagueCommunication.GetInstance();
        /// <summary>
        /// USB/adb layer; also the fallback that LayerOf returns when no phone is given.
        /// </summary>
        private ICommunication comlayer;
        /// <summary>Bluetooth and Wi-Fi (CommunicationLayer); comlayer carries the phones on USB.</summary>
        private ICommunication wifiLayer;
        /// <summary>
        /// Game category of the foreground app: -1 none, 0 to 2 the three hard-coded packages, 3 a
        /// game from a common_*.data file; checkPackageName changes it and ResetPackageType clears
        /// it.
        /// </summary>
        public int GAMETYPE = -1;
        /// <summary>
        /// Value GAMETYPE held just before checkPackageName last set it to -1.
        /// </summary>
        public int lastType = -1;

        /// <summary>
        /// Set by Connect from the phone's channel: USB phones get USBLine and all others
        /// WifiDirect.
        /// </summary>
        public EmDeviceConnWay DeviceConnWay = EmDeviceConnWay.WifiDirect;
        public DisplayListener displaylistener;

        private AToWView _MainView;
        private KeyMapControl _keymapControl;
        private ToastControl _toastControl;
        private FileManagerControl _fileManagerControl;
        private FileTransEachOtherControl _fileTransEachOtherControl;
        private IntPtr _MainViewHandle;
        private AToWViewModel _MainViewModel;

        /// <summary>
        /// Save paths of finished transfers gathered only when IsNeedRefresh is true; a path is
        /// added once.
        /// </summary>
        public List<string> TransFullPathList = new List<string>();
        /// <summary>
        /// False while the delayed folder refresh after the last transfer into the phone runs, and
        /// true after it.
        /// </summary>
        public bool IsRefreshWorking;
        public bool IsCancelWorking;
        /// <summary>
        /// Holds 150, the same gap TopMostRefresh checks as a literal.
        /// </summary>
        private const int timeMilliseconds = 150;
        
        public EmRunTimeArch RunTimeArch { get; set; }

        public bool RunAsUWP { get; set; }

        public bool IsStateInLocked { get; set; }

        /// <summary>
        /// Changed only by ChangeVideoState, and sent to the phone's layer together with
        /// IsStateInLocked.
        /// </summary>
        public bool IsVideoInHidden { get; private set; }
        /// <summary>
        /// 设置设备向左或者向右游戏，默认值为1，指方向为向左 
        /// </summary>
        /// <returns></returns>
        internal bool GetScrcpyScreenShiftState()
        {
            // 默认返回向左的状态
            return true;
        }
        /// <summary>
        /// Tracks whether SwitchHideFromFullScreen last hid the main view, so repeated calls with
        /// the same value do nothing.
        /// </summary>
        public bool IsFullScreenHidden { get; private set; }

        public bool IsLayoutChanging { get; set; }

        public bool IsWindowsMin { get; set; }

        /// <summary>
        /// Makes sure the main window exists or is brought forward first, then switches it to the
        /// settings page and hides the touch buttons.
        /// </summary>
        internal void MainViewShowSetting()
        {
            MainViewShoworCreate();
            MainViewModel.ShowSettingControl();
            MainViewModel.ShowTouchButton = false;
        }

        /// <summary>
        /// Copied once from the USB layer during Initialize; no other code here changes it.
        /// </summary>
        public EmDeviceState DeviceState { get; private set; }

        public bool IsDragging { get; internal set; }
        public EmLayoutMode LayoutMode
        {
            get => layoutMode;
            private set => layoutMode = value;
        }
        /// <summary>
        /// Lazy accessor: the first call builds the instance and every later call returns the same
        /// one.
        /// </summary>
        public static AppManager Instance
        {
            get
            {
                if (_instance == null)
                {
                    _instance = new AppManager();

                }
                return _instance;
            }
        }

        public bool IsDragFolder;

        public bool IsDeepThemes;

        /// <summary>
        /// Start-up sequence: logging, business init, theme, both phone layers, view model, event
        /// wiring, league layer, session watch, audio thread priority, background file copy, then
        /// saving the current mouse speed.
        /// </summary>
        public void Initialize()
        {
            _logger.Info(string.Format("{0}", Environment.CommandLine));
            _logger.Info("***********************************************");
            _logger.Info(String.Format("*  AtoWTool Version:${0}", EvritraBusiness.GetAppVersion()));
            _logger.Info("***********************************************");
            // Runs before the layers are set up, so its state is ready when IsDeepWindowsTheme is
            // read.
            EvritraBusiness.Initialize();
            NeedRebuildSDL = true;
            
            IsDeepThemes = EvritraBusiness.IsDeepWindowsTheme();

            // Both layers are initialised with true before any handler is attached; events raised
            // during Initilize are therefore not seen here.
            comlayer = USBCommLayer.Instance;
            comlayer.Initilize(true);
            wifiLayer = CommunicationLayer.Instance;
            wifiLayer.Initilize(true);
            // The view model is built before the handlers are wired, because every handler below
            // dereferences MainViewModel.
            MainViewModel = new AToWViewModel();

            comlayer.OnDeviceConnectStatusChanged += Comlayer_OnDeviceConnectStatusChanged;
            // The test list flag picks one of two device-list handlers for the USB layer only; the
            // Wi-Fi layer always uses the normal handler.
            if (MainViewModel.TestStatus.ShowTestBlueList)
            {
                comlayer.OnDeviceListChanged += Comlayer_OnDeviceListChangedDemo;
            }
            else
            {
                comlayer.OnDeviceListChanged += Comlayer_OnDeviceListChanged;
            }
            comlayer.OnDeviceStateChanged += Comlayer_OnDeviceStateChanged;
            comlayer.OnFileTransferStatusChanged += Comlayer_OnFileTransferStatusChanged;
            comlayer.OnReceiveTransInfo += Comlayer_OnReceiveTransInfo;
            comlayer.OnSettingConfigChanged += Comlayer_OnSettingConfigChanged;
            comlayer.OnLongDistanced += Comlayer_OnLongDistanced;
            comlayer.OnWifiDeviceOpend += Comlayer_OnWifiDeviceOpend;
            DeviceState = comlayer.DeviceState;
            // The Wi-Fi layer shares the USB handlers except for the device list, which is
            // marshalled onto the UI dispatcher.
            wifiLayer.OnDeviceConnectStatusChanged += Comlayer_OnDeviceConnectStatusChanged;
            // Raised on the radio's threads; the handler opens windows.
            wifiLayer.OnDeviceListChanged += (user, state) => Application.Current.Dispatcher.BeginInvoke(new Action(() => Comlayer_OnDeviceListChanged(user, state)));
            wifiLayer.OnDeviceStateChanged += Comlayer_OnDeviceStateChanged;
            wifiLayer.OnFileTransferStatusChanged += Comlayer_OnFileTransferStatusChanged;
            wifiLayer.OnReceiveTransInfo += Comlayer_OnReceiveTransInfo;
            wifiLayer.OnSettingConfigChanged += Comlayer_OnSettingConfigChanged;
            wifiLayer.OnLongDistanced += Comlayer_OnLongDistanced;
            wifiLayer.OnWifiDeviceOpend += Comlayer_OnWifiDeviceOpend;

            // League layer handlers cover only incoming files, finished transfers and connect
            // status.
            icomm.Initilize(false);
            
            icomm.OnReceiveTransInfo += Icomm_league_OnReceiveTransInfo;
            icomm.OnFileTransferStatusChanged += Icomm_league_OnFileTransferStatusChanged;
            icomm.OnDeviceConnectStatusChanged += Icomm_league_OnDeviceConnectStatusChanged;

            // Lock and unlock of the Windows session switch Bluetooth or the video stream mode;
            // see SystemEvents_SessionSwitch.
            SystemEvents.SessionSwitch += SystemEvents_SessionSwitch;
            uint AudioTaskIndex = 0;

            // Registers the calling thread with the multimedia class scheduler under the "Pro
            // Audio" task; the returned handle is kept so OnApplicationClose can revert it.
            AvHandler = AvSetMmThreadCharacteristicsA("Pro Audio", out AudioTaskIndex);
            // The copy of bundled init files runs on its own thread so start-up does not wait on
            // disk I/O.
            Thread thread = new Thread(new ThreadStart(() =>
            {
                CopyGameJsonFile();
            }));
            thread.Start();
            // Saves the current mouse speed as a DWORD string under "OriginalMouseSpeed", so the
            // setting as it was before the app changes it stays on record.
            int cSpeed = WindowsHelper.GetMouseSpeed();
            SaveToRegeditStr("OriginalMouseSpeed", cSpeed + "", RegistryValueKind.DWord);
        }
        /// <summary>
        /// Handle from AvSetMmThreadCharacteristicsA; zero means registration failed and
        /// OnApplicationClose skips the revert.
        /// </summary>
        IntPtr AvHandler;

        /// <summary>
        /// Two paths: with no main window it builds and shows a new one and returns; otherwise it
        /// restores and raises the existing window and records the show time.
        /// </summary>
        public void MainViewShoworCreate()
        {
            if (Instance.MainView == null)
            {
                _logger.Debug($"mainview create show"); ;
                // ShowAToWTips holds a "yyyy-MM-dd" date; when it is not today, the view model's
                // SetRegeditValue runs before the window is made.
                if (!Instance.MainViewModel.ShowAToWTips.Equals(DateTime.Now.ToString("yyyy-MM-dd")))
                {
                    Instance.MainViewModel.SetRegeditValue();
                }
                // Style dictionaries are swapped before the window is built, so the new view
                // resolves the right setting resources.
                CahngeSettingStyle();
                Instance.MainView = new AToWView();
                Instance.MainView.Initialize();
                Instance.MainView.Show();
                // Closing the main window shuts the whole app down through MainView_Closed.
                Instance.MainView.Closed += MainView_Closed;
                return;
            }
            
            // A minimized window is restored first so the raise or the animation below is visible.
            if (Instance.MainView.WindowState == System.Windows.WindowState.Minimized)
            {
                Instance.MainView.WindowState = System.Windows.WindowState.Normal;
            }
            _logger.Debug($"mainview  show expand layout={Instance.LayoutMode}");
            // In edge-hide mode the window is slid out by the view model instead of being brought
            // to front.
            if (Instance.LayoutMode == EmLayoutMode.EdgeHide)
            {
                _logger.Debug("layout mode  expand animation");
                Instance.MainViewModel.ExpandAnimation();
            }
            else
            {
                WindowsHelper.SetWindowToFront_PCM(Instance.MainViewHandle);
                // While a mirrored phone page is showing, the phone video window is raised after
                // the main window so it stays above it.
                if (Instance.IsScrcpyShowing())
                {
                    _logger.Debug($"IsScrcpyShowing to front cpage:{MainViewModel.CurrentPage}");
                    WindowsHelper.SetWindowToFront_PCM(Instance.MainViewModel.PhoneHandle);
                }
            }
            // Only reached on the existing-window path; the create path returns before saving the
            // show time.
            ConnectTimeHelper.Instance.SaveTime(ConnectType.ShowTime);
        }

        /// <summary>
        /// Swaps the settings style dictionary inside the first merged dictionary of the app
        /// resources. It removes one entry ending with each style file name and then appends the
        /// chosen one, so repeated calls leave a single copy. With ishigh false the normal file is
        /// chosen. Any failure, such as no merged dictionary, is logged and the resources stay as
        /// they were.
        /// </summary>
        public static void CahngeSettingStyle()
        {
            // Read but not used below.
            double heigth = AppManager.currentScreen.Height;

            bool ishigh = false; ;
            try
            {
                ResourceDictionary ResourceSetting;
                //适配缩放比 新增一套资源文件

                if (!ishigh)
                {
                    ResourceSetting = new ResourceDictionary();
                    ResourceSetting.Source = new Uri("/Style/SettingStyleNormal.xaml", UriKind.RelativeOrAbsolute);
                }
                else
                {
                    ResourceSetting = new ResourceDictionary();
                    ResourceSetting.Source = new Uri("/Style/SettingStyle4K.xaml", UriKind.RelativeOrAbsolute);
                }
                // oldSetting is the chosen file and newSetting the other one; both names are
                // removed before the chosen one is added again.
                string oldSetting = ishigh ? "SettingStyle4K.xaml" : "SettingStyleNormal.xaml";
                string newSetting = ishigh ? "SettingStyleNormal.xaml" : "SettingStyle4K.xaml";
                // Each loop removes at most the first match, then stops.
                for (int i = 0; i < System.Windows.Application.Current.Resources.MergedDictionaries[0].MergedDictionaries.Count; i++)
                {
                    if (System.Windows.Application.Current.Resources.MergedDictionaries[0].MergedDictionaries[i].Source.OriginalString.EndsWith(newSetting))
                    {
                        System.Windows.Application.Current.Resources.MergedDictionaries[0].MergedDictionaries.RemoveAt(i);
                        break;
                    }
                }

                for (int i = 0; i < System.Windows.Application.Current.Resources.MergedDictionaries[0].MergedDictionaries.Count; i++)
                {
                    if (System.Windows.Application.Current.Resources.MergedDictionaries[0].MergedDictionaries[i].Source.OriginalString.EndsWith(oldSetting))
                    {
                        System.Windows.Application.Current.Resources.MergedDictionaries[0].MergedDictionaries.RemoveAt(i);
                        break;
                    }
                }
                // Appending last makes the new dictionary take precedence over earlier ones with
                // the same keys.
                System.Windows.Application.Current.Resources.MergedDictionaries[0].MergedDictionaries.Add(ResourceSetting);

            }
            catch (Exception e) 
            {
                _logger.Info(string.Format("CahngeSettingStyle error{0}", e.Message));
            }
        }

        /// <summary>
        /// Reads the navigation-button setting only while connected; registry default 1 means
        /// buttons are shown.
        /// </summary>
        public void updateSettingConfig()
        {
            if (Instance.MainViewModel.IsConnect)
            {
                UseTouchButton = (int)RegeditReadHelper.GetCurrentUserRegValue(_KeyPath, "AToWShowNavigate", 1) == 1;
            }
        }
        /// <summary>
        /// Starts the adb server on a worker thread, then scans and notifies the login page back on
        /// the caller's context.
        /// </summary>
        public async void RefreshDevciesAsync()
        {
            await Task.Run(() => { USBEquipment.MakeSureServerExist(); });

            comlayer.ScanDevices();
            MainViewModel.LoginVM.OnFirstTest_Complete();
        }
        /// <summary>
        /// Blocking form of RefreshDevciesAsync: ensures the adb server and scans on the caller's
        /// thread, with no login-page notice.
        /// </summary>
        public void RefreshDevcies()
        {
            USBEquipment.MakeSureServerExist();
            comlayer.ScanDevices();
        }
        #region 设置相关
        /// <summary>
        /// 保存Regedit值
        /// </summary>
        /// <param name="keyName"></param>
        /// <param name="value"></param>
        private void SaveToRegedit(string keyName, bool value, RegistryValueKind kind = RegistryValueKind.DWord)
        {
            // Booleans are stored as "1" or "0", written as a DWORD by default; readers compare
            // the value with 1.
            string numValue = value ? "1" : "0";
            _logger.Info(String.Format("change keyName={0};_KeyPath={1},value={2}", keyName, _KeyPath, value));
            RegeditReadHelper.SetOrCreateCurrentUser(_KeyPath, keyName, numValue, kind);
        }
        /// <summary>
        /// Writes a string value as given; with the default kind the string must hold a number.
        /// </summary>
        private void SaveToRegeditStr(string keyName, string value, RegistryValueKind kind = RegistryValueKind.DWord)
        {
            _logger.Info(String.Format("change keyName={0};_KeyPath={1},value={2}", keyName, _KeyPath, value));
            RegeditReadHelper.SetOrCreateCurrentUser(_KeyPath, keyName, value, kind);
        }
        #endregion
        #region 连接相关
        /// <summary>
        /// Popup preference; a missing value reads as 1, which means popups are allowed.
        /// </summary>
        public bool isSurePopup()
        {
            return  (int)RegeditReadHelper.GetCurrentUserRegValue(_KeyPath, "AToWPopup", 1) == 1;
        }
        /// <summary>
        /// 游戏json文件拷贝
        /// </summary>
        public void CopyGameJsonFile()
        {
            // Bundled files are read from the init folder beside the executable.
            string initpath = System.Windows.Forms.Application.StartupPath + "\\init\\";
            // Copying is skipped when an init folder already exists under the device-info path or
            // when the bundled folder is missing.
            if (Directory.Exists(EvritraBusiness.PathForDeviceInfo()+ "init\\") || !Directory.Exists(initpath))
            {
                return;
            }
            try
            {
                if (Directory.Exists(initpath))
                {
                    string filePath = EvritraBusiness.PathForDeviceInfo();
                    // The device-info folder is created if missing, and files are copied into it
                    // directly rather than into an init subfolder.
                    if (!Directory.Exists(filePath))
                    {
                        Directory.CreateDirectory(filePath);
                    }
                    // Exceptions from the copy are logged and start-up continues.
                    CopyUserJsonFile(initpath, filePath);
                }
            }
            catch (Exception ex)
            {
                _logger.Error(ex);
            }
        }
        /// <summary>
        ///  目标文件 <paramref name="SourcePath"/> 存储到 目标路径 <paramref name="filePath"/>
        /// </summary>
        /// <param name="SourcePath"></param>
        /// <param name="filePath"></param>
        private void CopyUserJsonFile(string SourcePath, string filePath)
        {
            // Copies only the top-level files of the source folder; names already in the
            // destination are left untouched. The destination must end with a path separator,
            // since names are joined by plain concatenation.
            var files = Directory.GetFiles(SourcePath);
            foreach (var file in files)
            {
                FileInfo jsonName = new FileInfo(file);
                if (!File.Exists(filePath + jsonName.Name))
                {
                    jsonName.CopyTo(filePath + jsonName.Name, true);
                }
            }
        }

        /// <summary>
        /// 保存设备信息
        /// </summary>
        /// <param name="serial"></param>
        public void InsertPhoneInfo(string serial)
        {
            try
            {
                // The first recorded phone also sets "IntoSign" to 1; later calls find it set and
                // skip the write.
                bool intoSing = (int)RegeditReadHelper.GetCurrentUserRegValue(_KeyPath, "IntoSign", 0) == 1;
                if (!intoSing)
                {
                    SaveToRegedit("IntoSign", true);
                }
               
                JObject jObject = new JObject();
                JArray jArray = new JArray();
                // The timestamp is stored only with a serial's first entry; a serial already in
                // the file keeps its old time.
                string saveDay = System.DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss");
                string filePath = EvritraBusiness.PathForDeviceInfo();
                EvritraBusiness.MakeSurePath(filePath);
                // auto.data is a JSON object whose "phoneInfo" array holds {model, serial, time}
                // entries; getLocalSerial reads the serials back.
                string fileName = filePath + "auto.data";
                // New file: it is created empty and closed first, then filled with a one-entry
                // array by the final write.
                if (!File.Exists(fileName))
                {
                    FileStream fs = new FileStream(fileName, FileMode.Create, FileAccess.ReadWrite);
                    fs.Close();
                    JObject jo = new JObject();
                    jo.Add("model", getPhoneModel(serial));
                    jo.Add("serial", serial);
                    jo.Add("time", saveDay);
                    jArray.Add(jo);
                    jObject.Add("phoneInfo", jArray);
                }
                else
                {
                    string content = File.ReadAllText(fileName);
                    // An empty file is deleted without recording this serial; the next call
                    // creates a fresh file.
                    if (content == null || "".Equals(content))
                    {
                        File.Delete(fileName);
                        _logger.Info(" ==== content is null ");
                        return;
                    }

                    // Malformed JSON throws here and is logged by the catch, leaving the file
                    // unchanged.
                    JObject contentObject = JObject.Parse(content);
                    if (contentObject == null)
                    {
                        File.Delete(fileName);
                        _logger.Info(" ==== JObject is null ");
                        return;
                    }

                    // Throws if "phoneInfo" is missing; the catch logs it and the file is not
                    // rewritten.
                    jArray = contentObject["phoneInfo"].Value<JArray>();
                    // The loop scans all entries, so a serial already present is never added
                    // twice; for example with serials A and B stored, calling with B leaves two
                    // entries.
                    bool hasExite = false;
                    for (int i = 0; i < jArray.Count; i++)
                    {
                        _logger.Info(" ==== model ===== - ---->" + (string)jArray[i]["model"] + " " + (string)jArray[i]["serial"]);
                        if (serial.Equals((string)jArray[i]["serial"]))
                        {
                            hasExite = true;
                        }

                    }
                    if (!hasExite)
                    {
                        JObject jo = new JObject();
                        jo.Add("model", getPhoneModel(serial));
                        jo.Add("serial", serial);
                        jo.Add("time", saveDay);
                        jArray.Add(jo);
                    }
                    // The whole array is written back, with the new entry appended when it was
                    // added.
                    jObject.Add("phoneInfo", jArray);
                }
                File.WriteAllText(fileName, JsonConvert.SerializeObject(jObject));
            }
            catch (Exception e)
            {
                _logger.Error(e);
            }
        }

        /// <summary>
        /// Auto-connect needs three things: the "AToWAutoConnect" setting (default 1), USB
        /// debugging authorised on the phone, and at least one serial from the current adb list
        /// also stored in auto.data.
        /// </summary>
        public bool IsAutoConnect(ShareEndUser user)
        {
            try
            {
                bool isAutoConnected = (int)RegeditReadHelper.GetCurrentUserRegValue( _KeyPath, "AToWAutoConnect", 1) == 1;
                if (!isAutoConnected)
                {
                    return false;
                }

                if (!user.IsUSBAuth)
                {
                    return false;
                }

                // Either list is null when its read fails; then the check is skipped and false is
                // returned.
                List<string> currentSerials = getCurrentSerialList();
                List<string> localSerials = getLocalSerial();
                // Nested loop over stored and current serials; the first match returns true.
                // Stored [A, C] with current [C] gives true.
                if (localSerials != null && currentSerials != null)
                {
                    for (int i = 0; i < localSerials.Count; i++)
                    {
                        for (int j = 0; j < currentSerials.Count; j++)
                        {

                            if (localSerials[i].Equals(currentSerials[j]))
                            {
                                return true;
                            }
                        }
                    }
                }

            }
            catch (Exception e)
            {
                _logger.Error(e);
            }

            return false;
        }
        #endregion
        /// <summary>
        /// 主窗口退出
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void MainView_Closed(object sender, EventArgs e)
        {
            // Closing the main window ends the application, not just the view.
            _logger.Info("APPShuwdown-MainView_Closed");
            App.Instance.APPShuwdown();
        }

        /// <summary>
        /// Only sets the Wi-Fi start flag when the P2P bit is present; a state without it leaves
        /// the flag unchanged.
        /// </summary>
        private void Comlayer_OnWifiDeviceOpend(EmDeviceState wifistate)
        {
            if ((wifistate & EmDeviceState.WifiP2PEnable) != 0)
            {
                MainViewModel.LoginVM.IsWiFiStart = true;
            }

        }
        #region 机型逻辑
        /// <summary>
        /// Asks the USB layer for supported models; a null layer, a null list or an empty list
        /// gives a fixed list of four model names.
        /// </summary>
        public List<string> GetPhoneList()
        {
            // 确保获取到数据

            List<string> list = comlayer?.GetSupportPhoneList();
            if (list == null || list.Count == 0)
            {
                return new List<string> { "Z6 Pro", "Z6 Pro 5G", "Z6 青春版", "Z5 Pro GT" };
            }
            return list;

        }
        #endregion

        /// <summary>
        /// 是否处于隐藏状态，手机控制界面是否被遮挡着
        /// </summary>
        /// <returns></returns>
        internal bool IsInHidden()
        {
            // Edge-hidden, missing or minimized main window all count as hidden.
            if (layoutMode == EmLayoutMode.EdgeHide)
            {
                return true;
            }

            if (Instance.MainView == null || Instance.MainView.WindowState == WindowState.Minimized)
            {
                return true;
            }

            return false;
        }
        /// <summary>
        /// Bluetooth bit on: the search panel is shown. Bit off: both layers clear their Bluetooth
        /// lists. The Bluetooth flag is then refreshed from the Wi-Fi layer state.
        /// </summary>
        private void Comlayer_OnDeviceStateChanged(EmDeviceState devicestate)
        {
            if ((devicestate & EmDeviceState.BluetoothEnable) == EmDeviceState.BluetoothEnable)
            {
                if (!MainViewModel.LoginVM.ShowSearchControl)
                {
                    MainViewModel.LoginVM.ShowSearchControl = true;
                }
            }
            else
            {
                ClearBlueList();
            }
            MainViewModel.LoginVM.BlueToothStart = Instance.BluetoothIsActive;
        }

        /// <summary>
        /// Ignores a switch to the current mode with a warning; otherwise stores the mode and shows
        /// or stops WaitView on the UI dispatcher, since callers may be off the UI thread.
        /// </summary>
        internal void LayoutSwitch( EmLayoutMode windowstate)
        {
            
            if (layoutMode == windowstate)
            {
                _logger.Warn($"view switch failed to {layoutMode}- ---->{windowstate}");
                return;
            }
            _logger.Info($"view switch to {layoutMode}- ---->{windowstate}");
            layoutMode = windowstate;
            switch (layoutMode)
            {
                
                case EmLayoutMode.EdgeHide:
                    // Entering edge-hide shows WaitView; each of the other three modes stops it.
                    Application.Current.Dispatcher.BeginInvoke(new Action(() =>
                    {
                        WaitView.Instance.ViewShow();
                    }));
                    break;
                case EmLayoutMode.Vertical:
                case EmLayoutMode.Horizontal:
                case EmLayoutMode.FullScreen:
                    Application.Current.Dispatcher.BeginInvoke(new Action(() =>
                    {
                        WaitView.Instance.ViewStop();
                    }));
                    break;
                default:
                    break;
            }
        }

        /// <summary>
        /// Hides or shows the main view and the phone video together, doing nothing when the state
        /// already matches.
        /// </summary>
        internal void SwitchHideFromFullScreen(bool ishide)
        {
            if (IsFullScreenHidden == ishide)
            {
                return;
            }
            if (ishide)
            {
                MainView.Visibility = Visibility.Hidden;
                MainViewModel.Device_SDLHideOrShow(true, true);
                IsFullScreenHidden = true;
            }
            else
            {
                MainView.Visibility = Visibility.Visible;
                // When showing again in edge-hide mode, the window becomes visible but the phone
                // video stays hidden.
                if (layoutMode != EmLayoutMode.EdgeHide)
                {
                    MainViewModel.Device_SDLHideOrShow(false, true);
                }
                IsFullScreenHidden = false;
            }
        }

        /// <summary>
        /// 是否支持5G
        /// </summary>
        /// <returns></returns>
        internal bool IsSupport5G()
        {
            // Delegates to the USB layer only, whichever layer carries the current phone.
            return comlayer.IsSupport5G();
        }
        /// <summary>
        /// Sends a new video mode only when the hidden flag changes, together with the current lock
        /// state, to the selected phone's layer.
        /// </summary>
        public void ChangeVideoState(bool hidewindow)
        {
            if (IsVideoInHidden != hidewindow)
            {
                IsVideoInHidden = hidewindow;
                LayerOf(MainViewModel.SelectEndUser).SetVideoStreamMode(MainViewModel.SelectEndUser, IsStateInLocked, IsVideoInHidden);
            }

        }

        /// <summary>
        /// Asks DelayWorker to cancel a pending delayed call to SetAutoCloseScreen.
        /// </summary>
        internal void ScreenOff_StopTimer()
        {
            DelayWorker.CancelInvoke(new Action(Instance.SetAutoCloseScreen));
        }

        /// <summary>
        /// Session lock or unlock sets IsStateInLocked. With no selected phone it closes or reopens
        /// Bluetooth; with one it resends the video stream mode to that phone's layer. Other
        /// reasons only log.
        /// </summary>
        private void SystemEvents_SessionSwitch(object sender, SessionSwitchEventArgs e)
        {
            _logger.Info($"Session state :{e.Reason}");
            if (e.Reason == SessionSwitchReason.SessionLock)
            {
                IsStateInLocked = true;
                if (MainViewModel.SelectEndUser == null)
                {
                    wifiLayer.OpenBlueTooth(false);
                }
                else
                {
                    LayerOf(MainViewModel.SelectEndUser).SetVideoStreamMode(MainViewModel.SelectEndUser, IsStateInLocked, IsVideoInHidden);
                }
            }
            if (e.Reason == SessionSwitchReason.SessionUnlock)
            {
                IsStateInLocked = false;
                if (MainViewModel.SelectEndUser == null)
                {
                    wifiLayer.OpenBlueTooth(true);
                }
                else
                {
                    LayerOf(MainViewModel.SelectEndUser).SetVideoStreamMode(MainViewModel.SelectEndUser, IsStateInLocked, IsVideoInHidden);
                }
            }
        }

        /// <summary>
        /// lighton true reopens Bluetooth and returns; false disconnects the selected phone,
        /// marking the session so the break is seen as user-driven, then closes Bluetooth. Nothing
        /// happens before Initialize sets comlayer.
        /// </summary>
        internal void GoToSleep(bool lighton)
        {
            if (comlayer != null)
            {
                _logger.Info($"GoToSleep light ={lighton}");
                if (lighton)
                {
                    wifiLayer.OpenBlueTooth(true);
                    return;
                }
                
                if (MainViewModel.SelectEndUser != null)
                {
                    _logger.Info("GoToSleep DisConnect =" + MainViewModel.SelectEndUser);
                    // The session flag is set before BreakLink so it is already in place when the
                    // disconnect is handled.
                    if (CurrentSession != null)
                    {
                        CurrentSession.SetUIActiveClickBreak(true);
                    }
                    MainViewModel.BreakLink();
                }

                _logger.Debug($"GoToSleep close bluetooth");
                wifiLayer.OpenBlueTooth(false);
            }
        }
        /// <summary>
        /// SDL link state; the setter logs old and new values and stores only on a real change.
        /// </summary>
        public EmSDLConnState Device_ConnState
        {
            get { return _sdlConnState; }
            set
            {
                if (_sdlConnState != value)
                {
                    _logger.Info($"{_sdlConnState} <_SDL--> {value}");
                    _sdlConnState = value;
                }
            }
        }
        /// <summary>
        /// 距离太远了，断开连接
        /// </summary>
        /// <param name="usr"></param>
        private void Comlayer_OnLongDistanced(ShareEndUser usr)
        {
            // Raised by either phone layer; always drops the current link through the view model.
            _logger.Info("距离太远了，断开连接");
            MainViewModel.BreakLink();
        }
        /// <summary>
        /// 传过来的设置消息
        /// </summary>
        /// <param name="obj"></param>
        private void Comlayer_OnSettingConfigChanged(Dictionary<string, string> obj)
        {
            _logger.Info("三大金刚等消息");
            // Only the "navbar" key is handled: "1" shows the touch buttons and any other value
            // hides them.
            if (obj.ContainsKey("navbar"))
            {
                _logger.Info(string.Format("key = navbar; value = {0})", obj["navbar"]));
                MainViewModel.ShowTouchButton = obj["navbar"] == "1" ? true : false;
            }
        }

        public AToWView MainView
        {
            get => _MainView;
            set => _MainView = value;
        }
        public KeyMapControl KeyMapControl
        {
            get => _keymapControl;
            set => _keymapControl = value;
        }
        public ToastControl ToastControl
        {
            get => _toastControl;
            set => _toastControl = value;
        }
        public FileManagerControl FileManagerControl
        {
            get => _fileManagerControl;
            set => _fileManagerControl = value;
        }
        public FileTransEachOtherControl FileTransEachOtherControl
        {
            get => _fileTransEachOtherControl;
            set => _fileTransEachOtherControl = value;
        }
        public IntPtr MainViewHandle
        {
            get => _MainViewHandle;
            set => _MainViewHandle = value;
        }
        public AToWViewModel MainViewModel
        {
            get => _MainViewModel;
            set => _MainViewModel = value;
        }

        #region 联盟导航

        /// <summary>
        /// League wrappers pass calls straight to the league layer set up in Initialize.
        /// </summary>
        public ObservableCollection<ShareEndUser> GetLeagueDeviceList()
        {
            return icomm.GetDeviceList();
        }
        public ObservableCollection<TransferInfo> GetLeagueTransferList()
        {
            return icomm.GetTransferList();
        }
        public void LeagueScanDevices()
        {
            icomm.ScanDevices();
        }

        public void LeagueSendFile(ShareEndUser user, PackageBase pfilebase)
        {
            icomm.SendFile(user, pfilebase);
        }
        private void Icomm_league_OnReceiveTransInfo(TransferInfo trInfo)
        {
            _logger.Info("本电脑接已收到文件" + trInfo);
            // Every incoming league transfer is accepted without asking the user.
            icomm.DoAcceptTrans(trInfo);
        }
        private void Icomm_league_OnFileTransferStatusChanged(TransferInfo trinfo)
        {
            // Finished incoming files are opened through the shell; this assumes the package is a
            // PacketFile.
            if (trinfo.TranState == EmTransState.TransFinished && trinfo.TransDir == EmTransDir.Receive)
            {
                Process.Start((trinfo.Package as PacketFile).FileFullPath);
            }
        }
        /// <summary>
        /// Only the busy state is handled, and only by logging.
        /// </summary>
        private void Icomm_league_OnDeviceConnectStatusChanged(string arg1, ShareEndUser arg2, EmUserUIState arg3)
        {
            if (arg3 == EmUserUIState.LeagueDeviceBusy)
            {
                _logger.Info("对方正忙");
            }
        }
        #endregion

        /// <summary>
        /// Raised on every set of CurrentSharePacket, even when the same packet is assigned again.
        /// </summary>
        public event Action OnSharePacketChanged;

        private PackageBase currentSharePacket;

        public WorkModel WorkModel { get; set; }
        public bool IsApServer { get; set; }

        #region USB口操作实现
        public PackageBase CurrentSharePacket
        {
            get
            {
                return currentSharePacket;
            }
            set
            {
                currentSharePacket = value;
                OnSharePacketChanged?.Invoke();
            }
        }

        /// <summary>
        /// Walks all WPD devices and keeps overwriting, so the result is the last device's
        /// manufacturer, or "" when none are found.
        /// </summary>
        public string getPhoneMFG()
        {
            string mfg = "";
            List<DeviceInfo> devlist = new List<DeviceInfo>();
            DeviceInfoHelper.EnumerateDevices("WPD", devlist);
            for (int i = 0; i < devlist.Count; i++)
            {
                mfg = devlist[i].Manufacturer;
            }
            return mfg;
        }

        /// <summary>
        /// True as soon as any WPD device's manufacturer, upper-cased, contains one of seven fixed
        /// names; false when no device matches.
        /// </summary>
        public bool connectAndroidDevice()
        {
            List<DeviceInfo> devlist = new List<DeviceInfo>();
            DeviceInfoHelper.EnumerateDevices("WPD", devlist);

            for (int i = 0; i < devlist.Count; i++)
            {
                var deviceInfo = devlist[i];
                _logger.Info(String.Format("kbr connectAndroidDevice Manufacturer = {0}", deviceInfo.Manufacturer));
                if (deviceInfo.Manufacturer.ToUpper().Contains("HUAWEI")
                    || deviceInfo.Manufacturer.ToUpper().Contains("EVRITRA")
                    || deviceInfo.Manufacturer.ToUpper().Contains("XIAOMI")
                    || deviceInfo.Manufacturer.ToUpper().Contains("OPPO")
                    || deviceInfo.Manufacturer.ToUpper().Contains("VIVO")
                    || deviceInfo.Manufacturer.ToUpper().Contains("MEIZU")
                    || deviceInfo.Manufacturer.ToUpper().Contains("SAMSUNG"))
                {
                    return true;
                }
            }

            return false;
        }
        [Obsolete]
        public bool isSpecialDevice(string mfg)
        {
            if (mfg.Contains("APPLE") || mfg.Contains("存储设备"))
            {
                return true;
            }
            return false;
        }
        #endregion

        /// <summary>
        /// 判断是否可以弹框
        /// </summary>
        /// <returns></returns>
        public bool JudgePopRules()
        {
            // True means no popup should be shown: either popups are turned off, or a phone is
            // already selected or connected.
            if (!isSurePopup())
            {
                return true;
            }
            if (AppManager.Instance.MainViewModel.SelectEndUser != null || AppManager.Instance.MainViewModel.IsConnect)
            {
                return true;
            }
            return false;
        }
        /// <summary>
        /// 手机亮屏或者灭屏 
        /// </summary>
        public void PhoneSwitchScreenOnOff()
        {
            string s = string.Empty;
            // Sends the lock action only when the phone does not report a lock screen, then
            // records that the screen was turned off from here.
            if (!AndroidWatcher.GetInstance().GetCurrentSnap().RequestIsLockScreen())
            {
                //获取-1， 锁屏是0 ， 亮屏时1
                WraperAPI.scr_do_action(Instance.MainViewHandle, 108, "lock", ref s);
                IsNotClickOutScreen = false;
            }
        }

        /// <summary>
        /// Shows the quit popup with the caller's type code and passes 30000 to PopShow.
        /// </summary>
        public void PhoneQuitPopMsg(int type)
        {
            PhonePluginWindow phonePluginWindow = PhonePluginWindow.GetInstance();
            phonePluginWindow.updatePopUp("", "", PhonePluginWindow.EmPopUpType.POPUP_QUIT,type);
            phonePluginWindow.PopShow(30000);
        }


        /// <summary>
        /// Shows the disconnect popup titled with the brand read over adb from the auto-connect
        /// serial, unless JudgePopRules says popups are suppressed.
        /// </summary>
        public void PhoneDisConnectPopMsg(bool passive)
        {
            if (JudgePopRules())
            {
                return;
            }
            PhonePluginWindow phonePluginWindow = PhonePluginWindow.GetInstance();
            phonePluginWindow.updatePopUp("", getPhoneTypeName(getAutoConnectSerial()), PhonePluginWindow.EmPopUpType.POPUP_DISCONNECT, 0);
            phonePluginWindow.PopShow(30000);

        }

        /// <summary>
        /// True only while connected and on one of the three mirroring pages.
        /// </summary>
        internal bool IsScrcpyShowing()
        {
            if (!MainViewModel.IsConnect)
            {
                return false;
            }
            if (MainViewModel.CurrentPage == EmBusinessPage.IPhone || MainViewModel.CurrentPage == EmBusinessPage.ScrcpyAndroid || MainViewModel.CurrentPage == EmBusinessPage.Scrcpy)
            {
                return true;
            }
            return false;
        }
        internal void firstPluginPopMsg()
        {
            // Waits 1000 ms before checking popup rules, so a connection made in that time
            // suppresses the first-plug popup.
            DelayWorker.DelayInvoke(1000, new Action(() =>
            {
                if (JudgePopRules())
                {
                    return;
                }
                PhonePluginWindow phonePluginWindow = PhonePluginWindow.GetInstance();
                phonePluginWindow.updatePopUp("", getPhoneTypeName(getAutoConnectSerial()), PhonePluginWindow.EmPopUpType.POPUP_FIRST_IN, 0);
                phonePluginWindow.PopShow(30000);
            }));
        }

        /// <summary>
        /// Polls the phone's focused window over adb and updates CurrentPackageName and GAMETYPE. A
        /// key-map toast is shown only when the category changes. The call returns early when not
        /// connected or while dragging, and errors are logged.
        /// </summary>
        public void checkPackageName()
        {
            try
            {
                if (AppManager.Instance.MainViewModel.SelectEndUser == null || !MainViewModel.IsConnect)
                {
                    return;
                }
                if (Instance.IsDragging)
                {
                    return;
                }
                string deiveceID = "";
                if (AppManager.Instance.MainViewModel.SelectEndUser != null)
                {
                    deiveceID = AppManager.Instance.MainViewModel.SelectEndUser.DeviceId;
                }
                // The adb output line looks like "mCurrentFocus=Window{...
                // com.example.app/com.example.app.Main}"; the -s option is added only when a
                // device id is known.
                string currentPackanmeResult = Instance.RunResult("adb  " + (!"".Equals(deiveceID) ? " -s " + deiveceID : "") + " shell dumpsys window | findstr mCurrentFocus").Trim('\n').Trim('\r');
                if (currentPackanmeResult.Contains("com."))
                {
                    // Length from "com." up to the first "/": for "x com.a.b/com.a.b.M" the start
                    // is 2, the slash 7, the length 5, giving "com.a.b". A slash before "com."
                    // makes the length negative and the method returns.
                    int lastNum = currentPackanmeResult.IndexOf("/") - currentPackanmeResult.IndexOf("com.");
                    int firstIndex = currentPackanmeResult.IndexOf("com.");
                    if (lastNum < 0 || firstIndex < 0)
                    {
                        return;
                    }
                    currentPackanmeResult = currentPackanmeResult.Substring(firstIndex, lastNum);
                    CurrentPackageName = currentPackanmeResult;

                    // Checked before the branches below so both fixed-game and common-game updates
                    // see it.
                    bool commonGame = IsCommonGame(currentPackanmeResult);
                    // Each fixed game fires its toast once on entry; while it stays in front
                    // GAMETYPE already matches and nothing repeats.
                    if ("com.tencent.tmgp.pubgmhd".Equals(currentPackanmeResult) && GAMETYPE != 0)
                    {
                        ShowKeyMapToastLogic("com.tencent.tmgp.pubgmhd");
                        GAMETYPE = 0;
                    }
                    else if ("com.tencent.tmgp.sgame".Equals(currentPackanmeResult) && GAMETYPE != 1)
                    {
                        ShowKeyMapToastLogic("com.tencent.tmgp.sgame");
                        GAMETYPE = 1;
                    }
                    else if ("com.tencent.tmgp.speedmobile".Equals(currentPackanmeResult) && GAMETYPE != 2)
                    {
                        ShowKeyMapToastLogic("com.tencent.tmgp.speedmobile");
                        GAMETYPE = 2;
                    }
                    else if (!"com.tencent.tmgp.speedmobile".Equals(currentPackanmeResult) && !"com.tencent.tmgp.sgame".Equals(currentPackanmeResult) && !"com.tencent.tmgp.pubgmhd".Equals(currentPackanmeResult) && !commonGame)
                    {
                        // Any other non-game app resets GAMETYPE to -1, keeping the prior value in
                        // lastType, so re-entering a game fires its toast again.
                        lastType = GAMETYPE;
                        GAMETYPE = -1;
                    }
                    // Common games share category 3, so switching between two common games does
                    // not show a second toast.
                    if (commonGame && GAMETYPE != 3)
                    {
                        ShowKeyMapToastLogic(currentPackanmeResult);
                        GAMETYPE = 3;
                    }
                }
            }
            catch (Exception e)
            {
                _logger.Error(e);
            }
        }


        /// <summary>
        /// 预览方向改变事件
        /// </summary>
        public delegate bool DelPreviewVideoChanged(bool isVertical);

        public delegate bool DelFileProgressChanged(int progress);
        public event DelPreviewVideoChanged eventPreVideochange;

        /// <summary>
        /// Removing before adding keeps one subscription per view, however often it registers.
        /// </summary>
        internal void ViewChangeRegister(IViewChanged view)
        {
            //为避免重复注册
            eventPreVideochange -= view.PreviewVideoChanged;
            eventPreVideochange += view.PreviewVideoChanged;
        }


        /// <summary>
        /// 视频方向和正方向是否相同
        /// </summary>
        private bool _bvideoProt = true;
        /// <summary>
        /// Raised by FileProgressPreChange only when the progress value changes.
        /// </summary>
        public event DelFileProgressChanged eventProgressChange;

        /// <summary>
        /// 横竖预览视图更改方向
        /// </summary>
        /// <param name="isvertical">是否是竖的预览视图</param>
        internal void VideoPortraitPreChange(bool isvertical)
        {
            // Starts from true, so a first call with true raises nothing; only changes are sent to
            // subscribers.
            if (_bvideoProt != isvertical)
            {
                _bvideoProt = isvertical;
                eventPreVideochange?.Invoke(isvertical);
            }
        }

        /// <summary>
        /// 重置游戏类型
        /// </summary>
        public void ResetPackageType()
        {
            // Clears both the current and the remembered category so the next game in front fires
            // its toast.
            GAMETYPE = -1;
            lastType = -1;
        }


        /// <summary>
        /// 判断键位主开关是否打开
        /// </summary>
        /// <returns></returns>
        public bool IsSettingSwitchOpen()
        {
            // Master key-map switch; a missing value reads as 0, meaning off.
            return (int)RegeditReadHelper.GetCurrentUserRegValue(_KeyPath, "AToWShowKeyMap", 0) == 1;
        }

        /// <summary>
        /// 根据游戏类型 判断游戏开关是否打开
        /// </summary>
        /// <param name="type"></param>
        /// <returns></returns>
        public bool IsRunKeyMapModel(int type)
        {
            // Types 0 to 3 match the GAMETYPE categories, each with its own registry switch
            // defaulting to on; any other type returns false.
            if (type == 0)
            {
                return (int)RegeditReadHelper.GetCurrentUserRegValue(_KeyPath, "PeaceElite", 1) == 1;
            }
            if (type == 1)
            {
                return (int)RegeditReadHelper.GetCurrentUserRegValue(_KeyPath, "HonorOfKings", 1) == 1;
            }
            if (type == 2)
            {
                return (int)RegeditReadHelper.GetCurrentUserRegValue(_KeyPath, "QQSpeed", 1) == 1;
            }
            if (type == 3)
            {
                return (int)RegeditReadHelper.GetCurrentUserRegValue(_KeyPath, "OtherGames", 1) == 1;
            }
            return false;
        }
        /// <summary>
        /// 获取当前应用，判断当前应用 是否可以响应快捷键
        /// </summary>
        /// <returns></returns>
        public bool IsEnableShortcutKey()
        {
            // Reads the package over adb each time; "" (adb failed or no "com." package) or any
            // name containing "launch" disables shortcuts.
            bool enableWork = true;
            string packageName = getCurrentPackageName();
            _logger.Info(String.Format("isEnableClick > packageName = {0}", packageName));
            if ("".Equals(packageName) || packageName.Contains("launch"))
            {
                enableWork = false;
            }
            return enableWork;
        }

        /// <summary>
        /// F8 toggles key mapping. It does nothing on the launcher or when the master switch is
        /// off. Full screen refreshes the full-screen key-map UI; otherwise it leaves key mapping
        /// unless in setting mode, or enters it only while mirroring and closes the IME first. The
        /// key control's special key-down handler runs in every branch that passes the switch.
        /// </summary>
        public void Shortcut_Key_F8()
        {
            if (!IsEnableShortcutKey())
            {
                _logger.Info("Shortcut_Key_F8 > on launcher");
                return;
            }
            _logger.Info("Shortcut_Key_F8 into");
            if (Instance.IsSettingSwitchOpen())
            {
                if (Instance.LayoutMode == EmLayoutMode.FullScreen)
                {
                    Instance.MainViewModel.updateFullScreenKeyMapUI(false);
                }
                else
                {
                    if (Instance.MainViewModel.KeyMapChecked)
                    {
                        if (!Instance.KeyMapControl.isSettingModel)
                        {
                            Instance.MainViewModel.QuitCommonKeyMapUI(false);
                            Instance.MainViewModel.OpenKeyMapUI = false;
                        }
                    }
                    else
                    {
                        if (Instance.IsScrcpyShowing())
                        {
                            Instance.MainViewModel.IntoKeyMapUI(true);
                            if (Instance.MainViewModel.OpenIME)
                            {
                                Instance.MainViewModel.OpenIME = false;
                                // After closing the IME, focus goes to input window 3 through the
                                // view model.
                                Instance.MainViewModel.SetInputWinFocus(3);
                            }
                        }
                    }
                }
                Instance.KeyMapControl.DoSpecialKeyDown();
            }

        }
        /// <summary>
        /// 根据配置文件的游戏 开启对应开关
        /// </summary>
        /// <param name="packageName"></param>
        /// <returns></returns>
        private bool GameSwitchIsOpen(string packageName)
        {
            // Same registry switches as IsRunKeyMapModel, keyed by package name; any unknown
            // package uses the "OtherGames" switch.
            if ("com.tencent.tmgp.pubgmhd".Equals(packageName))
            {
                return (int)RegeditReadHelper.GetCurrentUserRegValue(_KeyPath, "PeaceElite", 1) == 1;
            }
            else if ("com.tencent.tmgp.sgame".Equals(packageName))
            {
                return (int)RegeditReadHelper.GetCurrentUserRegValue(_KeyPath, "HonorOfKings", 1) == 1;
            }
            else if ("com.tencent.tmgp.speedmobile".Equals(packageName))
            {
                return (int)RegeditReadHelper.GetCurrentUserRegValue(_KeyPath, "QQSpeed", 1) == 1;
            }
            else
            {
                return (int)RegeditReadHelper.GetCurrentUserRegValue(_KeyPath, "OtherGames", 1) == 1;
            }
        }
        /// <summary>
        /// 更新按键设置相关配置
        /// </summary>
        /// <returns></returns>
        public void UpdateSettingConfig()
        {
            // 若总开关未打开，弹窗逻辑不执行
            bool masterSwitch = (int)RegeditReadHelper.GetCurrentUserRegValue(_KeyPath, "AToWShowKeyMap", 0) == 1;
            // Logs the switch before it is changed.
            _logger.Debug(string.Format("kbr   UpdateSettingConfig :  masterSwitch  = {0}", masterSwitch));

            // When off, the master switch is turned on in both the settings view model and the
            // registry; when already on, nothing changes.
            if (!masterSwitch)
            {
                Instance.MainViewModel.SettingVM.AToWShowKeyMap = true;
                SaveToRegedit("AToWShowKeyMap", true);
            }
        }
        /// <summary>
        /// 游戏是否退出
        /// </summary>
        /// <returns></returns>
        public bool GameIsQuit()
        {
            // False only while one of the three fixed packages is the last seen package; anything
            // else, including "", counts as quit.
            string packageName = CurrentPackageName;
            if ("com.tencent.tmgp.speedmobile".Equals(packageName) || "com.tencent.tmgp.sgame".Equals(packageName) || "com.tencent.tmgp.pubgmhd".Equals(packageName))
            {
                return false;
            }
            return true;
        }
        /// <summary>
        /// True for exactly the three fixed game packages.
        /// </summary>
        public bool IsSupportGame(string packageName)
        {
            if ("com.tencent.tmgp.speedmobile".Equals(packageName) || "com.tencent.tmgp.sgame".Equals(packageName) || "com.tencent.tmgp.pubgmhd".Equals(packageName))
            {
                return true;
            }
            return false;
        }

        /// <summary>
        /// Display name per fixed package for analytics events; every other package gets the
        /// generic other-games name.
        /// </summary>
        private string getGameName(string packageName)
        {
            if ("com.tencent.tmgp.pubgmhd".Equals(packageName))
            {
                return "和平精英";
            }
            else if ("com.tencent.tmgp.sgame".Equals(packageName))
            {
                return "王者荣耀";
            }
            else if ("com.tencent.tmgp.speedmobile".Equals(packageName))
            {
                return "QQ飞车";
            }
            else
            {
                return "其他游戏";
            }
        }

        /// <summary>
        /// Decides which key-map prompt to show for the package now in front. It does nothing while
        /// the key-map page is open, or for a fixed game while the layout is vertical. With the
        /// master switch on it shows the normal prompt. With it off it shows the guide prompt only
        /// while "ToastFirstIsShow" is not 1. Full screen uses the full-screen UI; other layouts
        /// use the toast UI.
        /// </summary>
        private void ShowKeyMapToastLogic(string packageName)
        {
            _logger.Debug(String.Format("kbr   ShowKeyMapToastLogic :  IsOpenKeyMapModel  = {0}  , LayoutMode = {1}", MainViewModel.IsOpenKeyMapModel, Instance.LayoutMode));

            // 打开 开启键鼠页面中
            if (MainViewModel.IsOpenKeyMapModel)
            {
                return;
            }
            // 应用内开启键位映射，游戏中为横屏，实际获取的手机布局是全屏（手机的缺陷，宽大于高，识别不出竖屏）
            if (IsSupportGame(packageName) && Instance.LayoutMode == EmLayoutMode.Vertical)
            {
                _logger.Error(string.Format("is exception layout , so return"));
                return;
            }
            // Both registry values default to 0: the master switch is off and the guide has not
            // been shown.
            bool masterSwitch = (int)RegeditReadHelper.GetCurrentUserRegValue(_KeyPath, "AToWShowKeyMap", 0) == 1;
            bool gameSwitch = GameSwitchIsOpen(packageName);
            bool tipsSwitch = (int)RegeditReadHelper.GetCurrentUserRegValue(_KeyPath, "ToastFirstIsShow", 0) == 1;
            string gameName = this.getGameName(packageName);
            
            _logger.Debug(string.Format("kbr   ShowKeyMapToastLogic :  masterSwitch  = {0} , gameSwitch = {1},  tipsSwitch = {2} , gameName = {3}", masterSwitch, gameSwitch, tipsSwitch, gameName));

            // The master switch wins over the guide: when it is on, the guide branch is never
            // reached.
            if (LayoutMode == EmLayoutMode.FullScreen )
            {
                if (masterSwitch)
                {
                    BigDataMethod.clickEvent("AU7007");// "手机键盘映射-非引导弹窗-弹窗打开时"
                    Instance.MainViewModel.updateFullScreenKeyMapUI(true);
                }
                else if (!tipsSwitch)
                {
                    BigDataMethod.clickEvent("AU7001", "GameName", gameName);// "手机键盘映射-引导弹窗-弹窗主动打开时"
                    Instance.MainViewModel.updateFullScreenKeyMapUI(true, false, true);
                }
            }
            else
            { 
                if (masterSwitch)
                {
                    BigDataMethod.clickEvent("AU7007");// "手机键盘映射-非引导弹窗-弹窗打开时"
                    Instance.MainViewModel.ShowKeyMapToastUI(true, true);
                }
                else if (!tipsSwitch)
                {
                    BigDataMethod.clickEvent("AU7001", "GameName", gameName);// "手机键盘映射-引导弹窗-弹窗主动打开时"
                    Instance.MainViewModel.ShowKeyMapToastUI(true, true, true);
                }
            }
        }

        /// <summary>
        /// A package counts as a common game when the device-info folder holds
        /// "common_&lt;suffix&gt;.data" and the package name ends with that suffix; for
        /// "common_racer.data" the suffix is "racer", so "com.x.racer" matches.
        /// </summary>
        public bool IsCommonGame(string currentName)
        {
            DirectoryInfo TheFolder = new DirectoryInfo(EvritraBusiness.PathForDeviceInfo());
            // Throws if the device-info folder is missing; the checkPackageName caller catches and
            // logs it.
            foreach (FileInfo NextFile in TheFolder.GetFiles("*.data"))
            {
                string path = NextFile.FullName;
                if (NextFile.Name.StartsWith("common_"))
                {
                    string jsonName = Path.GetFileNameWithoutExtension(path).Replace("common_", "");
                    if (currentName.EndsWith(jsonName))
                    {
                        return true;
                    }
                }
            }

            return false;
        }

        /// <summary>
        /// Same adb parse as checkPackageName but without touching any state; returns "" when no
        /// "com." package is found, when the slash comes first, or on error.
        /// </summary>
        public string getCurrentPackageName()
        {
            try
            {
                string packanme = "";
                string deiveceID = "";
                if (AppManager.Instance.MainViewModel.SelectEndUser != null)
                {
                    deiveceID = AppManager.Instance.MainViewModel.SelectEndUser.DeviceId;
                }
                string currentPackanmeResult = Instance.RunResult("adb  " + (!"".Equals(deiveceID) ? " -s " + deiveceID : "") + " shell dumpsys window | findstr mCurrentFocus").Trim('\n').Trim('\r');
                if (currentPackanmeResult.Contains("com."))
                {
                    int lastNum = currentPackanmeResult.IndexOf("/") - currentPackanmeResult.IndexOf("com.");
                    if (lastNum < 0)
                    {
                        return "";
                    }
                    currentPackanmeResult = currentPackanmeResult.Substring(currentPackanmeResult.IndexOf("com."), lastNum);
                    packanme = currentPackanmeResult;
                }
                return packanme;
            }
            catch (Exception ex)
            {
                _logger.Error(String.Format("kbr getCurrentPackageName {0}", ex));
                return "";
            }

        }
        #region 用户操作区
        /// <summary>
        /// Shutdown order: both phone layers, the plugin popup window, the iPhone server if one was
        /// created, then the audio thread registration.
        /// </summary>
        public void OnApplicationClose()
        {
            _logger.Info("窗口关闭");
            
            comlayer.Close();
            wifiLayer.Close();
            PhonePluginWindow.GetInstance().Close();
            if (IPhoneWraper.HasInstance())
            {
                IPhoneWraper.Instance.StopServer();
            }
            // Reverts only a nonzero handle; a failure is logged so shutdown goes on.
            if (AvHandler != IntPtr.Zero)
            {
                try
                {
                    AvRevertMmThreadCharacteristics(AvHandler);
                }
                catch (Exception ex)
                {
                    _logger.Error(ex);
                }
            }
        }
        /// <summary>
        /// Sends through the layer matching the phone's channel: USB or Bluetooth and Wi-Fi.
        /// </summary>
        public void SendFile(ShareEndUser enduser, PackageBase package)
        {
            LayerOf(enduser).SendFile(enduser, package);
        }
        public void USBSendFileToPC(ShareEndUser device, PackageBase package)
        {
            comlayer.USBSendFileToPC(device, package);
        }
        private void TransManager_OnReviceTransRequest(TransferInfo transInfo)
        {
            System.Windows.Application.Current.Dispatcher.BeginInvoke(new Action(() => { _logger.Info("[接收端]收到数据传输请求."); }));
        }
        #endregion
        #region 
        public event PropertyChangedEventHandler PropertyChanged;
        public void OnPropertyChanged(string propertyName)
        {
            if (PropertyChanged != null)
            {
                PropertyChanged(this, new PropertyChangedEventArgs(propertyName));
            }
        }
        #endregion
        /// <summary>
        /// Public field behind CurrentTerminalUser; writing it directly raises no PropertyChanged.
        /// </summary>
        public ShareEndUser currentTerminalUser;
        public ShareEndUser CurrentTerminalUser
        {
            get => currentTerminalUser;
            set
            {
                currentTerminalUser = value;
                OnPropertyChanged("CurrentTerminalUser");
            }
        }

        /// <summary>
        /// Returns the USB layer's list only; Bluetooth and Wi-Fi phones come through their own
        /// device-list events.
        /// </summary>
        internal ObservableCollection<ShareEndUser> GetDeviceList()
        {
            return comlayer.GetDeviceList();
        }
        /// <summary>
        /// 发起连接 从连接界面双击设备触发此事件
        /// </summary>
        /// <param name="shareEndUser"></param>
        /// <param name="isRetry">指示当前是不是 重试连接</param>
        public async Task<ConnectSession> Connect(ShareEndUser shareEndUser, bool isRetry)
        {
            // Opens a connection to a phone and returns the session that tracks it. It checks for
            // a pending reconnect request, loads the codec if needed, then starts the USB or Wi-Fi
            // path by channel. A busy current session is only logged, and the new attempt goes
            // ahead.
            _logger.Info($"设备开始连接 {shareEndUser} retry={isRetry} --当前会话 {CurrentSession}");
            if (CurrentSession!=null)
            {
                if (CurrentSession.ConnState == EmSessionState.Connecting ||
                    CurrentSession.ConnState == EmSessionState.Connected)
                {
                    _logger.Warn("警告; 当前可能还在连接");
                }
            }

            // A first attempt, or a retry for another device, makes a new session; a retry for the
            // same device resets and reuses it.
            if (!isRetry || shareEndUser.DeviceId!=CurrentSession.DeviceId)
            {
                CurrentSession = ConnectSession.CreateSession(shareEndUser.DeviceId);
            }
            else
            {
                CurrentSession.Reset();
            }
            // Counted on each call, so a reused session keeps adding up its attempts.
            CurrentSession.RetryCount++;
            // The phone carries the session id so later callbacks can be matched to this attempt.
            shareEndUser.SessionId = CurrentSession.SessionId;

            // While a reconnect request is pending, no connection is made: the user is asked to
            // restart, the session is ended and the login page is shown again.
            if (Instance.MainViewModel.SettingVM.IsReconnectRequest)
            {
                bool? isRes = UMessageBox.GetInstance().Show("重启提示");
                // The restart runs only when the box returns false; true or null just logs a
                // cancel.
                if (isRes != null && !(bool)isRes)
                {
                    App.Instance.APPRestart();
                }
                else
                {
                    _logger.Info("cancel restart");
                }
                // The session is ended on both answers, so the caller gets a finished session.
                CurrentSession.SetEnd();
                
                shareEndUser.UserState = EmUserUIState.NONE;
                Instance.MainViewModel.LoginVM.IsMainUI = true;
                Instance.WindowBringToTop();
                return CurrentSession;
            }

            //加载
            CodecHelper.Instance.CheckIsReady();
            // When the codec is missing it is downloaded and registered on a worker thread; the
            // phone shows a loading state during the wait.
            if (!CodecHelper.Instance.IsReady)
            {
                // The download blocks, so it runs off the UI thread and the await keeps the UI
                // responsive.
                var syn = await Task.Run(() =>
                {
                    shareEndUser.UserState = EmUserUIState.LoadCodeDll;
                    return CodecHelper.Instance.SynDownloadAndRegistDll();//阻塞
                });
                if (!syn)
                {
                    CurrentSession.SetAuthFailed();
                    shareEndUser.UserState = EmUserUIState.DownCodeFailed;
                    Instance.MainViewModel.LoginVM.NetErrorTips = true;
                    Instance.WindowBringToTop();
                    return CurrentSession;
                }
            }
            // The session enters the connecting state only after the codec check has passed.
            CurrentSession.SetConnecting();

            //to connecting
            Instance.DeviceConnWay = shareEndUser.EmChannelType == EmChannelType.USB ? EmDeviceConnWay.USBLine : EmDeviceConnWay.WifiDirect;
            // Callbacks are registered before SelectEndUser is set, so events for the new phone
            // find their handlers in place.
            Instance.MainViewModel.Device_RegistCallback();
            Instance.MainViewModel.SelectEndUser = shareEndUser;
            Instance.MainViewModel.SelectEndUser.UserState = EmUserUIState.BLUECONNECTING;
            Instance.MainViewModel.LoginVM.EnableRefresh = false;
            // Wi-Fi and Bluetooth phones go to the Wi-Fi layer with the retry flag; USB phones go
            // through adb.
            if (Instance.DeviceConnWay == EmDeviceConnWay.WifiDirect)
            {
                IsReconn = isRetry;
                wifiLayer.Connect(shareEndUser, isRetry);
            }
            else if (Instance.DeviceConnWay == EmDeviceConnWay.USBLine)
            {
                // The adb server is ensured before adb processes are killed and USBPhoneConnect
                // starts its worker thread.
                USBEquipment.MakeSureServerExist();
                killAdbProcess();
                IsReconn = isRetry;
                USBPhoneConnect(shareEndUser);
            }
            return CurrentSession;
        }
        /// <summary>
        /// Whether the attempt in progress is a retry; failure analytics in the status handler
        /// report under separate event ids for retries and first tries.
        /// </summary>
        public bool IsReconn;
        private void WindowBringToTop()
        {
            IntPtr fm2 = MainViewHandle;
            _logger.Debug($"WindowBringToTop mainview BringWindowToTop");
            WindowsHelper.BringWindowToTop(MainViewHandle);
        }

        /// <summary>
        /// Cached copy written by BluetoothIsActive on each read.
        /// </summary>
        private bool bluetoothIsActive;
        /// <summary>
        /// DropToPc while a save location is being picked by drag; incoming transfers in that time
        /// are rejected.
        /// </summary>
        public EmDropMode DropMode = EmDropMode.None;
        /// <summary>
        /// Lazily created transfer window, reset to null when it closes so the next transfer builds
        /// a new one.
        /// </summary>
        public MessageWindow messageWindow = null;
        /// <summary>
        /// Sends to the selected phone's layer; with no selected phone, LayerOf gives the USB
        /// layer.
        /// </summary>
        public void SendSettings(Dictionary<string, string> dic)
        {
            LayerOf(MainViewModel.SelectEndUser).SendSettings(MainViewModel.SelectEndUser, dic);
        }
        public void DisConnect(ShareEndUser device)
        {
            LayerOf(device).DisConnect(device);
        }
        /// <summary>
        /// The layer that carries a phone: USB/adb, or Bluetooth and Wi-Fi for the others.
        /// </summary>
        private ICommunication LayerOf(ShareEndUser user)
        {
            // A null phone maps to the USB layer.
            return user == null || user.EmChannelType == EmChannelType.USB ? comlayer : wifiLayer;
        }

        /// <summary>
        /// Both layers clear their Bluetooth lists, since either can hold Bluetooth entries.
        /// </summary>
        public void ClearBlueList()
        {
            comlayer.ClearBlueList();
            wifiLayer.ClearBlueList();
        }

        /// <summary>
        /// Device-discovery tip window; once created it stays set here, which stops further tip
        /// popups.
        /// </summary>
        AToWTips aToWTips = null;
        /// <summary>
        /// Re-runs itself on the UI thread with a blocking Invoke, then closes the tip window and
        /// runs the shutdown steps.
        /// </summary>
        internal void AppExit()
        {
            if (!Application.Current.Dispatcher.CheckAccess())
            {
                Application.Current.Dispatcher.Invoke(AppExit);
                return;
            }

            if (aToWTips != null)
                aToWTips.Close();

            _logger.Debug($"OnApplicationClose - AppExit");
            OnApplicationClose();
        }

        /// <summary>
        /// Package builders all come from the USB layer, whichever phone is selected.
        /// </summary>
        internal PackageBase CreatePackageFrom(string file)
        {
            return comlayer.CreatePackageFrom(file);
        }
        internal PackageBase CreatePackageFrom(string[] files)
        {
            return comlayer.CreatePackageFrom(files);
        }
        internal PackageBase CreateUSBPackageFrom(string file, string oPath, string dPath, long fileSize)
        {
            return comlayer.CreateUSBPackageFrom(file, oPath, dPath, fileSize);
        }
        internal PackageBase CreateUSBPackageFrom(string[] files, string[] oPath, string[] dPath, long[] fileSize)
        {
            return comlayer.CreateUSBPackageFrom(files, oPath, dPath, fileSize);
        }
        internal string getThumbnilIcon(string file, bool isDelete = true)
        {
            return comlayer.getThumbnilIcon(file, isDelete);
        }

        public bool BluetoothIsActive
        {
            get
            {
                // Re-evaluated from the Wi-Fi layer on every read, so the value is never stale.
                bluetoothIsActive = (wifiLayer.DeviceState & EmDeviceState.BluetoothEnable) != 0;
                return bluetoothIsActive;
            }
        }
       

        /// <summary>
        /// Session for the latest Connect call; USBPhoneConnect checks its NeedCancel while waiting
        /// for USB authorisation.
        /// </summary>
        public ConnectSession CurrentSession { get; set; }

        /// <summary>
        /// Session id of the USB layer, used as a prefix in connection logs.
        /// </summary>
        public string SessionId { get { return comlayer.SessionId; } }

        public void AppSwitchOpen()
        {
        }
        public void AppSwitchClose()
        {
        }

        public void OnViewChange(int vi)
        {
        }
        #region 文件管理
        /// <summary>
        /// Routes by the transfer's own phone, not the selected one.
        /// </summary>
        public void NavPhoneFile(TransferInfo transferInfo)
        {
            LayerOf(transferInfo.EndUser).NavPhoneFile(transferInfo);
        }
        /// <summary>
        /// Handles a transfer request from a phone on the UI thread, with three outcomes.
        /// Save-and-open and shift gestures are accepted into the settings folder. A plain save
        /// waits for the user to drop the file somewhere on the PC. Any request that arrives while
        /// a drop is pending is rejected.
        /// </summary>
        private void Comlayer_OnReceiveTransInfo(TransferInfo trInfo)
        {
            // Calls from layer threads are re-posted to the dispatcher, since the method creates
            // and shows windows.
            if (!Application.Current.Dispatcher.CheckAccess())
            {
                Application.Current.Dispatcher.BeginInvoke(new Action<TransferInfo>(Comlayer_OnReceiveTransInfo), trInfo);
                return;
            }
            bool res = true;
            // Only one drop can be pending; the rejected transfer is also removed from the Wi-Fi
            // layer's transfer list.
            if (DropMode == EmDropMode.DropToPc)
            {
                _logger.Info($"current operator is draging {trInfo}");
                LayerOf(trInfo.EndUser).DoRejectTrans(trInfo);
                CommunicationLayer.Instance.GetTransferList().Remove(trInfo);
                return;
            }
            if (messageWindow == null)
            {
                messageWindow = new MessageWindow("电脑",false);
                // Detaching before attaching keeps exactly one Closed handler on the window.
                messageWindow.Closed -= MessageWindow_Closed;
                messageWindow.Closed += MessageWindow_Closed;
            }

            //向前缓存文件 
            if (trInfo.TransAction == EmTransAction.SaveAndOpen ||
                 trInfo.TransGesture == EmGesture.ShiftQuickly||
                 trInfo.TransGesture == EmGesture.Shift) 
            {
                
                // OpenFile true tells the window to open the file once it arrives.
                messageWindow.OpenFile = true;
                messageWindow.SetCurrentTransferInfo(trInfo);
                // Saves into the folder chosen in settings.
                trInfo.SavePath = MainViewModel.SettingVM.AToWSaveWindowPath;
                _logger.Info(string.Format("SaveAndOpen path = {0} ", trInfo.SavePath));
                LayerOf(trInfo.EndUser).DoAcceptTrans(trInfo);
            }
            else if (trInfo.TransAction == EmTransAction.Save)
            {
                // The cursor change and DropToPc last only while GetFileDrop waits; both are
                // undone right after it.
                MainView.SetCursor();
                
                DropMode = EmDropMode.DropToPc;
                //拖入文件夹或空白处，保存到最新文件夹最话
                string savepath = FileDDWatcher.Instance.GetFileDrop(trInfo.Package.Name, false);
                // Reset before the result is checked, so new requests are accepted again whatever
                // the outcome.
                DropMode = EmDropMode.None;
                // A non-empty result is the dropped file path; its directory becomes the save
                // folder.
                if (!string.IsNullOrEmpty(savepath))
                {
                    messageWindow.OpenFile = false;
                    messageWindow.SetCurrentTransferInfo(trInfo);
                    // For "D:\\work\\a.txt" the save path becomes "D:\\work".
                    trInfo.SavePath = System.IO.Path.GetDirectoryName(savepath);
                    _logger.Info(string.Format("drag file to {0} ", trInfo.SavePath));
                    // A folder that cannot be written is rejected and marked no-access, and the
                    // window is not shown.
                    if (Communication.Common.EvritraBusiness.IsDirectoryAccessed(trInfo.SavePath))
                    {
                        LayerOf(trInfo.EndUser).DoAcceptTrans(trInfo);
                    }
                    else
                    {
                        res = false;
                        _logger.Info("no access right");
                        LayerOf(trInfo.EndUser).DoRejectTrans(trInfo);
                        trInfo.TranState = EmTransState.TransNoAccess;
                    }
                }
                else
                {
                    // An empty path means the drop target is unknown: the transfer is
                    // auto-rejected and removed from the list.
                    _logger.Info("Drag into unknown place..");
                    trInfo.TranState = EmTransState.TransAutoReject;
                    LayerOf(trInfo.EndUser).DoRejectTrans(trInfo);
                    CommunicationLayer.Instance.GetTransferList().Remove(trInfo);
                    res = false;
                }

                // Released on both results of the drop.
                MainView.ReleaseCursor();

            }

            // On success the to-PC view and counters update and the window is raised by toggling
            // Topmost on and off.
            if (res)
            {
                MainViewModel.ToPC = true;
                MainViewModel.RefreshTransFileCount();
                if (messageWindow != null)
                {
                    messageWindow.Topmost = true;
                    messageWindow.Show();
                    messageWindow.SendBigData(true);
                    messageWindow.Topmost = false;
                }
            }
            else
            {
                //读秒失败的情况
                var s = MainViewModel.TransferInfoList.Where(d => d.TranState == EmTransState.TransReady ||
                                          d.TranState == EmTransState.TransStart);
                // On failure the window closes only when no other transfer is ready or started.
                if (s == null || s.Count() <= 0)
                {
                    messageWindow.Close();
                }
            }
        }

        /// <summary>
        /// Does nothing without a selected phone; otherwise the flag goes to that phone's layer.
        /// </summary>
        public void PhoneOpenAsyncScreen(bool ret)
        {
            if (MainViewModel.SelectEndUser == null)
            {
                _logger.Info("未连接状态，没有用户");
                return;
            }
            LayerOf(MainViewModel.SelectEndUser).PhoneOpenAsyncScreen(MainViewModel.SelectEndUser, ret);
        }



        /// <summary>
        /// Clearing the field lets the next request build a new window.
        /// </summary>
        private void MessageWindow_Closed(object sender, EventArgs e)
        {
            messageWindow = null;
        }

        /// <summary>
        /// 针对华为 手机特殊处理 刷新设备上的图片等
        /// </summary>
        public bool IsNeedRefresh()
        {
            // True when the selected phone's type name contains either of two fixed brand strings,
            // compared without case; false with no phone or an empty name.
            if (Instance.MainViewModel.SelectEndUser != null)
            {
                string mPhoneType = Instance.MainViewModel.SelectEndUser.PhoneTypeName;
                if (!"".Equals(mPhoneType) && mPhoneType != null)
                {
                    if (mPhoneType.IndexOf("huawei", StringComparison.OrdinalIgnoreCase) > -1 || mPhoneType.IndexOf("evritra", StringComparison.OrdinalIgnoreCase) > -1)
                    {
                        return true;
                    }
                }
            }
            return false;
        }
        /// <summary>
        /// 华为Mate9Pro特殊处理17:05
        /// </summary>
        /// <param name="finishInfo"></param>
        private void RenameTask(TransferInfo finishInfo)
        {
            // Renames a finished transfer's file on the phone to path+"1" and back with two adb mv
            // commands; only runs when IsNeedRefresh is true.
            try
            {
                if (finishInfo != null && IsNeedRefresh())
                {
                    String path = finishInfo.SavePath;
                    int index = 0;
                    // Finds the first backslash from index 1; "X:\\DCIM\\a(1).jpg" gives 2, so the
                    // tail "\\DCIM\\a(1).jpg" is put under "/sdcard".
                    index = path.IndexOf("\\", index + 1);
                    _logger.Info(String.Format(" == index = {0} ", index));
                    if (index > 0)
                    {
                        // With no backslash after index 1 the whole path becomes "/sdcard".
                        path = "/sdcard" + path.Substring(index);
                    }
                    else
                    {
                        path = "/sdcard";
                    }

                    // Backslashes become slashes, then parentheses are escaped for the device
                    // shell: "/sdcard/DCIM/a\\(1\\).jpg".
                    path = path.Replace("\\", "/");
                    _logger.Info(String.Format(" == new Path = {0} ", path));
                    path = path.Replace("(", "\\(");
                    path = path.Replace(")", "\\)");
                    string deviceId = finishInfo.EndUser.DeviceId;
                    // Both adb results are read but not checked.
                    string command = String.Format("adb  -s {0} shell mv  {1} {2}", deviceId, path, path + "1");
                    _logger.Info(String.Format("RenameTask > command = {0}", command));
                    string result = Instance.RunResult(command).Trim('\n').Trim('\r');

                    string nextcommand = String.Format("adb  -s {0} shell mv {1} {2}", deviceId, path + "1", path);
                    _logger.Info(String.Format(" RenameTask > nextcommand = {0}", nextcommand));
                    string nextresult = Instance.RunResult(nextcommand).Trim('\n').Trim('\r');
                }
                else
                {
                    _logger.Info(" RenameTask is return");
                }
            }
            catch (Exception e)
            {
                _logger.Error(e);
            }
        }
        /// <summary>
        /// Handles the transfer state changes from both layers; only finished transfers are acted
        /// on. Errors, including a missing FileManagerControl, are logged.
        /// </summary>
        private void Comlayer_OnFileTransferStatusChanged(TransferInfo obj)
        {

            try
            {
                if (obj == null)
                {
                    return;
                }
                EmTransDir transDir = obj.TransDir;
                //传输结束移除
                if (obj.TranState == EmTransState.TransFinished)
                {
                    _logger.Info($" Comlayer_OnFileTransferStatusChanged Finish  ==== {transDir} progress = {obj.Progress}  CurrentTransCount = {FileManagerControl.CurrentTransCount()}");
                    // A finish with progress between 1 and 99 is marked auto-finished and skipped;
                    // progress 0 or 100 counts as a real finish.
                    if (obj.Progress != 100 && obj.Progress > 0)
                    {
                        //无传输完毕在移除
                        obj.TranState = EmTransState.TransAutoFinish;
                        return;
                    }

                    //针对华为特殊处理17.0603
                    if (IsNeedRefresh())
                    {
                        // For the listed brands each distinct save path is remembered in
                        // TransFullPathList.
                        String path = obj.SavePath;
                        if (!TransFullPathList.Contains(path))
                        {
                            TransFullPathList.Add(path);
                        }
                    }
                    BigDataMethod.clickEvent("AU8013");
                    //传输结束移除
                    if (transDir == EmTransDir.IntoPhone)
                    {
                        // Transfers into the phone update that folder's count, and the list is
                        // refreshed only after the last active one.
                        FileManagerControl.UpdateFolderCount(obj.SavePath, false, 0);
                        //移除 
                        if (FileManagerControl.CurrentTransCount() == 0)
                        {
                            //用户手机里面
                            DelayWorker.DelayInvoke(100, new Action(() =>
                            {
                                _logger.Info("now update 1");
                                // The refresh runs 100 ms later through DelayWorker, with
                                // IsRefreshWorking false during it.
                                IsRefreshWorking = false;
                                FileManagerControl.RefreshList(obj.SavePath);
                                IsRefreshWorking = true;
                                _logger.Info("now update 2");

                            }));
                        }
                        else
                        {
                            _logger.Info("next update ");
                        }

                    }
                    else
                    {
                        //从手机到电脑 结束不用处理
                    }
                }
            }
            catch (Exception e)
            {
                _logger.Error(e);
            }
        }
        #endregion

        /// <summary>
        /// Bluetooth entries go to the main view model, marking the last-used device and showing
        /// the discovery tip. USB entries reach the login page only while no phone is connected.
        /// </summary>
        private void Comlayer_OnDeviceListChanged(ShareEndUser user, bool state)
        {
            if (user.EmChannelType == EmChannelType.Bluetooth)
            {
                // A Bluetooth phone whose name matches the last one used is marked answered, so
                // the list shows it as known.
                if (user.UserName.Equals(MainViewModel.AToWLastBlue))
                {
                    user.UserState = EmUserUIState.BLUEANSWERED;
                    _logger.Info("—————————LastBlueConnect—————————");
                }
                user.IsVisibaly = MainViewModel.BlueListVisibaly;
                MainViewModel.OnDeviceListChanged(user, state);
                //设备发现窗口还未打开
                if (MainView == null && aToWTips == null && MainViewModel.SettingVM.AToWIsShowTips)
                {
                    // The tip shows at most once per day (ShowAToWTips holds the last date) and
                    // only while neither the main window nor a tip exists.
                    if (MainViewModel.ShowAToWTips != DateTime.Now.ToString("yyyy-MM-dd"))
                    {
                        _logger.Info("—————————show AToWTips———————————");
                        aToWTips = new AToWTips();
                        // Topmost is set around Show to raise the tip once without keeping it
                        // pinned above other windows.
                        aToWTips.Topmost = true;
                        aToWTips.Show();
                        aToWTips.Topmost = false;
                    }
                    else
                    {
                        _logger.Info(String.Format("上次弹窗时间={0}，不进行弹框", MainViewModel.ShowAToWTips));
                    }
                }
            }
            else
            {
                _logger.Info($"[usb设备] {user}，{(state ? "add" : "remove")}");

                if (!Instance.MainViewModel.IsConnect)
                {
                    MainViewModel.LoginVM.OnDeviceListChanged(user, state);
                }
            }
        }

        /// <summary>
        /// Test-mode version of the device-list handler, used for the USB layer when the test list
        /// is on. It also marks phones named in the test list, and it treats every entry the way
        /// the Bluetooth branch does.
        /// </summary>
        private void Comlayer_OnDeviceListChangedDemo(ShareEndUser arg1, bool arg2)
        {
            if (MainViewModel.TestStatus.ShowTestBlueList && Instance.MainViewModel.TestStatus.TestBlue.Contains(arg1.UserName))
            {
                arg1.UserState = EmUserUIState.BLUETESTING;
                _logger.Info("—————————测试状态蓝牙—————————");
            }

            if (arg1.UserName.Equals(MainViewModel.AToWLastBlue))
            {
                arg1.UserState = EmUserUIState.BLUEANSWERED;
                _logger.Info("—————————LastBlueConnect—————————");
            }

            arg1.IsVisibaly = MainViewModel.BlueListVisibaly;
            MainViewModel.OnDeviceListChanged(arg1, arg2);

            //设置未打开
            //aToWTips在展示的时候会隐藏，关闭AToWView会变成null，需要限制
            if (MainView == null && aToWTips == null && MainViewModel.SettingVM.AToWIsShowTips)
            {
                if (MainViewModel.ShowAToWTips != DateTime.Now.ToString("yyyy-MM-dd"))
                {
                    _logger.Info("—————————show AToWTips———————————");
                    aToWTips = new AToWTips();
                    aToWTips.Topmost = true;
                    aToWTips.Show();
                    aToWTips.Topmost = false;
                }
                else
                {
                    _logger.Info(String.Format("上次弹窗时间={0}，不进行弹框", MainViewModel.ShowAToWTips));
                }
            }
        }

        /// <summary>
        /// 连接状态变化回调
        /// </summary>
        private void Comlayer_OnDeviceConnectStatusChanged(string sessionid, ShareEndUser user, EmUserUIState state)
        {
            // Three groups of states. Answered over Bluetooth and Wi-Fi opens the video link on a
            // new thread. A protocol-stack state breaks the link. Busy, cancelled, timed-out or
            // unknown failures report analytics and break the link, unless a different retry is in
            // progress.
            if (state == EmUserUIState.BLUEWIFIANSWERED)
            {
                // Host and port are taken from the phone's equipment info before the worker
                // starts.
                MainViewModel.LoginVM.Reconnection = false;
                string ip = user.Equipment.SDLHostIP;
                string port = user.Equipment.SDLVideoPort;
                user.UserState = EmUserUIState.BLUEWIFIANSWERED;

                _logger.Info($"({Instance.SessionId}) 响应连接事件connected");

                // The video link opens on its own STA thread, and only when a phone is still
                // selected and the SDL state is none, failed or disconnected.
                Thread thread = new Thread(new ThreadStart(() =>
                {
                    if (MainViewModel.SelectEndUser != null)
                    {
                        _logger.Info($"({Instance.SessionId})SDL_连接 try to conn state {MainViewModel.SelectEndUser} " +
                            $" connstate:{MainViewModel.SelectEndUser.ConntionState} userstate:{MainViewModel.SelectEndUser.UserState}" +
                            $" sdlstate:{Instance.Device_ConnState} ");
                        if (Instance.Device_ConnState == EmSDLConnState.None || Instance.Device_ConnState == EmSDLConnState.ConnectedFailed || Instance.Device_ConnState == EmSDLConnState.Disconnected)
                        {
                            PhoneHelper.CreatePhoneConectDirect(ip, port, user.Equipment.VideoCodec);
                        }
                        else
                        {
                            _logger.Info("error state can not conn");
                        }
                    }
                    else
                    {
                        _logger.Error($"connected {ip} SelectEndUser == null");
                    }
                }));
                thread.SetApartmentState(ApartmentState.STA);
                thread.Start();
            }
            else if (state == EmUserUIState.BlueStackPROT)
            {
                // The link is broken on the main view's dispatcher, since this handler can run on
                // layer threads.
                MainView.Dispatcher.BeginInvoke(new Action(() =>
                {
                    MainViewModel.BreakLink();
                }));


                _logger.Info($"receive blue state {state}, scr_do_action = 100, breaklink");
            }
            else if (state == EmUserUIState.LeagueDeviceBusy ||
                state == EmUserUIState.BlueFailedCancel ||
                state == EmUserUIState.BLUEANSWERTIMEOUT ||
                state == EmUserUIState.BlueFailedUnknow)
            {
                // Cancel and timeout report "reject" or "miss", under AW1010 for retries and
                // AW1007 for first tries; busy and unknown report nothing.
                if (state == EmUserUIState.BlueFailedCancel)
                {
                    if (IsReconn)
                    {
                        BigDataMethod.reportEvent("AW1010", "fail", "reject");
                    }
                    else
                    {
                        BigDataMethod.reportEvent("AW1007", "fail", "reject");
                    }
                }
                else if (state == EmUserUIState.BLUEANSWERTIMEOUT)
                {
                    if (IsReconn)
                    {
                        BigDataMethod.reportEvent("AW1010", "fail", "miss");
                    }
                    else
                    {
                        BigDataMethod.reportEvent("AW1007", "fail", "miss");
                    }
                }
                // While the reconnection panel shows an attempt with another session id, a failure
                // from an older session is ignored.
                if (PcToPhoneWindow.Control.ReconnectionControl.Instance?.Visibility == Visibility.Visible
                        && PcToPhoneWindow.Control.ReconnectionControl.Instance.NewTryConnId != sessionid)
                {
                    _logger.Info($"Current retry conn ignore error {state} {PcToPhoneWindow.Control.ReconnectionControl.Instance.NewTryConnId}<>{sessionid}");
                    return;
                }
                // The link is broken on the UI dispatcher with true passed to BreakLink.
                MainView.Dispatcher.BeginInvoke(new Action(() =>
                {
                    MainViewModel.BreakLink(true);
                }));


                _logger.Info($"receive  blue  state {state}, scr_do_action = 100, breaklink");
            }
        }
        /// <summary>
        /// Calls SetThreadExecutionState: on passes the continuous flag with the system-required
        /// and display-required bits, off passes the continuous flag alone, which clears the
        /// earlier request. The returned previous state is logged in hex.
        /// </summary>
        public void KeepScreen(bool on)
        {
            uint newstate = 0;
            if (on)
            {
                newstate = SetThreadExecutionState(0x80000003);
            }
            else
            {
                newstate = SetThreadExecutionState(0x80000000);
            }
            _logger.Info($"keep screen {on} {newstate.ToString("X")}");
        }


        /// <summary>
        /// Reapplies the view model's current topmost setting.
        /// </summary>
        internal void TopMostRefresh()
        {
            TopMostRefresh(_MainViewModel.ViewTopMost);
        }

        /// <summary>
        /// Time of the last applied refresh; MinValue lets the first call pass.
        /// </summary>
        DateTime lastRefreshdt = DateTime.MinValue;
        /// <summary>
        /// Applies topmost to the main window and skips calls made within 150 ms of the last
        /// applied one. It does nothing until both the view model and the window exist.
        /// </summary>
        internal void TopMostRefresh(bool topmost)
        {
            if (_MainViewModel == null || Instance.MainView == null)
            {
                return;
            }
            //快速刷新  topmost false ==> true 不显示到最前面
            //目测 FilterKeyView 刚创建的窗口激活的时候，bringtoback 会失败
            //这里会有刷新 OnConnectSuccess->当前覆盖状态会置顶
            if ((DateTime.Now - lastRefreshdt).TotalMilliseconds < 150)
            {
                // Rejected calls do not move the timestamp, so calls made in a fast burst are
                // dropped.
                _logger.Info($"刷新失败TopMostRefresh 间隔太短 {topmost}");
                return;
            }
            lastRefreshdt = DateTime.Now;
            _logger.Info($"刷新置顶TopMostRefresh {topmost}");
            // True: the window is first detached from the desktop, then Topmost goes false then
            // true. False: Topmost is cleared directly.
            if (topmost)
            {
                //置顶时，先断开任何嵌入
                _logger.Debug($"置顶时设定桌面嵌入 {topmost}");
                WndHelper.UnInsertToDesktop(Instance.MainView);
                Instance.MainView.ShowInTaskbar = true;

                //需要刷新两次
                Instance.MainView.Topmost = false;
                // Going through false forces a real change even if Topmost was already true.
                Instance.MainView.Topmost = topmost;
            }
            else
            {
                Instance.MainView.ShowInTaskbar = true;

                //一定要先设置置顶属性，再进行嵌入
                _logger.Debug($"非置顶时,//**让桌面嵌入嵌入 {topmost}");
                Instance.MainView.Topmost = topmost;
            }
        }

        internal void OpenWifiPannel()
        {
            try
            {
                _logger.Info("OpenWifiPannel");
                // Opens the Windows available-networks flyout through the ms-availablenetworks:
                // URI; failures are logged.
                Process.Start("explorer.exe", "ms-availablenetworks:");
            }
            catch (Exception e)
            {
                _logger.Error(e);
            }
        }

        /// <summary>
        /// 游戏连接断开了底层发的回报 
        /// </summary>
        private void SCDelaylistener_Changed()
        {
            // Drops the selected phone through its own layer; does nothing with no phone selected.
            _logger.Info(" SCDelaylistener_Changed ");
            if (MainViewModel.SelectEndUser != null)
            {
                LayerOf(MainViewModel.SelectEndUser).DisConnect(MainViewModel.SelectEndUser);
            }
        }

        /// <summary>
        /// Compiled in only for DEBUG builds; logs the window-long value at index -20 for the main
        /// window and the phone window in hex.
        /// </summary>
        [Conditional("DEBUG")]
        internal void DebugSDLViewState()
        {
            Int32 exstye = (int)WindowsStyleAPI.GetWindowLong(MainViewHandle, -20);

            _logger.Debug($"view_hand [{MainViewHandle.ToString("X")}] ex stype  {exstye.ToString("X")}");

            exstye = (int)WindowsStyleAPI.GetWindowLong(MainViewModel.PhoneHandle, -20);

            _logger.Debug($"sdl [{MainViewModel.PhoneHandle.ToString("X")}] ex stype  {exstye.ToString("X")}");

        }

        /// <summary>
        /// adb连接 用户必须打开USB调试
        /// </summary>
        private void USBPhoneConnect(ShareEndUser seuer)
        {
            // Starts a USB connection. It shows the main window, fills in a phone from the
            // auto-connect serial when none is given, and does the rest on a worker thread: it
            // waits for USB-debugging approval, then opens the adb link.
            _logger.Info($" USBPhoneConnect {seuer}");
            MainViewShoworCreate();
            // A null phone is built from the auto-connect serial, using the model name from the
            // USB layer.
            if (seuer == null)
            {
                seuer = new ShareEndUser();
                string serialPhone = getAutoConnectSerial();
                seuer.UserName = getPhoneModel(serialPhone);
                seuer.DeviceId = serialPhone;
            }

            Thread thread = new Thread(new ThreadStart(() =>
            {
                // An empty device id is replaced with the name from PhoneHelper.
                string deviceId = seuer.DeviceId.Equals("") ? PhoneHelper.GetDeviceName() : seuer.DeviceId;
                string sessionId = seuer.SessionId;
                if (!seuer.IsUSBAuth)
                {
                    // Up to 15 rounds, each a refresh followed by four 500 ms waits (about 2 s),
                    // so roughly 30 s before giving up.
                    for (int i = 0; i < 15; i++)
                    {
                        ShareEndUser user = USBEquipment.RefreshAuthorizingDeviceId(seuer.DeviceId);
                        // A null refresh means the phone is gone and the worker stops without
                        // connecting.
                        if (user == null)
                        {
                            //用户退出不继续
                            return;
                        }

                        if (user.IsUSBAuth)
                        {
                            _logger.Info("检测到启动adb调试");
                            break;
                        }
                        else
                        {
                            for (int k = 0; k < 4; k++)
                            {
                                //驱动检查
                                Thread.Sleep(500);
                                // Cancelling the session is noticed within 500 ms.
                                if (CurrentSession.NeedCancel)
                                {
                                    _logger.Debug($"操作以取消");
                                    return;
                                }
                            }
                        }
                    }
                    // Checks the flag on the original phone object again; still false ends the
                    // worker without connecting.
                    if (!seuer.IsUSBAuth)
                    {
                        _logger.Debug($"探测请求已经超时");
                        return;
                    }
                }

                _logger.Info($" CreatePhoneConectByADB d:{deviceId} s:{sessionId}");


                // Runs on the worker thread with the device id and session id captured at its
                // start.
                PhoneHelper.CreatePhoneConectByADB(deviceId, sessionId);

            }));
            thread.Start();
        }

        /// <summary>
        /// All adb and shell commands in this class go through the USB layer's RunResult and return
        /// its output text.
        /// </summary>
        public string RunResult(string command)
        {
            return Communication.USBDevice.USBEquipment.RunResult(command);
        }
        /// <summary>
        /// 杀死Adb进程
        /// </summary>
        public void killAdbProcess()
        {
            _logger.Debug("k~~~~~~~");
            // Kills every adb.exe process on the PC by force, not just this app's.
            RunResult("taskkill /F /IM adb.exe");
        }
        /// <summary>
        /// 超过连接阀值后回退弹窗
        /// </summary>
        public void DoExceptionAction()
        {
            // Fallback run after 6000 ms: if still not connected while a phone is selected, the
            // phone is marked timed out, and the link is broken and adb killed on the UI
            // dispatcher.
            DelayWorker.DelayInvoke(6000, new Action(() =>
            {
                if (!Instance.MainViewModel.IsConnect)
                {
                    if (Instance.MainViewModel.SelectEndUser != null)
                    {
                        //Connecting状态点击这里之后到 BlueAnswertimeout
                        Instance.MainViewModel.SelectEndUser.UserState = EmUserUIState.BLUEANSWERTIMEOUT;
                        Instance.MainView.Dispatcher.BeginInvoke(new Action(() =>
                        {
                            Instance.MainViewModel.BreakLink();
                            Instance.killAdbProcess();
                        }));
                    }
                }
            }));
        }
        /// <summary>
        /// 设置自动关闭屏幕 因为是在异步线程中
        /// </summary>
        public void SetAutoCloseScreen()
        {
            // Sends the close action through the phone window, cancels the view model's time
            // check, and closes the touch watcher 1000 ms later; errors are logged.
            try
            {
                string resultorg = "";
                WraperAPI.scr_do_action(Instance.MainViewHandle, 108, "close", ref resultorg);
                _logger.Info("SetAutoCloseScreen is running");
                DelayWorker.CancelInvoke(new Action(MainViewModel.ChecTimeTask));
                DelayWorker.DelayInvoke(1000, new Action(() =>
                {
                    MainViewModel.CloseTouchwatche();
                }));
            }
            catch (Exception e)
            {
                _logger.Error(e);
            }
        }

        /// <summary>
        /// 获取型号
        /// </summary>
        /// <param name="serial"></param>
        /// <returns></returns>
        public string getPhoneModel(string serial)
        {
            // Model name from the USB layer for the given serial; used for new auto.data entries
            // and made-up USB phones.
            return USBEquipment.GetInstance().GetPhoneName(serial);
        }
        /// <summary>
        /// 获取手机类型名称
        /// </summary>
        /// <param name="serial"></param>
        /// <returns></returns>
        public string getPhoneTypeName(string serial)
        {
            // Brand read with "getprop ro.product.brand" on the phone with that serial, with
            // surrounding line breaks trimmed.
            string result = RunResult(String.Format("adb -s {0} shell getprop ro.product.brand", serial)).Trim('\n').Trim('\r');
            return result;
        }
        /// <summary>
        /// Picks the serial to use. The first connected serial that is also stored wins, then the
        /// first connected serial. The result is "" when none is connected or on error.
        /// </summary>
        public string getAutoConnectSerial()
        {

            try
            {
                List<string> currentSerials = getCurrentSerialList();
                List<string> localSerials = getLocalSerial();
                List<string> selectSerials = new List<string>();
                if (localSerials != null && currentSerials != null)
                {
                    // The outer loop runs over current serials, so adb's order decides between
                    // several stored phones: current [B, A] with stored [A, B] gives B.
                    for (int j = 0; j < currentSerials.Count; j++)
                    {
                        for (int i = 0; i < localSerials.Count; i++)
                        {
                            if (localSerials[i].Equals(currentSerials[j]))
                            {
                                selectSerials.Add(currentSerials[j]);
                            }
                        }
                    }
                }

                if (selectSerials != null)
                {
                    if (selectSerials.Count > 0)
                    {
                        return selectSerials[0];
                    }
                    else if (currentSerials.Count > 0)
                    {
                        // Reached only when no connected serial is stored; a null current list
                        // throws here and the catch returns "".
                        return currentSerials[0];
                    }
                }
            }
            catch (Exception e)
            {
                _logger.Error(e);
            }

            return "";
        }
        /// <summary>
        /// True when the phone's id is stored in auto.data; if the list cannot be read the
        /// exception is logged and false is returned.
        /// </summary>
        public bool IsUserHasConnect(ShareEndUser user)
        {
            try
            {
                bool hasExite = getLocalSerial().Contains(user.DeviceId);

                _logger.Info(String.Format("user has recode {0}", user));
                return hasExite;
            }
            catch (Exception e)
            {
                _logger.Error(e);
            }
            return false;
        }
        /// <summary>
        /// Serials from auto.data in file order. A missing or empty file gives an empty list; a
        /// read or parse error gives null.
        /// </summary>
        public List<string> getLocalSerial()
        {
            try
            {
                List<string> result = new List<string>();
                string filePath = EvritraBusiness.PathForDeviceInfo();
                EvritraBusiness.MakeSurePath(filePath);
                string fileName = filePath + "auto.data";
                // MakeSurePath runs first, so the folder exists even when the file does not.
                if (!File.Exists(fileName))
                {
                    return result;
                }
                string content = File.ReadAllText(fileName);
                // An empty file returns an empty list and is left in place, unlike
                // InsertPhoneInfo, which deletes it.
                if (content == null || "".Equals(content))
                {
                    return result;
                }
                // Parse errors or a missing "phoneInfo" key throw and fall through to null.
                JObject jObject = JObject.Parse(content);
                JArray jArray = jObject["phoneInfo"].Value<JArray>();
                if (jArray == null)
                {
                    return result;
                }
                for (int i = 0; i < jArray.Count; i++)
                {
                    result.Add((string)jArray[i]["serial"]);
                }
                return result;
            }
            catch (Exception e)
            {
                _logger.Error(e);
            }
            return null;
        }
        /// <summary>
        /// First serial in "adb devices" output, in any state including offline; "" when none or on
        /// error.
        /// </summary>
        public string getFirstPhoneSerial()
        {
            try
            {
                string[] currentdevices = RunResult("adb devices").Split('\n');

                // Index 0 is the "List of devices attached" header; device lines are
                // "<serial>\t<state>".
                for (int i = 1; i < currentdevices.Length; i++)
                {
                    if (currentdevices[i].IndexOf('\t') != -1)
                    {
                        return currentdevices[i].Trim().Split('\t')[0];
                    }
                }
            }
            catch (Exception e)
            {
                _logger.Error(e);
            }
            return "";
        }
        /// <summary>
        /// Serials of attached devices, skipping any whose state contains "offline"; null on error.
        /// For "List...\nA\tdevice\nB\toffline" the result is [A].
        /// </summary>
        public List<string> getCurrentSerialList()
        {
            try
            {
                string[] currentdevices = RunResult("adb devices").Split('\n');
                List<string> result = new List<string>();
                for (int i = 1; i < currentdevices.Length; i++)
                {
                    if (currentdevices[i].IndexOf('\t') != -1)
                    {
                        string[] s = currentdevices[i].Trim().Split('\t');
                        // Unauthorized devices are kept; only offline ones are dropped.
                        if (s[1].Contains("offline"))
                        {
                            continue;
                        }
                        string item = s[0];
                        result.Add(item);
                    }
                }
                return result;
            }
            catch (Exception e)
            {
                _logger.Error(e);
            }
            return null;
        }
        /// <summary>
        /// True when any tab appears after the " attached" header of "adb devices", that is when at
        /// least one device line exists in any state.
        /// </summary>
        public bool USBAdbDebugIsEnable()
        {
            string currentdevices = RunResult("adb devices");
            // No header means adb gave no normal listing, so the result is false.
            int index = currentdevices.IndexOf(" attached");
            if (index == -1)
            {
                return false;
            }
            if (currentdevices.IndexOf('\t', index + 8) > -1)
            {
                return true;
            }
            return false;
        }
        /// <summary>
        /// Drops the current link through the view model.
        /// </summary>
        public void Do_Action_MenuBreak()
        {
            Instance.MainViewModel.BreakLink();
        }

        /// <summary>
        /// Returns false only when the current package is listed under "package" in game.data's
        /// "GameInfo" array; a missing or empty file shows the key UI. Parse errors are not caught
        /// here.
        /// </summary>
        public bool IsShowKeyUI()
        {
            string filePath = EvritraBusiness.PathForDeviceInfo();
            EvritraBusiness.MakeSurePath(filePath);
            string fileName = filePath + "game.data";
            if (!File.Exists(fileName))
            {
                return true;
            }
            string content = File.ReadAllText(fileName);
            if (content == null || "".Equals(content))
            {
                return true;
            }
            JObject jObject = JObject.Parse(content);
            JArray jArray = jObject["GameInfo"].Value<JArray>();
            if (jArray == null)
            {
                return true;
            }
            for (int i = 0; i < jArray.Count; i++)
            {
                if (CurrentPackageName.Equals((string)jArray[i]["package"]))
                {
                    return false;
                }
            }
            return true;
        }
        /// <summary>
        /// Builds an analytics summary per login-page phone as name, state, " auth:", flag and ";",
        /// for example "P1BLUEANSWERED auth:True;".
        /// </summary>
        internal string BigData_PhoneSummy()
        {
            StringBuilder stringBuilder = new StringBuilder();
            foreach (var item in Instance.MainViewModel.LoginVM.ShareEndUsers)
            {
                stringBuilder.Append(item.UserName);
                stringBuilder.Append(item.UserState);
                stringBuilder.Append(" auth:");
                stringBuilder.Append(item.IsUSBAuth);
                stringBuilder.Append(";");
            }
            return stringBuilder.ToString();
        }

        /// <summary>
        /// Name of the selected phone, or "" with none selected.
        /// </summary>
        internal string BigData_PhoneCurrentName()
        {
            if (MainViewModel.SelectEndUser != null)
            {
                return MainViewModel.SelectEndUser.UserName;
            }
            return "";
        }

        /// <summary>
        /// Same remove-then-add pattern as ViewChangeRegister, so each view is notified once.
        /// </summary>
        internal void FileProgressChangeRegister(IProgressChanged view)
        {
            //为避免重复注册
            eventProgressChange -= view.FileProgressPreChange;
            eventProgressChange += view.FileProgressPreChange;
        }

        /// <summary>
        /// Starts at 0, so a first report of 0 raises no event.
        /// </summary>
        private int _progress = 0;
        /// <summary>
        /// Passes progress on only when it differs from the last value, so repeated values are
        /// dropped.
        /// </summary>
        internal void FileProgressPreChange(int mProgress)
        {
            if (_progress != mProgress)
            {
                _progress = mProgress;
                eventProgressChange?.Invoke(mProgress);
            }
        }

        /// <summary>
        /// Orders by Type descending, then FileSize ascending, then Name ascending.
        /// </summary>
        public int SizeCompare(FolderInfo arg1, FolderInfo arg2)
        {
            if (arg1.Type.CompareTo(arg2.Type) != 0)
            {
                return -arg1.Type.CompareTo(arg2.Type);
            }
            else
            {
                if (arg1.FileSize.CompareTo(arg2.FileSize) != 0)
                {
                    return arg1.FileSize.CompareTo(arg2.FileSize);
                }
                else
                {
                    return arg1.Name.CompareTo(arg2.Name);
                }
            }

        }

        /// <summary>
        /// Orders by Type descending, then Name ascending.
        /// </summary>
        public int NameCompare(FolderInfo arg1, FolderInfo arg2)
        {
            if (arg1.Type.CompareTo(arg2.Type) != 0)
            {
                return -arg1.Type.CompareTo(arg2.Type);
            }
            else
            {
                return arg1.Name.CompareTo(arg2.Name);
            }
        }

        /// <summary>
        /// Orders by Type ascending, the reverse of the other two comparers, then Date newest
        /// first.
        /// </summary>
        public int DateCompare(FolderInfo arg1, FolderInfo arg2)
        {
            if (arg1.Type.CompareTo(arg2.Type) != 0)
            {
                return arg1.Type.CompareTo(arg2.Type);
            }
            else
            {
                return -arg1.Date.CompareTo(arg2.Date);
            }
        }
    }


}
