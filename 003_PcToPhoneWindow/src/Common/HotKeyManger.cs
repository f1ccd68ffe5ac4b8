using NLog;
using PcToPhoneWindow.ViewModel;
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using System.Windows.Forms;

namespace PcToPhoneWindow.Common
{
    /// <summary>
    /// System-wide shortcut keys, registered on the message window's handle. The message window
    /// hands each WM_HOTKEY to OnHotKey, which runs the action bound to the key's id.
    /// </summary>
    public class HotKeyManger
    {
        private static Logger _logger = LogManager.GetCurrentClassLogger();
        private static HotKeyManger _instance;

        [DllImport("user32.dll", SetLastError = true)]
        private static extern bool RegisterHotKey(IntPtr hWnd, int id, uint fsModifiers, uint vk);

        [DllImport("user32.dll", SetLastError = true)]
        private static extern bool UnregisterHotKey(IntPtr hWnd, int id);

        /// <summary>Ctrl+~ and Shift+Enter: show the device tips and the main window.</summary>
        public int MessageID { get; } = 0x2001;
        /// <summary>Ctrl+W: shrink the main window.</summary>
        public int messageIDShrank { get; } = 0x2002;
        /// <summary>Ctrl+K: check for phones again.</summary>
        public int messageIDCheck { get; } = 0x2003;
        /// <summary>F8: key map on/off.</summary>
        public int messageIDShowKemMap { get; } = 0x2004;
        /// <summary>F10: settings.</summary>
        public int messageIDShowSetting { get; } = 0x2005;
        /// <summary>Ctrl+|: input window (IME) on/off.</summary>
        public int messageIDSwitchIME { get; } = 0x2006;

        /// <summary>Window that receives WM_HOTKEY.</summary>
        public IntPtr handle { get; set; }

        public event HotKeyClick ShowDeviceTips;

        private readonly HashSet<int> registered = new HashSet<int>();

        private HotKeyManger()
        {
        }

        public static HotKeyManger GetInstance()
        {
            if (_instance == null)
            {
                _instance = new HotKeyManger();
            }
            return _instance;
        }

        /// <summary>
        /// Registers key+modifiers under id. The same id may carry several keys; all of them
        /// raise that id.
        /// </summary>
        public bool RegistShortCutKey(int id, Keys key, KeyModifiers modifiers)
        {
            bool ok = RegisterHotKey(handle, id, (uint)modifiers, (uint)(key & Keys.KeyCode));
            if (ok)
            {
                registered.Add(id);
            }
            else
            {
                _logger.Warn($"RegisterHotKey {modifiers}+{key} failed: {Marshal.GetLastWin32Error()}");
            }
            return ok;
        }

        /// <summary>
        /// Unregisters every key registered here. An id with two keys is unregistered once per key.
        /// </summary>
        public void RemoveShortCutKey()
        {
            foreach (int id in registered)
            {
                while (UnregisterHotKey(handle, id))
                {
                }
            }
            registered.Clear();
        }

        /// <summary>
        /// Runs the action of the hot key with this id (WM_HOTKEY's wParam).
        /// </summary>
        public void OnHotKey(int id)
        {
            _logger.Info($"hot key {id:X}");
            AToWViewModel vm = AppManager.Instance.MainViewModel;
            if (id == MessageID)
            {
                ShowDeviceTips?.Invoke();
            }
            else if (id == messageIDShrank)
            {
                if (AppManager.Instance.MainView != null)
                {
                    vm.ShowOrHideMainWin(false);
                }
            }
            else if (id == messageIDCheck)
            {
                AppManager.Instance.MainViewShoworCreate();
                if (!vm.IsConnect)
                {
                    vm.LoginVM.RetestCheckClick();
                }
            }
            else if (id == messageIDShowKemMap)
            {
                AppManager.Instance.Shortcut_Key_F8();
            }
            else if (id == messageIDShowSetting)
            {
                AppManager.Instance.MainViewShowSetting();
            }
            else if (id == messageIDSwitchIME)
            {
                if (AppManager.Instance.IsScrcpyShowing())
                {
                    vm.OpenIME = !vm.OpenIME;
                    vm.SetInputWinFocus((int)(vm.OpenIME ? AppDefines.FocusExtraFlagsEx.InputWindow : AppDefines.FocusExtraFlagsEx.pcmesksender));
                }
            }
        }
    }
}
