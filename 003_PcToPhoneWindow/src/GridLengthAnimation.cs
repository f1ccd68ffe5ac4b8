/*
 * Animates a GridLength linearly from From to To in pixels within WPF storyboards. WPF calls
 * GetCurrentValue on each frame with the clock's progress, and the two dependency properties
 * supply the end points.
 */
using System;
using System.Windows;
using System.Windows.Media.Animation;

namespace PcToPhoneWindow
{    
    public class GridLengthAnimation : AnimationTimeline
    {
        private static NLog.Logger _logger = NLog.LogManager.GetCurrentClassLogger();
        public override Type TargetPropertyType => typeof(GridLength);

        /// <summary>
        /// Required by Freezable so WPF can create copies of the animation.
        /// </summary>
        protected override Freezable CreateInstanceCore()
        {
            return new GridLengthAnimation();
        }
        public static readonly DependencyProperty FromProperty = DependencyProperty.Register("From", typeof(GridLength), typeof(GridLengthAnimation));
        public static readonly DependencyProperty ToProperty = DependencyProperty.Register("To", typeof(GridLength), typeof(GridLengthAnimation));
        public GridLength From
        {
            get
            {
                return (GridLength)GetValue(FromProperty);
            }
            set
            {
                SetValue(FromProperty, value);
            }
        }
        public GridLength To
        {
            get
            {
                return (GridLength)GetValue(ToProperty);
            }
            set
            {
                SetValue(ToProperty, value);
            }
        }

        /// <summary>
        /// The units of From and To are ignored, and the result is always in pixels; the default
        /// origin and destination are not used. Both branches compute the same interpolation: From
        /// 100 to 300 at progress 0.25 gives 150, and From 300 to 100 at 0.25 gives 0.75 * 200 +
        /// 100 = 250.
        /// </summary>
        public override object GetCurrentValue(object defaultOriginValue, object defaultDestinationValue, AnimationClock animationClock)
        {
            double fromVal = ((GridLength)GetValue(FromProperty)).Value;
            double toVal = ((GridLength)GetValue(ToProperty)).Value;
            // Logs at Info level on every frame.
            _logger.Info(string.Format("GetCurrentValue*** {0} - {1} {2}", fromVal, toVal, animationClock.CurrentProgress.Value));
            if (fromVal > toVal)
                return new GridLength((1 - animationClock.CurrentProgress.Value) * (fromVal - toVal) + toVal, GridUnitType.Pixel);
            else
                return new GridLength(animationClock.CurrentProgress.Value * (toVal - fromVal) + fromVal, GridUnitType.Pixel);
        }
    }
}
