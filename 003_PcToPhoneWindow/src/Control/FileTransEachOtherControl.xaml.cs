/*
 * Lists nearby devices found by AppManager's league scan and sends files dropped onto a device
 * entry to that device. The list shows the collection returned by GetLeagueDeviceList. The refresh
 * icon starts spinning when a scan is requested, and stops when that collection reports an added
 * item. The test region's buttons drive the same storyboard and open the transfer window and popup
 * directly.
 */
using Communication.Common;
using Communication.Model;
using ZalreFen.League;
using NLog;
using PcToPhoneWindow.Common;
using PcToPhoneWindow.View;
using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Animation;

namespace PcToPhoneWindow.Control
{
    /// <summary>
    /// FileTransEachOtherControl.xaml 的交互逻辑
    /// </summary>
    public partial class FileTransEachOtherControl : UserControl
    {
        private static NLog.Logger _logger = LogManager.GetCurrentClassLogger();

        public List<ShareEndUser> UserList { get; set; }

        /// <summary>
        /// One storyboard shared by the refresh handler and the test buttons, so all of them start,
        /// stop, pause and resume the same spin.
        /// </summary>
        private Storyboard story = new Storyboard();
        public FileTransEachOtherControl()
        {
            InitializeComponent();
            // Setup waits for Loaded, because the image element and the list must exist before the
            // animation and ItemsSource are attached.
            this.Loaded += LoginControl_Loaded;
        }

        private void LoginControl_Loaded(object sender, RoutedEventArgs e)
        {
            lbUsers.ItemsSource = AppManager.Instance.GetLeagueDeviceList();
            // A refresh's spin ends once the scan lists a device.
            AppManager.Instance.GetLeagueDeviceList().CollectionChanged += (s, args) => { if (args.Action == System.Collections.Specialized.NotifyCollectionChangedAction.Add) story.Stop(); };

            InitStoryBoard();

        }
        /// <summary>
        /// 设置动画，让刷新按钮转圈
        /// </summary>
        private void InitStoryBoard()
        {
            image.RenderTransform = new RotateTransform(0.00);

            // One turn takes 7 seconds, slower than the 3-second spin in CheckingControl.
            var daRotate = new DoubleAnimation(0.00, 360.00, new Duration(TimeSpan.FromSeconds(7)));
            story.RepeatBehavior = RepeatBehavior.Forever;

            story.Children.Add(daRotate);
            Storyboard.SetTarget(daRotate, image);
            Storyboard.SetTargetProperty(daRotate, new PropertyPath("RenderTransform.Angle"));

        }
        /// <summary>
        /// 刷新
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void TextBlock_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            // The spin begins before the scan request, so it shows even if results arrive at once.
            // It ends only when the device list raises an Add change.
            story.Begin();

            AppManager.Instance.LeagueScanDevices();
        }

        /// <summary>
        /// Button的Cancel点击操作
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void ButtonCancel_Click(object sender, RoutedEventArgs e)
        {
            Button btn = sender as Button;

            // Binds the clicked button's Content to the Tag of the ListBoxItem that contains it.
            // FindAncestor climbs the tree from the button until it meets that item type.
            RelativeSource relative = new RelativeSource(RelativeSourceMode.FindAncestor);
            relative.AncestorType = typeof(ListBoxItem);
            Binding bind = new Binding("Tag");
            bind.RelativeSource = relative;
            btn.SetBinding(Button.ContentProperty, bind);
        }

        #region test code
        private void Button_Click(object sender, RoutedEventArgs e)
        {
            story.Begin();
        }

        private void Button_Click_1(object sender, RoutedEventArgs e)
        {
            story.Stop();
        }

        private void Button_Click_2(object sender, RoutedEventArgs e)
        {
            story.Pause();
        }

        private void Button_Click_3(object sender, RoutedEventArgs e)
        {
            story.Resume();
        }

        private void Button_Click_4(object sender, RoutedEventArgs e)
        {
            // Calls UpDataList with an empty string and then shows the transfer window singleton,
            // without needing a real transfer.
            FileTransEachOther.GetInstance().UpDataList(String.Empty);
            FileTransEachOther.GetInstance().Show();
        }

        private void Button_Click_5(object sender, RoutedEventArgs e)
        {
            // Fills the phone plugin popup as the each-other type with empty texts and 0, then
            // shows it with 30000 and no callback.
            PhonePluginWindow.GetInstance().updatePopUp("", "", PhonePluginWindow.EmPopUpType.POPUP_EachOther, 0);
            PhonePluginWindow.GetInstance().PopShow(30000, null);
        }

        private void Button_Click_6(object sender, RoutedEventArgs e)
        {

        }

        private void Button_Click_7(object sender, RoutedEventArgs e)
        {

        }

        private void Button_Click_8(object sender, RoutedEventArgs e)
        {

        }

        private void Button_Click_9(object sender, RoutedEventArgs e)
        {

        }
        #endregion

        private void lbUsers_PreviewDrop(object sender, DragEventArgs e)
        {
            ListBox listBox = sender as ListBox;
            Point pt = e.GetPosition(listBox);
            // Hit-tests at the drop point to find the visual under the cursor. From there it walks
            // up to the enclosing ListBoxItem and takes its bound ShareEndUser. A drop on empty
            // space, on a non-item or on an item with other content is ignored.
            HitTestResult hitTestResult = VisualTreeHelper.HitTest(listBox, pt);
            if (hitTestResult == null)
            {
                return;
            }

            var item = Utils.FindVisualParent<ListBoxItem>(hitTestResult.VisualHit);
            if (item == null)
            {
                return;
            }

            ShareEndUser user = item.Content as ShareEndUser;
            if (user == null)
            {
                return;
            }

            int nIndex = listBox.Items.IndexOf(user);
            if (e.Data.GetDataPresent(DataFormats.FileDrop))
            {
                // Get the files and folders
                string[] files = e.Data.GetData(DataFormats.FileDrop, true) as string[];
                if (files == null)
                {
                    return;
                }

                if (files.Length > 0)
                {

                    TraPcTo(user, files);
                }
            }
        }
        /// <summary>
        /// 文件互传
        /// </summary>
        /// <param name="user"></param>
        /// <param name="files"></param>
        private void TraPcTo(ShareEndUser user, string[] files)
        {
            if (user != null)
            {
                // All dropped paths are packed into one package, with false as the second
                // argument, and sent to the chosen device in a single LeagueSendFile call.
                PackageBase data = EvritraBusiness.PacketLoadFiles(files, false);
                AppManager.Instance.LeagueSendFile(user, data);
            }
        }
    }
}
