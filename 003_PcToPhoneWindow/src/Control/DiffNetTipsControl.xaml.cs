/*
 * Tip panel for a phone and PC on different networks. Each button hides it by clearing the login
 * view model's DiffNetTips flag. The change-Wi-Fi button also opens the Wi-Fi panel and breaks the
 * current link first.
 */
using PcToPhoneWindow.Common;
using System;
using System.Windows;
using System.Windows.Controls;

namespace PcToPhoneWindow.Control
{
    /// <summary>
    /// DiffNetTipsControl.xaml 的交互逻辑
    /// </summary>
    public partial class DiffNetTipsControl : UserControl
    {
        public DiffNetTipsControl()
        {
            InitializeComponent();
        }

        private void Btn_Connect_to_Click(object sender, RoutedEventArgs e)
        {
            CloseWin();
        }

        /// <summary>
        /// 关闭窗口
        /// </summary>
        private void CloseWin()
        {
            // BeginInvoke queues the flag change on the dispatcher instead of setting it inline,
            // so the click handler returns before the panel is hidden.
            this.Dispatcher.BeginInvoke(new Action(() =>
            {
                AppManager.Instance.MainViewModel.LoginVM.DiffNetTips = false;
            }));
        }

        private void Btn_ChangeWiFi_Click(object sender, RoutedEventArgs e)
        {
            PcToPhoneWindow.Common.AppManager.Instance.OpenWifiPannel();

            // The link is broken before the tip is hidden, so the new network choice starts
            // without a connection.
            AppManager.Instance.MainViewModel.BreakLink(false);
            CloseWin();
        }
        private void Btn_Close_Click(object sender, RoutedEventArgs e)
        {
            CloseWin();
        }
    }
}
