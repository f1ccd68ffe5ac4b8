/*
 * Shows a reusable popup for device and app prompts: connection notices, quit, restart and
 * auto-connect. One shared instance comes from GetInstance, and its content is set with
 * updatePopUp. It is then shown with PopShow, which can hide itself on a timer, or with
 * PopShowDialog, which is modal and returns whether the confirm button was pressed. Each button
 * handler sends an analytics event chosen by currentType, acts on the button's label text and
 * hides the window. The PopUpAuto registry value ties updatePopUp, the button handlers and
 * Delay_Connect together so that a cancelled auto-connect does not go through.
 */
using Communication.Common;
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using Communication.Model;
using PcToPhoneWindow.Common;
using NLog;
using Microsoft.Win32;

namespace PcToPhoneWindow.View
{
    /// <summary>
    /// PhonePluginWindow.xaml 的交互逻辑
    /// </summary>
    public partial class PhonePluginWindow : Window
    {
        /// <summary>
        /// Shared by every instance; used here only to log the quit path in connectButton_Click.
        /// </summary>
        private static NLog.Logger _logger = LogManager.GetCurrentClassLogger();
        public enum EmPopUpType
        {
            POPUP_NORMAL,                   //有手机接入弹窗
            POPUP_QUIT,                     //退出行为弹窗
            POPUP_AUTO_CONNECT,             //自动打开投屏弹窗
            POPUP_DISCONNECT,               //断开连接弹窗
            POPUP_DEBUG_FAIL,               //此手机已连接的弹窗
            POPUP_FIRST_IN,                 //初次使用弹窗
            POPUP_ExitSettings,               //提示设置重启弹窗
            POPUP_changeResolution,         //分辨率变更弹窗
            POPUP_EachOther                 //反向传输弹窗
        }


        /// <summary>
        /// Created on the first GetInstance call and then kept; the window is only ever hidden,
        /// never closed, so the same object is shown again for later prompts.
        /// </summary>
        private static PhonePluginWindow instance;
        /// <summary>
        /// Set true by PopShow and PopShowDialog and false by the button handlers; MouseLeave only
        /// starts an auto-hide while it is true. Delay_Hide and Grid_MouseLeftButtonUp hide the
        /// window without clearing it.
        /// </summary>
        private bool isshow = true;
        /// <summary>
        /// Per-user registry key under HKEY_CURRENT_USER that holds the PopUpAuto and AToWPopup
        /// flags written by SaveToRegedit.
        /// </summary>
        private string _KeyPath = @"Software\Evritra\ZalreFenLite";

        public PhonePluginWindow()
        {
            InitializeComponent();
        }

        private ShareEndUser currentUser;
        /// <summary>
        /// Auto-hide setting in milliseconds; zero or less turns off the mouse-leave hide. PopShow
        /// copies its time argument here and PopShowDialog sets it to 0.
        /// </summary>
        private int dis_time = 30000;
        /// <summary>
        /// Device passed to AppManager.Connect by connectButton_Click and Delay_Connect; it must be
        /// set before either runs.
        /// </summary>
        public ShareEndUser User { get; internal set; }
        /// <summary>
        /// Chooses the analytics event in every handler and the branch in PopShow; it keeps the
        /// last value passed to updatePopUp.
        /// </summary>
        private EmPopUpType currentType = EmPopUpType.POPUP_NORMAL;
        /// <summary>
        /// Callback given to PopShow and run only by cancelButton_Click; PopShowDialog clears it so
        /// a modal prompt never runs an old callback.
        /// </summary>
        private Action cancelaction;
        private bool isdialog = false;
        private bool dialogconfirmed = false;

        public static PhonePluginWindow GetInstance()
        {
            if (instance == null)
            {
                instance = new PhonePluginWindow();
            }

            return instance;
        }

        /// <summary>
        /// The mouse handlers are attached here rather than in the constructor, so they take effect
        /// once the window has first loaded.
        /// </summary>
        private void Window_Loaded(object sender, RoutedEventArgs e)
        {            
            this.MouseEnter += PhonePluginWindow_MouseEnter;
            this.MouseLeave += PhonePluginWindow_MouseLeave;
        }

        /// <summary>
        /// Leaving the window starts a 5000 ms hide, but only for a non-modal popup that is still
        /// marked shown.
        /// </summary>
        private void PhonePluginWindow_MouseLeave(object sender, MouseEventArgs e)
        {
            if (isshow && dis_time > 0)
            {
                Communication.Common.DelayWorker.DelayInvoke(5000, new Action(Delay_Hide));
            }
             
        }

        /// <summary>
        /// Cancels the pending hide while the pointer is over the window. A new Action built from
        /// the same method on the same object compares equal to the one that was scheduled, which
        /// is what lets the cancel match it.
        /// </summary>
        private void PhonePluginWindow_MouseEnter(object sender, MouseEventArgs e)
        {
            Communication.Common.DelayWorker.CancelInvoke(new Action(Delay_Hide));
        }

        /// <summary>
        /// Sets the icon, position and text for one prompt type. Call it before PopShow or
        /// PopShowDialog, because those read currentType. POPUP_DISCONNECT, POPUP_DEBUG_FAIL and
        /// POPUP_FIRST_IN have no case, so the visible grids and texts stay as the previous call
        /// left them.
        /// </summary>
        public void updatePopUp(string phoneModel,string phoneType, EmPopUpType tppe,int outType = 0)
        {
            SetImageSource(phoneType);
            SetLocation(tppe, outType);

            currentType = tppe;
            switch (tppe)
            {
                // Uses the gd_noUsb layout, which has its own text block (mainText1), instead of
                // the shared gd_normal layout.
                case EmPopUpType.POPUP_NORMAL:
                    mainText1.Text = "发现设备 " + phoneModel;
                    gd_normal.Visibility = Visibility.Hidden;
                    gd_noUsb.Visibility = Visibility.Visible;
                    gd_eachOther.Visibility = Visibility.Hidden;
                    break;
                case EmPopUpType.POPUP_QUIT:
                    txt_title.Text = "ZalreFen Lite退出提示";
                    mainText.Text = "确定断开连接并退出软件?";
                    // The button labels set here are also read by the click handlers: "退出" leads
                    // to shutdown and "重启" to restart.
                    connectButton.Content = "退出";
                    cancelButton.Content = "取消";
                    quitText.Visibility = Visibility.Visible;
                    mainText.Visibility = Visibility.Hidden;
                    phone_icon.Visibility = Visibility.Hidden;
                    littleText.Visibility = Visibility.Hidden;
                    btn_NoRemind.Visibility = Visibility.Hidden;
                    grid_btn.Visibility = Visibility.Visible;
                    gd_normal.Visibility = Visibility.Visible;
                    gd_noUsb.Visibility = Visibility.Hidden;
                    gd_eachOther.Visibility = Visibility.Hidden;
                    break;

                case EmPopUpType.POPUP_AUTO_CONNECT:
                    txt_title.Text = "ZalreFen Lite连接提示";
                    mainText.Text = "发现设备 " + phoneModel;
                    littleText.Text = "正在连接并投屏设备";
                    connectButton.Content = "连接";
                    // This label makes connectButton_Click, cancelButton_Click and Close_Click
                    // clear PopUpAuto, which stops the delayed auto-connect.
                    cancelButton.Content = "取消连接";
                    // Arms the auto-connect: Delay_Connect checks this value after 4000 ms and
                    // connects only if it is still 1.
                    SaveToRegedit("PopUpAuto",true,RegistryValueKind.DWord);

                    btn_NoRemind.Visibility = Visibility.Visible;
                    mainText.Visibility = Visibility.Visible;
                    quitText.Visibility = Visibility.Hidden;
                    littleText.Visibility = Visibility.Visible;
                    phone_icon.Visibility = Visibility.Visible;
                    grid_btn.Visibility = Visibility.Visible;
                    gd_normal.Visibility = Visibility.Visible;
                    gd_noUsb.Visibility = Visibility.Hidden;
                    gd_eachOther.Visibility = Visibility.Hidden;
                    break;

                case EmPopUpType.POPUP_ExitSettings:
                    txt_title.Text = "ZalreFen Lite重启提示";
                    mainText.Text = "是否重启？";
                    littleText.Text = "请您重新启动，使这些设置生效";
                    connectButton.Content = "重启";
                    cancelButton.Content = "取消";

                    quitText.Visibility = Visibility.Hidden;
                    mainText.Visibility = Visibility.Visible;
                    littleText.Visibility = Visibility.Visible;
                    phone_icon.Visibility = Visibility.Visible;
                    btn_NoRemind.Visibility = Visibility.Hidden;
                    grid_btn.Visibility = Visibility.Visible;
                    gd_normal.Visibility = Visibility.Visible;
                    gd_noUsb.Visibility = Visibility.Hidden;
                    gd_eachOther.Visibility = Visibility.Hidden;
                    break;

                case EmPopUpType.POPUP_changeResolution:
                    txt_title.Text = "ZalreFen Lite重启提示";
                    mainText.Text = "是否重启？";
                    littleText.Text = "重启软件以适应分辨率变更！";
                    connectButton.Content = "重启";
                    cancelButton.Content = "取消";

                    quitText.Visibility = Visibility.Hidden;
                    mainText.Visibility = Visibility.Visible;
                    littleText.Visibility = Visibility.Visible;
                    phone_icon.Visibility = Visibility.Visible;
                    btn_NoRemind.Visibility = Visibility.Hidden;
                    grid_btn.Visibility = Visibility.Visible;
                    gd_normal.Visibility = Visibility.Visible;
                    gd_noUsb.Visibility = Visibility.Hidden;
                    gd_eachOther.Visibility = Visibility.Hidden;
                    break;

                case EmPopUpType.POPUP_EachOther:
                    // The message is fixed text; phoneModel is not used for this type.
                    mainText_eachOther.Text = "A的手机正在通过互传联盟向B的电脑发送n个文件，确认接收？";
                    gd_normal.Visibility = Visibility.Hidden;
                    gd_noUsb.Visibility = Visibility.Hidden;
                    gd_eachOther.Visibility = Visibility.Visible;
                    break;
            }
         }

        /// <summary>
        /// 对外弹窗
        /// </summary>
        /// <param name="time">时间默认30秒</param>
        /// <param name="cancelaction"></param>
        public void PopShow(int time = 30000,Action cancelaction= null)
        {
            // Clear the modal flag so a popup reused after an earlier PopShowDialog does not try
            // to record a dialog result.
            isdialog = false;
            // The window is shown before the timeout and callback fields are set; the events below
            // still read currentType from the last updatePopUp.
            Show();
            isshow = true;
            this.cancelaction = cancelaction;
            dis_time = time;
            if (currentType == EmPopUpType.POPUP_QUIT)
            {
                BigDataMethod.showEvent("AU4007");
            }
            else if (currentType == EmPopUpType.POPUP_DISCONNECT)
            {
                BigDataMethod.clickEvent("AW1130");
            }
            else if (currentType == EmPopUpType.POPUP_ExitSettings)
            {
                BigDataMethod.clickEvent("AU5007");
            }
            else if (currentType == EmPopUpType.POPUP_AUTO_CONNECT || currentType == EmPopUpType.POPUP_NORMAL || currentType == EmPopUpType.POPUP_FIRST_IN)
            {
                BigDataMethod.clickEvent("AW1100");
            }
            else if (currentType == EmPopUpType.POPUP_changeResolution)
            {
                BigDataMethod.showEvent("AU2009");
            }
            // The time argument only switches the timer on or off; the delay itself is fixed. For
            // example, PopShow(10000) still hides after 30000 ms, and an auto-connect prompt still
            // acts after 4000 ms.
            if (time > 0)
            {
                if (currentType == EmPopUpType.POPUP_AUTO_CONNECT)
                {
                    // Auto-connect prompts do not get the 30 s hide; Delay_Connect hides the
                    // window after trying to connect.
                    Communication.Common.DelayWorker.DelayInvoke(4000, new Action(Delay_Connect));
                }
                else
                {
                    Communication.Common.DelayWorker.DelayInvoke(30000, new Action(Delay_Hide));
                }
            }
        }

        /// <summary>
        /// Opens the popup modally, with no auto-hide and no cancel callback, and blocks until the
        /// window stops being shown. The same analytics events as PopShow are sent first.
        /// </summary>
        public bool PopShowDialog()
        {
            isdialog = true;
            // Reset so that an earlier confirmation does not carry over into this dialog's result.
            dialogconfirmed = false;
            cancelaction = null;
            isshow = true;
            dis_time = 0;
            if (currentType == EmPopUpType.POPUP_QUIT)
            {
                BigDataMethod.showEvent("AU4007");
            }
            else if (currentType == EmPopUpType.POPUP_DISCONNECT)
            {
                BigDataMethod.clickEvent("AW1130");
            }
            else if (currentType == EmPopUpType.POPUP_ExitSettings)
            {
                BigDataMethod.clickEvent("AU5007");
            }
            else if (currentType == EmPopUpType.POPUP_AUTO_CONNECT || currentType == EmPopUpType.POPUP_NORMAL || currentType == EmPopUpType.POPUP_FIRST_IN)
            {
                BigDataMethod.clickEvent("AW1100");
            }
            else if (currentType == EmPopUpType.POPUP_changeResolution)
            {
                BigDataMethod.showEvent("AU2009");
            }
            // The result is true only when connectButton_Click set the confirm flag.
            ShowDialog();
            return dialogconfirmed;
        }

        /// <summary>
        /// Target of every delayed hide; it does not clear isshow.
        /// </summary>
        private void Delay_Hide()
        {
            Hide();
        }
        /// <summary>
        /// Runs 4000 ms after an auto-connect popup is shown. It connects only if PopUpAuto is
        /// still 1 (a missing value reads as 0) and no connection exists yet. Cancel, close or a
        /// manual connect in the meantime write 0, so the connection is made at most once.
        /// </summary>
        private void Delay_Connect()
        {
            if ((int)RegeditReadHelper.GetCurrentUserRegValue(_KeyPath, "PopUpAuto", 0) == 1 && !AppManager.Instance.MainViewModel.IsConnect)
            {
                AppManager.Instance.Connect(User, false);
                AppManager.Instance.MainViewModel.ShowDebugHelpUI(false);
            }

            // The hide is queued through DelayWorker with no delay rather than called directly.
            Communication.Common.DelayWorker.DelayInvoke(0, new Action(Delay_Hide));
        }

        #region event

        /// <summary>
        /// Positions the window from its current Width and Height. A quit prompt with outType 1
        /// sits at the main view's top-right, 10 px in from the right edge and TopFrame+10 below
        /// its top. Restart-settings prompts are centred on the main view. All other types go to
        /// the screen's bottom-right: with work-area height 1040, screen width 1920 and a 360×200
        /// window, Top is 830 and Left is 1528.
        /// </summary>
        private void SetLocation(EmPopUpType tppe,int outType)
        {
            if (tppe == EmPopUpType.POPUP_QUIT && outType == 1)
            {
                this.Top = AppManager.Instance.MainView.Top + AppManager.Instance.MainViewModel.ViewSettings.TopFrame+10;
                this.Left = AppManager.Instance.MainView.Left + AppManager.Instance.MainView.Width - this.Width- 10;
            }
            else if (tppe == EmPopUpType.POPUP_ExitSettings)
            {
                this.Top = AppManager.Instance.MainView.Top + (AppManager.Instance.MainView.Height - this.Height) / 2;
                this.Left = AppManager.Instance.MainView.Left + (AppManager.Instance.MainView.Width - this.Width) / 2;
            }
            else
            {
                this.Top = AppManager.currentScreen.WorkAreaHeight - this.Height - 10;
                this.Left = AppManager.currentScreen.Width - this.Width - 32;
            }
        }

        /// <summary>
        /// Title-bar close: records the close event for the current type and, for an auto-connect
        /// prompt, clears PopUpAuto so Delay_Connect does nothing. It does not cancel the pending
        /// hide timer or run cancelaction.
        /// </summary>
        private void Close_Click(object sender, RoutedEventArgs e)
        {
            if (currentType == EmPopUpType.POPUP_QUIT)
            {
                BigDataMethod.clickEvent("AU4010");
            }
            else if (currentType == EmPopUpType.POPUP_DISCONNECT)
            {
                BigDataMethod.clickEvent("AW1133");
            }
            else if (currentType == EmPopUpType.POPUP_ExitSettings)
            {
                BigDataMethod.clickEvent("AW1123");
            }
            else if (currentType == EmPopUpType.POPUP_AUTO_CONNECT || currentType == EmPopUpType.POPUP_NORMAL || currentType == EmPopUpType.POPUP_FIRST_IN)
            {
                BigDataMethod.clickEvent("AU4004");
            }
            else if (currentType == EmPopUpType.POPUP_changeResolution)
            {
                BigDataMethod.clickEvent("AW1123");
            }
            // The button's label, not currentType, decides whether an auto-connect is being
            // cancelled.
            if (cancelButton.Content.Equals("取消连接"))
            {
                SaveToRegedit("PopUpAuto", false, RegistryValueKind.DWord);
            }

            AppManager.Instance.MainViewModel.LoginVM.ResetUserState();

            Hide();
            isshow = false;
        }

        /// <summary>
        /// Opens the main view's settings and dismisses the popup without sending an analytics
        /// event.
        /// </summary>
        private void Setting_Click(object sender, RoutedEventArgs e)
        {
            AppManager.Instance.MainViewShowSetting();
            Hide();
            isshow = false;
        }

        private void Pop_MouseDown(object sender, RoutedEventArgs e)
        {
        }

        /// <summary>
        /// "Don't remind" button: every branch sends the same event. It then turns the AToWPopup
        /// setting off in both the registry and the settings view model so the two agree.
        /// </summary>
        private void Remind_Click(object sender, RoutedEventArgs e)
        {
            if (currentType == EmPopUpType.POPUP_QUIT)
            {
                BigDataMethod.clickEvent("AU4001");
            }
            else if (currentType == EmPopUpType.POPUP_DISCONNECT)
            {
                BigDataMethod.clickEvent("AU4001");
            }
            else if (currentType == EmPopUpType.POPUP_ExitSettings)
            {
                BigDataMethod.clickEvent("AU4001");
            }
            else if (currentType == EmPopUpType.POPUP_AUTO_CONNECT || currentType == EmPopUpType.POPUP_NORMAL || currentType == EmPopUpType.POPUP_FIRST_IN)
            {
                BigDataMethod.clickEvent("AU4001");
            }
            else if (currentType == EmPopUpType.POPUP_changeResolution)
            {
                BigDataMethod.clickEvent("AU4001");
            }

            SaveToRegedit("AToWPopup", false, RegistryValueKind.DWord);
            AppManager.Instance.MainViewModel.LoginVM.ResetUserState();
            AppManager.Instance.MainViewModel.SettingVM.AToWPopup = false;
            Hide();
            isshow = false;
        }

        /// <summary>
        /// Stores a bool as the string "1" or "0" under _KeyPath with the given registry kind;
        /// Delay_Connect reads PopUpAuto back as an int and compares it with 1.
        /// </summary>
        private void SaveToRegedit(string keyName, bool value, RegistryValueKind kind = RegistryValueKind.DWord)
        {
            var reValue = value ? "1" : "0";
            RegeditReadHelper.SetOrCreateCurrentUser(_KeyPath, keyName, reValue, kind);
        }

        /// <summary>
        /// Confirm button: hides first, records the event for the current type, then acts according
        /// to the label set in updatePopUp. Any label other than the three checked ones means
        /// connect to User.
        /// </summary>
        private void connectButton_Click(object sender, RoutedEventArgs e)
        {
            Hide();
            isshow = false;

            if (currentType == EmPopUpType.POPUP_QUIT)
            {
                BigDataMethod.clickEvent("AU4008");
            }
            else if (currentType == EmPopUpType.POPUP_DISCONNECT)
            {
                BigDataMethod.clickEvent("AW1131");
            }
            else if (currentType == EmPopUpType.POPUP_ExitSettings)
            {
                BigDataMethod.clickEvent("AU5008");
            }
            else if (currentType == EmPopUpType.POPUP_FIRST_IN || currentType == EmPopUpType.POPUP_AUTO_CONNECT)
            {
                BigDataMethod.clickEvent("AU4005");
            }
            else if (currentType == EmPopUpType.POPUP_NORMAL)
            {
                BigDataMethod.clickEvent("AU4002");
            }
            else if (currentType == EmPopUpType.POPUP_changeResolution)
            {
                BigDataMethod.clickEvent("AU2010");
            }
            else
            {
                //暂时不抓，不需要
            }


            // Comparing against the label text means a change to the labels in updatePopUp must be
            // matched here and in the other handlers.
            if (connectButton.Content.Equals("退出"))
            {
                _logger.Info("APPShuwdown-退出");
                App.Instance.APPShuwdown();
            }
            else if (connectButton.Content.Equals("重启"))
            {
                App.Instance.APPRestart(1);
            }
            else if (connectButton.Content.Equals("允许USB调试"))
            {
                AppManager.Instance.MainViewShoworCreate();
            }
            else
            {
                //应对投屏连接超时，如果连接超时连接按钮变成取消，那么
                //下次自动连接就不成功。
                AppManager.Instance.Connect(User, false);
                AppManager.Instance.MainViewModel.ShowDebugHelpUI(false);
                if (cancelButton.Content.Equals("取消连接"))
                {
                    // Clears the auto-connect flag after a manual connect, so Delay_Connect does
                    // not connect a second time.
                    SaveToRegedit("PopUpAuto", false, RegistryValueKind.DWord);
                }
            }
            // The confirm flag only matters for a window opened with ShowDialog. The window is
            // only hidden, not closed, so the shared instance stays usable.
            if (isdialog)
            {
                dialogconfirmed = true;
            }
        }

        /// <summary>
        /// Cancel button: records the event, runs the callback given to PopShow, clears an armed
        /// auto-connect and stops the pending hide before hiding. In a dialog, dialogconfirmed
        /// stays false, so PopShowDialog returns false.
        /// </summary>
        private void cancelButton_Click(object sender, RoutedEventArgs e)
        {
            if (currentType == EmPopUpType.POPUP_QUIT)
            {
                BigDataMethod.clickEvent("AU4009");
            }
            else if (currentType == EmPopUpType.POPUP_DISCONNECT)
            {
                BigDataMethod.clickEvent("AW1131");
            }
            else if (currentType == EmPopUpType.POPUP_ExitSettings)
            {
                BigDataMethod.clickEvent("AU5009");
            }
            else if (currentType == EmPopUpType.POPUP_FIRST_IN || currentType == EmPopUpType.POPUP_AUTO_CONNECT)
            {
                BigDataMethod.clickEvent("AU4006");
            }
            else if (currentType == EmPopUpType.POPUP_NORMAL)
            {
                BigDataMethod.clickEvent("AU4003");
            }
            else if (currentType == EmPopUpType.POPUP_changeResolution)
            {
                BigDataMethod.clickEvent("AU2011");
            }
            else
            {
                //暂时不抓，不需要
            }

            if (cancelaction != null)
            {
                cancelaction();
            }
            if (cancelButton.Content.Equals("取消连接"))
            {
                SaveToRegedit("PopUpAuto", false, RegistryValueKind.DWord);
            }
            // Stops the 30 s timer from firing later and hiding the popup again after it has been
            // reused for another prompt.
            Communication.Common.DelayWorker.CancelInvoke(new Action(Delay_Hide));
            Hide();
            isshow = false;
        }







        #endregion



        /// <summary>
        /// Both icon images, phone_icon for the gd_normal layout and phone_icon1 for the other
        /// layout, get the same source, so either layout shows the right device. The type name is
        /// also written to the console.
        /// </summary>
        private void SetImageSource(string typeName)
        {
            System.Console.WriteLine("ImgPopconvert记录：" + typeName);
            this.phone_icon.Source = (ImageSource)EvritraBusiness.GetIconPath(typeName);
            this.phone_icon1.Source = (ImageSource)EvritraBusiness.GetIconPath(typeName);
        }

        /// <summary>
        /// DragMove throws unless the left button is down, hence the check before dragging the
        /// borderless window.
        /// </summary>
        private void Grid_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            if (e.LeftButton == MouseButtonState.Pressed)
                DragMove();
        }

        /// <summary>
        /// Releasing the left button on the grid sends a fixed message to the main form, hides the
        /// popup and resets the login user state; isshow is left as it was.
        /// </summary>
        private void Grid_MouseLeftButtonUp(object sender, MouseButtonEventArgs e)
        {
            App.SendMsgToMainForm(0x04E9, "AToWWindow47");
            Hide();
            AppManager.Instance.MainViewModel.LoginVM.ResetUserState();
        }
    }
}
