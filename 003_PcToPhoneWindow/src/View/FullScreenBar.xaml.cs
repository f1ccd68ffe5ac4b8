/*
 * Runs a full-screen overlay window that sits over the phone window. It holds a slide-in bar and
 * two overlay panels, keymap and toastControl. One shared instance comes from GetInstance and is
 * discarded by HideBar. Mouse events on the window edges and the bar drive a small state machine
 * (init, showing, show, hiding, hide): it plays a show storyboard, arms a three-second timer and
 * then plays a hide storyboard. A 0.8-second timer keeps pushing the window back on top while
 * another window has the foreground. Several methods size the overlays to the phone's aspect
 * ratio, inside either the window or the primary screen, before toggling their visibility.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Shapes;
using NLog;
using PcToPhoneWindow.Common;
using PcToPhoneWindow.ViewModel;
using ZalreFen.Common;
using System.Windows.Interop;
using System.Windows.Threading;
using PcToPhoneWindow.Control;
using System.Windows.Media.Effects;
using Winform = System.Windows.Forms;


namespace PcToPhoneWindow.View
{
    /// <summary>
    /// FullScreenBar.xaml 的交互逻辑
    /// </summary>
    public partial class FullScreenBar : Window
    {
        private static Logger _logger = LogManager.GetCurrentClassLogger();
        /// <summary>
        /// Shared instance. HideBar resets it to null so the next GetInstance builds a new window,
        /// because a closed WPF window cannot be shown again.
        /// </summary>
        private static FullScreenBar _instance = null;
        /// <summary>
        /// Set by ShowBar and cleared by Storyboard_Show_Completed, so the first-show work
        /// (auto-hide timer, reparenting under the phone window) runs once per ShowBar.
        /// </summary>
        private bool isFirstShow = false;
        PcToPhoneWindow.ViewModel.AToWViewModel aToWVM;
        Storyboard Storyboard_Show = new Storyboard();
        Storyboard Storyboard_Hide = new Storyboard();
        /// <summary>
        /// One-shot auto-hide delay. Timer_Tick starts the hide animation and stops the timer, and
        /// HideTimerStop cancels it while the pointer is over the bar.
        /// </summary>
        DispatcherTimer timer3S = new DispatcherTimer();
        /// <summary>
        /// Runs from ShowBar until HideBar to keep the window above other windows.
        /// </summary>
        DispatcherTimer timer_Topmost = new DispatcherTimer();
        /// <summary>
        /// Bar animation state. The normal cycle is init or hide, then showing
        /// (AnimationStartShow), then show (show storyboard completed), then hiding (hide timer
        /// armed), then hide (hide storyboard completed). HideTimerStop can jump straight to show
        /// or hide based on the bar's actual visibility.
        /// </summary>
        Status status = Status.init;
        private enum Status
        {
            init,
            showing,
            show,
            hiding,
            hide
        }
        /// <summary>
        /// Creates the window on the first call. The constructor reads
        /// AppManager.Instance.MainViewModel, so that must already be set.
        /// </summary>
        public static FullScreenBar GetInstance()
        {
            if(_instance == null)
            {
                _instance = new FullScreenBar();
            }
            return _instance;
        }

        /// <summary>
        /// Private, so instances come only through GetInstance. The storyboards are built after
        /// InitializeComponent because they target the bar element from the XAML and read
        /// BottomFrame from the view model.
        /// </summary>
        private FullScreenBar()
        {
            InitializeComponent();
            this.aToWVM = PcToPhoneWindow.Common.AppManager.Instance.MainViewModel;
            this.DataContext = aToWVM;
            LoadStoryboard();
            timer3S.Interval = TimeSpan.FromSeconds(3);
            timer3S.Tick += Timer_Tick;
            timer_Topmost.Interval = TimeSpan.FromSeconds(0.8);
            timer_Topmost.Tick += Timer_Topmost_Tick;
        }
        private void LoadStoryboard()
        {
            InitShowStoryboard();
            InitHideStoryboard();
            Storyboard_Show.Completed += Storyboard_Show_Completed;
            Storyboard_Hide.Completed += Storyboard_Hide_Completed;
        }

        /// <summary>
        /// Compares the foreground window handle with this window's handle. When another window is
        /// in front, switching Topmost off and on again pushes this window back to the top of the
        /// z-order; when this window already has the foreground, nothing is done.
        /// </summary>
        private void Timer_Topmost_Tick(object sender, EventArgs e)
        {
            IntPtr intPtr = WindowsHelper.GetForegroundWindow();
            HwndSource myHwndsource = (HwndSource)HwndSource.FromVisual(this);
            IntPtr thisIntPtr = myHwndsource.Handle;
            if(intPtr == thisIntPtr)
            {
                return;
            }
            this.Dispatcher.BeginInvoke(new Action(() =>
            {
                this.Topmost = false;
                this.Topmost = true;
            }), null);
        }


        /// <summary>
        /// Fires three seconds after the timer is armed; stopping it here makes it one-shot.
        /// AnimationStartHide only plays if status is still hiding, so a pointer that moved onto
        /// the bar in the meantime prevents the hide.
        /// </summary>
        private void Timer_Tick(object sender, EventArgs e)
        {
            AnimationStartHide();
            timer3S.Stop();
        }
        /// <summary>
        /// Converts the primary screen's pixel bounds to device-independent units by dividing by
        /// the DPI rate and rounding. For example, 2560×1440 pixels at a rate of 1.25 gives
        /// 2048×1152. The origin is always 0,0.
        /// </summary>
        private Rect getFullScreenRect()
        {
            System.Drawing.Rectangle rect = Winform.Screen.PrimaryScreen.Bounds;
            double rate = PrimaryScreen.GetDpiRate();
            return new Rect(0, 0, Math.Round(rect.Width / rate), Math.Round(rect.Height / rate));
        }
        private void SetSize()
        {
            Rect rect = this.getFullScreenRect();
            Width = rect.Width;
            Height = rect.Height;
        }
        /// <summary>
        /// Uses the primary screen's pixel origin as it is, without the DPI division that SetSize
        /// applies to the size.
        /// </summary>
        private void SetPositon()
        {
            System.Drawing.Rectangle rect = Winform.Screen.PrimaryScreen.Bounds;
            this.Top = rect.Top;
            this.Left= rect.Left;
        }
        /// <summary>
        /// The order matters. Position and size are set before the window becomes visible, and the
        /// simulated mouse enter starts the show animation. isFirstShow is set after that call but
        /// before the storyboard's Completed event fires later on the dispatcher, so the first-show
        /// work still runs. ReloadUISize then fits the overlays to the new window size.
        /// </summary>
        public void ShowBar()
        {
            Topmost = true;
            SetPositon();
            SetSize();
            this.Visibility = Visibility.Visible;
            timer_Topmost.Start();

            Bottom_MouseEnter(null, null);
            isFirstShow = true;
            ReloadUISize();
        }

        /// <summary>
        /// True while either overlay panel is visible. IsVisible is also false whenever the window
        /// itself is not shown.
        /// </summary>
        public bool IsShow()
        {
            return keymap.IsVisible || toastControl.IsVisible;
        }
        /// <summary>
        /// Hides the window, stops the topmost timer, closes the window and clears the shared
        /// instance, so the next GetInstance creates a new window.
        /// </summary>
        public void HideBar()
        {
            this.Visibility = Visibility.Hidden;
            Storyboard_Hide.Begin();
            timer_Topmost.Stop();
            Close();
            _instance = null;
        }
        private void Top_MouseEnter(object sender, MouseEventArgs e)
        {
            WhenMouseEnter();
        }

        private void Bottom_MouseEnter(object sender, MouseEventArgs e)
        {
            WhenMouseEnter();
        }

        /// <summary>
        /// Plays the hide storyboard only while status is hiding. A mouse enter that set show or
        /// hide in the meantime cancels the hide.
        /// </summary>
        private void AnimationStartHide()
        {
            if (status == Status.hiding)
            {
                Storyboard_Hide.Begin();
            }
        }
        /// <summary>
        /// The condition is true for every status except show, including showing, so a repeated
        /// call restarts the show storyboard from the start. Status stays showing until
        /// Storyboard_Show_Completed sets it to show.
        /// </summary>
        private void AnimationStartShow()
        {
            if (status != Status.show || status == Status.init)
            {
                _logger.Info("show animation show animation ");
                Storyboard_Show.Begin();
                status = Status.showing;
            }
        }
        private void Grid_MouseLeave(object sender, MouseEventArgs e)
        {
            WhenMouseLeave();
        }

        /// <summary>
        /// Arms the three-second auto-hide and marks the bar as hiding; that status is what lets
        /// AnimationStartHide act when the timer fires.
        /// </summary>
        private void HideTimerStart()
        {
            timer3S.Start();
            this.status = Status.hiding;
        }

        /// <summary>
        /// Same effect as HideTimerStart. WhenMouseLeave uses it when the bar is already in the
        /// hiding state.
        /// </summary>
        private void HideTimerRestart()
        {
            timer3S.Start();
            this.status = Status.hiding;
        }
        /// <summary>
        /// Cancels a pending auto-hide and sets status from the bar's real visibility: show if the
        /// bar is visible, otherwise hide. The next mouse leave or enter then takes the matching
        /// branch.
        /// </summary>
        private void HideTimerStop()
        {
            if (timer3S.IsEnabled)
            {
                timer3S.Stop();
            }

            if (bar.Visibility == Visibility.Visible)
            {
                this.status = Status.show;
            }
            else
            {
                this.status = Status.hide;
            }
        }

        /// <summary>
        /// Marks the bar as hidden and brings the phone window back to the front.
        /// </summary>
        private void Storyboard_Hide_Completed(object sender, EventArgs e)
        {
            this.status = Status.hide;
            WindowsHelper.SetWindowToFront_PCM(AppManager.Instance.MainViewModel.PhoneHandle);
        }

        /// <summary>
        /// On the first show after ShowBar, this also arms the auto-hide, reparents this window
        /// under the phone window handle and brings the phone window forward. Later shows only
        /// update the status.
        /// </summary>
        private void Storyboard_Show_Completed(object sender, EventArgs e)
        {
            this.status = Status.show;
            if (isFirstShow)
            {
                HideTimerStart();
                isFirstShow = false;
                WndHelper.SetParent_GWL(new WindowInteropHelper(this).Handle, AppManager.Instance.MainViewModel.PhoneHandle);
                WindowsHelper.SetWindowToFront_PCM(AppManager.Instance.MainViewModel.PhoneHandle);
            }
            
        }
        /// <summary>
        /// Builds the slide-in animation for bar. Its Visibility flips from Hidden to Visible at
        /// 0.3 s, while its TranslateTransform.Y moves linearly from 0 to -height over 0.5 s. With
        /// a BottomFrame of 60, for example, the margin becomes 0,-60,0,-60 and Y ends at -60. The
        /// property path needs bar.RenderTransform to be a TransformGroup whose fourth child (index
        /// 3) is a TranslateTransform.
        /// </summary>
        private void InitShowStoryboard()
        {
            bar.Height = aToWVM.ViewSettings.BottomFrame;
            double height = bar.Height;
            bar.Margin =new Thickness(0,-height,0,-height);
            
            try
            {
                ObjectAnimationUsingKeyFrames visibilityAnimation = new ObjectAnimationUsingKeyFrames();
                DiscreteObjectKeyFrame visibilityHiddenKeyFrame1 = new DiscreteObjectKeyFrame(Visibility.Hidden, KeyTime.FromTimeSpan(TimeSpan.FromSeconds(0)));


                visibilityAnimation.KeyFrames.Add(visibilityHiddenKeyFrame1);
                DiscreteObjectKeyFrame visibilityVisibilityKeyFrame1 = new DiscreteObjectKeyFrame(Visibility.Visible, KeyTime.FromTimeSpan(TimeSpan.FromSeconds(0.3)));
                visibilityAnimation.KeyFrames.Add(visibilityVisibilityKeyFrame1);

                Storyboard.SetTargetProperty(visibilityAnimation, new PropertyPath("(UIElement.Visibility)"));
                Storyboard.SetTarget(visibilityAnimation, bar);
                Storyboard_Show.Children.Add(visibilityAnimation);

                DoubleAnimationUsingKeyFrames marginAnimation = new DoubleAnimationUsingKeyFrames();
                SplineDoubleKeyFrame marginStartKeyFrame =  new SplineDoubleKeyFrame(0, KeyTime.FromTimeSpan(TimeSpan.FromSeconds(0)));
                marginAnimation.KeyFrames.Add(marginStartKeyFrame);
                SplineDoubleKeyFrame marginMiddleKeyFrame = new SplineDoubleKeyFrame(-height, KeyTime.FromTimeSpan(TimeSpan.FromSeconds(0.5)), new KeySpline(0,0,1,1));

                marginAnimation.KeyFrames.Add(marginMiddleKeyFrame);
                Storyboard.SetTargetProperty(marginAnimation, new PropertyPath("(UIElement.RenderTransform).(TransformGroup.Children)[3].(TranslateTransform.Y)"));
                Storyboard.SetTarget(marginAnimation, bar);
                Storyboard_Show.Children.Add(marginAnimation);
            }
            catch(Exception e)
            {
                var logContent = e.Data;
            }

        }

        /// <summary>
        /// Reverse of the show storyboard: Visible at 0 s, Hidden at 0.3 s, and Y moving linearly
        /// from -height back to 0 over 0.5 s. Height is read from BottomFrame, the same value
        /// InitShowStoryboard has already given bar.Height.
        /// </summary>
        private void InitHideStoryboard()
        {
            double height = aToWVM.ViewSettings.BottomFrame;

            try
            {
                ObjectAnimationUsingKeyFrames visibilityAnimation = new ObjectAnimationUsingKeyFrames();
                DiscreteObjectKeyFrame visibilityVisibilityKeyFrame1 = new DiscreteObjectKeyFrame(Visibility.Visible, KeyTime.FromTimeSpan(TimeSpan.FromSeconds(0)));
                visibilityAnimation.KeyFrames.Add(visibilityVisibilityKeyFrame1);
                DiscreteObjectKeyFrame visibilityHiddenKeyFrame1 = new DiscreteObjectKeyFrame(Visibility.Hidden, KeyTime.FromTimeSpan(TimeSpan.FromSeconds(0.3)));
                visibilityAnimation.KeyFrames.Add(visibilityHiddenKeyFrame1);

                Storyboard.SetTargetProperty(visibilityAnimation, new PropertyPath("(UIElement.Visibility)"));
                Storyboard.SetTarget(visibilityAnimation, bar);
                Storyboard_Hide.Children.Add(visibilityAnimation);

                DoubleAnimationUsingKeyFrames marginAnimation = new DoubleAnimationUsingKeyFrames();
                SplineDoubleKeyFrame marginStartKeyFrame = new SplineDoubleKeyFrame(-height, KeyTime.FromTimeSpan(TimeSpan.FromSeconds(0)));
                marginAnimation.KeyFrames.Add(marginStartKeyFrame);
                SplineDoubleKeyFrame marginMiddleKeyFrame = new SplineDoubleKeyFrame(0, KeyTime.FromTimeSpan(TimeSpan.FromSeconds(0.5)), new KeySpline(0, 0, 1, 1));

                marginAnimation.KeyFrames.Add(marginMiddleKeyFrame);
                Storyboard.SetTargetProperty(marginAnimation, new PropertyPath("(UIElement.RenderTransform).(TransformGroup.Children)[3].(TranslateTransform.Y)"));
                Storyboard.SetTarget(marginAnimation, bar);
                Storyboard_Hide.Children.Add(marginAnimation);
            }
            catch (Exception e)
            {
                var logContent = e.Data;
            }

        }

        /// <summary>
        /// Hovering over the bar itself cancels the auto-hide without starting a show animation.
        /// </summary>
        private void Bar_MouseEnter(object sender, MouseEventArgs e)
        {
            HideTimerStop();
        }

        private void Bar_MouseLeave(object sender, MouseEventArgs e)
        {
            WhenMouseLeave();
        }

        /// <summary>
        /// Leaving the window or the bar arms the auto-hide when status is show, and arms it again
        /// when status is hiding. In init, showing or hide, nothing happens.
        /// </summary>
        private void WhenMouseLeave()
        {
            if (status == Status.show)
            {
                HideTimerStart();
            }
            if (status == Status.hiding)
            {
                HideTimerRestart();
            }
        }

        /// <summary>
        /// Called from the top and bottom edge handlers and from ShowBar. When the navigation
        /// setting is off, the back, home and menu buttons are hidden. A show animation starts only
        /// from hide or init. HideTimerStop then sets status from the bar's current visibility,
        /// which can replace the showing status that AnimationStartShow just set.
        /// </summary>
        private void WhenMouseEnter()
        {
            if (!AppManager.Instance.MainViewModel.SettingVM.AToWShowNavigate)
            {
                btn_back.Visibility = Visibility.Hidden;
                btn_home.Visibility = Visibility.Hidden;
                btn_menu.Visibility = Visibility.Hidden;
            }
            if (status == Status.hide || status == Status.init)
            {
                AnimationStartShow();
            }
            HideTimerStop();
        }

        /// <summary>
        /// Hides the toast when isHideToast is true and the key map otherwise. In both cases it
        /// calls FullScreenHideAll on the toast control and returns the phone window to the front.
        /// </summary>
        public void QuitUI(bool isHideToast)
        {
            if (isHideToast)
            {
                toastControl.Visibility = Visibility.Hidden;
            }
            else
            {
                keymap.Visibility = Visibility.Hidden;
            }
            toastControl.FullScreenHideAll();
            WindowsHelper.SetWindowToFront_PCM(AppManager.Instance.MainViewModel.PhoneHandle);
        }

        /// <summary>
        /// Hides both overlays whatever their current state, then returns the phone window to the
        /// front.
        /// </summary>
        public void HideAll()
        {
            keymap.Visibility = Visibility.Hidden;
            toastControl.Visibility = Visibility.Hidden;
            toastControl.FullScreenHideAll();
            WindowsHelper.SetWindowToFront_PCM(AppManager.Instance.MainViewModel.PhoneHandle);
        }


        /// <summary>
        /// Works as a toggle for one of the two overlays. The overlay size fits the phone's aspect
        /// ratio inside the window's current Width and Height; rect is only logged. For example, a
        /// 1920×1080 window and a 1080×2340 phone give a phoneRate of about 0.4615. Since
        /// 1920/0.4615 ≈ 4160 is not below 1080, the overlay becomes 1080 high and about 498 wide.
        /// </summary>
        public void UpdateUI(bool isShowToast,bool showMainUIToast,bool showFirstToast)
        {
            System.Windows.Rect rect = getFullScreenRect();
            double oldW = Width;
            double oldH = Height;
            _logger.Info($"全屏尺寸 {rect} {Width} {Height}");
            int phoneH = AppManager.Instance.MainViewModel.PhoneDesireRect_S.Height;
            double phoneRate = AppManager.Instance.MainViewModel.PhoneDesireRect_S.Width / (double)phoneH;
            double wToH__OriginH = oldW/ phoneRate;
            double hToW__OriginW = oldH * phoneRate;
            double postW = 0;
            double postH = 0;
            if (wToH__OriginH< oldH)
            {
                postW = oldW;
                postH = wToH__OriginH;
            }
            else
            {
                postH = oldH;
                postW = hToW__OriginW;
            }
            
            
            // Toast branch: a visible toast is hidden together with the key map, and the phone
            // window comes to the front. A hidden toast is shown with the given flags, and the key
            // map is hidden.
            if(isShowToast)
            {
                toastControl.Width = postW;
                toastControl.Height = postH;
                toastControl.UpdateToastSize(postW, postH);
                if (toastControl.IsVisible)
                {
                    toastControl.Visibility = Visibility.Hidden;
                    keymap.Visibility = Visibility.Hidden;
                    WindowsHelper.SetWindowToFront_PCM(AppManager.Instance.MainViewModel.PhoneHandle);
                }
                else
                {
                    toastControl.Visibility = Visibility.Visible;
                    toastControl.ShowMainToastUI(showMainUIToast,showFirstToast);
                    keymap.Visibility = Visibility.Hidden;
                    
                }
            }
            else
            {
                // Key map branch: a visible key map is hidden only outside setting mode, and a
                // click event is logged first. A hidden key map opens only if the toast is hidden
                // too. A visible key map in setting mode, or a visible toast, leaves everything
                // unchanged.
                keymap.Width = postW;
                keymap.Height = postH;
                if (keymap.IsVisible)
                {
                    if (!keymap.isSettingModel)
                    {
                        BigDataMethod.clickEvent("AU7010");
                        keymap.Visibility = Visibility.Hidden;
                        toastControl.Visibility = Visibility.Hidden;
                        WindowsHelper.SetWindowToFront_PCM(AppManager.Instance.MainViewModel.PhoneHandle);
                    }
                    
                }
                else
                {
                    if (!toastControl.IsVisible)
                    {
                        keymap.Visibility = Visibility.Visible;
                        keymap.ShowKeyMapViewUI(true);
                        toastControl.Visibility = Visibility.Hidden;
                    }
                }
            }
            
            
        }

        /// <summary>
        /// Uses the same aspect fit as UpdateUI, based on the window's current Width and Height. It
        /// applies the size to both overlays without changing any visibility; ShowBar calls it
        /// right after SetSize.
        /// </summary>
        public void ReloadUISize()
        {
            System.Windows.Rect rect = getFullScreenRect();
            double oldW = Width;
            double oldH = Height;
            _logger.Info($"全屏尺寸 {rect} {Width} {Height}");
            int phoneH = AppManager.Instance.MainViewModel.PhoneDesireRect_S.Height;
            double phoneRate = AppManager.Instance.MainViewModel.PhoneDesireRect_S.Width / (double)phoneH;
            double wToH__OriginH = oldW / phoneRate;
            double hToW__OriginW = oldH * phoneRate;
            double postW = 0;
            double postH = 0;
            if (wToH__OriginH < oldH)
            {
                postW = oldW;
                postH = wToH__OriginH;
            }
            else
            {
                postH = oldH;
                postW = hToW__OriginW;
            }

            keymap.Width = postW;
            keymap.Height = postH;
            toastControl.Width = postW;
            toastControl.Height = postH;
        }

        /// <summary>
        /// Fits the key map to the phone ratio inside the primary screen size from
        /// getFullScreenRect rather than the window size. It shows the key map with
        /// ShowKeyMapViewUI(false), then hides the toast and calls its FullScreenHideAll.
        /// </summary>
        public void IntoKeyMapEditModel()
        {
            System.Windows.Rect rect = getFullScreenRect();
            double oldW = rect.Width;
            double oldH = rect.Height;
            int phoneH = AppManager.Instance.MainViewModel.PhoneDesireRect_S.Height;
            double phoneRate = AppManager.Instance.MainViewModel.PhoneDesireRect_S.Width / (double)phoneH;
            double wToH__OriginH = oldW / phoneRate;
            double hToW__OriginW = oldH * phoneRate;
            double postW = 0;
            double postH = 0;
            if (wToH__OriginH < oldH)
            {
                postW = oldW;
                postH = wToH__OriginH;
            }
            else
            {
                postH = oldH;
                postW = hToW__OriginW;
            }

            keymap.Width = postW;
            keymap.Height = postH;
            keymap.Visibility = Visibility.Visible;
            keymap.ShowKeyMapViewUI(false);
            toastControl.Visibility = Visibility.Hidden;
            toastControl.FullScreenHideAll();
        }

        /// <summary>
        /// Same sizing and key map call as IntoKeyMapEditModel, except that it only hides the toast
        /// without calling FullScreenHideAll.
        /// </summary>
        public void OpenKeyMapUI()
        {
            System.Windows.Rect rect = getFullScreenRect();
            double oldW = rect.Width;
            double oldH = rect.Height;
            int phoneH = AppManager.Instance.MainViewModel.PhoneDesireRect_S.Height;
            double phoneRate = AppManager.Instance.MainViewModel.PhoneDesireRect_S.Width / (double)phoneH;
            double wToH__OriginH = oldW / phoneRate;
            double hToW__OriginW = oldH * phoneRate;
            double postW = 0;
            double postH = 0;
            if (wToH__OriginH < oldH)
            {
                postW = oldW;
                postH = wToH__OriginH;
            }
            else
            {
                postH = oldH;
                postW = hToW__OriginW;
            }

            keymap.Width = postW;
            keymap.Height = postH;
            toastControl.Visibility = Visibility.Hidden;
            keymap.Visibility = Visibility.Visible;
            keymap.ShowKeyMapViewUI(false);
        }


        /// <summary>
        /// 修改全屏窗体和调整大小的逻辑
        /// </summary>
        /// <param name="flag"></param>
        public void FullScreenBarSetParent(bool flag)
        {
            // When flag is true, the work runs after 50 ms, or 140 ms in Microscope layout. The
            // window is detached from any parent, the phone window and then this window are made
            // topmost, and this window is reattached under the phone window. On the Scrcpy page,
            // the phone window is also brought to the top. The handle is read through GetInstance
            // when the delay ends. When flag is false, parenting is handed to
            // MainView.PhoneSetParent.
            try
            {
                int delayT = 50;
                if (AppManager.Instance.LayoutMode == EmLayoutMode.Microscope)
                {
                    delayT = 140;
                }

                if (flag)
                {
                    Communication.Common.DelayWorker.DelayInvoke(delayT, new Action(() =>
                    {
                        _logger.Info($"set fullscreen bar parent");
                        IntPtr intPtr = new WindowInteropHelper(GetInstance()).Handle;
                        WndHelper.SetParent_GWL(intPtr, IntPtr.Zero);
                        WndHelper.SetTopMost(aToWVM.PhoneHandle);
                        WndHelper.SetTopMost(intPtr);
                        WndHelper.SetParent_GWL(intPtr, aToWVM.PhoneHandle);
                        if (AppManager.Instance.MainViewModel.CurrentPage == EmBusinessPage.Scrcpy)
                        {
                            WindowsHelper.BringWindowToTop(aToWVM.PhoneHandle);
                        }
                    }));
                }
                else
                {
                    AppManager.Instance.MainView.PhoneSetParent();
                }
            }
            catch (Exception ex)
            {
                _logger.Error($" FullScreenBarSetParent {ex.Message}");
            }
        }
        /// <summary>
        /// Escape leaves the KeyMap or KeyMapToast page by navigating to it with false. On any
        /// other page it quits full screen, but only in FullScreen layout and only when the quit
        /// command can execute.
        /// </summary>
        private void Window_PreviewKeyUp(object sender, KeyEventArgs e)
        {
            if(e.Key == Key.Escape)
            {
                if(AppManager.Instance.MainViewModel.CurrentPage ==EmBusinessPage.KeyMap)
                {
                    AppManager.Instance.MainViewModel.NavigatePage(EmBusinessPage.KeyMap, false);
                }else if (AppManager.Instance.MainViewModel.CurrentPage == EmBusinessPage.KeyMapToast)
                {
                    AppManager.Instance.MainViewModel.NavigatePage(EmBusinessPage.KeyMapToast, false);
                }
                else
                {
                    if(AppManager.Instance.LayoutMode ==  EmLayoutMode.FullScreen)
                    {
                        if (AppManager.Instance.MainViewModel != null && AppManager.Instance.MainViewModel.QuitFullScreenBtnCommand.CanExecute(null))
                        {
                            AppManager.Instance.MainViewModel.QuitFullScreenBtnCommand.Execute(null);
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Recomputes the width with the same DPI division as getFullScreenRect, but without
        /// rounding.
        /// </summary>
        private void Window_Activated(object sender, EventArgs e)
        {
            // 对应全屏窗口恢复后栏的宽度受影响的问题
            Width = System.Windows.Forms.Screen.PrimaryScreen.Bounds.Width / PrimaryScreen.GetDpiRate();

            Communication.Common.DelayWorker.DelayInvoke(300, new Action(() =>
            {
            }));
        }
    }
}
