/*
 * Base window class that scales its content to the width of the primary screen. Once the window
 * source exists, it hooks WM_DPICHANGED. On load, and after each DPI change it queues,
 * OnDPIChanged recomputes several scale factors and applies one of them as a LayoutTransform on
 * the root visual. The applied factor is the primary screen width over 1920, divided by the
 * composition target's device scale. The per-window DPI values are only stored for the read-only
 * properties and written to the log.
 */
using NLog;
using System;
using System.Windows;
using System.Windows.Interop;
using System.Windows.Media;
using System.Windows.Threading;

namespace PcToPhoneWindow.Common.DPI
{
    public class DPIWindow : Window
    {
        private static Logger _logger = LogManager.GetCurrentClassLogger();
        /// <summary>
        /// Compared with the raw wParam of WM_DPICHANGED, which packs the X DPI in its low word and
        /// the Y DPI in its high word.
        /// </summary>
        public int m_currentDPI;

        //输出当前分辨率尺寸
        private double m_lastScale = 0; 


        public DPIWindow()
        {
            // SourceInitialized fires before Loaded and is the first point where the HwndSource
            // needed for the message hook exists.
            this.Loaded += DPIWindow_Loaded;
            this.SourceInitialized += DPIWindow_SourceInitialized;
        }

        private double appDpiScale = 1; 
        //不区分大小 屏幕相应放大
        private double appDpiScaleByBase = 1;
        private double startBaseScale = 1;
        //1920宽度屏幕
        private double resolutionScale = 1;

        private double androidStartScale = 1; 
        public double AndroidStartScale
        {
            get { return androidStartScale; }
            set
            {
                androidStartScale = value;

            }
        }

        public double CurrentDpiScale
        {
            get
            {
                return appDpiScale;
            }
        }

        public double CurrentDpiScaleByBase
        {
            get
            {
                return appDpiScaleByBase;
            }
        }

        public double UILastScale
        {
            get
            {
                return m_lastScale;
            }
        }

        public double StartDpiScale
        {
            get
            {
                return startBaseScale;
            }

        }

        public double ResolutionScaleBy1920
        {
            get
            {
                return resolutionScale;
            }

        }

        private void DPIWindow_SourceInitialized(object sender, EventArgs e)
        {
            HwndSource source = (HwndSource)HwndSource.FromVisual(this);
            source.AddHook(new HwndSourceHook(HandleMessages));
        }

        double old_physical_width;
        double old_physical_height;

        private void DPIWindow_Loaded(object sender, RoutedEventArgs e)
        {
            old_physical_width = 460;
            old_physical_height = 964;
            this.OnDPIChanged();
        }

        private void setWinScale(double newscale)
        {
            // Index 0 is the window's single visual child, so the scale covers all content; as a
            // LayoutTransform it also changes the size that layout measures.
            var childVisual = this.GetVisualChild(0);

            // An existing ScaleTransform is updated in place; if no transform is set, or one of
            // another type, the as-cast gives null and a new ScaleTransform takes its place.
            var xform = childVisual.GetValue(LayoutTransformProperty) as ScaleTransform;
            if (xform == null)
            {
                xform = new ScaleTransform(newscale, newscale);
                childVisual.SetValue(LayoutTransformProperty, xform);
                return;
            }

            xform.ScaleX = newscale;
            xform.ScaleY = newscale;
        }
        
        private const int WM_DPICHANGED = 0x02E0;
        /// <summary>
        /// Returns IntPtr.Zero without setting handled, so WPF still processes every message
        /// itself.
        /// </summary>
        private IntPtr HandleMessages(IntPtr hwnd, int msg,
                IntPtr wParam, IntPtr lParam, ref bool handled)
        {
            if (msg == WM_DPICHANGED)
            {
                if (wParam.ToInt32() != m_currentDPI)
                {
                    Application.Current.Dispatcher.BeginInvoke(new Action( OnDPIChanged),
                            DispatcherPriority.ApplicationIdle);
                }
            }
            return IntPtr.Zero;
        }
        protected virtual void OnDPIChanged()
        {
            HwndSource source = (HwndSource)HwndSource.FromVisual(this);
            // M11 is device pixels per WPF unit, for example 1.5 at 144 DPI.
            startBaseScale = source.CompositionTarget.TransformToDevice.M11;
            double systemdpi = WindowDPI.GetSystemDPI();
            IntPtr handle = new WindowInteropHelper(this).Handle;
            double curui = WindowDPI.GetDpiForWindow(handle);
            appDpiScale = curui / 96.0;
            appDpiScaleByBase = appDpiScale / startBaseScale;
            double physicalWidth = System.Windows.Forms.Screen.PrimaryScreen.Bounds.Width;

            resolutionScale = (physicalWidth) / 1920;
            // Example: a primary screen 2560 wide gives resolutionScale 2560/1920 ≈ 1.333, and
            // with startBaseScale 1.5 the content is scaled by ≈ 0.889; a screen 1920 wide at
            // scale 1.0 gives 1.0.
            double finalscaleByBase = resolutionScale / startBaseScale;
            _logger.Debug($"分辨率[DPI]:screenwidth:{System.Windows.Forms.Screen.PrimaryScreen.Bounds.Width}  \n width:{Width}\n systemdpi:{systemdpi}\n startScale:{startBaseScale}\n appDpi:{curui}\n appCurScale:{appDpiScale}\n appTobase:{appDpiScaleByBase}\n ResScale:{resolutionScale}\n uiscale:{finalscaleByBase}");
            if (m_lastScale == finalscaleByBase) return; //没变

            m_lastScale = finalscaleByBase;
            this.setWinScale(m_lastScale);

            var neww = ActualWidth * startBaseScale;
            _logger.Info($"调整分辨率 {resolutionScale}/ {startBaseScale} = {finalscaleByBase} width:{Width} height:{Height} ow:{old_physical_width} oh:{old_physical_height} pp:{neww}");
        }
    }
}
