/*
 * Spins the image element endlessly while the control is visible, one full turn every three
 * seconds. The storyboard is built once on Loaded, then started and stopped by visibility changes.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Animation;

namespace PcToPhoneWindow.Control
{
    /// <summary>
    /// CheckingControl.xaml 的交互逻辑
    /// </summary>
    public partial class CheckingControl : UserControl
    {
        private Storyboard story = new Storyboard();
        public CheckingControl()
        {
            InitializeComponent();
        }

        private void UserControl_Loaded(object sender, RoutedEventArgs e)
        {
            InitStoryBoard();

            this.IsVisibleChanged += UserControl_IsVisibleChanged;
            // IsVisibleChanged does not fire for a control that is already visible when it loads,
            // so the animation is started here for that case.
            if (this.IsVisible)
            {
                story.Begin();
            }
        }

        private void InitStoryBoard()
        {
            // The RotateTransform must be in place before the storyboard runs, because its target
            // path "RenderTransform.Angle" resolves through this object.
            image.RenderTransform = new RotateTransform(0.00);

            // Goes from 0 to 360 degrees in 3 seconds, and with RepeatBehavior.Forever it restarts
            // from 0 each turn.
            var daRotate = new DoubleAnimation(0.00, 360.00, new Duration(TimeSpan.FromSeconds(3)));
            story.RepeatBehavior = RepeatBehavior.Forever;

            story.Children.Add(daRotate);
            Storyboard.SetTarget(daRotate, image);
            Storyboard.SetTargetProperty(daRotate, new PropertyPath("RenderTransform.Angle"));
        }

        private void UserControl_IsVisibleChanged(object sender, DependencyPropertyChangedEventArgs e)
        {
            // NewValue holds the new IsVisible value: true starts the spin and false stops it,
            // which resets the angle to its base value.
            if ((bool)e.NewValue)
            {
                story.Begin();
            }
            else
            {
                story.Stop();
            }
        }
    }
}
