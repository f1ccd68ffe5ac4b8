using NLog;
using PcToPhoneWindow.Common;
using PcToPhoneWindow.View;
using System;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Interop;

namespace PcToPhoneWindow
{
    /// <summary>
    /// The program's hidden message window, titled "AToWWindow47". A second start of the program,
    /// the tray, the popups and the hot keys reach the running program through it: the App.AToW_*
    /// codes (PostMessage), a file path to send to another device (WM_COPYDATA) and WM_HOTKEY.
    /// Once it runs it lists the phones and, unless started for the tray, shows the main view.
    /// </summary>
    public class MainWindow : Window
    {
        private static Logger _logger = LogManager.GetCurrentClassLogger();
        public const string WindowTitle = "AToWWindow47";
        private const int WM_HOTKEY = 0x0312;

        /// <summary>Raised when asked to shut down ("shutdown" from a second start).</summary>
        public event Action APPShuwdownEvent;

        private readonly bool showwindow;

        public MainWindow(bool showwindow)
        {
            this.showwindow = showwindow;
            Title = WindowTitle;
            WindowStyle = WindowStyle.None;
            ResizeMode = ResizeMode.NoResize;
            ShowInTaskbar = false;
            ShowActivated = false;
            Width = 0;
            Height = 0;
            Left = -32000;
            Top = -32000;
            Loaded += MainWindow_Loaded;
        }

        protected override void OnSourceInitialized(EventArgs e)
        {
            base.OnSourceInitialized(e);
            HwndSource.FromHwnd(new WindowInteropHelper(this).Handle).AddHook(WndProc);
        }

        private void MainWindow_Loaded(object sender, RoutedEventArgs e)
        {
            Hide();
            AppManager.Instance.RefreshDevciesAsync();
            if (showwindow)
            {
                AppManager.Instance.MainViewShoworCreate();
            }
        }

        private IntPtr WndProc(IntPtr hwnd, int msg, IntPtr wParam, IntPtr lParam, ref bool handled)
        {
            switch (msg)
            {
                case App.AToW_SHOW_MESSAGE:
                    AppManager.Instance.MainViewShoworCreate();
                    handled = true;
                    break;
                case App.AToW_SHOW_SETTING:
                    AppManager.Instance.MainViewShowSetting();
                    handled = true;
                    break;
                case App.AToW_SHUT_DOWN:
                    _logger.Info("shutdown requested");
                    APPShuwdownEvent?.Invoke();
                    handled = true;
                    break;
                case App.AToW_SHOW_MENU:
                    WndHelper.GetCursorPos(out System.Drawing.Point cursor);
                    AppManager.Instance.MainViewModel.ShowTrayMenuAt(cursor);
                    handled = true;
                    break;
                case App.AToW_SHOW_TRAY:
                    _logger.Info("started for the tray while running");
                    handled = true;
                    break;
                case App.AToW_RESTART:
                    App.Instance?.APPRestart();
                    handled = true;
                    break;
                case App.AToW_InitShell:
                    App.Instance?.AddFileContextMenuItem();
                    handled = true;
                    break;
                case WraperAPI.WM_COPYDATA:
                    var data = (WraperAPI.CopyDataStruct)Marshal.PtrToStructure(lParam, typeof(WraperAPI.CopyDataStruct));
                    SendFileToOtherDevice(data.lpData);
                    handled = true;
                    return new IntPtr(1);
                case WM_HOTKEY:
                    HotKeyManger.GetInstance().OnHotKey(wParam.ToInt32());
                    handled = true;
                    break;
                default:
                    break;
            }
            return IntPtr.Zero;
        }

        /// <summary>
        /// A file chosen with the Explorer menu ("eachother &lt;file&gt;"): the device list
        /// opens with the file ready to send.
        /// </summary>
        private void SendFileToOtherDevice(string path)
        {
            _logger.Info($"each other: {path}");
            if (string.IsNullOrEmpty(path))
            {
                return;
            }
            FileTransEachOther window = FileTransEachOther.GetInstance();
            window.UpDataList(path);
            window.Show();
        }
    }
}
