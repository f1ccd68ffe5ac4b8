using System;
using System.Runtime.InteropServices;

namespace ZalreFen.League
{
	/// <summary>
	/// Values match the Win32 constants of the same names. Don't renumber.
	/// </summary>
	public enum MONITOR_DPI_TYPE
	{
		MDT_EFFECTIVE_DPI = 0,
		MDT_ANGULAR_DPI = 1,
		MDT_RAW_DPI = 2
	}
	//进程 DPI Awareness 设置：
	public enum PROCESS_DPI_AWARENESS
	{
		PROCESS_DPI_UNAWARE = 0,
		PROCESS_SYSTEM_DPI_AWARE = 1,
		PROCESS_PER_MONITOR_DPI_AWARE = 2
	}
	/// <summary>
	/// DPI of the screen and of a window, as Windows reports them (96 is 100 %).
	/// </summary>
	internal static class WindowDPI
	{
		private const int LOGPIXELSX = 88;

		[DllImport("user32.dll")]
		public static extern uint GetDpiForWindow(IntPtr hwnd);

		[DllImport("user32.dll")]
		private static extern IntPtr GetDC(IntPtr hwnd);

		[DllImport("user32.dll")]
		private static extern int ReleaseDC(IntPtr hwnd, IntPtr hdc);

		[DllImport("gdi32.dll")]
		private static extern int GetDeviceCaps(IntPtr hdc, int index);

		/// <summary>
		/// Horizontal DPI of the whole screen.
		/// </summary>
		public static double GetSystemDPI()
		{
			IntPtr hdc = GetDC(IntPtr.Zero);
			try
			{
				return GetDeviceCaps(hdc, LOGPIXELSX);
			}
			finally
			{
				ReleaseDC(IntPtr.Zero, hdc);
			}
		}
	}
}
