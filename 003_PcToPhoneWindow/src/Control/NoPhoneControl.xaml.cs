/*
 * Panel shown when no phone is available; its button opens a learn-more page whose address can be
 * overridden by a value in the current user's registry.
 */
namespace PcToPhoneWindow.Control
{
    using Microsoft.Win32;
    using PcToPhoneWindow.Common;
    using System.Diagnostics;
    using System.Windows;
    using System.Windows.Controls;

    /// <summary>
    /// NoPhoneControl.xaml 的交互逻辑
    /// </summary>
    public partial class NoPhoneControl : UserControl
    {
        public NoPhoneControl()
        {
            this.InitializeComponent();
        }

        private void NoPhoneControl_IsVisibleChanged(object sender, DependencyPropertyChangedEventArgs e)
        {
        }

        private void Button_Click(object sender, RoutedEventArgs e)
        {
            string url = "https://www.product-info.example/learn-more";
            // The built-in address is passed as the default; appending "" turns a null result into
            // an empty string, and an empty or whitespace value falls back to the built-in
            // address.
            var urlText = RegeditReadHelper.GetCurrentUserRegValue(AppManager.Instance.MainViewModel.KeyPath, "AToWLearnMoreURL", url, RegistryValueKind.String) + "";
            url = string.IsNullOrWhiteSpace(urlText) ? url : urlText;
            Process.Start(url);
        }
    }
}
