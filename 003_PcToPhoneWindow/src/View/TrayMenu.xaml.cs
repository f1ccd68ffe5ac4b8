/*
 * Tray menu window that hides itself rather than closing when the mouse leaves its StackPanel, so
 * the same instance can be shown again later.
 */
using Microsoft.Win32;
using Newtonsoft.Json;
using PcToPhoneWindow.Common;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Forms;
using System.Windows.Input;
using System.Windows.Interop;

namespace PcToPhoneWindow.View
{
    public partial class TrayMenu : Window
    {
        public TrayMenu()
        {
            InitializeComponent();
        }

        private void StackPanel_MouseLeave(object sender, System.Windows.Input.MouseEventArgs e)
        {
            this.Hide();
        }
    }
}
