/*
 * Wraps a Windows Forms screen so WPF code can read its size and position, scaling some values by
 * the system DPI. Init captures every value once from the Forms screen into fields, and
 * RefreshLayout calls Init again to re-point an existing instance at the screen a window now
 * occupies. The static members build new wrappers for the primary screen, for every screen, for
 * the screen holding a window's handle, or for the screen at a point.
 */
using System;
using System.Collections.Generic;
using System.Windows;
using WF = System.Windows.Forms;
using System.Windows.Interop;

namespace PcToPhoneWindow.Common
{
    public class WpfScreen
    {
        /// <summary>
        /// Width, height and workareaheight are pixel sizes divided by the DPI rate, while left,
        /// top and the four _bound fields keep raw pixel values.
        /// </summary>
        double width;
        double height;
        double workareaheight;
        double currentScreenDpi;
        double left;
        double top;
        double width_screen_bound;
        double width_workarea_bound;
        double height_screen_bound;
        double height_workarea_bound;
        WF.Screen screen;
        internal WpfScreen(WF.Screen screen)
        {
            Init(screen);
        }
        /// <summary>
        /// Init is the only method that writes the fields. For example, a GetSystemDPI of 144 gives
        /// a rate of 1.5, so a screen 2880 pixels wide reports Width 1920 while ScreenBoundWidth
        /// stays 2880.
        /// </summary>
        void Init(WF.Screen screen)
        {
            this.screen = screen;
            width_screen_bound = this.screen.Bounds.Width;
            height_screen_bound = this.screen.Bounds.Height;
            width_workarea_bound = this.screen.WorkingArea.Width;
            height_workarea_bound = this.screen.WorkingArea.Height;
            width = this.screen.Bounds.Width / GetStartWindowRate();
            height = this.screen.Bounds.Height / GetStartWindowRate();
            workareaheight = this.screen.WorkingArea.Height / GetStartWindowRate();
            left = this.screen.Bounds.X;
            top = this.screen.Bounds.Y;
        }
        public double Width
        {
            get
            {
                return width;
            }
        }
        public double Height
        {
            get
            {
                return height;
            }
        }

        public double WorkAreaHeight
        {
            get
            {
                return workareaheight;
            }
        }

        /// <summary>
        /// Unlike Width and Height, Left and Top are not divided by the DPI rate and stay in raw
        /// pixels.
        /// </summary>
        public double Left
        {
            get
            {
                return left;
            }
        }
        public double Top
        {
            get
            {
                return top;
            }
        }
        public double ScreenBoundHeight
        {
            get
            {
                return height_screen_bound;
            }
        }
        public double ScreenBoundWidth
        {
            get
            {
                return width_screen_bound;
            }
        }
        public double ScreenWorkAreaWidth
        {
            get
            {
                return width_workarea_bound;
            }
        }
        public double ScreenWorkAreaHeight
        {
            get
            {
                return height_workarea_bound;
            }
        }

        /// <summary>
        /// Each read builds a fresh wrapper, so it reflects the primary screen at that moment.
        /// </summary>
        public static WpfScreen Primary
        {
            get { return new WpfScreen(WF.Screen.PrimaryScreen); }
        }

        private double GetStartWindowRate()
        {
            return WindowDPI.GetSystemDPI() / 96.0;
        }

        /// <summary>
        /// DeviceBounds and WorkingArea are read from the stored Forms screen on each call, and
        /// they are not scaled.
        /// </summary>
        public Rect DeviceBounds
        {
            get { return this.GetRect(this.screen.Bounds); }
        }

        public Rect WorkingArea
        {
            get { return this.GetRect(this.screen.WorkingArea); }
        }

        private Rect GetRect(System.Drawing.Rectangle value)
        {
            return new Rect
            {
                X = value.X,
                Y = value.Y,
                Width = value.Width,
                Height = value.Height
            };
        }

        public bool IsPrimary
        {
            get { return this.screen.Primary; }
        }

        public String DeviceName
        {
            get { return this.screen.DeviceName; }
        }

        /// <summary>
        /// This is lazy, so a new wrapper for each screen is built only as the caller enumerates.
        /// </summary>
        public static IEnumerable<WpfScreen> AllScreens()
        {
            foreach (WF.Screen screen in WF.Screen.AllScreens)
            {
                yield return new WpfScreen(screen);
            }
        }

        public static WpfScreen GetScreenFrom(Window window)
        {
            WindowInteropHelper interopHelper = new WindowInteropHelper(window);
            WpfScreen screen = new WpfScreen(WF.Screen.FromHandle(interopHelper.Handle));
            return screen;
        }

        public static WpfScreen GetScreenFrom(System.Windows.Point point)
        {
            // Math.Round rounds halves to even by default, so 2.5 becomes 2 and 3.5 becomes 4.
            int x = (int)Math.Round(point.X);
            int y = (int)Math.Round(point.Y);

            var screen = new WpfScreen(WF.Screen.FromPoint(new System.Drawing.Point(x, y)));
            return screen;
        }

        /// <summary>
        /// Updates this instance in place for whichever screen the window is on now, for example
        /// after it has moved to another monitor.
        /// </summary>
        internal void RefreshLayout(Window window)
        {
            WindowInteropHelper interopHelper = new WindowInteropHelper(window);
            WF.Screen s = WF.Screen.FromHandle(interopHelper.Handle);
            Init(s);
        }

    }
}
