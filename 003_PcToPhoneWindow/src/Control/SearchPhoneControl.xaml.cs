/*
 * Search-in-progress panel that plays a 50-frame image loop while visible and, once it has stayed
 * visible for 20 seconds, sets the login view model's ShowSearchControl to false. Visibility
 * changes drive everything: becoming visible lazily builds the storyboard, creates a 20-second
 * timer if none exists, starts both and calls MainViewModel.StopTimeout; becoming hidden stops and
 * discards the timer and pauses the animation. The frame array is built once in the constructor
 * and attached to the storyboard on first show.
 */
namespace PcToPhoneWindow.Control
{
    using NLog;
    using PcToPhoneWindow.Common;
    using System;
    using System.ComponentModel;
    using System.Windows;
    using System.Windows.Controls;
    using System.Windows.Media;
    using System.Windows.Media.Animation;
    using System.Windows.Media.Imaging;
    using System.Windows.Threading;

    /// <summary>
    /// SearchPhoneControl.xaml 的交互逻辑
    /// </summary>
    public partial class SearchPhoneControl : UserControl
    {
        private static Logger _logger = LogManager.GetCurrentClassLogger();

        private DispatcherTimer timer;

        private ObjectAnimationUsingKeyFrames[] SearchAnimationSource;

        private Storyboard animationTrans;

        public SearchPhoneControl()
        {
            this.InitializeComponent();

            // In the designer no frames are loaded and no visibility handler is attached.
            if (this.IsInDesignMode)
            {
                return;
            }

            this.GetAnimation();
            this.IsVisibleChanged += this.SearchPhoneControl_IsVisibleChanged;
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
                SearchAnimationSource = new ObjectAnimationUsingKeyFrames[50];
            }

            for (int i = 0; i < 50; i++)
            {
                // {0:00} pads to two digits, e.g. 5 gives search_05.png; frame i appears at i × 40
                // ms, so the loop covers 0 to 1960 ms.
                string imgUrl = "pack://application:,,,/Images/Search/search_" + string.Format("{0:00}", i) + ".png";
                ObjectAnimationUsingKeyFrames oa = new ObjectAnimationUsingKeyFrames();
                ImageBrush brush = new ImageBrush();
                BitmapImage image = new BitmapImage(new Uri(imgUrl));
                brush.ImageSource = image;
                DiscreteObjectKeyFrame objectKeyFrame = new DiscreteObjectKeyFrame();
                objectKeyFrame.KeyTime = KeyTime.FromTimeSpan(TimeSpan.FromMilliseconds(i * 40));
                objectKeyFrame.Value = brush;
                oa.KeyFrames.Add(objectKeyFrame);
                SearchAnimationSource[i] = oa;
            }
        }

        /// <summary>
        /// Create BeginLoading storyboard
        /// </summary>
        /// <param name="keyFramesArray">keyFramesArray</param>
        /// <param name="control">UIElement control</param>
        /// <param name="storyboard">Storyboard storyboard</param>
        private void CreateLoadingAnimation(ObjectAnimationUsingKeyFrames[] keyFramesArray, UIElement control, Storyboard storyboard)
        {
            // Any null argument leaves the storyboard without children, so nothing animates.
            if (storyboard == null || keyFramesArray == null || control == null)
            {
                return;
            }

            foreach (ObjectAnimationUsingKeyFrames oa in keyFramesArray)
            {
                Storyboard.SetTargetProperty(oa, new PropertyPath("(Rectangle.Fill)"));
                Storyboard.SetTarget(oa, control);
                storyboard.Children.Add(oa);
            }

            storyboard.RepeatBehavior = RepeatBehavior.Forever;
        }

        private void SearchPhoneControl_IsVisibleChanged(object sender, DependencyPropertyChangedEventArgs e)
        {
            // e.NewValue is the new IsVisible value as a boxed bool.
            if ((bool)e.NewValue)
            {
                // Built only on first show; later shows reuse the same storyboard.
                if (this.animationTrans == null)
                {
                    this.animationTrans = new Storyboard();
                    this.CreateLoadingAnimation(SearchAnimationSource, this.search, this.animationTrans);
                }

                // The timer is set to null on hide and on expiry, so each showing normally gets a
                // fresh 20-second timer with its own Tick subscription.
                if (this.timer == null)
                {
                    this.timer = new DispatcherTimer();
                    this.timer.Tick += this.Timer_Tick;
                    this.timer.Interval = TimeSpan.FromSeconds(20);
                }

                this.animationTrans.Begin();
                this.timer.Start();


                _logger.Info("start search phone to monitor 20 seconds; show search window, to stop timeout and visibaly the bluetooth list");
                AppManager.Instance.MainViewModel.StopTimeout();
            }
            else
            {
                // When the timer has already fired and been discarded, this branch is skipped,
                // including the Pause.
                if (this.timer != null)
                {
                    this.timer.Stop();
                    this.timer = null;
                    // Pause keeps the storyboard's clocks; the next show calls Begin, which starts
                    // it from the beginning.
                    this.animationTrans?.Pause();

                    _logger.Info("stop search phone to monitor 20 seconds");
                }
            }
        }

        private void Timer_Tick(object sender, EventArgs e)
        {
            // The visibility check makes a tick that arrives after the control was hidden do
            // nothing.
            if (this.Visibility == Visibility.Visible)
            {
                AppManager.Instance.MainViewModel.LoginVM.ShowSearchControl = false;

                // The timer is discarded after its first expiry, so the 20-second limit fires once
                // per showing.
                this.timer?.Stop();
                this.timer = null;
            }
        }
    }
}
