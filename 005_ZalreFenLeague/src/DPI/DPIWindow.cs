/*
 * Scales the window's UI so its size follows the primary screen width relative to 1920 pixels,
 * divided by the DPI scale WPF applied when the window's source was created. SourceInitialized
 * shows the window and hooks its Win32 message loop; a WM_DPICHANGED whose wParam differs from
 * m_currentDPI queues OnDPIChanged at idle priority, and Loaded also calls it once. OnDPIChanged
 * recomputes the scales, exposes them through the read-only properties and sets a ScaleTransform
 * only when the UI scale changes.
 */
using System;
using System.Windows;
using System.Windows.Media;
using System.Windows.Interop;
using System.Windows.Threading;

namespace ZalreFen.League.DPI
{
    public class DPIWindow :Window
    {

        /// <summary>
        /// Starts at 0, so the first OnDPIChanged call with any nonzero scale applies the
        /// transform.
        /// </summary>
        private double m_lastScale = 0;
        public int m_currentDPI = 0;
        private double old_physical_width;
        private double old_physical_height;
        private double appDpiScale = 1;
        /// <summary>
        /// Window DPI scale relative to startBaseScale, e.g. 1.5 / 1.25 = 1.2 after moving from a
        /// 120 DPI screen to a 144 DPI one.
        /// </summary>
        private double appDpiScaleByBase = 1;
        private double startBaseScale = 1;
        private double resolutionScale = 1;
        private double androidStartScale = 1;
        private static NLog.Logger _logger = NLog.LogManager.GetCurrentClassLogger();
        
        private const int WM_DPICHANGED = 0x02E0; //Set when the effective dots per inch (dpi) for a window has changed. 
        
        public DPIWindow()
        {
            Loaded += DPIWindow_Loaded;
            SourceInitialized += DPIWindow_SourceInitialized;
        }

        public double AndroidStartScale
        {
            get { return androidStartScale; }
            set { androidStartScale  = value;}
        }

        public double CurrentDpiScale
        {
            get{return appDpiScale;}
        }

        public double CurrentDpiScaleByBase
        {
            get { return appDpiScaleByBase; }
        }

        public double UILastScale
        {
            get { return m_lastScale; }
        }

        public double StartDpiScale
        {
            get { return startBaseScale;}
        }

        public double ResolutionScaleBy1920   //等于屏幕宽度 / 1920 
        {
            get { return resolutionScale; }
        }
        
        void DPIWindow_SourceInitialized(object sender, EventArgs e)
        {
            Show();


            var helper = PresentationSource.FromVisual(this) as HwndSource;

            // The hook sees every message of this window's HWND; only WM_DPICHANGED is acted on.
            helper!.AddHook(HandleMessages);
        }

        void DPIWindow_Loaded(object? sender, RoutedEventArgs e)
        {
            // These fixed sizes are only written to the log in OnDPIChanged.
            old_physical_width = 460;
            old_physical_height = 964;
            OnDPIChanged();
        }

        void setWinScale( double newscale)
        {
            // The scale is set as a LayoutTransform on the first visual child, so layout measures
            // the content at the scaled size; an existing ScaleTransform is updated in place
            // instead of being replaced.
            var child = this.GetVisualChild(0);

            object? value = child.GetValue(FrameworkElement.LayoutTransformProperty);
            var st = value as ScaleTransform;
            if (st == null)
            {
                st = new ScaleTransform(newscale, newscale);
                child.SetValue(FrameworkElement.LayoutTransformProperty, st);
            }
            else
            {
                st.ScaleX = newscale;
                st.ScaleY = newscale;
            }

        }
        
        private IntPtr HandleMessages(IntPtr hwnd, int msg, IntPtr wParam, IntPtr lParam, ref bool handled)
        {
            switch (msg)
            {
                case WM_DPICHANGED:

                    if (wParam.ToInt32() != m_currentDPI)
                        _ = Application.Current.Dispatcher.BeginInvoke(new Action(OnDPIChanged), DispatcherPriority.ApplicationIdle);

                    break;

            }
            // handled is left false, so WPF and default processing still receive the message.
            return IntPtr.Zero;
        }

        protected virtual void OnDPIChanged()
        {
            var helper =(HwndSource) PresentationSource.FromVisual(this);

            // M11 is device pixels per DIP on the x axis, e.g. 1.25 at 120 DPI.
            startBaseScale = helper.CompositionTarget.TransformToDevice.M11;

            double systemdpi = WindowDPI.GetSystemDPI();

            nint addr = new WindowInteropHelper(this).Handle;
            double appdpi = WindowDPI.GetDpiForWindow(addr);                //应用程序DPI
            // 144 DPI gives 1.5; 96 DPI is 100 %.
            appDpiScale = appdpi / 96;

            appDpiScaleByBase  = appDpiScale / startBaseScale;


            // Uses the primary screen's width, not the width of the monitor that holds the window.
            double screenwidth = System.Windows.Forms.Screen.PrimaryScreen.Bounds.Width;
            resolutionScale = screenwidth / 1920;                                               //当前分辨率
            

            // Example: width 2560 gives resolutionScale 1.3333, and with startBaseScale 1.25 the
            // UI scale is 1.0667.
            double newScale = resolutionScale/ startBaseScale;                       //当前真实分辨率/初始系统DPI   （如果这时Android的scale为1，那么当前程序宽度约等于安卓宽度）


            _logger.Debug($"分辨率[DPI]:screenwidth:{System.Windows.Forms.Screen.PrimaryScreen.Bounds.Width}  \n width:{Width}\n systemdpi:{systemdpi}\n startScale:{startBaseScale}\n appDpi:{appdpi}\n appCurScale:{appDpiScale}\n appTobase:{appDpiScaleByBase}\n ResScale:{resolutionScale}\n uiscale:{newScale}");

            // Exact comparison: an unchanged scale skips both the transform update and the Info
            // log.
            if (m_lastScale == newScale) return;

            m_lastScale = newScale;


            setWinScale(newScale);
            // Width in device pixels, used only in the log.
            double pp = this.ActualWidth * startBaseScale;

            _logger.Info($"调整分辨率 {resolutionScale}/ {startBaseScale} = {newScale} width:{Width} height:{Height} ow:{old_physical_width} oh:{old_physical_height} pp:{pp}");
        }
    }
}
