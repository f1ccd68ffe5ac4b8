using NLog;
using System;
using System.Runtime.InteropServices;

namespace PcToPhoneWindow.Common
{
    /// <summary>
    /// Process DPI awareness and the DPI of the system and of a window. Functions missing on
    /// older Windows (shcore on 7, GetDpiForWindow before 10 1607) fall back to the system DPI.
    /// </summary>
    public static class WindowDPI
    {
        private static Logger _logger = LogManager.GetCurrentClassLogger();
        private const int LOGPIXELSX = 88;

        [DllImport("shcore.dll")]
        private static extern int SetProcessDpiAwareness(PROCESS_DPI_AWARENESS value);

        [DllImport("shcore.dll")]
        private static extern int GetProcessDpiAwareness(IntPtr hprocess, out PROCESS_DPI_AWARENESS value);

        [DllImport("user32.dll", EntryPoint = "GetDpiForWindow")]
        private static extern uint GetDpiForWindowNative(IntPtr hwnd);

        [DllImport("user32.dll")]
        private static extern bool SetProcessDPIAware();

        [DllImport("user32.dll")]
        private static extern IntPtr GetDC(IntPtr hWnd);

        [DllImport("user32.dll")]
        private static extern int ReleaseDC(IntPtr hWnd, IntPtr hDC);

        [DllImport("gdi32.dll")]
        private static extern int GetDeviceCaps(IntPtr hdc, int nIndex);

        /// <summary>
        /// Makes the process per-monitor DPI aware; on Windows 7 it becomes system DPI aware.
        /// Has no effect once a window exists.
        /// </summary>
        public static void SetPerMonitorDPIAware()
        {
            try
            {
                SetProcessDpiAwareness(PROCESS_DPI_AWARENESS.PROCESS_PER_MONITOR_DPI_AWARE);
            }
            catch (Exception ex) when (ex is DllNotFoundException || ex is EntryPointNotFoundException)
            {
                _logger.Info($"SetProcessDpiAwareness unavailable: {ex.Message}");
                SetProcessDPIAware();
            }
        }

        public static PROCESS_DPI_AWARENESS GetPerMonitorDPIAware()
        {
            try
            {
                GetProcessDpiAwareness(IntPtr.Zero, out PROCESS_DPI_AWARENESS value);
                return value;
            }
            catch (Exception ex) when (ex is DllNotFoundException || ex is EntryPointNotFoundException)
            {
                return PROCESS_DPI_AWARENESS.PROCESS_SYSTEM_DPI_AWARE;
            }
        }

        /// <summary>
        /// DPI of the primary screen, 96 at 100 %.
        /// </summary>
        public static int GetSystemDPI()
        {
            IntPtr hdc = GetDC(IntPtr.Zero);
            try
            {
                int dpi = GetDeviceCaps(hdc, LOGPIXELSX);
                return dpi > 0 ? dpi : 96;
            }
            finally
            {
                ReleaseDC(IntPtr.Zero, hdc);
            }
        }

        /// <summary>
        /// DPI of the monitor the window is on (144 at 150 %).
        /// </summary>
        public static uint GetDpiForWindow(IntPtr hwnd)
        {
            try
            {
                uint dpi = GetDpiForWindowNative(hwnd);
                if (dpi > 0)
                {
                    return dpi;
                }
            }
            catch (EntryPointNotFoundException)
            {
            }
            return (uint)GetSystemDPI();
        }
    }
}
