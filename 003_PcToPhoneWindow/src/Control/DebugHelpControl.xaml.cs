/*
 * Shows a help panel that explains how to turn on USB debugging on a phone, by brand. When the
 * control loads, the phoneList combo box is filled with brand entries. Picking one reads its
 * EmPhoneType tag, puts the matching instruction string in helpText and fills picList with
 * numbered step images from the application's pack resources. A second view of up to nine fold-out
 * text rows is driven by click handlers that pass a fixed row index to updateItemView. A
 * troubleshooting overlay and the close button work together: closing first hides the overlay, and
 * only a second close hides the whole panel.
 */
using PcToPhoneWindow.Common;
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media.Imaging;

namespace PcToPhoneWindow.Control
{
    /// <summary>
    /// DebugHelpControl.xaml 的交互逻辑
    /// </summary>
    public partial class DebugHelpControl : UserControl
    {

        private static NLog.Logger _logger = NLog.LogManager.GetCurrentClassLogger();

        /// <summary>
        /// Last known size of gridroot. It is refreshed on SizeChanged, but only after Loaded has
        /// set isload.
        /// </summary>
        private Size Window_Size;
        /// <summary>
        /// Set in UserControl_Loaded. It keeps DebugHelp_SizeChanged from reading gridroot sizes
        /// before the first layout has run.
        /// </summary>
        private bool isload;

        public DebugHelpControl()
        {
            InitializeComponent();
            // The handlers are attached in code, while Loaded, IsVisibleChanged and the click
            // handlers are wired from XAML.
            this.SizeChanged += DebugHelp_SizeChanged;
            // PreviewMouseWheel tunnels down from the control, so this handler sees wheel input
            // before the inner ScrollViewer can apply its own scroll step.
            this.PreviewMouseWheel += DebugHelpControl_PreviewMouseWheel;
            // Fills the instruction strings before any selection can read them. Until this runs,
            // every str_ field is empty.
            InitText();

        }

        /// <summary>
        /// Scrolls scrollView by half the wheel delta, clamped to its range. Example: Delta 120
        /// with VerticalOffset 30 gives offset 60, and Max(0, 30 - 60) = 0, so the view scrolls to
        /// the top.
        /// </summary>
        private void DebugHelpControl_PreviewMouseWheel(object sender, System.Windows.Input.MouseWheelEventArgs e)
        {
            ScrollViewer scrollview = scrollView;
            if (scrollview == null)
            {
                return;
            }
            // Integer division happens before Abs, so an odd delta such as -121 becomes -60 and
            // then 60.
            double offset = Math.Abs(e.Delta / 2);
            double finalOffset = 0;
            if (e.Delta > 0)
            {
                finalOffset = Math.Max(0, scrollview.VerticalOffset - offset);
            } 
            else
            {
                finalOffset = Math.Min(scrollview.ScrollableHeight, scrollview.VerticalOffset + offset);
            }
            // The event is marked handled only when the offset actually moves. At the top or
            // bottom the wheel event keeps routing, so an outer scroller can still react.
            if (finalOffset != scrollview.VerticalOffset)
            {
                scrollview.ScrollToVerticalOffset(finalOffset);//滚动条滚动的改变量，相当于偏移量
                e.Handled = true;//不让分发鼠标滚动事件
            }
        }


        void InitText()
        {
            str_Phone_LX = "点击设置 > 点击关于手机 > 连续点击ZUI系统版本7次 > 返回设置> 打开开发者选项 > 启用USB调试模式";
            str_Phone_HW = "点击设置 > 点击关于手机> 连续点击版本号7次 > 返回设置> 打开开发人员选项 > 启用USB调试模式>选择“仅充电”模式下允许ADB调试\n注：连接电脑时，选择允许访问数据";
            str_Phone_VI = "点击设置 >点击更多设置> 点击关于手机> 连续点击版本号7次 > 返回设置> 打开开发者模式> 启用USB调试模式>打开USB模拟点击\n 注：1）在开发者选项中将选择USB配置为充电，在使用过程中不易断线       2）vivo x20以上手机必须打开USB安全权限，才能正常控制手机";
            str_Phone_OP = "点击设置 >点击其他设置> 点击开发者选项>输入验证码，点击确定> 打开开发者模式> 启用USB调试模式\n注：新款oppo手机USB连接之后10分钟不操作手机，会自动关闭USB调试，连接会断开，需要重启开启USB调试才能连接成功。";
            str_Phone_XM = "点击设置 > 点击我的设备 >点击全部参数 > 连续点击MIUI版本7次，进入开发者模式 > 返回设置> > 打开开发者选项> 开启USB安装和USB调试（安全设置）\n注：MIUI7以上需要关闭神隐模式";
            str_Phone_MZ = "点击设置 > 点击关于本机 > 连续点击系统版本7次 >开启开发者模式> 返回设置>点击辅助功能> 打开开发者模式 > 打开USB调试"; //魅族
            str_Phone_SX = "点击设置 > 点击关于手机>点击软件信息> 连续点击编译编号7—8次> 返回设置> 点击开发者选项 > 开启开发者选项功能，点击确定 > 打开USB调试，点击确定";
            str_Phone_YJ = "点击设置 > 点击关于手机 > 连续点击本机系统版本7次 > 返回设置 > 进入常规> 进入更多 > 点击开发者选项> 开启开发者选项功能 > 打开USB调试，点击确定";
            str_Phone_UNIVERSAL = "点击设置（在应用程序或弹出的菜单中找到设置） > 关于设备(关于手机或关于平板电脑) > 连续点击版本号4-8次 > 返回设置> 打开开发者选项 > 启用USB调试模式";
            str_Other = "1) 进入手机的【设置】，在设置界面，下拉列表到底，点击【关于手机】；\n 2) 在【关于手机】界面，下拉列表到底，找到【版本号】；\n 3) 点击多次直到弹出你已处于开发者模式的通知；\n 4) 回到【设置】页面,找到【开发者选项】点击进去；\n5) 点击开启【usb调试】，然后这个时候会让我们确定开启，这个时候我们点击确定就可以开启【usb调试】。";
        }

        /// <summary>
        /// 根据手机类型 动态展示选项
        /// 0 通用
        /// 1 联想
        /// 2 华为
        /// 3 vivo
        /// 4 oppo
        /// 5 小米
        /// 6 三星
        /// 7 一加
        /// 8 魅族
        /// </summary>
        /// <param name="clickIndex"></param>
        void updateItemView(int clickIndex)
        {
            // Works out which row to open. The row comes from the connected device's manufacturer
            // string unless clickIndex is other than -1. The method then opens or closes the
            // phone0..phone8 text blocks and sets their img0..img8 arrows to match.
            string phonetype = AppManager.Instance.getPhoneMFG();
            // Both arrow bitmaps are created again on every call. The up arrow marks an open row
            // and the down arrow marks a closed one.
            string P1 = "pack://application:,,,/Images/DebugHelp/up.png";
            string P2 = "pack://application:,,,/Images/DebugHelp/down.png";
            BitmapImage img1 = new BitmapImage(new Uri(P1));
            BitmapImage img2 = new BitmapImage(new Uri(P2));
            ////展示指定UI
            int index = 0;
            // The else-if chain takes the first match, upper-cased, among the first six
            // substrings, and rows with no match default to 0.
            if (phonetype.ToUpper().Contains("EVRITRA"))
            {
                index = 1;
            }
            else if (phonetype.ToUpper().Contains("HUAWEI"))
            {
                index = 2;
            }
            else if (phonetype.ToUpper().Contains("VIVO"))
            {
                index = 3;
            }
            else if (phonetype.ToUpper().Contains("OPPO"))
            {
                index = 4;
            }
            else if (phonetype.ToUpper().Contains("XIAOMI"))
            {
                index = 5;
            }
            else if (phonetype.ToUpper().Contains("SAMSUNG"))
            {
                index = 6;
            }
            // These two checks are not part of the chain, so a match here overrides any index
            // chosen above, and the last check wins.
            if (phonetype.ToUpper().Contains("YIJIA"))
            {
                index = 7;
            }
            if (phonetype.ToUpper().Contains("MEIZU"))
            {
                index = 8;
            }
            //点击后 判断index 绑定指定数据
            if (clickIndex != -1)
            {
                // A click always overrides the detected manufacturer.
                index = clickIndex;
            }
            // Only rows whose TextBlock and Image are both found by name are touched. A missing
            // phoneN or imgN is skipped without error.
            for (int i = 0; i <= 8; i++)
            {
                string NUUid = "phone" + i.ToString();
                TextBlock uiText = this.FindName(NUUid) as TextBlock;

                string NUUBid = "img" + i.ToString();
                Image uiImage = this.FindName(NUUBid) as Image;
                if (uiText != null && uiImage != null)
                {
                    // A null Tag means the row has never been set, so the chosen row simply opens.
                    // Afterwards the Tag always holds Occupying or empty, and the cast below
                    // depends on that.
                    if (uiText.Tag != null)
                    {
                        // The chosen row toggles, so clicking an open row closes it. If a row's
                        // Tag holds some other EmPhoneType, it is left unchanged.
                        if (index == i)
                        {
                            //点击事件
                            if ((EmPhoneType)uiText.Tag == EmPhoneType.Occupying)
                            {
                                uiText.Visibility = Visibility.Collapsed;
                                uiImage.Source = img2;
                                uiText.Tag = EmPhoneType.empty;
                            }
                            else if ((EmPhoneType)uiText.Tag == EmPhoneType.empty)
                            {
                                uiText.Visibility = Visibility.Visible;
                                uiImage.Source = img1;
                                uiText.Tag = EmPhoneType.Occupying;
                            }
                        }
                        else
                        {
                            // Every other row is forced closed, so at most one row is open at a
                            // time.
                            uiText.Visibility = Visibility.Collapsed;
                            uiImage.Source = img2;
                            uiText.Tag = EmPhoneType.empty;
                        }
                    }
                    else
                    {
                        if (index == i)
                        {
                            uiText.Visibility = Visibility.Visible;
                            uiImage.Source = img1;
                            uiText.Tag = EmPhoneType.Occupying;
                        }
                        else
                        {
                            uiText.Visibility = Visibility.Collapsed;
                            uiImage.Source = img2;
                            uiText.Tag = EmPhoneType.empty;
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Items are filled on Loaded, not in the constructor. Loaded can fire again when the
        /// control is re-added to the visual tree, which is why LoadComboxItem clears first.
        /// </summary>
        private void UserControl_Loaded(object sender, RoutedEventArgs e)
        {
            isload = true;
            LoadComboxItem();
        }
 
        private void DebugHelp_SizeChanged(object sender, SizeChangedEventArgs e)
        {
            ////修改显示区间即可

            if (isload)
            {   
                Window_Size = new Size(gridroot.ActualWidth, gridroot.ActualHeight);
            }
        }

        void LoadComboxItem()
        {
            // Clearing resets SelectedIndex to -1, which phoneList_SelectionChanged ignores.
            // Without this, each repeated Loaded would add the eight entries again.
            phoneList.Items.Clear();
            // Each item's Tag is the EmPhoneType that phoneList_SelectionChanged casts back, so
            // every item added here must carry one. The display order here is independent of the
            // enum order.
            ComboBoxItem item1 = new ComboBoxItem();
            item1.Content = "联想";
            item1.Tag =EmPhoneType.Phone_LX;
            phoneList.Items.Add(item1);

            ComboBoxItem item2 = new ComboBoxItem();
            item2.Content = "华为";
            item2.Tag = EmPhoneType.Phone_HW;
            phoneList.Items.Add(item2);

            ComboBoxItem item3 = new ComboBoxItem();
            item3.Content = "小米";
            item3.Tag = EmPhoneType.Phone_XM;
            phoneList.Items.Add(item3);

            ComboBoxItem item4 = new ComboBoxItem();
            item4.Content = "VIVO";
            item4.Tag = EmPhoneType.Phone_VI;
            phoneList.Items.Add(item4);

            ComboBoxItem item5 = new ComboBoxItem();
            item5.Content = "OPPO";
            item5.Tag = EmPhoneType.Phone_OP;
            phoneList.Items.Add(item5);

            ComboBoxItem item7 = new ComboBoxItem();
            item7.Content = "魅族";
            item7.Tag = EmPhoneType.Phone_MZ;
            phoneList.Items.Add(item7);

            ComboBoxItem item8 = new ComboBoxItem();
            item8.Content = "三星";
            item8.Tag = EmPhoneType.Phone_SX;
            phoneList.Items.Add(item8);

            ComboBoxItem item9 = new ComboBoxItem();
            item9.Content = "通用";
            item9.Tag = EmPhoneType.Phone_UNIVERSAL;
            phoneList.Items.Add(item9);
        }

        private void UserControl_IsVisibleChanged(object sender, DependencyPropertyChangedEventArgs e)
        {
        }

        /// <summary>
        /// Shows the troubleshooting overlay and sets its text each time the button is clicked.
        /// While the overlay is visible, Close_Click hides it instead of the panel.
        /// </summary>
        private void ConnectFail_Click(object sender, RoutedEventArgs e)
        {
            GridFailHelp.Visibility = Visibility.Visible;
            ConnectFailText.Text = "1) 您的连接可能不是数据线而是充电线，建议使用数据线连接 \n2) 您可能没有打开USB调试，设置-开发者选项-USB调试，打开即可\n3) 如果打开了USB调试，还是无法连接设备，那么撤销USB授权\n4) 插入数据线后下拉状态栏点击USB连接选项，选择文件传输模式\n4) SDK版本太低，如果你电脑SDK版本太低，但是你设备版本比较高的话，那么你的电脑需要下载更高版本的SDK来支持你的安卓设备\n5) 电脑没有下载驱动，去驱动官网下载驱动";
        }

        private void ForumHelp_Click(object sender, RoutedEventArgs e)
        {
            MessageBox.Show("功能待完善，敬请期待！");
        }

        /// <summary>
        /// 根据手机类型 加载对应的步骤图片
        /// </summary>
        /// <param name="type"></param>
        void loadImageItem(EmPhoneType type)
        {
            // Maps a brand type to an image folder name and a step count, then rebuilds picList
            // with stepN.png for N from 1 to that count. Example: Phone_OP gives OP/step1.png to
            // OP/step5.png.
            string imgfilename = "";
            string imgfilepath = "pack://application:,,,/Images/DebugHelp/";
            int imgCount = 0;
            switch (type)
            {
                case EmPhoneType.Phone_LX:
                    imgfilename = "LX";
                    imgCount = 7;
                    break;
                case EmPhoneType.Phone_HW:
                    imgfilename = "HW";
                    imgCount = 6;
                    break;
                case EmPhoneType.Phone_XM:
                    imgfilename = "XM";
                    imgCount = 6;
                    break;
                case EmPhoneType.Phone_VI:
                    imgfilename = "VI";
                    imgCount = 7;
                    break;
                case EmPhoneType.Phone_OP:
                    imgfilename = "OP";
                    imgCount = 5;
                    break;
                case EmPhoneType.Phone_MZ:
                    imgfilename = "MZ";
                    imgCount = 8;
                    break;
                case EmPhoneType.Phone_SX:
                    imgfilename = "SX";
                    imgCount = 4;
                    break;
                case EmPhoneType.Phone_UNIVERSAL:
                    break;
                default:
                    break;
            }
            // Phone_UNIVERSAL and any unlisted type leave imgCount at 0. In that case the viewer
            // is hidden and the list below is left empty.
            if (imgCount == 0)
            {
                scrollView.Visibility = Visibility.Hidden;
            }
            else
            {
                scrollView.Visibility = Visibility.Visible;
            }
            // The old images are removed first, so switching brands never mixes step images.
            picList.Items.Clear();
            for (int i = 1; i <= imgCount; i++)
            {
                // The format "{0:0}" writes the number without padding, so the file names are
                // step1 and step10, not step01. Each pack URI must match a resource built into the
                // application.
                BitmapImage bitmapImage = new BitmapImage(new Uri(imgfilepath + imgfilename + "/step" + string.Format("{0:0}", i) + ".png"));
                Image image = new Image();
                image.Source = bitmapImage;
                if (i > 0)
                {
                    image.Margin = new Thickness(0, 10, 0, 0);
                }
                image.Width = 367;
                picList.Items.Add(image);
            }
        }

        /// <summary>
        /// Instruction texts, one per brand type plus str_Other for anything the switch does not
        /// list. They are set once in InitText.
        /// </summary>
        string str_Phone_LX = string.Empty;
        string str_Phone_HW = string.Empty;
        string str_Phone_VI = string.Empty;
        string str_Phone_OP = string.Empty;
        string str_Phone_XM = string.Empty;
        string str_Phone_MZ = string.Empty;
        string str_Phone_SX = string.Empty;
        string str_Phone_YJ = string.Empty;
        string str_Other = string.Empty;
        string str_Phone_UNIVERSAL = string.Empty;

        /// <summary>
        /// Runs when the user picks a brand. It resets the scroll position, loads that brand's step
        /// images, then shows the matching instruction text.
        /// </summary>
        private void phoneList_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            // Clearing the items in LoadComboxItem raises this event with index -1, and that case
            // is skipped.
            if (phoneList.SelectedIndex != -1)
            {
                scrollView.ScrollToTop();
                ComboBoxItem item = phoneList.SelectedItem as ComboBoxItem;
                // This cast throws if an item without an EmPhoneType Tag is ever added.
                EmPhoneType type = (EmPhoneType)item.Tag;

                loadImageItem(type);
                switch (type)
                {
                    case EmPhoneType.Phone_LX:
                        helpText.Text = str_Phone_LX;
                        break;
                    case EmPhoneType.Phone_HW:
                        helpText.Text = str_Phone_HW;
                        break;
                    case EmPhoneType.Phone_XM:
                        helpText.Text = str_Phone_XM;
                        break;
                    case EmPhoneType.Phone_VI:
                        helpText.Text = str_Phone_VI;
                        break;
                    case EmPhoneType.Phone_OP:
                        helpText.Text = str_Phone_OP;
                        break;
                    case EmPhoneType.Phone_MZ:
                        helpText.Text = str_Phone_MZ;
                        break;
                    case EmPhoneType.Phone_YJ:
                        helpText.Text = str_Phone_YJ;
                        break;
                    case EmPhoneType.Phone_SX:
                        helpText.Text = str_Phone_SX;
                        break;
                    case EmPhoneType.Phone_UNIVERSAL:
                        helpText.Text = str_Phone_UNIVERSAL;
                        break;
                    default:
                        // Reached for Occupying, empty or any type without its own case.
                        helpText.Text = str_Other;
                        break;
                }
            }
        }
        private void Close_Click(object sender, RoutedEventArgs e)
        {
            // Close works in two steps: the first click hides the troubleshooting overlay, and
            // only a click with the overlay hidden asks the main view model to hide the whole
            // debug help UI.
            if (GridFailHelp.Visibility == Visibility.Visible)
            {
                GridFailHelp.Visibility = Visibility.Hidden;
            } 
            else
            {
                AppManager.Instance.MainViewModel.ShowDebugHelpUI(false);
            }
        }

        /// <summary>
        /// Each row handler passes a fixed index from 0 to 8. That index must equal the number
        /// suffix of its phoneN and imgN elements, as listed in updateItemView's summary.
        /// </summary>
        private void Universal_MouseDown(object sender, System.Windows.Input.MouseButtonEventArgs e)
        {
            updateItemView(0);
        }

        private void LX_MouseDown(object sender, System.Windows.Input.MouseButtonEventArgs e)
        {
            updateItemView(1);
        }

        private void HW_MouseDown(object sender, System.Windows.Input.MouseButtonEventArgs e)
        {
            updateItemView(2);
        }

        private void VI_MouseDown(object sender, System.Windows.Input.MouseButtonEventArgs e)
        {
            updateItemView(3);
        }

        private void OP_MouseDown(object sender, System.Windows.Input.MouseButtonEventArgs e)
        {
            updateItemView(4);
        }

        private void XM_MouseDown(object sender, System.Windows.Input.MouseButtonEventArgs e)
        {
            updateItemView(5);
        }

        private void SX_MouseDown(object sender, System.Windows.Input.MouseButtonEventArgs e)
        {
            updateItemView(6);
        }

        private void YJ_MouseDown(object sender, System.Windows.Input.MouseButtonEventArgs e)
        {
            updateItemView(7);
        }

        private void MZ_MouseDown(object sender, System.Windows.Input.MouseButtonEventArgs e)
        {
            updateItemView(8);
        }
        


        /// <summary>
        /// The first nine members tag combo box items and select the text and images. Their numeric
        /// values differ from the row indices that updateItemView uses; for example, Phone_XM is 2
        /// but its row is 5.
        /// </summary>
        public enum EmPhoneType
        {
            Phone_LX,
            Phone_HW,
            Phone_XM,
            Phone_VI,
            Phone_OP,
            Phone_MZ,
            Phone_YJ,
            Phone_SX,
            Phone_UNIVERSAL,
            // Tag of a brand entry in the fold-out list: open (its steps shown) or closed.
            Occupying,
            empty
        };
    }
}
