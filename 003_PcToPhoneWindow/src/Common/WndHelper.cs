using System;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Interop;

namespace PcToPhoneWindow.Common
{
    /// <summary>
    /// Win32 helpers for windows, the cursor, the process and the local ini file.
    /// </summary>
    public static class WndHelper
    {
        private const int GWL_HWNDPARENT = -8;
        private static readonly IntPtr HWND_TOPMOST = new IntPtr(-1);
        private const uint SWP_NOSIZE = 0x0001;
        private const uint SWP_NOMOVE = 0x0002;
        private const uint SWP_NOACTIVATE = 0x0010;

        [DllImport("kernel32.dll", SetLastError = true)]
        public static extern bool TerminateProcess(IntPtr hProcess, uint uExitCode);

        [DllImport("user32.dll")]
        public static extern bool GetCursorPos(out System.Drawing.Point lpPoint);

        [DllImport("user32.dll")]
        public static extern IntPtr SetFocus(IntPtr hWnd);

        [DllImport("user32.dll", EntryPoint = "SetWindowLong")]
        private static extern int SetWindowLong32(IntPtr hWnd, int nIndex, int dwNewLong);

        [DllImport("user32.dll", EntryPoint = "SetWindowLongPtr")]
        private static extern IntPtr SetWindowLongPtr64(IntPtr hWnd, int nIndex, IntPtr dwNewLong);

        [DllImport("user32.dll")]
        private static extern bool SetWindowPos(IntPtr hWnd, IntPtr hWndInsertAfter, int X, int Y, int cx, int cy, uint uFlags);

        /// <summary>
        /// Reads [section] key from an ini file. Returns false and leaves value as it was when the
        /// file or the key is missing or empty.
        /// </summary>
        public static bool LocalConfigTryGet(string key, ref string value, string iniPath, string section)
        {
            string read;
            if (!Communication.Common.EvritraBusiness.IniTryGet(iniPath, section, key, out read) || read.Length == 0)
            {
                return false;
            }
            value = read;
            return true;
        }

        /// <summary>
        /// Sets the owner of a top-level window (GWL_HWNDPARENT), so it stays above its owner and
        /// moves between z-orders with it. IntPtr.Zero detaches it.
        /// </summary>
        public static void SetParent_GWL(IntPtr child, IntPtr owner)
        {
            if (child == IntPtr.Zero)
            {
                return;
            }
            if (IntPtr.Size == 8)
            {
                SetWindowLongPtr64(child, GWL_HWNDPARENT, owner);
            }
            else
            {
                SetWindowLong32(child, GWL_HWNDPARENT, owner.ToInt32());
            }
        }

        public static void SetTopMost(IntPtr hWnd)
        {
            SetWindowPos(hWnd, HWND_TOPMOST, 0, 0, 0, 0, SWP_NOMOVE | SWP_NOSIZE | SWP_NOACTIVATE);
        }

        /// <summary>
        /// Undoes embedding into the desktop: the window gets no owner, so it is an ordinary
        /// top-level window again.
        /// </summary>
        public static void UnInsertToDesktop(Window window)
        {
            if (window == null)
            {
                return;
            }
            IntPtr handle = new WindowInteropHelper(window).Handle;
            if (handle == IntPtr.Zero)
            {
                return;
            }
            SetParent_GWL(handle, IntPtr.Zero);
        }
    }
}
