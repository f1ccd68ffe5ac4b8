/*
 * Shows a modal window owned by this process's foreground WPF window. GetForegroundWindow supplies
 * the handle, and HwndSource.FromHwnd maps it back to its root Window. The owner stays null when
 * the foreground window is not one of ours.
 */
using System;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Interop;

namespace Install
{
    class DialogHelper
    {
        [DllImport("user32.dll")]
        static extern IntPtr GetForegroundWindow();

        static Window GetWindowFromHwnd(IntPtr hwnd)
        {
            var source = HwndSource.FromHwnd(hwnd);
            return (Window)source?.RootVisual;
        }

        static Window GetTopWindow()
        {
            var fore = GetForegroundWindow();
            return GetWindowFromHwnd(fore);
        }

        public static bool ShowDialog(Window win)
        {
            win.Owner = GetTopWindow();
            win.ShowInTaskbar = false;
            return (bool)win.ShowDialog();
        }

    }
}
