using System.Windows;

namespace Install
{
    /// <summary>
    /// ExitWindow.xaml 的交互逻辑
    /// </summary>
    public partial class ExitWindow : Window
    {
        public ExitWindow(Window window)
        {
            this.InitializeComponent();

            // Centers the dialog on its owner using its own declared 400x200 size. For example, an
            // owner at Left 100 with Width 800 gives 100 + 400 - 200 = 300.
            Left = window.Left + window.Width / 2.0d - this.Width / 2.0d;
            Top = window.Top + window.Height / 2.0d - this.Height / 2.0d;
        }

        private void Button_Click_Confirm(object sender, RoutedEventArgs e)
        {
            this.DialogResult = true;
        }

        private void Button_Click_Close(object sender, RoutedEventArgs e)
        {
            this.DialogResult = false;
        }
    }
}
