using System;
using System.Runtime.InteropServices;
using System.Text;

namespace PcToPhoneWindow.Common
{
    /// <summary>
    /// Win32 helpers for the foreground window, window rectangles and the mouse speed.
    /// </summary>
    public static class WindowsHelper
    {
        private const uint SPI_GETMOUSESPEED = 0x0070;
        private const uint SPI_SETMOUSESPEED = 0x0071;
        private const uint SPIF_UPDATEINIFILE = 0x01;
        private const uint SPIF_SENDCHANGE = 0x02;
        private const int SW_RESTORE = 9;

        [DllImport("user32.dll", EntryPoint = "SystemParametersInfo", SetLastError = true)]
        private static extern bool SystemParametersInfoGet(uint uiAction, uint uiParam, ref int pvParam, uint fWinIni);

        [DllImport("user32.dll", EntryPoint = "SystemParametersInfo", SetLastError = true)]
        private static extern bool SystemParametersInfoSet(uint uiAction, uint uiParam, IntPtr pvParam, uint fWinIni);

        [DllImport("user32.dll")]
        public static extern bool BringWindowToTop(IntPtr hWnd);

        [DllImport("user32.dll")]
        public static extern IntPtr GetForegroundWindow();

        [DllImport("user32.dll")]
        public static extern IntPtr GetDesktopWindow();

        [DllImport("user32.dll")]
        public static extern bool GetWindowRect(IntPtr hWnd, out RECT lpRect);

        [DllImport("user32.dll", CharSet = CharSet.Unicode)]
        public static extern int GetWindowText(IntPtr hWnd, StringBuilder lpString, int nMaxCount);

        [DllImport("user32.dll", CharSet = CharSet.Unicode)]
        public static extern int GetClassName(IntPtr hWnd, StringBuilder lpClassName, int nMaxCount);

        [DllImport("user32.dll")]
        private static extern bool SetForegroundWindow(IntPtr hWnd);

        [DllImport("user32.dll")]
        private static extern bool IsIconic(IntPtr hWnd);

        [DllImport("user32.dll")]
        private static extern bool ShowWindow(IntPtr hWnd, int nCmdShow);

        [DllImport("user32.dll")]
        private static extern bool MoveWindow(IntPtr hWnd, int X, int Y, int nWidth, int nHeight, bool bRepaint);

        /// <summary>
        /// The system mouse speed, 1 (slowest) to 20; 10 is the Windows default.
        /// </summary>
        public static int GetMouseSpeed()
        {
            int speed = 10;
            SystemParametersInfoGet(SPI_GETMOUSESPEED, 0, ref speed, 0);
            return speed;
        }

        public static bool SetMouseSpeed(int speed)
        {
            return SystemParametersInfoSet(SPI_SETMOUSESPEED, 0, new IntPtr(speed), SPIF_UPDATEINIFILE | SPIF_SENDCHANGE);
        }

        /// <summary>
        /// Restores the window when it is minimized and makes it the foreground window.
        /// </summary>
        public static void SetWindowToFront_PCM(IntPtr hWnd)
        {
            if (hWnd == IntPtr.Zero)
            {
                return;
            }
            if (IsIconic(hWnd))
            {
                ShowWindow(hWnd, SW_RESTORE);
            }
            BringWindowToTop(hWnd);
            SetForegroundWindow(hWnd);
        }

        /// <summary>
        /// Moves the window's top-left corner to (x, y), keeping its size.
        /// </summary>
        public static bool MoveWindow(IntPtr hWnd, int x, int y)
        {
            if (!GetWindowRect(hWnd, out RECT rect))
            {
                return false;
            }
            int width = (int)rect.Right - (int)rect.Left;
            int height = (int)rect.Bottom - (int)rect.Top;
            return MoveWindow(hWnd, x, y, width, height, true);
        }
    }
}
