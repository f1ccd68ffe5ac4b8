/*
 * Backs the network-error tip: closing hides it through the LoginVM.NetErrorTips flag, and the
 * connect button first retries the main view model's selected user, if one is set, with the same
 * ConnectingClick call the login screen uses.
 */
using Communication.Model;
using NLog;
using PcToPhoneWindow;
using PcToPhoneWindow.Common;
using PcToPhoneWindow.ViewModel;
using System;
using System.Windows;
using System.Windows.Controls;

namespace PcToPhoneWindow.Control
{
    /// <summary>
    /// NetErrorControl.xaml 的交互逻辑
    /// </summary>
    public partial class NetErrorControl : UserControl
    {
        public NetErrorControl()
        {
            InitializeComponent();
        }

        private void CloseWin()
        {
            // Queues the flag change on the dispatcher, so the tip hides after the current click
            // handling finishes.
            this.Dispatcher.BeginInvoke(new Action(() =>
            {
                AppManager.Instance.MainViewModel.LoginVM.NetErrorTips = false;
            }));
        }


        private void Btn_Close_Click(object sender, RoutedEventArgs e)
        {
            CloseWin();
        }

        private void Btn_Connect_to_Click(object sender, RoutedEventArgs e)
        {
            if (AppManager.Instance.MainViewModel.SelectEndUser != null)
            {
                // With no selected user, nothing is retried and the tip simply closes.
                AppManager.Instance.MainViewModel.ConnectingClick(AppManager.Instance.MainViewModel.SelectEndUser, false);
            }
            CloseWin();
        }
    }
}
