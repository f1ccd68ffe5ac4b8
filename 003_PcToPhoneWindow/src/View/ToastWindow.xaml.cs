/*
 * A single shared popup window that shows a short notice, either at the bottom-right of the screen
 * or as a toast over the main view. updatePopUp places the window and records its type, and
 * PopShow then shows it. For the toast type only, PopShow schedules a delayed hide that clears
 * IsShow. Call updatePopUp first, because PopShow checks the type it stored.
 */
using NLog;
using PcToPhoneWindow.Common;
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media.Animation;

namespace PcToPhoneWindow.View
{
    /// <summary>
    /// ToastWindow.xaml 的交互逻辑
    /// </summary>
    public partial class ToastWindow : Window
    {
        /// <summary>
        /// Toast popups are centered over the main view and hide themselves after a delay. Normal
        /// popups sit at the screen's bottom-right.
        /// </summary>
        public enum EmToastPopUpType
        {
            POPUP_NORMAL = 0,
            POPUP_Toast = 1,
        }

        /// <summary>
        /// Created on the first GetInstance call and reused after that.
        /// </summary>
        private static ToastWindow instance;

        /// <summary>
        /// PopShow sets this to true, and only Delay_Hide sets it back to false.
        /// </summary>
        public bool IsShow = false;

        /// <summary>
        /// Holds POPUP_NORMAL, the enum default, until updatePopUp sets it.
        /// </summary>
        private EmToastPopUpType currentType;

        public ToastWindow()
        {
            InitializeComponent();
        }

        public static ToastWindow GetInstance()
        {
            if (instance == null)
            {
                instance = new ToastWindow();
            }
            return instance;
        }

        #region 窗口

        /// <summary>
        /// 窗口加载完成
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void Window_Loaded(object sender, RoutedEventArgs e)
        {
            this.MouseEnter += new MouseEventHandler(this.PhonePluginWindow_MouseEnter);
            this.MouseLeave += new MouseEventHandler(this.PhonePluginWindow_MouseLeave);
        }

        private void PhonePluginWindow_MouseLeave(object sender, MouseEventArgs e)
        {
        }

        private void PhonePluginWindow_MouseEnter(object sender, MouseEventArgs e)
        {
        }
        #endregion

        #region 实现方法

        /// <summary>
        /// 更新提示窗口
        /// </summary>
        /// <param name="type"></param>
        public void updatePopUp(EmToastPopUpType type)
        {
            this.SetLocation(type);

            currentType = type;

            // Only the toast type sets the title and reveals ShowToast. A normal popup leaves both
            // unchanged.
            if (type == EmToastPopUpType.POPUP_Toast)
            {
                ToastTitle.Text = "桌面不支持使用";
                ShowToast.Visibility = Visibility.Visible;
            }
        }

        public void PopShow(int time = 2000, Action cancelaction = null)
        {
            IsShow = true;
            this.Show();

            if (currentType == EmToastPopUpType.POPUP_Toast)
            {
                // Hides after time milliseconds (2000 by default). Normal popups are not hidden
                // here.
                Communication.Common.DelayWorker.DelayInvoke(time, new Action(Delay_Hide));
            }
        }

        private void Delay_Hide()
        {
            this.Hide();
            IsShow = false;
        }

        /// <summary>
        /// 设置提示框位置
        /// </summary>
        /// <param name="tppe"></param>
        private void SetLocation(EmToastPopUpType tppe)
        {
            if (tppe == EmToastPopUpType.POPUP_Toast)
            {
                // Example: main Top 100, Height 800, toast Height 60 gives 100 + 740 - 150 = 690.
                this.Top = AppManager.Instance.MainView.Top + (AppManager.Instance.MainView.Height - this.Height) - 150;
                // Centers the toast in the main view's area to the right of LeftFrame. Example:
                // LeftFrame 200, Left 50, Width 1000, toast 300 gives 100 + 50 + 350 = 500.
                this.Left = AppManager.Instance.MainViewModel.ViewSettings.LeftFrame / 2d + AppManager.Instance.MainView.Left + (AppManager.Instance.MainView.Width - this.Width) / 2;
            }
            else
            {
                // Places the popup 10 above the work-area bottom and 32 from the screen's right
                // edge.
                this.Top = AppManager.currentScreen.WorkAreaHeight - this.Height - 10;
                this.Left = AppManager.currentScreen.Width - this.Width - 32;
            }
        }
        #endregion

        //日志
        private static Logger _logger = LogManager.GetCurrentClassLogger();
    }
}
