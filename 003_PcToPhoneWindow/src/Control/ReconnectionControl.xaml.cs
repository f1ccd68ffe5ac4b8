/*
 * Reconnection countdown panel: while visible it plays a 200-frame image loop and counts Seconds
 * down from 61 once per second, retrying the connection at fixed points and giving up at zero.
 * Showing the control resets the counter and starts the timer and storyboard; hiding it stops both
 * and clears NewTryConnId. A successful retry records the communication layer's session id and
 * stops the countdown without reporting failure, while reaching zero or pressing close calls
 * ReconnectionClick(false). Each constructor call stores itself in the static Instance, so it
 * refers to the latest created control.
 */
namespace PcToPhoneWindow.Control
{
    using Communication;
    using Communication.Model;
    using NLog;
    using PcToPhoneWindow.Common;
    using System;
    using System.ComponentModel;
    using System.Windows;
    using System.Windows.Controls;
    using System.Windows.Media;
    using System.Windows.Media.Animation;
    using System.Windows.Media.Imaging;
    using System.Windows.Shapes;
    using System.Windows.Threading;

    /// <summary>
    /// ReconnectionControl.xaml 的交互逻辑
    /// </summary>
    public partial class ReconnectionControl : UserControl
    {
        private static Logger _logger = LogManager.GetCurrentClassLogger();

        public static ReconnectionControl Instance { get; set; }

        private DispatcherTimer timer;

        private Storyboard animationTrans;

        /// <summary>
        /// One single-frame animation per image, built once and then attached to the storyboard by
        /// CreateLoadingAnimation.
        /// </summary>
        private ObjectAnimationUsingKeyFrames[] SearchAnimationSource;

        /// <summary>
        /// Default 61 matches the reset value used on show and in StopReconnection.
        /// </summary>
        public static readonly DependencyProperty SecondsProperty = DependencyProperty.Register("Seconds", typeof(int), typeof(ReconnectionControl), new PropertyMetadata(61));

        /// <summary> 记录本次重连的 session id </summary>
        public string NewTryConnId = string.Empty;

        public ReconnectionControl()
        {
            this.InitializeComponent();

            // In the designer no timer, handlers, Instance or animation are set up.
            if (this.IsInDesignMode)
            {
                return;
            }

            this.timer = new DispatcherTimer();
            this.timer.Interval = TimeSpan.FromSeconds(1); ; //跟应用之间的连接状态监听时间为5s，为减少延迟，这里1s监听一次
            // Removing before adding keeps exactly one Tick subscription; the same pattern is used
            // for IsVisibleChanged below.
            this.timer.Tick -= this.Timer_Tick;
            this.timer.Tick += this.Timer_Tick;

            this.IsVisibleChanged -= this.ReconnectionControl_IsVisibleChanged;
            this.IsVisibleChanged += this.ReconnectionControl_IsVisibleChanged;

            Instance = this;

            // The storyboard animates the Fill of the element named reconnection.
            this.CreateLoadingAnimation(reconnection);
        }

        /// <summary>
        /// 定义在设计视图模式
        /// </summary>
        private bool IsInDesignMode
        {
            get
            {
                return (bool)DesignerProperties.IsInDesignModeProperty.GetMetadata(typeof(DependencyObject)).DefaultValue;
            }
        }

        private void GetAnimation()
        {
            if (SearchAnimationSource == null)
            {
                SearchAnimationSource = new ObjectAnimationUsingKeyFrames[200];
            }

            for (int i = 0; i < 200; i++)
            {
                // {0:000} pads the index to three digits, e.g. 7 gives Reconnection_007.png.
                string imgUrl = "pack://application:,,,/Images/Reconnection/Reconnection_" + string.Format("{0:000}", i) + ".png";
                ObjectAnimationUsingKeyFrames oa = new ObjectAnimationUsingKeyFrames();
                ImageBrush brush = new ImageBrush();
                BitmapImage image = new BitmapImage(new Uri(imgUrl));
                brush.ImageSource = image;
                DiscreteObjectKeyFrame objectKeyFrame = new DiscreteObjectKeyFrame();
                // Frame i appears at i × 40 ms, so the 200 frames span 0 to 7960 ms before the
                // storyboard repeats.
                objectKeyFrame.KeyTime = KeyTime.FromTimeSpan(TimeSpan.FromMilliseconds(i * 40));
                objectKeyFrame.Value = brush;
                oa.KeyFrames.Add(objectKeyFrame);
                SearchAnimationSource[i] = oa;
            }
        }

        private void CreateLoadingAnimation(UIElement control)
        {
            if (SearchAnimationSource == null)
            {
                GetAnimation();
            }

            if (animationTrans == null)
            {
                animationTrans = new Storyboard();
            }

            foreach (ObjectAnimationUsingKeyFrames oa in SearchAnimationSource)
            {
                Storyboard.SetTargetProperty(oa, new PropertyPath("(Rectangle.Fill)"));
                Storyboard.SetTarget(oa, control);
                animationTrans.Children.Add(oa);
            }

            // Forever keeps the loop running until hiding the control stops it.
            animationTrans.RepeatBehavior = RepeatBehavior.Forever;
        }

        public int Seconds
        {
            get
            {
                return (int)GetValue(SecondsProperty);
            }
            set
            {
                SetValue(SecondsProperty, value);
            }
        }

        private void ReconnectionControl_IsVisibleChanged(object sender, DependencyPropertyChangedEventArgs e)
        {
            if (this.Visibility == Visibility.Visible)
            {
                _logger.Info("reconn page-show");

                // Reset before the timer starts, so each showing counts from 61 again.
                this.Seconds = 61;

                this.animationTrans?.Begin();
                this.timer.Start();
            }
            else
            {
                _logger.Info("reconn page-hide");
                this.timer.Stop();
                this.animationTrans?.Stop();

                this.NewTryConnId = string.Empty;
            }
        }

        private void Timer_Tick(object sender, EventArgs e)
        {
            this.Seconds--;

            int maxWaitConnSec = 57; // 最大等待监听间隔
            if (AppManager.Instance.MainViewModel.SelectEndUser != null && 
                AppManager.Instance.MainViewModel.SelectEndUser.WifiWay == EmWifiWay.P2P)
            {
                maxWaitConnSec = 57; // 等待N Seconds，如果一直没有数据，那么就再次监听
            }

            _logger.Info(string.Format("Seconds={0}", Seconds));
            // Seconds starts at 61, so the ticks leaving 60, 59 and 58 return here; the first tick
            // that can act leaves 57.
            if (this.Seconds > maxWaitConnSec)
            {
                return;
            }

            // At zero the countdown stops and the failure path ReconnectionClick(false) runs.
            if (this.Seconds <= 0)
            {
                this.StopReconnection();
                return;
            }

            // 最后n秒尝试下连接，有个坑是快速重启app时，导致手机连上了，但是电脑端弹出无法连接到手机时间命令
            if (this.Seconds % 10 == 7)
            {
                if (AppManager.Instance.MainViewModel.ReconnectionClick(true))
                {
                    // The session id is kept until the control is hidden, when the hide branch
                    // clears it.
                    NewTryConnId = CommunicationLayer.Instance.SessionId;
                    _logger.Info("to reconnection and end reconnection thread");
                    this.StopReconnection(true);
                }
            }
        }

        /// <summary>
        /// IsStop true means the retry succeeded, so the failure call is skipped; both paths reset
        /// Seconds to 61 and stop the timer but leave the storyboard and visibility as they are.
        /// </summary>
        private void StopReconnection(bool IsStop = false)
        {
            _logger.Debug(string.Format("StopReconnection {0}", IsStop));
            this.Seconds = 61;
            this.timer.Stop();
            if (!IsStop)
            {
                AppManager.Instance.MainViewModel.ReconnectionClick(false);
            }
        }

        private void Btn_Close_Click(object sender, RoutedEventArgs e)
        {
            // Closing is handled like a timeout and reports failure through
            // ReconnectionClick(false).
            this.StopReconnection(false);
        }
    }
}
