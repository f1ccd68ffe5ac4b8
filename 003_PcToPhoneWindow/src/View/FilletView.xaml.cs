/*
 * Sizes and places a window over the main view: its height and width come from the main view
 * model's phone dimensions, its top from the TopFrame setting, and its left from the main view's
 * left edge plus LeftMargin.
 */
using Communication;
using Communication.Model;
using NLog;
using PcToPhoneWindow.Common;
using PcToPhoneWindow.ViewModel;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media.Animation;

namespace PcToPhoneWindow.View
{
    public partial class FilletView : Window
    {

        public FilletView()
        {
            InitializeComponent();
        }

        public void SetWindowPos()
        {
            this.Height = AppManager.Instance.MainViewModel.PhoneHeight;
            this.Width = AppManager.Instance.MainViewModel.PhoneWidth;
            Top = AppManager.Instance.MainViewModel.ViewSettings.TopFrame;
            Left = AppManager.Instance.MainView.Left + AppManager.Instance.MainViewModel.ViewSettings.LeftMargin;
        }
    }
}
