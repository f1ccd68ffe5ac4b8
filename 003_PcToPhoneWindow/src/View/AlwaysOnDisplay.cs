using PcToPhoneWindow.Common;
using System;
using System.Windows;
using System.Windows.Media;

namespace PcToPhoneWindow.View
{
    /// <summary>
    /// Cover laid over the video area of the phone window while the mirror is taken down and put
    /// back (window drag, display change, sliding to or from the screen edge), so the desktop does
    /// not show through the empty video area. It follows the phone window while shown and takes
    /// no input.
    /// </summary>
    public class AlwaysOnDisplay : Window
    {
        private static AlwaysOnDisplay instance;

        private AToWView view;

        public static AlwaysOnDisplay GetInstance()
        {
            if (instance == null)
            {
                instance = new AlwaysOnDisplay();
            }
            return instance;
        }

        private AlwaysOnDisplay()
        {
            WindowStyle = WindowStyle.None;
            ResizeMode = ResizeMode.NoResize;
            ShowInTaskbar = false;
            ShowActivated = false;
            Focusable = false;
            IsHitTestVisible = false;
            Background = Brushes.Black;
            Closed += (s, e) =>
            {
                Detach();
                instance = null;
            };
        }

        /// <summary>
        /// true while the phone window is dragged or the display changes.
        /// </summary>
        public void DragMoveShow(bool show)
        {
            Cover(show);
        }

        /// <summary>
        /// true while the phone window slides to the screen edge, false when it comes back.
        /// </summary>
        public void ExpandAnimationShow(bool show)
        {
            Cover(show);
        }

        public void HideWin()
        {
            Cover(false);
        }

        private void Cover(bool show)
        {
            AToWView mainView = AppManager.Instance.MainView;
            if (!show || mainView == null || !mainView.IsVisible || !AppManager.Instance.MainViewModel.IsConnect)
            {
                Detach();
                Hide();
                return;
            }
            if (view != mainView)
            {
                Detach();
                view = mainView;
                Owner = view;
                view.LocationChanged += View_Changed;
                view.SizeChanged += View_Changed;
            }
            Follow();
            Show();
        }

        private void Detach()
        {
            if (view != null)
            {
                view.LocationChanged -= View_Changed;
                view.SizeChanged -= View_Changed;
                view = null;
            }
        }

        private void View_Changed(object sender, EventArgs e)
        {
            Follow();
        }

        /// <summary>
        /// Covers the video area (BackgroundContainer) of the phone window.
        /// </summary>
        private void Follow()
        {
            FrameworkElement area = view.BackgroundContainer;
            Point offset = area.TransformToAncestor(view).Transform(new Point(0, 0));
            Left = view.Left + offset.X;
            Top = view.Top + offset.Y;
            Width = Math.Max(1, area.ActualWidth);
            Height = Math.Max(1, area.ActualHeight);
        }
    }
}
