using System.Windows;

namespace Install
{
    /// <summary>
    /// RecoverWindow.xaml 的交互逻辑
    /// </summary>
    public partial class RecoverWindow : Window
    {
        public RecoverWindow(Window window)
        {
            this.InitializeComponent();

            // Centers on the owner the same way ExitWindow does, using this window's declared
            // 400x200 size.
            Left = window.Left + window.Width / 2.0d - this.Width / 2.0d;
            Top = window.Top + window.Height / 2.0d - this.Height / 2.0d;
        }

        /// <summary>
        /// 确认按钮点击事件
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void Button_Click_RecoverContinue(object sender, RoutedEventArgs e)
        {
            // The choice is uploaded on its own thread, so the dialog closes without waiting.
            // Confirming reports Override, and canceling reports NotOverride.
            BigDataMethod.clickEvent(BigDataValue.Override);   // 误触-覆盖之前安装克隆程序
            this.DialogResult = true;
        }

        /// <summary>
        /// 取消按钮点击事件
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void Button_Click_Close(object sender, RoutedEventArgs e)
        {
            BigDataMethod.clickEvent(BigDataValue.NotOverride); // 误触-不覆盖之前安装克隆程序
            this.DialogResult = false;
        }
    }
}
