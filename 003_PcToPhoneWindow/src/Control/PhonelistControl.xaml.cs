/*
 * Shows a list of phone names bound to the PhoneList dependency property, which the constructor
 * loads from AppManager.GetPhoneList.
 */
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using PcToPhoneWindow.Common;

namespace PcToPhoneWindow.Control
{
    /// <summary>
    /// PhonelistControl.xaml 的交互逻辑
    /// </summary>
    public partial class PhoneListControl : UserControl
    {
        public static readonly DependencyProperty PhoneListProperty =
            DependencyProperty.Register("PhoneList", typeof(List<string>), typeof(PhoneListControl), new PropertyMetadata(new List<string>()));
        public List<string> PhoneList
        {
            set { SetValue(PhoneListProperty, value); }
            get { return (List<string>)GetValue(PhoneListProperty); }
        }

        public PhoneListControl()
        {
            InitializeComponent();
            PhoneList = AppManager.Instance.GetPhoneList();
        }
    }
}
