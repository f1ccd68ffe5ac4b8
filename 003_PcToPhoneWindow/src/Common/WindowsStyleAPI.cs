using System;
using System.Runtime.InteropServices;

namespace PcToPhoneWindow.Common
{
    /// <summary>
    /// Window style words (GWL_STYLE -16, GWL_EXSTYLE -20).
    /// </summary>
    public static class WindowsStyleAPI
    {
        [DllImport("user32.dll", EntryPoint = "GetWindowLong")]
        private static extern IntPtr GetWindowLong32(IntPtr hWnd, int nIndex);

        [DllImport("user32.dll", EntryPoint = "GetWindowLongPtr")]
        private static extern IntPtr GetWindowLongPtr64(IntPtr hWnd, int nIndex);

        public static IntPtr GetWindowLong(IntPtr hWnd, int nIndex)
        {
            return IntPtr.Size == 8 ? GetWindowLongPtr64(hWnd, nIndex) : GetWindowLong32(hWnd, nIndex);
        }
    }
}
