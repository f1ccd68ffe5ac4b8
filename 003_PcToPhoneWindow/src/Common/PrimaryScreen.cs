using PcToPhoneWindow.Common;

namespace ZalreFen.Common
{
    /// <summary>
    /// Scale of the primary screen: physical pixels per WPF unit (1.5 at 144 DPI).
    /// </summary>
    public static class PrimaryScreen
    {
        public static double GetDpiRate()
        {
            return WindowDPI.GetSystemDPI() / 96.0;
        }
    }
}
