/*
 * Small window that follows the mouse cursor while it is open: a 5 ms DispatcherTimer recentres it
 * on the cursor on every tick until the window closes. The constructor argument picks the content.
 * One fixed value widens the window to 267 and shows the eachOther panel. Any other non-empty
 * value is looked up through GlobalClass.GetString and shown as Direction with the usb panel. A
 * null or empty argument leaves Direction at its registered default.
 */
using PcToPhoneWindow.Common;
using System;
using System.Text;
using System.Windows;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Threading;

namespace PcToPhoneWindow.View
{
    public partial class TransFileIcon : Window
    {
        private DispatcherTimer _timer;
        private AToWView mw;
        public TransFileIcon(string _direction)
        {

            InitializeComponent();
            // Removing the handler before adding it keeps exactly one subscription of
            // TransFileIcon_Closed.
            this.Closed -= TransFileIcon_Closed;
            this.Closed += TransFileIcon_Closed;
            // mw is still null at this point, so this call returns at once; the call after mw is
            // assigned does the first real placement.
            SetCurrentWindow();
            _timer = new DispatcherTimer();
            _timer.Interval = TimeSpan.FromMilliseconds(5);
            _timer.Tick += _timer_Tick;
            _timer.Start();
            mw = AppManager.Instance.MainView;

            SetCurrentWindow();
            if (!String.IsNullOrEmpty(_direction))
            {
                if (_direction == "互传联盟")
                {
                    this.Width = 267;
                    eachOther.Visibility = Visibility.Visible;
                    usb.Visibility = Visibility.Hidden;
                    // Returning here skips the lookup, so Direction keeps its default metadata
                    // value for this case.
                    return;
                }
                var transValue = ZalreFen.Multilanguage.GlobalClass.GetString(_direction);
                Direction = transValue;
                eachOther.Visibility = Visibility.Hidden;
                usb.Visibility = Visibility.Visible;
                
            }
        }


        public string Direction
        {
            get { return (string)GetValue(DirectionProperty); }
            set { SetValue(DirectionProperty, value); }
        }

        // Using a DependencyProperty as the backing store for Direction.  This enables animation, styling, binding, etc...
        public static readonly DependencyProperty DirectionProperty =
            DependencyProperty.Register("Direction", typeof(string), typeof(TransFileIcon), new PropertyMetadata("手机"));



        private void _timer_Tick(object sender, EventArgs e)
        {
            SetCurrentWindow();
        }
        private void SetCurrentWindow()
        {
            if (mw == null) return;
            System.Drawing.Point p;
            WndHelper.GetCursorPos(out p);
            // PointFromScreen gives the cursor relative to the main view, and adding the view's
            // Left and Top turns it into window-position units. For example, a cursor at view
            // point (400, 250) with the view at (100, 50) gives (500, 300), and a 267-wide window
            // then gets Left 366.5.
            Point p1 = mw.PointFromScreen(new Point(p.X, p.Y));
            double left = p1.X + mw.Left;
            double top = p1.Y + mw.Top;

            if (this.Left == left && this.Top == top) return;

            this.Left = left - this.Width / 2;
            this.Top = top - this.Height / 2;
            return;
        }

        private void TransFileIcon_Closed(object sender, EventArgs e)
        {
            if (this._timer != null)
            {
                // Stopping and releasing the timer ends the 5 ms repositioning once the window is
                // gone.
                this._timer.Stop();
                this._timer = null;
            }
        }




        private void Window_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            DragMove();
        }
    }
}
