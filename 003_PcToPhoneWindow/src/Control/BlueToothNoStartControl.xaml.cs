/*
 * Panel shown when Bluetooth is not on; its button sends the user to the Windows Settings
 * connected-devices page through the ms-settings URI scheme.
 */
using System.Windows;
using System.Windows.Controls;

using PcToPhoneWindow.Common;

namespace PcToPhoneWindow.Control
{
    /// <summary>
    /// BlueToothNoStartControl.xaml 的交互逻辑
    /// </summary>
    public partial class BlueToothNoStartControl : UserControl
    {
        public BlueToothNoStartControl()
        {
            InitializeComponent();

            this.IsVisibleChanged += BlueToothNoStartControl_IsVisibleChanged;
        }

        private void BlueToothNoStartControl_IsVisibleChanged(object sender, DependencyPropertyChangedEventArgs e)
        {
            if (this.Visibility == Visibility.Visible)
            {
                //检测蓝牙是否开启
                if (AppManager.Instance.MainViewModel.LoginVM.BlueToothStart == false)
                {
                }
            }


        }

        private void Button_Click(object sender, RoutedEventArgs e)
        {
            // The ms-settings scheme is resolved by the Windows shell, which opens the Settings
            // app at the connected-devices page instead of running a program.
            System.Diagnostics.Process.Start("ms-settings:connecteddevices");
        }
    }
}
