/*
 * Test control for the communication layer. It listens for incoming transfer requests and keeps
 * the latest one so a button can accept it. Other buttons connect to, or send a file to, the
 * device selected in lsDevices.
 */
using Communication;
using Communication.Model;
using Microsoft.Win32;
using System.Windows;
using System.Windows.Controls;

namespace PcToPhoneWindow.View
{
    /// <summary>
    /// Interaction logic for TestCase.xaml
    /// </summary>
    public partial class TestCase : UserControl
    {
        /// <summary>
        /// Latest TransferInfo received through OnReceiveTransInfo; it stays null until a request
        /// arrives, and each new request replaces the previous one.
        /// </summary>
        TransferInfo lastInfo = null;
        public TestCase()
        {
            InitializeComponent();
            Loaded += TestCase_Loaded;
        }

        private void TestCase_Loaded(object sender, RoutedEventArgs e)
        {
            CommunicationLayer.Instance.OnReceiveTransInfo += Instance_OnReceiveTransInfo;
        }

        private void Instance_OnReceiveTransInfo(TransferInfo obj)
        {
            lastInfo = obj;
            MessageBox.Show("收到文件请求");
        }

        private void Button_Click(object sender, RoutedEventArgs e)
        {
            // StaysOpen true keeps the popup open when the user clicks elsewhere, so only this
            // toggle or Btnclose_Click closes it.
            pop1.StaysOpen = true;
            pop1.IsOpen = !pop1.IsOpen;
        }

        private void Test1_Click(object sender, RoutedEventArgs e)
        {
            CommunicationLayer.Instance.DoAcceptTrans(lastInfo);
        }

        private void BtnTestBlueConn_Click(object sender, RoutedEventArgs e)
        {
            // One handler serves two buttons and branches on the sender's Name; a button with any
            // other name does nothing.
            if (((Button)sender).Name == "btnTestBlueConn")
            {
                // The device list is requested before the selection is read; a connection is
                // attempted only when a user is selected and its state is Online.
                CommunicationLayer.Instance.GetDeviceList();
                ShareEndUser user = lsDevices.SelectEndUser;
                if (user == null) return;
                if (user.UserState == Communication.Model.EmUserUIState.Online)
                {
                    CommunicationLayer.Instance.Connect(user, false);
                    return;
                }
            }
            else if (((Button)sender).Name == "btnTestTrans")
            {
                // Uses the Windows Forms file dialog; cancelling returns before any package is
                // built or sent.
                System.Windows.Forms.OpenFileDialog dlg = new System.Windows.Forms.OpenFileDialog();
                if (dlg.ShowDialog() != System.Windows.Forms.DialogResult.OK) return;
                string fileName = dlg.FileName;
                Communication.Model.PackageBase package = CommunicationLayer.Instance.CreatePackageFrom(fileName);
                ShareEndUser user = lsDevices.SelectEndUser;
                CommunicationLayer.Instance.SendFile(user, package);
            }
        }

        private void Btnclose_Click(object sender, RoutedEventArgs e)
        {
            pop1.IsOpen = false;
        }
    }
}
