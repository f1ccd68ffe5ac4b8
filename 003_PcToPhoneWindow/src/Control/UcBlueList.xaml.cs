/*
 * Fills a list box with the device list from CommunicationLayer once the control is loaded outside
 * the designer, and exposes the selected entry as a ShareEndUser.
 */
using Communication;
using Communication.Common;
using Communication.Model;
using PcToPhoneWindow.Common;
using System.Windows;
using System.Windows.Controls;

namespace PcToPhoneWindow.Control
{
    /// <summary>
    /// UCBlueList.xaml 的交互逻辑
    /// </summary>
    public partial class UcBlueList : UserControl
    {
        public UcBlueList ()
        {
            InitializeComponent ();
        }

        private void UserControl_Loaded (object sender, RoutedEventArgs e)
        {
            if (EvritraBusiness.IsDesignMode (this))
                return;

            lbBlue.ItemsSource = CommunicationLayer.Instance.GetDeviceList ();
        }

        /// <summary>
        /// Returns null when nothing is selected or when the selected item is not a ShareEndUser.
        /// </summary>
        public ShareEndUser SelectEndUser
        {
            get
            {
                if (lbBlue.SelectedItem != null)
                    return lbBlue.SelectedItem as ShareEndUser;
                else
                    return null;
            }
        }

        private void BlueConns_OnSearchedEndPoint (ShareEndUser endpoint, bool addOrremove)
        {

        }
    }
}
