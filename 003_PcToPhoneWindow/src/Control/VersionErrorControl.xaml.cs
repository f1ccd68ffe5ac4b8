/*
 * Version-error panel whose button dismisses it by setting LoginVM.VersionError to false on the
 * main view model; the panel holds no state of its own.
 */
namespace PcToPhoneWindow.Control
{
    using PcToPhoneWindow.Common;
    using System.Windows;
    using System.Windows.Controls;

    /// <summary>
    /// VersionErrorControl.xaml 的交互逻辑
    /// </summary>
    public partial class VersionErrorControl : UserControl
    {
        public VersionErrorControl()
        {
            this.InitializeComponent();
        }

        private void Button_Click(object sender, RoutedEventArgs e)
        {
            AppManager.Instance.MainViewModel.LoginVM.VersionError = false;
        }
    }
}
