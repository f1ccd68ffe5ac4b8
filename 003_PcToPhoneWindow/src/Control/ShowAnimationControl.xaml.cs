/*
 * Plays a one-shot 41-frame animation when the main view model raises VMHotKeyClick, then calls
 * Device_SDLHideOrShow(false, true) and clears ClickHotKey. The Loaded handler attaches the
 * hot-key handler, and doAnimation blocks overlapping runs until Storyboard_Completed clears it.
 * The storyboard is created on the first hot key and has no repeat behavior, so its Completed
 * event fires after the last frame. SetFirstFrame removes the animation from the rectangle's Fill
 * and puts frame 0 back, both before a run starts and after it ends.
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
    using System.Windows.Shapes;

    /// <summary>
    /// ShowAnimationControl.xaml 的交互逻辑
    /// </summary>
    public partial class ShowAnimationControl : UserControl
    {
        private static Logger _logger = LogManager.GetCurrentClassLogger();

        private Storyboard storyboard;

        /// <summary>
        /// True from the start of a run until Completed; hot-key clicks in between are ignored.
        /// </summary>
        private bool doAnimation = false;

        private ObjectAnimationUsingKeyFrames[] AToWAnimationSource;

        public ShowAnimationControl()
        {
            this.InitializeComponent();
            this.Loaded += ShowAnimationControl_Loaded;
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

        private void ShowAnimationControl_Loaded(object sender, RoutedEventArgs e)
        {
            // In the designer the view model is not touched.
            if (this.IsInDesignMode)
            {
                return;
            }

            // 如果热键触发空闲界面
            AppManager.Instance.MainViewModel.VMHotKeyClick -= MainViewModel_VMHotKeyClick;
            // Paired with the removal just above, so repeated Loaded events leave one
            // subscription.
            AppManager.Instance.MainViewModel.VMHotKeyClick += MainViewModel_VMHotKeyClick;
        }

        public void MainViewModel_VMHotKeyClick()
        {
            if (this.doAnimation)
            {
                return;
            }

            this.doAnimation = true;

            // 实现图片文件播放
            this.GetAnimation();
            // Clears any leftover animation on Fill and shows frame 0 before the storyboard
            // begins.
            this.SetFirstFrame();
            // Only the first run creates the storyboard; later runs replay it with Begin.
            if (this.storyboard == null)
            {
                this.storyboard = new Storyboard();
                this.CreateLoadingAnimation(AToWAnimationSource, this.showAnimation, this.storyboard);
            }

            this.storyboard.Begin();
        }

        private void GetAnimation()
        {
            if (AToWAnimationSource == null)
            {
                AToWAnimationSource = new ObjectAnimationUsingKeyFrames[41];
            }

            for (int i = 0; i < 41; i++)
            {
                // {0:000} pads the index to three digits, e.g. 40 gives _040.png.
                string imgUrl = "pack://application:,,,/Images/FlashScreen/lenone One_" + string.Format("{0:000}", i) + ".png";
                ObjectAnimationUsingKeyFrames oa = new ObjectAnimationUsingKeyFrames();
                ImageBrush brush = new ImageBrush();
                BitmapImage image = new BitmapImage(new Uri(imgUrl));
                brush.ImageSource = image;
                DiscreteObjectKeyFrame objectKeyFrame = new DiscreteObjectKeyFrame();

                // Timing trace: frame 0 at 0 ms; frames 1 to 39 at 500 + 33·i ms (frame 1 at 533,
                // frame 39 at 1787); frame 40 at 500 + 1320 + 1000 = 2820 ms, so frame 39 stays on
                // screen about a second longer than the others.
                int delayTime = i == 0 ? 0 : 500;
                int endDelayTime = 0;
                if (i == 40)
                {// 长延迟
                    endDelayTime = 1000;
                }

                objectKeyFrame.KeyTime = KeyTime.FromTimeSpan(TimeSpan.FromMilliseconds(delayTime + i * 33 + endDelayTime));
                objectKeyFrame.Value = brush;
                oa.KeyFrames.Add(objectKeyFrame);
                AToWAnimationSource[i] = oa;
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
            // A null argument leaves the storyboard empty and without the Completed handler.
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

            // Removing first keeps a single Completed subscription.
            storyboard.Completed -= this.Storyboard_Completed;
            storyboard.Completed += this.Storyboard_Completed;
        }

        private void Storyboard_Completed(object sender, EventArgs e)
        {
            _logger.Info("动画结束以后");
            // Clearing the flag lets MainViewModel_VMHotKeyClick start a new run again.
            this.doAnimation = false;
            AppManager.Instance.MainViewModel.Device_SDLHideOrShow(false, true);
            AppManager.Instance.MainViewModel.ClickHotKey = false;
            this.SetFirstFrame();
        }

        /// <summary>
        /// 把动画放到第一帧
        /// </summary>
        private void SetFirstFrame()
        {
            // 移动动画开始前，停止动画，不停止的话，动画会在循环之后回到原来设定的Opacity，Width等属性的值
            this.showAnimation.BeginAnimation(Rectangle.FillProperty, null);

            // Frame 0 uses the same path pattern as GetAnimation with index 0, giving _000.png.
            string imgUrl = "pack://application:,,,/Images/FlashScreen/lenone One_" + string.Format("{0:000}", 0) + ".png";
            ImageBrush brush = new ImageBrush();
            BitmapImage image = new BitmapImage(new Uri(imgUrl));
            brush.ImageSource = image;
            this.showAnimation.Fill = brush;
        }
    }
}
