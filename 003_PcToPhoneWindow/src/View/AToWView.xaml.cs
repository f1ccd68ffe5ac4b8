/*
 * Runs the main phone-mirroring window. It docks itself against the right edge of the current
 * screen's work area, hosts the external phone window (PhoneHandle) as a child, and handles
 * title-bar drag moves, file drag-and-drop toward the phone, folding the left panel, slide-in and
 * slide-out animations, the volume popup and a one-second foreground full-screen check. Most
 * shared state lives on AppManager.Instance and its MainViewModel, which aToWVM also points to.
 * Layout changes usually end with ReLayoutDisire followed by ReLayoutCheck on the view model.
 * While a slide animation runs, AppManager.Instance.IsLayoutChanging is true, and RebuildSDL,
 * Window_LocationChanged and CheckFullScreen return early.
 */
using System;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading;
using System.Timers;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Interop;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Threading;
using Communication.Common;
using Communication.Margin;
using Communication.Model;
using Communication.USBDevice;
using ZalreFen.Multilanguage;
using Microsoft.Win32;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using NLog;
using PcToPhoneWindow.Common;
using PcToPhoneWindow.Common.DPI;
using PcToPhoneWindow.Properties;
using PcToPhoneWindow.ViewModel;


namespace PcToPhoneWindow.View
{
  /// <summary>
  /// Interaction logic for AToWView.xaml
  /// </summary>
  public partial class AToWView : DPIWindow

  {
    private static Logger _logger = LogManager.GetCurrentClassLogger();

    /// <summary>
    /// Set in AToWView_Loaded; Window_LocationChanged ignores any move that happens before the
    /// window has loaded.
    /// </summary>
    private bool isloaded = false;

    /// <summary>
    /// Taken from AppManager.Instance.MainViewModel in the constructor, so code here reaches the
    /// same view model both through aToWVM and through AppManager.Instance.MainViewModel.
    /// </summary>
    private AToWViewModel aToWVM;

    /// <summary>
    /// Ticks once a second after Loaded and drives CheckFullScreen.
    /// </summary>
    private DispatcherTimer timeScreen = new DispatcherTimer();

    /// <summary>
    /// Floating drop-hint windows shown while files are dragged. Each one is null when it isn't
    /// shown, and every close path sets it back to null so that the next drag enter builds a fresh
    /// window.
    /// </summary>
    private TransFileIcon tfi_pc;
    private TransFileIcon tfi_phone;

    /// <summary>
    /// Reused on every CheckFullScreen tick as buffers for the foreground window's title and class
    /// name; the 1024 capacity matches the length passed to GetWindowText and GetClassName.
    /// </summary>
    private StringBuilder text = new StringBuilder(1024);
    private StringBuilder text1 = new StringBuilder(1024);

    public AToWView()
    {
      InitializeComponent();
      aToWVM = AppManager.Instance.MainViewModel;
      this.DataContext = aToWVM;

     
      // Removing the handler before adding it keeps exactly one subscription, even if this wiring
      // runs more than once.
      this.Loaded -= new RoutedEventHandler(AToWView_Loaded);
      this.Loaded += new RoutedEventHandler(AToWView_Loaded);


      this.Closed -= new EventHandler(AToWView_Closed);

      this.Closed += new EventHandler(AToWView_Closed);
 
      // Read once here. It is the gap kept above and below the window, and, when CanDragWin is
      // set, also the gap from the right screen edge.
      marginTop = aToWVM.ViewSettings.WinMarginTop;

      // Display and user-preference changes both lead to a delayed relayout; see
      // SystemEvents_DisplaySettingsChanged and userPreferenceChanged.
      SystemEvents.DisplaySettingsChanged += new EventHandler(SystemEvents_DisplaySettingsChanged);


      SystemEvents.UserPreferenceChanged += new UserPreferenceChangedEventHandler(userPreferenceChanged);

      // Sizes and places the window from a 1168 by 436 height-to-width ratio before it is first
      // shown; CalcInitHeightAndWidth works through the numbers.
      CalcInitHeightAndWidth(1168, 436);
     
    }

    protected override void OnSourceInitialized(EventArgs e)
    {
      base.OnSourceInitialized(e);
      // The native handle exists only once the HwndSource has been created, so this is the
      // earliest point at which it can be published. root_Activated later sends clipboard actions
      // through this stored handle.
      AppManager.Instance.MainViewHandle = ((HwndSource)PresentationSource.FromVisual(this)).Handle;
    }

    private void AToWView_Loaded(object sender, RoutedEventArgs e)
    {
            _logger.Info(string.Format("* main view w:{0}  h:{1}",this.Width, this.Height));
      isloaded = true;

      // Stores the work-area size and DPI that SystemEvents_DisplaySettingsChanged later compares
      // against.
      InitSettings();

      var handle=((HwndSource) PresentationSource.FromVisual(this)).Handle;


      Thread thread = new Thread(SetBackground);
      thread.Start();

                timeScreen.Interval = System.TimeSpan.FromMilliseconds(1000);
                timeScreen.Tick += TimeScreen_Tick;
                timeScreen.Start();

      // The strip under the phone area is half of the horizontal margin tall; for example, a
      // HorizontalMargin of 20 gives a height of 10.
      underFrame.Height = aToWVM.ViewSettings.HorizontalMargin / 2.0;
      try
      {
        // The Cursor(Stream, bool) constructor is looked up by reflection. If a runtime lacks it,
        // ci is null, Invoke throws, and the catch falls back to the stock SizeAll and Arrow
        // cursors.
        ConstructorInfo ci = typeof(Cursor).GetConstructor(new Type[] { typeof(Stream), typeof(bool) });
        this.hand_grabbing = (Cursor)ci.Invoke(new object[] { new MemoryStream(Properties.Resources.hand_grabbing), true });
        this.hand_grab = (Cursor)ci.Invoke(new object[] { new MemoryStream(Properties.Resources.hand_grab), true });
      }
      catch (Exception ex)
      {
        hand_grabbing = Cursors.SizeAll;
        hand_grab = Cursors.Arrow;
        _logger.Info("鼠标自定义光标路径异常" + ex.Message);
      }

      // Starts the title stack shifted left by the first column's width. button_Click reads a
      // negative X as the panel being expanded, and sets IsFolding from X >= 0.
      TranslateTransform sptitle_position = sptitle.RenderTransform as TranslateTransform;
            sptitle_position.X = icol1.Width.Value * -1.0;

      _logger.Info("———————qa test log———————");
      _logger.Info(string.Format("top = {0}; left = {1}; height = {2}; width = {3}", Top, Left, this.Height, this.Width));
      _logger.Info("———————qa test log———————");

      // 大数据
      BigDataMethod.showEvent("AU1001");
    }

    /// <summary>
    /// Every window close request is cancelled here and routed to the close button's command
    /// instead, so the system close button never destroys this window directly.
    /// </summary>
    private void root_Closing(object sender, System.ComponentModel.CancelEventArgs e)
    {
      _logger.Info("root_Closing");
      close.Command?.Execute(null);

      e.Cancel = true;
    }



    private void root_StateChanged(object sender, EventArgs e)
    {
      _logger.Info("win state to " + this.WindowState);
      // On minimise, the phone window is detached unless the layout is FullScreen. On restore, it
      // is re-attached and, if a device is connected, the layout is rechecked.
      if (this.WindowState == WindowState.Minimized)
      {
        ShowInTaskbar = true;

        AppManager.Instance.IsWindowsMin = true;
        if (AppManager.Instance.LayoutMode != EmLayoutMode.FullScreen)
          this.PhoneFreeParent();
      }
      else
      {
        this.ShowInTaskbar = true;

        this.PhoneSetParent();
        AppManager.Instance.IsWindowsMin = false;

        // 150 ms is longer than either delay PhoneSetParent uses before re-attaching (50 or 144
        // ms).
        DelayWorker.DelayInvoke(150, () =>
        {
          if (AppManager.Instance.MainViewModel.IsConnect)
          {
            AppManager.Instance.MainViewModel.ReLayoutDisire(null);
            AppManager.Instance.MainViewModel.ReLayoutCheck();
            AppManager.Instance.MainViewModel.GetPhoneBackground();
            AlwaysOnDisplay.GetInstance().DragMoveShow(false);
          }
        });
      }

    }



    /// <summary>
    /// Publishes the hosted child controls on AppManager. It must run before any drag handler here,
    /// since each of them calls AppManager.Instance.FileManagerControl.IsLoadFail().
    /// </summary>
    internal void Initialize()
    {
      AppManager.Instance.KeyMapControl = this.keyMapControl;
      AppManager.Instance.ToastControl = this.toastControl;
      AppManager.Instance.FileManagerControl = this.fileManagerControl;

      AppManager.Instance.FileTransEachOtherControl = this.fileTransEachOtherControl;
    }

    private void AToWView_Closed(object sender, EventArgs e)
    {
      if (aToWVM.TestStatus.CanDragWin)
        App.SendMsgToMainForm((int)MouseNotificationId.NID_MOUSE_NOTIFY, "AToWWindow47");
    }

    private void InitSettings()
    {

      // These stored values are the baseline for the "resolution unchanged" test in
      // SystemEvents_DisplaySettingsChanged. Calling InitSettings again after a change resets that
      // baseline.
      AppManager.Instance.MainViewModel.SettingVM.WorkAreaWidth = AppManager.currentScreen.ScreenWorkAreaWidth;

      AppManager.Instance.MainViewModel.SettingVM.WorkAreaHeight = AppManager.currentScreen.ScreenWorkAreaHeight;
      AppManager.Instance.MainViewModel.SettingVM.CurrentDPI = CurrentDpiScale;


      var h = AppManager.currentScreen.Height;
      // The setting-page display mode is forced to 1 before CahngeSettingStyle applies the style.
      aToWVM.SettingVM.HowToShowSetting = 1;
      AppManager.CahngeSettingStyle();
      _logger.Info(string.Format("setting view set {0};", aToWVM.SettingVM.HowToShowSetting));
      aToWVM.ViewSettings.SetNewScreen(AppManager.currentScreen.Width, h);
      // Hides the sound toggle when the Bluetooth player reports an unsupported system version, or
      // when the ShowSound test flag is off.
      if (!BluetoothPlayer.IsSystemVersionSupport() || !AppManager.Instance.MainViewModel.TestStatus.ShowSound)
        ckSound.Visibility = Visibility.Collapsed;
    }

    private void SystemEvents_DisplaySettingsChanged(object sender, EventArgs e)
    {
      _logger.Debug("SystemEvents_DisplaySettingsChanged " + AppManager.currentScreen + AppManager.currentScreen.ScreenWorkAreaWidth);

      // Waits 300 ms before refreshing the screen layout and reading the new DPI from the native
      // window handle. The DPI is divided by 96, so 144 DPI gives 1.5.
      DelayWorker.DelayInvoke(300, () =>
      {
        AppManager.currentScreen.RefreshLayout(this);
         
        var ndpi = WindowDPI.GetDpiForWindow(new System.Windows.Interop.WindowInteropHelper(this).Handle) / 96.0;

        _logger.Info(string.Format("分辨率变化 w:{0} h:{1} set_w:{2} set_h:{3} dpi:{4} _{5} old_dpi:{6}",
          AppManager.currentScreen.ScreenWorkAreaWidth, AppManager.currentScreen.ScreenWorkAreaHeight,
          AppManager.Instance.MainViewModel.SettingVM.WorkAreaWidth, AppManager.Instance.MainViewModel.SettingVM.WorkAreaHeight,
          CurrentDpiScale, ndpi, AppManager.Instance.MainViewModel.SettingVM.CurrentDPI));


        // 分辨率没有变化
        if (Math.Abs(AppManager.Instance.MainViewModel.SettingVM.WorkAreaWidth - AppManager.currentScreen.ScreenWorkAreaWidth) <= 0.5
            && Math.Abs(AppManager.Instance.MainViewModel.SettingVM.WorkAreaHeight - AppManager.currentScreen.ScreenWorkAreaHeight) <= 0.5
            && Math.Abs(AppManager.Instance.MainViewModel.SettingVM.CurrentDPI - CurrentDpiScale) <= 0.5
            && ndpi == AppManager.Instance.MainViewModel.SettingVM.CurrentDPI
            )
        {
          _logger.Info("分辨率没有发生变化");
          return;
        }

        // On a real change, the DPI update, the reconnect request, the new baseline in
        // InitSettings and the recomputed window size happen in that order, before any relayout.
        OnDPIChanged();
        AppManager.Instance.MainViewModel.SettingVM.IsReconnectRequest = true;

        InitSettings();

        CalcInitHeightAndWidth(1168, 436);
        // Relayout runs when the window isn't minimised or when a device is connected; otherwise
        // only the window size is recalculated.
        if (!AppManager.Instance.IsWindowsMin || AppManager.Instance.MainViewModel.IsConnect)
        {
          _logger.Debug("if connect ,relayout  ");
          AppManager.Instance.MainViewModel.ReLayoutDisire();
          AppManager.Instance.MainViewModel.ReLayoutCheck();
          _logger.Info(string.Format("sizechange;{0}", DateTime.Now.ToString("yyyy - MM - dd hh: mm:ss fff")));

          AppManager.Instance.KeyMapControl.Reload_file();

          // 大数据
          BigDataMethod.clickEvent("AW1123");
          PhonePluginWindow p = PhonePluginWindow.GetInstance();
          p.updatePopUp("", "", PhonePluginWindow.EmPopUpType.POPUP_changeResolution);
          p.PopShow(0);

        }

      

      });

      // The drag overlay is shown at once and hidden 400 ms later, on every display change,
      // independent of the delayed check above.
      AlwaysOnDisplay.GetInstance().DragMoveShow(true);
      DelayWorker.DelayInvoke(400, () => AlwaysOnDisplay.GetInstance().DragMoveShow(false));

    }

    private void userPreferenceChanged(object sender, EventArgs e)
    {
      _logger.Info("userPreferenceChanged " + AppManager.currentScreen + AppManager.currentScreen.Width);
      // After 500 ms, reruns the relayout and refreshes IsDeepThemes from the current Windows
      // theme.
      DelayWorker.DelayInvoke(500, () =>
      {

        AppManager.Instance.MainViewModel.ReLayoutDisire();
        AppManager.Instance.MainViewModel.ReLayoutCheck();
        AppManager.Instance.IsDeepThemes = EvritraBusiness.IsDeepWindowsTheme();
      });
    }

    double marginTop;
    /// <summary>
    /// 1 after a left press on the title bar, 3 when a move came too soon after dragmove_time, and
    /// 0 after DragMove returns. grid_Win_MouseMove only starts a drag in state 1.
    /// </summary>
    int dragmove_state;
    /// <summary>
    /// The minimum number of milliseconds since dragmove_time before a move may start a drag.
    /// </summary>
    int dragmove_TIME;

    /// <summary>
    /// Set on a title-bar press while connected, or on a title-bar mouse enter while not connected.
    /// </summary>
    DateTime dragmove_time = DateTime.MinValue;
    DateTime dragmove_finish = System.DateTime.MinValue;
    /// <summary>
    /// True while a delayed grid_SetHandCuror is pending, so that a too-early move can cancel it.
    /// </summary>
    bool dragmove_showinghand = false;

    Cursor hand_grab_Arrow = Cursors.Arrow;
    Cursor hand_grabbing;
    Cursor hand_grab;

    /// <summary>
    /// The window height is the work-area height minus marginTop above and below. The width scales
    /// targetW by work-area height over targetH, then adds the margin and, unless folded, the left
    /// frame. For example, a work area 1040 high with targetH 1168, targetW 436, HorizontalMargin
    /// 20, LeftFrame 60 and marginTop 10 gives a width of 1040/1168*436 ≈ 388.2 + 80 = 468.2 and a
    /// height of 1020.
    /// </summary>
    public void CalcInitHeightAndWidth(double targetH = 1168, double targetW = 436)
    {
            _logger.Info(string.Format("计算初始位置  {0} {1}  ", targetW, targetH));
            double width = (AppManager.currentScreen.WorkAreaHeight / targetH) * targetW
        + aToWVM.ViewSettings.HorizontalMargin
        + (AppManager.Instance.MainViewModel.IsFolding ? 0 : aToWVM.ViewSettings.LeftFrame);

            this.Height = AppManager.currentScreen.WorkAreaHeight - marginTop * 2.0;

            if (!aToWVM.TestStatus.CanDragWin)
            {
                // Puts the window's right edge on the screen's right edge; currentScreen.Left is
                // added for monitors that don't start at x = 0.
                this.Left = AppManager.currentScreen.Width - width + AppManager.currentScreen.Left;
                this.Top = AppManager.currentScreen.Top + marginTop;
            }
            else if (aToWVM.TestStatus.CanDragWin)
            {
                // With drag enabled, marginTop is also kept as a gap from the right edge.
                this.Left = AppManager.currentScreen.Width - width + AppManager.currentScreen.Left - marginTop;
                this.Top = AppManager.currentScreen.Top + marginTop;
            }

            _logger.Info("———————qa test log———————");
            _logger.Info(string.Format("AppManager.currentScreen.Height = {0}", AppManager.currentScreen.Height));
            _logger.Info(string.Format("AppManager.currentScreen.Top = {0}", AppManager.currentScreen.Top));
            _logger.Info(string.Format("AppManager.currentScreen.Left = {0}", AppManager.currentScreen.Left));
            _logger.Info(string.Format("AppManager.currentScreen.Width = {0}", AppManager.currentScreen.Width));
            _logger.Info(string.Format("dwidth = {0}", width));
            _logger.Info(string.Format("marginTop = {0}", marginTop));
            _logger.Info(string.Format("targetH = {0}", targetH));
            _logger.Info(string.Format("targetW = {0}", targetW));
            _logger.Info(string.Format("aToWVM.ViewSettings.HorizontalMargin = {0}", aToWVM.ViewSettings.HorizontalMargin));
            _logger.Info(string.Format("AppManager.Instance.MainViewModel.IsFolding = {0}; aToWVM.ViewSettings.LeftFrame= {1}", AppManager.Instance.MainViewModel.IsFolding, aToWVM.ViewSettings.LeftFrame));
            _logger.Info("———————qa test log———————");

            this.Width = width;

            _logger.Debug(string.Format("计算初始位置 init rect {0} / {1} {2} {3} {4}", AppManager.currentScreen, this.Left, this.Top, this.Width, this.Height));

            // If the main view is minimised, it is restored after the new size has been applied.
            if (AppManager.Instance.MainView != null && AppManager.Instance.MainView.WindowState == WindowState.Minimized)
                AppManager.Instance.MainViewModel.ShowOrHideMainWin(true);
        }

        public void SetBackground() {
      }




    #region win drag file

    /// <summary>
    /// Returns true as soon as any file is named like name_&lt;guid&gt;.download..., where the part
    /// between the last underscore and the last dot must parse as a 32-hex-digit "N" GUID. A file
    /// with no dot or no underscore makes the whole check return false at once, even if later files
    /// would match. When it returns true, Do_Drop_Data ignores the whole drop.
    /// </summary>
    bool IsDragDropFile(string[] files)
        {
      for (int i = 0, len = files.Length; i < len; i++)
      {
        string file = files[i];
        int s = file.LastIndexOf(".");
        int guid_s = file.LastIndexOf("_");
        if (s == -1 || guid_s == -1)
          return false;
        guid_s += 1;
        // If the underscore comes after the last dot, this length is negative and the file is
        // skipped.
        int guid_len = s - guid_s;
        if (guid_len < 0)
          continue;
        var guidstr = file.Substring(guid_s, guid_len);
        Guid guid;
        var isOK = Guid.TryParseExact(guidstr, "N", out guid);
        // StartsWith means any extension beginning with ".download" also matches.
        if (isOK && file.Substring(s).StartsWith(".download"))
        {
          _logger.Info("临时文件拖动到窗体，不发送");
          return true;
        }
      }
      return false;
    }

    /// <summary>
    /// Drag enter refuses to act without a selected end user, without a connection, or when the
    /// file manager failed to load, and also while settings are shown. An uninitialised drop mode
    /// becomes DropToPhone.
    /// </summary>
    private void Root_DragEnter(object sender, DragEventArgs e)
    {
      var isLoadFail = AppManager.Instance.FileManagerControl.IsLoadFail();
      _logger.Info($" Root_DragEnter > isLoadFail = {isLoadFail} {AppManager.Instance.DropMode}");
      if (AppManager.Instance.MainViewModel.SelectEndUser == null || !AppManager.Instance.MainViewModel.IsConnect || isLoadFail)
      {
        _logger.Info("no select enduser");
        return;
      }
      if (AppManager.Instance.MainViewModel.ShowSetting)
      {
        _logger.Info("Dragging is not allowed on settings UI");
        return;
      }

      if (AppManager.Instance.DropMode == EmDropMode.UnInit)
      {
        AppManager.Instance.DropMode = EmDropMode.DropToPhone;
      }
      if (AppManager.Instance.DropMode == EmDropMode.DropToPhone)
      {
        // Cancels a close scheduled by a recent DragLeave, so that moving back in within 100 ms
        // keeps the same hint window.
        DelayWorker.CancelInvoke(tip_phone_close);
        if (tfi_phone == null)
        {
          // The hint label depends on whether the file-transfer-each-other page is open.
          tfi_phone = new TransFileIcon(AppManager.Instance.MainViewModel.ShowFileTransEachOther ? "互传联盟" : "手机");
          tfi_phone.Topmost = true;
          tfi_phone.Show();
        }
      }
      else if (AppManager.Instance.DropMode == EmDropMode.DropToPc)
      {
        if (tfi_pc != null)
        {
          tfi_pc.Close();
          tfi_pc = null;
        }
      }
    }

    /// <summary>
    /// WPF also raises DragLeave when the pointer crosses between child elements. The hint is
    /// therefore closed at once only when MouseOnWindow says the cursor is really outside;
    /// otherwise tip_phone_close runs after 100 ms.
    /// </summary>
    private void Root_DragLeave(object sender, DragEventArgs e)
    {
      if (AppManager.Instance.MainViewModel.ShowSetting)
      {
        _logger.Info("Dragging is not allowed on settings UI");
        return;
      }

      _logger.Debug("Root_DragLeave");
      if (AppManager.Instance.DropMode == EmDropMode.DropToPhone)
      {
        // Cleared here and set again by Root_DragOver. tip_phone_close only closes the hint if no
        // DragOver arrived in between.
        mousedrag = false;

        if (tfi_phone != null)
        {
          if (!MouseOnWindow())
          {
            _logger.Debug("tfi_phone.Close() |MouseOnWindow");
            tfi_phone.Close();
            tfi_phone = null;
            return;
          }


          DelayWorker.DelayInvoke(100, tip_phone_close);
        }
      }
      else if (AppManager.Instance.DropMode == EmDropMode.DropToPc)
      {
        if (AppManager.Instance.IsDragFolder == false)
        {
          // Shows the PC hint 5 ms later, and only if the cursor has really left the window by
          // then (see tip_pc_show). Folder drags never show it.
          DelayWorker.DelayInvoke(5, tip_pc_show);
        }
      }
    }
    bool mousedrag = false;

    /// <summary>
    /// Treats the cursor as inside if WPF reports it over the root or over the phone hint window.
    /// Failing that, it compares the native cursor position with this window's corners mapped to
    /// screen coordinates; both are in screen pixels, so they compare directly.
    /// </summary>
    public bool MouseOnWindow()
    {
      if (this.root.IsMouseOver)
        return true;

      if (tfi_phone != null && tfi_phone.IsMouseOver)
        return true;
      System.Drawing.Point ptt;
      WndHelper.GetCursorPos(out ptt);
      Point lt = this.PointToScreen(new Point(0.0, 0.0));
      Point rb = this.PointToScreen(new Point(this.Width, this.Height));
      if (ptt.X >= lt.X && ptt.X <= rb.X && ptt.Y >= lt.Y && ptt.Y <= rb.Y)
        return true;

      _logger.Info(string.Format("窗体之外 {0} p1: {1} p2 {2}", ptt, lt, rb));
      return false;
    }
    /// <summary>
    /// Counts transfers that are still waiting (Init) or running (Trans).
    /// </summary>
    private int GetTransCount() {
      return AppManager.Instance.MainViewModel.TransferInfoList.Count(s =>
        s.TranState == EmTransState.Init || s.TranState == EmTransState.Trans);
    }

    /// <summary>
    /// Uses the same connection, load-failure and settings guards as Root_DragEnter before handing
    /// the dropped paths to Do_Drop_Data.
    /// </summary>
    private void Window_Drop(object sender, DragEventArgs e)
    {
      _logger.Debug("Window_Drop");
      var isLoadFail = AppManager.Instance.FileManagerControl.IsLoadFail();
      _logger.Info($" Window_Drop > isLoadFail = {isLoadFail}");
      if (AppManager.Instance.MainViewModel.SelectEndUser == null || !AppManager.Instance.MainViewModel.IsConnect || isLoadFail)
      {
        e.Effects = DragDropEffects.None;
        _logger.Info("devcie disconnect");
        return;
      }

      if (AppManager.Instance.MainViewModel.ShowSetting)
      {
        _logger.Info("Dragging is not allowed on settings UI");
        return;
      }
      // GetData returns null when the drop carries no file list; Do_Drop_Data treats null as zero
      // files.
      String[] files = (String[])e.Data.GetData(DataFormats.FileDrop);

      Do_Drop_Data(files);


    }

    /// <summary>
    /// Drag-enter counterpart for callers outside WPF drag events. Unlike Root_DragEnter, it skips
    /// the settings check, always uses the phone label, and in DropToPc mode also cancels a pending
    /// tip_pc_show.
    /// </summary>
    public void Do_Drag_Enter(string[] files)
    {
      _logger.Debug($"Do_Drag_Enter {AppManager.Instance.DropMode}");
      var isLoadFail = AppManager.Instance.FileManagerControl.IsLoadFail();
      _logger.Info($" Do_Drag_Enter > isLoadFail = {isLoadFail}");
      if (AppManager.Instance.MainViewModel.SelectEndUser == null || !AppManager.Instance.MainViewModel.IsConnect || isLoadFail)
      {
        _logger.Info("no select enduser");
        return;
      }

      if (AppManager.Instance.DropMode == EmDropMode.UnInit)
      {
        AppManager.Instance.DropMode = EmDropMode.DropToPhone;
      }
      if (AppManager.Instance.DropMode == EmDropMode.DropToPhone)
      {
        DelayWorker.CancelInvoke(tip_phone_close);
        if (tfi_phone == null)
        {
          tfi_phone = new TransFileIcon("手机");
          tfi_phone.Topmost = true;
          tfi_phone.Show();
        }
      }
      else if (AppManager.Instance.DropMode == EmDropMode.DropToPc)
      {
        DelayWorker.CancelInvoke(tip_pc_show);
        if (tfi_pc != null)
        {
          tfi_pc.Close();
          tfi_pc = null;
        }
      }
    }

    /// <summary>
    /// Runs 100 ms after a leave and closes the phone hint only if no DragOver has set mousedrag
    /// since then.
    /// </summary>
    void tip_phone_close()
    {
      if (mousedrag == false)
      {
        _logger.Info("tip_phone_close");
        tfi_phone?.Close();
        tfi_phone = null;
      }
    }

    /// <summary>
    /// Shows the PC hint only once the cursor is outside the window; tip_pc_show_other shows it
    /// with no position check.
    /// </summary>
    void tip_pc_show()
    {
      if (MouseOnWindow())
        return;
      {
        if (tfi_pc == null)
        {
          tfi_pc = new TransFileIcon("电脑");
          tfi_pc.Topmost = true;
          tfi_pc.Show();
        }
      }
    }


    public void tip_pc_show_other()
    {
      {
        if (tfi_pc == null)
        {
          tfi_pc = new TransFileIcon("电脑");
          tfi_pc.Topmost = true;
          tfi_pc.Show();
        }
      }
    }

    /// <summary>
    /// Same flow as Root_DragLeave, but with no settings check. In DropToPc mode it schedules
    /// tip_pc_show only when no PC hint exists yet, whatever IsDragFolder is.
    /// </summary>
    public void Do_Drag_Leave()
    {

      _logger.Debug($"Do_Drag_Leave {AppManager.Instance.DropMode}");
      if (AppManager.Instance.DropMode == EmDropMode.DropToPhone)
      {
        mousedrag = false;
        if (tfi_phone != null)
        {
          if (!MouseOnWindow())
          {
            tfi_phone.Close();
            tfi_phone = null;
            return;
          }

          DelayWorker.DelayInvoke(100, tip_phone_close);
        }
      }

      else if (AppManager.Instance.DropMode == EmDropMode.DropToPc)
      {
        if (tfi_pc == null)
        {
          DelayWorker.DelayInvoke(5, tip_pc_show);
        }
      }
    }
    /// <summary>
    /// The phone hint is closed first, so it never lingers after a drop, even when the drop is then
    /// ignored. A DropToPc drop is only logged and continues through the same checks.
    /// </summary>
    public void Do_Drop_Data(string[] files)
    {
      _logger.Debug($"Do_Drop_Data {AppManager.Instance.DropMode}");
      if (AppManager.Instance.DropMode == EmDropMode.DropToPc)
      {
        _logger.Info("drag to itself");
      }

      if (tfi_phone != null)
      {
        tfi_phone.Close();
        tfi_phone = null;
      }

      // While the file-manager or file-transfer-each-other page is open, those pages handle drops
      // themselves and this path does nothing.
      if (AppManager.Instance.MainViewModel.ShowFileManager)
      {
        _logger.Info("use FileManager DragLeave");
        return;
      }
      if (AppManager.Instance.MainViewModel.ShowFileTransEachOther)
      {
        _logger.Info("文件互传界面打开，拖拽功能互斥");
        return;
      }

      // Null and empty file lists fall through with no action. Temporary download files and a
      // missing end user each stop the drop before DropScreenToPhone is called.
      int filecount = files == null ? 0 : files.Length;
      if (files != null && filecount > 0)
      {
        if (IsDragDropFile(files))
          return;
        if (AppManager.Instance.MainViewModel.SelectEndUser == null)
        {
          _logger.Warn("拖拽时没有连接");
          return;
        }
        AppManager.Instance.FileManagerControl.DropScreenToPhone(files);
      }
    }
    #endregion

    /// <summary>
    /// Clearing the shared reference makes the next ShowMessageWindow build a new window instead of
    /// reusing the closed one.
    /// </summary>
    private void MessageWindow_Closed(object sender, EventArgs e) {

      AppManager.Instance.messageWindow = null;
    }

    /// <summary>
    /// Reuses the open message window if there is one, in which case OpenFile is set to false, or
    /// else builds one labelled for the PC or the phone side. The Closed handler is removed and
    /// re-added so it is attached once.
    /// </summary>
    public void ShowMessageWindow(EmEndType type,int count) {
      if (AppManager.Instance.messageWindow == null)
      {
        if (type == EmEndType.Pc)
        {
          AppManager.Instance.messageWindow = new MessageWindow("电脑",false);
        }
        else
        {
          AppManager.Instance.messageWindow = new MessageWindow("手机",false);
        }
       
        AppManager.Instance.messageWindow.Topmost = true;
        AppManager.Instance.messageWindow.Closed -= MessageWindow_Closed;
        AppManager.Instance.messageWindow.Closed += MessageWindow_Closed;
        AppManager.Instance.messageWindow.Topmost = false;
      }
      else
      {
        AppManager.Instance.messageWindow.OpenFile = false;
      }
      _logger.Info($" ShowMessageWindow  count  = {count}");
      // Counts add up while the window stays open; for example, calls with 3 and then 2 show 5.
      AppManager.Instance.messageWindow.FileCount += count;
      AppManager.Instance.messageWindow.SendBigData(type == EmEndType.Pc ? true : false);
      AppManager.Instance.MainViewModel.ToPC = type == EmEndType.Pc ? true : false;
      AppManager.Instance.messageWindow.Show();
      
    }

    private void ToopTip_Break_Show()
    {
    }

    private void Tbx_connectInfo_MouseEnter(object sender, System.Windows.Input.MouseEventArgs e)
    {
    }

    private void tbx_connectInfo_MouseLeftButtonDown(object sender, System.Windows.Input.MouseButtonEventArgs e)
    {
    }

    private void TbxAndPopup_MouseLeave(object sender, System.Windows.Input.MouseEventArgs e)
    {
    }

    private void popup_BreakLink_MouseLeftButtonDown(object sender, RoutedEventArgs e)
    {
    }

    private void pop_close() {
    }

    private void popup_BreakLink_LostFocus(object sender, RoutedEventArgs e)
    {
      // Closes the break-link popup 600 ms after focus is lost; popup_BreakLink_MouseMove cancels
      // this if the pointer is still over it.
      DelayWorker.DelayInvoke(600, pop_close);
    }

    private void popup_BreakLink_MouseMove(object sender, System.Windows.Input.MouseEventArgs e)
    {
      DelayWorker.CancelInvoke(pop_close);
    }

    /// <summary>
    /// Marking the event Handled with Effects None shows the no-drop cursor whenever a drop would
    /// be refused by Window_Drop's guards.
    /// </summary>
    private void Root_DragOver(object sender, DragEventArgs e)
    {
      if(AppManager.Instance.FileManagerControl.IsLoadFail() || AppManager.Instance.MainViewModel.ShowSetting || AppManager.Instance.MainViewModel.SelectEndUser == null || !AppManager.Instance.MainViewModel.IsConnect)
      {
        e.Effects = DragDropEffects.None;
        e.Handled = true;
        return;
      }


      if (AppManager.Instance.DropMode == EmDropMode.DropToPhone)
      {
        // Keeps a pending tip_phone_close from closing the hint, because the drag is still over
        // the window.
        mousedrag = true;
        if (aToWVM.SelectEndUser == null)
        {
          e.Effects = DragDropEffects.None;
          e.Handled = true;
        }
        String[] files = (String[])e.Data.GetData(DataFormats.FileDrop);
        // Directories can't be dropped onto the phone, so any directory in the list refuses the
        // whole drag.
        if (aToWVM.HasDirectory(files))
        {
          e.Effects = DragDropEffects.None;
          e.Handled = true;
        }
      }

    }

    private void Border_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
    {
      AppManager.Instance.MainViewModel.ShowTransFileControl();
    }

    /// <summary>
    /// The settings boxes are bound to ShowSetting; the view model then shows or leaves the page.
    /// </summary>
    private void Setting_Click(object sender, RoutedEventArgs e)
    {
      aToWVM.SettingClick();
    }

    /// <summary>
    /// The second-platform boxes are bound to IPhoneChecked; the view model then shows or leaves
    /// the page.
    /// </summary>
    private void IPhone_Click(object sender, RoutedEventArgs e)
    {
      aToWVM.IPhoneBtnClick();
    }

    /// <summary>
    /// Toggles the UI language on each click. The first click switches to en-us, since ret111
    /// starts false, and the next switches back to zh-cn.
    /// </summary>
    bool ret111=false;
    private void Button_Click_1(object sender, RoutedEventArgs e)
    {
      if (ret111)
        ZalreFen.Multilanguage.GlobalClass.ChangeLanguage("zh-cn");
      else
        ZalreFen.Multilanguage.GlobalClass.ChangeLanguage("en-us");

      ret111 = !ret111;
    }

    /// <summary>
    /// When the view is pinned topmost, the title bar shows a plain arrow and grid_Win_MouseMove
    /// won't drag. Otherwise it shows the grab cursor.
    /// </summary>
    private void grid_titlebar_MouseEnter(object sender, System.Windows.Input.MouseEventArgs e)
    {
      if (AppManager.Instance.MainViewModel.ViewTopMost)
      {
        grid_titlebar.Cursor = hand_grab_Arrow;
        leftBar.Cursor = hand_grab_Arrow;
        return;
      }
      grid_titlebar.Cursor = hand_grab;
      leftBar.Cursor = hand_grab;
      if (!AppManager.Instance.MainViewModel.IsConnect)
        dragmove_time = System.DateTime.Now;
    }
    private void grid_SetHandCuror()
    {
      grid_titlebar.Cursor = hand_grabbing;
      leftBar.Cursor = hand_grabbing;
    }
    private void grid_ResetHandCuror()
    {
      grid_titlebar.Cursor = hand_grab;
      leftBar.Cursor = hand_grab;
    }
    /// <summary>
    /// A press arms the drag by setting dragmove_state to 1. When connected, the grabbing cursor
    /// appears only after 150 ms, so a short click never shows it.
    /// </summary>
    private void grid_MouseLeftButtonDown(object sender, System.Windows.Input.MouseButtonEventArgs e)
    {
      _logger.Debug($"dragmove down {e.GetPosition(null)}");
      if (AppManager.Instance.MainViewModel.ViewTopMost)
        return;
      dragmove_state = 1;
      if (AppManager.Instance.MainViewModel.IsConnect)//在已连接的时候，有时候会发生mouse事件被跳过的情况（比如点击状态改变了，但是没有mouse释放事件)
      {
        dragmove_time = System.DateTime.Now;
        DelayWorker.DelayInvoke(150, grid_SetHandCuror);
        dragmove_showinghand = true;
      }
    }

    /// <summary>
    /// Restores the grab cursor and cancels a grabbing cursor that hasn't appeared yet;
    /// dragmove_state is left unchanged.
    /// </summary>
    private void grid_MouseLeftButtonUp(object sender, System.Windows.Input.MouseButtonEventArgs e)
    {
      if (AppManager.Instance.MainViewModel.ViewTopMost)
        return;

      grid_titlebar.Cursor = hand_grab;
      leftBar.Cursor = hand_grab;
      _logger.Debug($"dragmove up {e.GetPosition(null)}");
      DelayWorker.CancelInvoke(grid_SetHandCuror);
    }
    private void grid_Win_MouseMove(object sender, System.Windows.Input.MouseEventArgs e)
    {
      // 设置窗口置顶后，依然可以拖拽，所以这里做了出来
      if (AppManager.Instance.MainViewModel.ViewTopMost)
      {
        if (grid_titlebar.Cursor != hand_grab_Arrow)
          grid_titlebar.Cursor = hand_grab_Arrow;

        if (leftBar.Cursor != hand_grab_Arrow)
          leftBar.Cursor = hand_grab_Arrow;

        return;
      }

      // A move with no button held only keeps the grab cursor in place.
      if (e.LeftButton != MouseButtonState.Pressed)
      {
        if (grid_titlebar.Cursor != hand_grab)
          grid_titlebar.Cursor = hand_grab;

        if (leftBar.Cursor != hand_grab)
          leftBar.Cursor = hand_grab;

        return;
      }


      var span = (System.DateTime.Now - dragmove_time);
      // Only a move that follows a press in this window (state 1) may start a drag.
      if (dragmove_state != 1)
      {
        _logger.Warn($"dragmove move error state {dragmove_state}");
        return;
      }


      // A move too soon after dragmove_time sets state 3, so no drag happens until the next press
      // sets state 1 again. For example, with a 200 ms minimum, a move 120 ms after the press is
      // refused.
      if (span.TotalMilliseconds < dragmove_TIME)
      {
        dragmove_state = 3;
        _logger.Warn($"dragmove move too short  {span.TotalMilliseconds}");
        if (dragmove_showinghand == true)
        {
          DelayWorker.CancelInvoke(grid_SetHandCuror);
          dragmove_showinghand = false;
        }
        return;
      }

      // If the volume popup is open or hovered, this move only closes it and doesn't drag.
      if (popup_VolumeControl.IsOpen || popup_VolumeControl.IsMouseOver)
      {
        popup_VolumeControl.IsOpen=false ;
        return;
      }



      _logger.Debug($"dragmove move {e.LeftButton} {e.GetPosition(null)}");
      if (e.LeftButton == MouseButtonState.Pressed)
      {
        _logger.Info($"drag win-- -- {dragcnt++}");
        this.aToWVM.DebugPrintFullState();
        // Resizing is blocked while dragging and re-enabled after DragMove returns.
        this.ResizeMode = System.Windows.ResizeMode.NoResize;
        bool issdl = AppManager.Instance.IsScrcpyShowing();
        AppManager.Instance.IsDragging = true;
        bool show_blackground = false;
        show_blackground = AppManager.Instance.MainViewModel.IsShowBackground_Screenshots;

        if (issdl)
        {
          // The screenshot background is kept for the whole drag; it is put back to its earlier
          // value afterwards, but only if still connected.
          AppManager.Instance.MainViewModel.IsShowBackground_Screenshots = true;//为了在拖动窗口时，sdl窗口关闭，不会露出窗体背后的windows桌面
          // 在low版本的windows上mvvm绑定把前台sdlformui绑定移除不及时，所以提前处理下
          App.Current.Dispatcher.BeginInvoke(System.Windows.Threading.DispatcherPriority.Render, new System.Action(() =>
          {
            // Runs at Render priority; if the drag already ended by then, the SDL window isn't
            // hidden.
            if (AppManager.Instance.IsDragging)
            {
              AppManager.Instance.MainViewModel.Device_SDLHideOrShow(true, true);
            }
            else
              _logger.Warn("可能存在频繁点击拖拽");
          }));

        }
        grid_titlebar.Cursor = hand_grabbing;
        leftBar.Cursor = hand_grabbing;
        AlwaysOnDisplay.GetInstance().DragMoveShow(true);

        // Window.DragMove runs its own loop until the mouse button is released, so the lines after
        // it run only once the drag has finished.
        DragMove();
        AppManager.Instance.IsDragging = false;
        grid_titlebar.Cursor = hand_grab;
        leftBar.Cursor = hand_grab;
        dragmove_state = 0;
        dragmove_finish = System.DateTime.Now;
        this.ResizeMode = System.Windows.ResizeMode.CanResize;

        // 大数据
        BigDataMethod.clickEvent("AU4015", "state", AppManager.Instance.MainViewModel.IsHorizontalScreen.ToString());


        _logger.Debug($"布局CC l:{this.Left} t:{this.Top} w:{this.Width} h:{this.Height}");
        _logger.Info($"drag win== == {dragcnt--}");
        AlwaysOnDisplay.GetInstance().DragMoveShow(false);

        var winx = this.Left + this.Width;
        var dra = AppManager.currentScreen.Width + 20;
        // If the working area under the window's top-left corner differs in width from
        // currentScreen, the window is taken to be on another monitor and currentScreen is
        // replaced before relayout.
        System.Drawing.Rectangle r = System.Windows.Forms.Screen.GetWorkingArea(new System.Drawing.Point((int)Left, (int)Top));
        if (r.Width != AppManager.currentScreen.Width)
          AppManager.currentScreen = WpfScreen.GetScreenFrom(this);

        AppManager.Instance.MainViewModel.ReLayoutDisire();

        AppManager.Instance.MainViewModel.ReLayoutCheck();
        if (AppManager.Instance.MainViewModel.IsConnect)
          AppManager.Instance.MainViewModel.IsShowBackground_Screenshots = show_blackground;
      }
    }

    private void cbx_Fold_MouseMove(object sender, System.Windows.Input.MouseEventArgs e)
    {
      if (AppManager.Instance.IsDragging)
      {
        cbx_Fold.Cursor = hand_grab;
        return;
      }
      cbx_Fold.Cursor = Cursors.Hand;
    }
    /// <summary>
    /// Sends the desired phone rectangle to the SDL window unless a slide animation is running. It
    /// first copies the rectangle into the view model's Phone* properties so they match what is
    /// sent.
    /// </summary>
    public void RebuildSDL()
    {
      if (AppManager.Instance.IsLayoutChanging)
      {
        _logger.Info("RebuildSDL in animation.. ");
        return;
      }
      aToWVM.PhoneLeft = aToWVM.PhoneDesireRect_S.Left;
      aToWVM.PhoneTop = aToWVM.PhoneDesireRect_S.Top;
      aToWVM.PhoneWidth = aToWVM.PhoneDesireRect_S.Width;
      aToWVM.PhoneHeight = aToWVM.PhoneDesireRect_S.Height;
        _logger.Info(string.Format("重设尺寸Rebuild l:{0} t:{1} w:{2} h:{3}",
        aToWVM.PhoneLeft,
        aToWVM.PhoneTop,
        aToWVM.PhoneWidth,
        aToWVM.PhoneHeight));
      ReBuildSDL(aToWVM.PhoneLeft, aToWVM.PhoneTop, aToWVM.PhoneWidth, aToWVM.PhoneHeight);
    }




    private void Root_MouseMove(object sender, System.Windows.Input.MouseEventArgs e)
    {
    }

    #region 断开连接

    private void Grid_MouseLeftButtonDown(object sender, System.Windows.Input.MouseButtonEventArgs e)
    {
      App.Instance.DealBreakLink();
    }


    #endregion

    private int dragcnt = 0;

    private void btn_volume_add(object sender, RoutedEventArgs e)
    {
      // Both volume buttons send the same ASTKGetVol action through the main window handle; only
      // the "add" or "sub" argument differs.
      IntPtr mainWindowWdnHandle = ((HwndSource)PresentationSource.FromVisual(this)).Handle;
      var msg = "";
      WraperAPI.scr_do_action(mainWindowWdnHandle, (int)ANDROID_CALL_ACTION.ASTKGetVol, "add", ref msg);
      BigDataMethod.clickEvent("AU3005");
    }
    private void btn_volume_sub(object sender, RoutedEventArgs e)
    {
      IntPtr mainWindowWdnHandle = ((HwndSource)PresentationSource.FromVisual(this)).Handle;
      var msg = "";
      WraperAPI.scr_do_action(mainWindowWdnHandle, (int)ANDROID_CALL_ACTION.ASTKGetVol, "sub", ref msg);
      BigDataMethod.clickEvent("AU3006");
    }

    private void PhoneSwitchScreenOnOff_Click(object sender, RoutedEventArgs e)
    {
      BigDataMethod.clickEvent("AU3007");
      AppManager.Instance.PhoneSwitchScreenOnOff();
    }

    private void root_Deactivated(object sender, EventArgs e)
    {
      // Losing activation always closes the volume popup.
      if (AppManager.Instance.MainViewModel.ShowVolume)
      {
        AppManager.Instance.MainViewModel.ShowVolume = false;
      }
    }

    private void root_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
    {
      // A click anywhere in the window outside the popup closes it.
      if (!popup_VolumeControl.IsMouseOver && AppManager.Instance.MainViewModel.ShowVolume)
      {
        AppManager.Instance.MainViewModel.ShowVolume = false;
      }
    }

    private void VolumeControl_Click(object sender, RoutedEventArgs e)
    {
      if (AppManager.Instance.MainViewModel.ShowVolume)
      {
        this.CheckIsShowVolume(false);
        AppManager.Instance.MainViewModel.ShowVolume = false;
      }
      else
      {
        this.CheckIsShowVolume(true);
        AppManager.Instance.MainViewModel.ShowVolume = true; 
        // The popup opens to the left or right to follow the system menu-drop alignment.
        popup_VolumeControl.Placement = SystemParameters.MenuDropAlignment ? System.Windows.Controls.Primitives.PlacementMode.Left : System.Windows.Controls.Primitives.PlacementMode.Right;
      }

    }

    DispatcherTimer timerShowVolume;

    /// <summary>
    /// The timer is created on first use. Every second it closes the volume popup once neither the
    /// button nor the popup is hovered, and then stops itself.
    /// </summary>
    private void CheckIsShowVolume(bool isShow)
    {
      if (timerShowVolume == null)
      {
        timerShowVolume = new DispatcherTimer();
        timerShowVolume.Interval = TimeSpan.FromSeconds(1);
        timerShowVolume.Tick += (s, e) =>
        {
          if (!VolumeControl.IsMouseOver && !popup_VolumeControl.IsMouseOver && AppManager.Instance.MainViewModel.ShowVolume)
          {
            AppManager.Instance.MainViewModel.ShowVolume = false;
            timerShowVolume?.Stop();
          }
        };
      }
      if (isShow)
      {
        timerShowVolume?.Start();
      }
      else
      {
        timerShowVolume?.Stop();
      }
    }

    double leftwidth;
    /// <summary>
    /// leftwidth is the panel width in scaled units and is cached on the first click; leftw is the
    /// same width in layout units. For example, a column 60 wide at UILastScale 1.25 gives
    /// leftwidth 75 and leftw 60.
    /// </summary>
    private void button_Click(object sender, RoutedEventArgs e)
    {
      if (leftwidth == 0)
        leftwidth = icol1.Width.Value * UILastScale;
      var leftw = leftwidth / UILastScale;
      TranslateTransform t = sptitle.RenderTransform as TranslateTransform;
      // Collapsing sets the column to 0, moves the title by leftw, narrows the window by leftwidth
      // and moves it right by the same amount, so the right edge stays fixed. The two branches
      // differ only in the order of the Left and Width changes.
      if (t.X < 0)//收起状态
      {
        if (AppManager.Instance.IsScrcpyShowing())
        {
          icol1.Width = new GridLength(0, GridUnitType.Pixel);
          this.Left = this.Left + leftwidth;
          grid_titlebar1.Width = new GridLength(AppManager.Instance.MainViewModel.ViewSettings.TopFrame + 10);
          t.X = t.X + leftw;
          this.Width = this.Width - leftwidth;
        }
        else
        {
          icol1.Width = new GridLength(0, GridUnitType.Pixel);
          grid_titlebar1.Width = new GridLength(AppManager.Instance.MainViewModel.ViewSettings.TopFrame + 10);
          t.X = t.X + leftw;
          this.Width = this.Width - leftwidth;
          this.Left = this.Left + leftwidth;
        }

      }
      else//展开状态
      {
        // Expanding reverses this: the window grows left by leftwidth and the title returns to X =
        // -leftw.
        icol1.Width = new GridLength(leftw);
        grid_titlebar1.Width = new GridLength(10);
        this.Width = this.Width + leftwidth;
        Left -= leftwidth;
        t.X = -leftw;
      }
      AppManager.Instance.MainViewModel.IsFolding = t.X >= 0;

      // A zero delay still defers the relayout until after this handler, once the new Width and
      // Left are in place.
      DelayWorker.DelayInvoke(0, () =>
      {

        AppManager.Instance.MainViewModel.ReLayoutDisire();
        AppManager.Instance.MainViewModel.ReLayoutCheck();

      });

      AppManager.Instance.MainViewModel.FoldingToolTipText = t.X < 0 ? "收起" : "展开";

      BigDataMethod.showEvent(AppManager.Instance.MainViewModel.IsFolding ? "AU2012" : "AU2014");
      BigDataMethod.clickEvent(AppManager.Instance.MainViewModel.IsFolding ? "AU2013" : "AU2015");
    }


    /// <summary>
    /// While an animation holds Width or Left, plain assignments to them don't show; passing null
    /// releases both.
    /// </summary>
    private void Sbb_Completed(object sender, EventArgs e)
    {
      this.BeginAnimation(FrameworkElement.WidthProperty, null);
      this.BeginAnimation(LeftProperty, null);
    }

    /// <summary>显示自定义提示信息窗口</summary>
    /// <param name="text">要显示的提示信息</param>
    public void ShowToastUI(string text)
    {
      // The toast is shown only if one isn't already visible.
      var thinwin=ToastWindow.GetInstance();
      if (!thinwin.IsShow)
      {
        thinwin.updatePopUp(ToastWindow.EmToastPopUpType.POPUP_Toast);
        thinwin.PopShow(2000);
      }
    }

    private void ckF8_Checked(object sender, RoutedEventArgs e)
    {
      // Shortcut_Key_F8 is called only when KeyMapChecked doesn't already match the box, so a box
      // that was only brought in line with the state doesn't call it again.
      if (AppManager.Instance.IsEnableShortcutKey())
      {
        if (!AppManager.Instance.MainViewModel.KeyMapChecked)
        {
          _logger.Info("ckF8_Checked ");
          BigDataMethod.clickEvent("AU3009", "IsShow", "1");
          AppManager.Instance.Shortcut_Key_F8();
        }
      }
      else
      {
        // Where shortcut keys are unavailable, a toast is shown and OpenKeyMapUI is reset.
        ShowToastUI("桌面不支持");
        AppManager.Instance.MainViewModel.OpenKeyMapUI = false;
      }
    }

    private void ckF8_Unchecked(object sender, RoutedEventArgs e)
    {
      if (AppManager.Instance.IsEnableShortcutKey())
      {
        if (AppManager.Instance.MainViewModel.KeyMapChecked)
        {
          _logger.Info("ckIF8_Unchecked");
          AppManager.Instance.Shortcut_Key_F8();
          BigDataMethod.clickEvent("AU3009", "IsShow", "0");
        }
      }
    }

    private void ckIME_Checked(object sender, RoutedEventArgs e)
    {
      AppManager.Instance.MainViewModel.SetInputWinFocus((int)AppDefines.FocusExtraFlagsEx.InputWindow);
      BigDataMethod.clickEvent("AU3008", "IsOpen", "1");

    } 
    private void ckIME_Unchecked(object sender, RoutedEventArgs e)
    {
      // Unchecking hands input focus back and brings the phone window to the front.
      AppManager.Instance.MainViewModel.SetInputWinFocus((int)AppDefines.FocusExtraFlagsEx.pcmesksender);

      WindowsHelper.SetWindowToFront_PCM(AppManager.Instance.MainViewModel.PhoneHandle);

      BigDataMethod.clickEvent("AU3008", "IsOpen", "0");

    }


    /// Checkbox选中处理
    /// <param name="sender"></param>
    /// <param name="e"></param>
    private async void ckSound_Checked(object sender, RoutedEventArgs e)
    {

      // Opens the paired device only if it is disconnected. If no device is found, unchecking the
      // box here raises ckSound_Unchecked, which looks the device up again and finds nothing.
      BluePlayDevice ble = await BluetoothPlayer.QueryDeviceByName();
      if (ble != null)
      {
        if (ble.State == EmConnState.Disconnect)
        BluetoothPlayer.Instance.Open(ble.Id);
      }
      else
      {
        e.Handled = true;
        MessageBox.Show("您需要先将手机与PC进行配对");
        (sender as CheckBox).IsChecked = false;
      }
    }
    /// Checkbox取消选中处理
    /// <param name="sender"></param>
    /// <param name="e"></param>
    private async void ckSound_Unchecked(object sender, RoutedEventArgs e)
    {
      BluePlayDevice ble = await BluetoothPlayer.QueryDeviceByName();
      if (ble != null)
      {
        // Stops only a connected device.
        if (ble.State == EmConnState.Connected)
          BluetoothPlayer.Instance.Stop(ble.Id);
      }
      else
        e.Handled = true;
    }

    private void Button_Click_2(object sender, RoutedEventArgs e)
    {

    }

    /// <summary>
    /// Each time the window is activated while connected, the clipboard text is compared with the
    /// last text sent. Only a change triggers the ASTKSetClip action. Any exception, such as the
    /// clipboard being held by another process, is logged.
    /// </summary>
    private void root_Activated(object sender, EventArgs e)
    {
      try
      {
        if (AppManager.Instance.MainViewModel.IsConnect && AppManager.Instance.MainViewModel.SelectEndUser != null)
        {
          IDataObject iData = Clipboard.GetDataObject();
          string msg = "";
          if (iData.GetDataPresent(DataFormats.Text))
          {
            String str = (String)iData.GetData(DataFormats.Text);
            if (!lastText.Equals(str))
            {
              lastText = str;
              WraperAPI.scr_do_action(AppManager.Instance.MainViewHandle, (int)ANDROID_CALL_ACTION.ASTKSetClip, "ctrl_c", ref msg);
            }
          }
        }
      }
      catch (Exception err)
      {
        _logger.Error(err);
      }
    }

    /// <summary>
    /// Starts empty, so the first non-empty clipboard text seen while connected is always sent.
    /// </summary>
    string lastText = "";

    private void root_SizeChanged(object sender, SizeChangedEventArgs e)
    {
    }

    private void Root_LocationChanged(object sender, EventArgs e)
    {
    }

    /// <summary>
    /// Sends the ASTKGetPoint action with "set" through this window's handle.
    /// </summary>
    public void SetCursor() {
      var mainWindow = ((HwndSource)PresentationSource.FromVisual(this)).Handle;
      string msg = "";
      WraperAPI.scr_do_action(mainWindow, (int)ANDROID_CALL_ACTION.ASTKGetPoint, "set", ref msg);
    }
    private void HideCursor() {
      if (tfi_pc != null)
      {
        tfi_pc.Close();
        tfi_pc = null;
      }
      if (tfi_phone != null)
      {
        tfi_phone.Close();
        tfi_phone = null;
      }
    }
    /// <summary>
    /// Closes both drop hints now, and again after 500 ms to catch hints opened by delayed calls
    /// such as tip_pc_show that were still pending. Then it gives focus to the phone window if its
    /// handle is set.
    /// </summary>
    public void ReleaseCursor() {
      _logger.Info("ReleaseCursor start");
      HideCursor();

      DelayWorker.DelayInvoke(500, HideCursor);
      if(aToWVM.PhoneHandle!=IntPtr.Zero)
        WndHelper.SetFocus(aToWVM.PhoneHandle);


    }
    FilletView filletWin;
    /// <summary>
    /// Created once, sized to the current phone area; later calls only show it again.
    /// </summary>
    void AddFilletWin() {
      if (filletWin == null) {
        filletWin = new FilletView() { Height = aToWVM.PhoneHeight, Width = aToWVM.PhoneWidth, Top=aToWVM.ViewSettings.TopFrame, Left=this.Left+aToWVM.ViewSettings.LeftMargin };
      }
      filletWin.Show();
    }


    #region 刷新界面
    /// <summary>
    /// Computes the window rectangle (WndDesireRect) and the phone rectangle in screen pixels
    /// (PhoneDesireRect_S). The source size is _pW and _pH when both are positive. Otherwise it is
    /// the current phone size when that has the same orientation as PhoneDesireRect_S, and
    /// otherwise PhoneDesireRect_S itself. If neither size is positive, the method returns without
    /// changing anything.
    /// </summary>
    public void RelayoutCaleDesizeSize(int _pW, int _pH)
    {
      // Oct testcase18 android端m+关闭，菜单弹出
      if (popup_VolumeControl.IsOpen)
      {
        popup_VolumeControl.IsOpen = false;
      }

      double desiredPhoneHeight = 0;
      double desiredPhoneWidth = 0;
      _logger.Info(string.Format("RelayoutCaleDesizeSize w:{0} h:{1} {2}", _pW, _pH, aToWVM.PhoneDesireRect_S));

      if (_pW > 0 && _pH > 0)
      {
        desiredPhoneWidth = _pW;
        desiredPhoneHeight = _pH;
      }
      else
      {
        // > binds tighter than ^, so ret1 is true when the two rectangles differ in orientation,
        // one portrait and one landscape.
        bool ret1 = aToWVM.PhoneDesireRect_S.Height > aToWVM.PhoneDesireRect_S.Width ^ aToWVM.PhoneHeight > aToWVM.PhoneWidth;
        if (aToWVM.PhoneHeight > 0 && aToWVM.PhoneWidth > 0 && ret1==false)
        {
          desiredPhoneHeight = aToWVM.PhoneHeight;
          desiredPhoneWidth = aToWVM.PhoneWidth;
        }
        else if (aToWVM.PhoneDesireRect_S.Height > 0 && aToWVM.PhoneDesireRect_S.Width > 0)
        {
          desiredPhoneHeight = aToWVM.PhoneDesireRect_S.Height;
          desiredPhoneWidth = aToWVM.PhoneDesireRect_S.Width;
        }
      }
      if (desiredPhoneHeight <= 0 && desiredPhoneWidth <= 0)
      {
        desiredPhoneWidth = this.Width - this.marginTop * 2 - this.aToWVM.ViewSettings.HorizontalMargin;
                desiredPhoneHeight = this.Height - this.aToWVM.ViewSettings.TopFrame + this.aToWVM.ViewSettings.BottomFrame;
                return;
      }
      var winLocation = this.PointToScreen(new Point(0, 0));
      var pHeightRate1 = this.PointToScreen(new Point(100, 100));
      // Screen pixels per layout unit, measured across 100 units. For example, at 125% scaling the
      // two points are 125 pixels apart, giving 1.25.
      var pHeightRate = (pHeightRate1.Y - winLocation.Y) / 100.0;

      double pWHRate = 0.38;
      if (desiredPhoneHeight >= 0)
        pWHRate = desiredPhoneWidth / desiredPhoneHeight;




      // ret is true when the new size changes orientation compared with PhoneDesireRect_S, meaning
      // the phone rotated.
      bool ret = (aToWVM.PhoneDesireRect_S.Width > aToWVM.PhoneDesireRect_S.Height) ^ (desiredPhoneWidth > desiredPhoneHeight);
      double winRateW = UILastScale; 
      double actualWinDesirHeight = 460;
      // In this method, actualWinDesirHeight ends up as WndDesireRect.Width and
      // actualWinDesireWidth as WndDesireRect.Height. The defaults are kept only in the equal-size
      // branch that logs an error.
      double actualWinDesireWidth = 920;
      double phoneDesireWidth = 400;
      double phoneDesireHeight = 888;

      if (AppManager.Instance.DeviceConnWay == EmDeviceConnWay.IPhonebyLan)
      {
        phoneDesireHeight = desiredPhoneHeight / pHeightRate;
        phoneDesireWidth = desiredPhoneWidth / pHeightRate;
        actualWinDesirHeight = phoneDesireWidth + aToWVM.ViewSettings.HorizontalMargin
          + aToWVM.ViewSettings.RightFrame;
        actualWinDesireWidth = phoneDesireHeight + aToWVM.ViewSettings.TopFrame +
          aToWVM.ViewSettings.BottomMargin + aToWVM.ViewSettings.HorizontalMargin / 2.0;
      }
      else if (desiredPhoneHeight > desiredPhoneWidth)
      {
        // Portrait case. The window height is the work area minus the margins; the phone height
        // subtracts the scaled top frame plus either the bottom frame or half the margin; the
        // width follows pWHRate. For example, 1040 - 20 = 1020, minus (40 + 10) gives 970; at a
        // ratio of 0.45 that is 436.5, and adding a scaled 20 + 10 + 60 of frames gives a window
        // width of 526.5.
        actualWinDesireWidth = AppManager.currentScreen.WorkAreaHeight - this.marginTop * 2;
        _logger.Debug($"windowHeight -- {AppManager.currentScreen.WorkAreaHeight} - {this.marginTop * 2.0} = windowHeight");
     
        phoneDesireHeight = actualWinDesireWidth -
          (aToWVM.ViewSettings.TopFrame + (AppManager.Instance.UseTouchButton ?
          aToWVM.ViewSettings.BottomFrame : aToWVM.ViewSettings.HorizontalMargin / 2.0)) * winRateW;
        phoneDesireWidth = phoneDesireHeight * pWHRate;
        actualWinDesirHeight = phoneDesireWidth + (aToWVM.ViewSettings.HorizontalMargin +
          aToWVM.ViewSettings.RightFrame + (AppManager.Instance.MainViewModel.IsFolding ?
          0 : aToWVM.ViewSettings.LeftFrame)) * winRateW;
        AppManager.Instance.VideoPortraitPreChange(true);
      }
      else if (desiredPhoneHeight < desiredPhoneWidth)
      {
        // Landscape case. The window width is the smaller of the work-area height and the screen
        // width, minus the margins; the phone height follows from the ratio, and the frames are
        // added to get the window height. When folded, RightFrame is subtracted in place of
        // LeftFrame.
        actualWinDesirHeight = ((AppManager.currentScreen.WorkAreaHeight <
          AppManager.currentScreen.Width) ? AppManager.currentScreen.WorkAreaHeight :
          AppManager.currentScreen.Width) - this.marginTop * 2;
        phoneDesireWidth = actualWinDesirHeight - (aToWVM.ViewSettings.HorizontalMargin +
          aToWVM.ViewSettings.RightFrame + (AppManager.Instance.MainViewModel.IsFolding ?
          aToWVM.ViewSettings.RightFrame : aToWVM.ViewSettings.LeftFrame)) * winRateW;

        phoneDesireHeight = phoneDesireWidth / pWHRate;
        actualWinDesireWidth = phoneDesireHeight + (aToWVM.ViewSettings.TopFrame +
          aToWVM.ViewSettings.BottomFrame) * winRateW;
        AppManager.Instance.VideoPortraitPreChange(false);
      }
      else
      {
        _logger.Error("not supported pH = pW =0");
      }

      // Adding 0.49 before rounding makes most fractions round up. For example, 436.5 * 1.25 =
      // 545.625 becomes 546, and 970 * 1.25 = 1212.5 becomes 1213.
      aToWVM.PhoneDesireRect_S.Height = (int)Math.Round((phoneDesireHeight) * pHeightRate + 0.49);
      aToWVM.PhoneDesireRect_S.Width = (int)Math.Round((phoneDesireWidth) * pHeightRate + 0.49);
      aToWVM.WndDesireRect.Width = actualWinDesirHeight;
      aToWVM.WndDesireRect.Height = actualWinDesireWidth;

      // 当有横向变纵向的处理时，需要手势滑动的位置到底层cube的底部位置，一半能滑满；窗口向下移动的位置 是高度diff
      if (ret && this.Top + this.Height > actualWinDesireWidth)
      {
        this.Top = this.Top + this.Height - actualWinDesireWidth;
      }

      // wpf 窗口位置不变，需要从做位置计算到屏幕位置
      aToWVM.WndDesireRect.Top = this.Top;
      // The right edge stays where it is, so the window grows or shrinks to the left.
      aToWVM.WndDesireRect.Left = this.Left + this.Width - aToWVM.WndDesireRect.Width ;
      if (ret)
      {
        // 将sdl范围的最高点不移到屏幕外
        if (aToWVM.WndDesireRect.Top + aToWVM.WndDesireRect.Height>AppManager.currentScreen.WorkAreaHeight)
          aToWVM.WndDesireRect.Top =(int) (AppManager.currentScreen.WorkAreaHeight - aToWVM.WndDesireRect.Height);
      }

      // wpf 计算出手机部分的顶部位置， 在计算出相对屏幕的位置
      var phoneDesireT = aToWVM.WndDesireRect.Top +
        (aToWVM.ViewSettings.TopFrame) * winRateW;
      // The phone's top edge sits one scaled top frame below the window's top, converted to screen
      // pixels.
      aToWVM.PhoneDesireRect_S.Top = (int)Math.Round(phoneDesireT * pHeightRate);

      // wpf 计算出手机部分的左下角的位置，并计算出相对屏幕的位置
      var phoneDesireL = (aToWVM.WndDesireRect.Left
        + (aToWVM.ViewSettings.LeftMargin + (AppManager.Instance.MainViewModel.IsFolding ? 0 : aToWVM.ViewSettings.LeftFrame)) * winRateW);
      // Floor keeps the phone's left edge from rounding past the frame.
      aToWVM.PhoneDesireRect_S.Left = (int)Math.Floor(phoneDesireL * pHeightRate);

      GeneralTransform gt = rectWinShadowV.TransformToVisual(root);
      Point p1 = gt.Transform(new Point(0, 0));
      Point p2 = gt.Transform(new Point(rectWinShadowV.ActualWidth, rectWinShadowV.ActualHeight));
      var leftTop = this.PointToScreen(p1);
      var rightBottom = this.PointToScreen(p2);


      double realRate = AndroidStartScale / CurrentDpiScale;
      realRate = 1.0;
      aToWVM.PhoneDesireRect_S.Top = (int)(aToWVM.PhoneDesireRect_S.Top * realRate);
      aToWVM.PhoneDesireRect_S.Left = (int)(aToWVM.PhoneDesireRect_S.Left * realRate);
      aToWVM.PhoneDesireRect_S.Width = (int)(aToWVM.PhoneDesireRect_S.Width * realRate);
      aToWVM.PhoneDesireRect_S.Height = (int)(aToWVM.PhoneDesireRect_S.Height * realRate);
      _logger.Debug($"桌面(WPF) w:{AppManager.currentScreen.Width} h:{AppManager.currentScreen.Height} hw:{AppManager.currentScreen.WorkAreaHeight} start:{StartDpiScale} app_r:{CurrentDpiScale} uiScale:{UILastScale} changedpi:{realRate} curr_r:{CurrentDpiScale} sdl_r:{ AndroidStartScale}");
      _logger.Debug($"布局Cur l:{this.Left} t:{this.Top} w:{this.Width} h:{this.Height}");
      _logger.Debug($"布局WDesire l:{aToWVM.WndDesireRect.Left} t:{aToWVM.WndDesireRect.Top} w:{aToWVM.WndDesireRect.Width} h:{aToWVM.WndDesireRect.Height}");
      _logger.Debug($"布局PhoneD_S l:{aToWVM.PhoneDesireRect_S.Left} t:{aToWVM.PhoneDesireRect_S.Top} w:{aToWVM.PhoneDesireRect_S.Width} h:{aToWVM.PhoneDesireRect_S.Height}");

    }
    #endregion


    public void PhoneFreeParent()
    {
      // Passing IntPtr.Zero makes the phone window top-level again.
      WndHelper.SetParent_GWL(aToWVM.PhoneHandle, IntPtr.Zero);
    }

    public void PhoneSetParent()
    {
      PhoneSetParent(AppManager.Instance.MainViewModel.ViewTopMost);
    }

    /// <summary>
    /// Re-attaches the phone window after 50 ms, or 144 ms in FullScreenShowBounds layout. If the
    /// main view is minimised by then, the SDL window is hidden and left unattached.
    /// </summary>
    public void PhoneSetParent(bool topmost)
    {
      _logger.Info("设置绑定1" + topmost);

      var b = 50;
      if (AppManager.Instance.LayoutMode == EmLayoutMode.FullScreenShowBounds)
        b = 144;
      _logger.Info(string.Format("delay invoke  PhoneSetParent time:{0} topmost:{1}", b,topmost));
      DelayWorker.DelayInvoke(b, () =>
      {
        _logger.Info("设置绑定2 top:" + topmost);
        if (AppManager.Instance.MainView.WindowState == WindowState.Minimized)
        {
          AppManager.Instance.MainViewModel.Device_SDLHideOrShow(true,true);
          _logger.Info("when minimzie, do not bind, just hide sdl");
          return;
        }
        _logger.Info($"set wnd parent :curr page= {AppManager.Instance.MainViewModel.CurrentPage}");
        var mainWindow = ((HwndSource)PresentationSource.FromVisual(this)).Handle;

        // The phone window is detached before the topmost flags are set and then re-attached.
        WndHelper.SetParent_GWL(aToWVM.PhoneHandle, IntPtr.Zero);
        if (topmost)
        {
          WndHelper.SetTopMost(mainWindow);
          if (AppManager.Instance.MainViewModel.CurrentPage == EmBusinessPage.Scrcpy)
          {
            WndHelper.SetTopMost(aToWVM.PhoneHandle);
          }
        }
        WndHelper.SetParent_GWL(aToWVM.PhoneHandle, mainWindow);

        // android 要求当前父窗体然后设置成子窗体，顺序不能颠倒 其他窗体大小一样本来就竞争topmost，而且zp比较靠后也不能保证

        if (AppManager.Instance.MainViewModel.CurrentPage == EmBusinessPage.Scrcpy)
        {
          WindowsHelper.BringWindowToTop(aToWVM.PhoneHandle);
        }

      });
    }


    /// <summary>
    /// Sends a compact JSON object {"x":..,"y":..,"width":..,"height":..} with the ASTKResize
    /// action to the phone window.
    /// </summary>
    private void ReBuildSDL(int x, int y, int width, int height)
    {
      JObject obj = new JObject(
        new JProperty("x", x),
        new JProperty("y", y),
        new JProperty("width", width),
        new JProperty("height", height)
        );


      string setresizemsg = obj.ToString(Newtonsoft.Json.Formatting.None);

     
      var msg = "";
      WraperAPI.scr_do_action(aToWVM.PhoneHandle, (int)SDL_CALL_ACTION.ASTKResize, setresizemsg, ref msg);
    }


    /// <summary>
    /// 窗口位置变化事件
    /// </summary>
    /// <param name="sender"></param>
    /// <param name="e"></param>
    [Obsolete]
    private void Window_LocationChanged(object sender, EventArgs e)
    {

      // Keeps the phone window over its slot, at the point (LeftMargin, TopFrame) mapped to screen
      // pixels. Moves before load and during slide animations are ignored.
      if (!isloaded)
        return;

      if (AppManager.Instance.IsLayoutChanging)
        return;

      if (aToWVM.IsConnect) {
        Point origin = this.PointToScreen(new Point(aToWVM.ViewSettings.LeftMargin, aToWVM.ViewSettings.TopFrame));
        _logger.Info($"x={origin.X}; y={origin.Y}; -->movewindow");
        WraperAPI.MoveWindow(aToWVM.PhoneHandle, (int)origin.X, (int)origin.Y, aToWVM.PhoneWidth, aToWVM.PhoneHeight, true);
      }

    }

    /// <summary>
    /// FileInfo.Length throws FileNotFoundException for a path that doesn't exist, and the caller
    /// must expect that.
    /// </summary>
    private static void GetFileInfo(string path, ref string name, ref long size)
    {
      var fileInfo = new FileInfo(path);
      // 名称
      name = fileInfo.Name;
      // 文件大小
      size = fileInfo.Length;
    }


    public void ExpandAnimation(bool ishide = false)
    {
      // Topmost is forced on only while the animation starts; DoExpandAnimation returns at once,
      // so ViewTopMost is restored before the slide finishes.
      Topmost = true;
      DoExpandAnimation(ishide);
      Topmost = aToWVM.ViewTopMost;
    }
    /// <summary>
    /// Non-null while a slide is running. A second request in that time is ignored, and
    /// DoubleAnimation_Completed clears it.
    /// </summary>
    DoubleAnimationUsingKeyFrames doubleAnimation;
    void DoExpandAnimation(bool ishide)
    {
      _logger.Debug("Animation is start , DoAnimation " + ishide);
      double left = 0;
      double width = AppManager.currentScreen.Width;
      if (doubleAnimation != null) {
        _logger.Info("Animation is start , break this click");
        return;
      }

      if (ishide)
      {
        var orginLeft = this.Left;
        // Hiding slides the window until only 2 units remain on screen. For example, a screen at
        // Left 0 and 1920 wide gives a target Left of 1918. The top is reset to the margin 100 ms
        // later.
        left = width - 2 + AppManager.currentScreen.Left;
        AlwaysOnDisplay.GetInstance().ExpandAnimationShow(true);
        DelayWorker.DelayInvoke(100, () => {
          var scr = AppManager.currentScreen;
          this.Top = scr.Top + marginTop;
        });
      }
        
      else
      {
        var winWidth = this.Width;
        var winLeft = this.Left;
        _logger.Info($"Screen Width = {width}; WindowWidth = {winWidth}; WindowLeft = {winLeft}; doAnimation");
        // Showing slides the window's right edge back onto the screen edge. WndDesireRect.Left is
        // updated to match, so the next layout pass starts from that position.
        left = width - this.Width + AppManager.currentScreen.Left;
        AppManager.Instance.MainViewModel.WndDesireRect.Left = left;
        AlwaysOnDisplay.GetInstance().ExpandAnimationShow(false);
      }
      // Releases any previous animation on Left before the new one starts.
      root.BeginAnimation(Window.LeftProperty, null);
      doubleAnimation = new DoubleAnimationUsingKeyFrames();
      SplineDoubleKeyFrame a = new SplineDoubleKeyFrame();
      a = new SplineDoubleKeyFrame();
      // A single 0.3-second keyframe eased by keyspineQ carries Left from its current value to the
      // target.
      a.KeyTime = KeyTime.FromTimeSpan(TimeSpan.FromSeconds(0.3));
      a.Value = left;
      a.KeySpline = keyspineQ;
      doubleAnimation.KeyFrames.Add(a);

      doubleAnimation.Completed -= DoubleAnimation_Completed;
      doubleAnimation.Completed += DoubleAnimation_Completed;
      root.BeginAnimation(Window.LeftProperty, doubleAnimation);
      
      // Cleared again in DoubleAnimation_Completed.
      AppManager.Instance.IsLayoutChanging = true;
    }

    KeySpline keyspineQ = new KeySpline(0.52, 0.95, 0.86, 1);

    private void DoubleAnimation_Completed(object sender, EventArgs e)
    {

      _logger.Info("End doubleAnimation remove Window.LeftProperty, otherwise Left is invalid");

      // Once the animation is removed, Left falls back to its local value.
      root.BeginAnimation(Window.LeftProperty, null);
      doubleAnimation = null;
      AppManager.Instance.NeedRebuildSDL = true;
      // The target layout follows HideWindow: FullScreen when hidden, FullScreenShowBounds when
      // shown. IsLayoutChanging is cleared before the switch so that code gated on it runs again.
      var layoutmode = AppManager.Instance.MainViewModel.HideWindow == true ? EmLayoutMode.FullScreen : EmLayoutMode.FullScreenShowBounds;
      AppManager.Instance.IsLayoutChanging = false;
      AppManager.Instance.MainViewModel.EndAnimationSetWinState();
      AppManager.Instance.LayoutSwitch(layoutmode);

      if (layoutmode == EmLayoutMode.FullScreenShowBounds || layoutmode == EmLayoutMode.Horizontal)
        AppManager.Instance.MainViewModel.ReLayoutDisire();

      // Only the shown scrcpy page gets the extra layout check and a queued topmost refresh.
      if (layoutmode == EmLayoutMode.FullScreenShowBounds && AppManager.Instance.MainViewModel.CurrentPage == EmBusinessPage.Scrcpy)
      {
        AppManager.Instance.MainViewModel.ReLayoutCheck();
        ResetTopMost();
      }
    }
    
    void ResetTopMost()
    {
      // Queued on the dispatcher; it refreshes topmost only if the main view is still Topmost when
      // it runs.
      this.Dispatcher.BeginInvoke(new Action(() =>
      {

        if (AppManager.Instance.MainView.Topmost)
        {
          _logger.Debug("TopMostRefresh after animation");
          AppManager.Instance.TopMostRefresh();
        }

      }));

    }
    
    private void TimeScreen_Tick(object sender, EventArgs e)
    {
      CheckFullScreen();
    }

    private void CheckFullScreen()
    {
      // In FullScreen layout with the view pinned, the phone window is pulled back to the
      // foreground whenever something else takes focus.
      if (AppManager.Instance.LayoutMode == EmLayoutMode.FullScreen && AppManager.Instance.MainViewModel.ViewTopMost  && WindowsHelper.GetForegroundWindow() != AppManager.Instance.MainViewModel.PhoneHandle)
      {
        WindowsHelper.SetWindowToFront_PCM(AppManager.Instance.MainViewModel.PhoneHandle);
      }
      if (AppManager.Instance.IsLayoutChanging)
        return;

      // && binds tighter than ||, so this returns in FullScreen, in EdgeHide, or when the view
      // isn't pinned and the layout is FullScreenShowBounds or Horizontal.
      if (AppManager.Instance.LayoutMode == EmLayoutMode.FullScreen || ((!aToWVM.ViewTopMost)&&(AppManager.Instance.LayoutMode == EmLayoutMode.FullScreenShowBounds || AppManager.Instance.LayoutMode == EmLayoutMode.Horizontal) || AppManager.Instance.LayoutMode == EmLayoutMode.EdgeHide))
        return;


      try
      {
        var windowRect = new RECT();
        var screenRect = new RECT();

        WindowsHelper.GetWindowRect(WindowsHelper.GetDesktopWindow(), out screenRect);

        IntPtr window = WindowsHelper.GetForegroundWindow();
        WindowsHelper.GetWindowRect(window, out windowRect);

        // A window counts as full screen when its rectangle covers the whole desktop window
        // rectangle.
        bool CurrentFullScreen = windowRect.Top <= screenRect.Top
               && windowRect.Left <= screenRect.Left
               && windowRect.Right >= screenRect.Right
               && windowRect.Bottom >= screenRect.Bottom;

        // Acts only on a mismatch: a visible window with a full-screen foreground, or a hidden
        // window without one. Every other case returns.
        if (this.Visibility == Visibility.Visible)
        {

          if (!CurrentFullScreen)
          {
            return;
          }
        }
        else
        {
          if (CurrentFullScreen)
          {
            return;
          }
        }

        StringBuilder title = this.text;
        StringBuilder classname = this.text1;

        WindowsHelper.GetWindowText(window, title, 1024);
        WindowsHelper.GetClassName(window, classname, 1024);

        var t = title.ToString();
        var c = classname.ToString();
        bool IsDaskTop = false;
        // Foreground windows recognised as the desktop by title and class (an untitled WorkerW,
        // Progman titled "Program Manager", or the title "LVA") never count as full-screen apps.
        if ((t == "" && c == "WorkerW") ||
          (t == "Program Manager" && c == "Progman") ||
          t == "LVA")
          IsDaskTop = true;

        if ((windowRect.Top <= screenRect.Top
               && windowRect.Left <= screenRect.Left
               && windowRect.Right >= screenRect.Right
               && windowRect.Bottom >= screenRect.Bottom) && !IsDaskTop)
        {

          // Passes true to SwitchHideFromFullScreen for a full-screen non-desktop window, and
          // false otherwise.
          AppManager.Instance.SwitchHideFromFullScreen(true);
        }
        else
        {
          AppManager.Instance.SwitchHideFromFullScreen(false);
        }
      }
      catch (Exception ex)
      {
        _logger.Error(ex);
      }
    }

  }
}
