/*
 * Home page code-behind: one link shows the debug help view, the other reports click code AU1002
 * and opens help page 1 in the default browser.
 */
using Communication.Common;
using NLog;
using PcToPhoneWindow.Common;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;

namespace PcToPhoneWindow.Control
{
    /// <summary>
    /// HomePageControl.xaml 的交互逻辑
    /// </summary>
    public partial class HomePageControl : UserControl
    {
        private static NLog.Logger _logger = LogManager.GetCurrentClassLogger();

        public HomePageControl()
        {
            InitializeComponent();
        }

        private void Hyperlink_Click(object sender, System.Windows.RoutedEventArgs e)
        {
            AppManager.Instance.MainViewModel.ShowDebugHelpUI(true);
        }
 
        /// <summary>
        /// This shares its name with the handler above but takes MouseButtonEventArgs, so each XAML
        /// event wiring matches the overload whose delegate type fits it.
        /// </summary>
        private void Hyperlink_Click(object sender, MouseButtonEventArgs e)
        {
            BigDataMethod.clickEvent("AU1002");
            EvritraBusiness.OpenUrlOnDefaultbrowser(1);//帮助
        }
    }
}
