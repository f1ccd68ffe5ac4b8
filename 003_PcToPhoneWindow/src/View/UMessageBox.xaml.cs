/*
 * Modal message window owned by the main view and shared through GetInstance. Show picks one of
 * four content panels from the exact title text, sizes the box to cover the main view minus its
 * frame margins, and returns the dialog result. The Yes and No handlers set that result and clear
 * the shared instance. ForceClose and the Closed handler also clear it, so the next GetInstance
 * creates a fresh window.
 */
using Communication.Common;
using NLog;
using PcToPhoneWindow.Common;
using PcToPhoneWindow.Common.DPI;
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;

namespace PcToPhoneWindow.View
{
    public partial class UMessageBox : DPIWindow
    {
        private static Logger _logger = LogManager.GetCurrentClassLogger();
        public UMessageBox()
        {
            InitializeComponent();
            Owner = AppManager.Instance.MainView;
            // Clears the shared field only if it still points to this window, so closing an older
            // window does not drop a newer instance.
            Closed += (s, e) => { if (_instance == this) _instance = null; };
            this.WindowStartupLocation = WindowStartupLocation.CenterOwner;
            // The later assignment is the one in effect: placement is manual, with Left and Top
            // set in Show.
            this.WindowStartupLocation = WindowStartupLocation.Manual;
        }
        /// <summary>
        /// Shared instance for GetInstance. The Yes/No handlers, ForceClose and closing reset it to null, so
        /// the next GetInstance builds a new window, since a closed WPF window cannot be shown
        /// again.
        /// </summary>
        private static UMessageBox _instance = null;

        public static UMessageBox GetInstance()
        {
            // Creates the window on first use and after any path that reset _instance; otherwise
            // the same window is returned.
            if (_instance == null)
            {
                _instance = new UMessageBox();
            }
            return _instance;
        }

        public bool? Show(string title)
        {
            try
            {
                Title = title;
                // Titles are matched exactly; a title that matches none of the four leaves each
                // panel's visibility as earlier calls or the XAML left it.
                if (title == "找不到我的设备")
                {
                    type_NoFind.Visibility = Visibility.Visible;
                    type_restart.Visibility = Visibility.Collapsed;
                    type_connectionFails.Visibility = Visibility.Collapsed;
                    type_deletePrompt.Visibility = Visibility.Collapsed;
                }
                else if (title == "重启提示")
                {
                    type_NoFind.Visibility = Visibility.Collapsed;
                    type_restart.Visibility = Visibility.Visible;
                    type_connectionFails.Visibility = Visibility.Collapsed;
                    type_deletePrompt.Visibility = Visibility.Collapsed;
                }
                else if (title == "连接失败")
                {
                    type_NoFind.Visibility = Visibility.Collapsed;
                    type_restart.Visibility = Visibility.Collapsed;
                    type_connectionFails.Visibility = Visibility.Visible;
                    type_deletePrompt.Visibility = Visibility.Collapsed;
                }
                else if (title == "确认删除")
                {
                    type_deletePrompt.Visibility = Visibility.Visible;
                    type_NoFind.Visibility = Visibility.Collapsed;
                    type_restart.Visibility = Visibility.Collapsed;
                    type_connectionFails.Visibility = Visibility.Collapsed;
                }
                // UILastScale scales the frame margins, and folding drops the left margin to 0.
                // For example, a 400 by 800 main window with LeftFrame 10, TopFrame 20 and scale
                // 1.5 gives a 385 by 770 box placed 15 right of and 30 below the main window's
                // corner.
                var h = AppManager.Instance.MainView.UILastScale;
                SetSize = new Size(Window.GetWindow(AppManager.Instance.MainView).Width - (AppManager.Instance.MainViewModel.IsFolding ? 0 : AppManager.Instance.MainViewModel.ViewSettings.LeftFrame) * h, Window.GetWindow(AppManager.Instance.MainView).Height - (AppManager.Instance.MainViewModel.ViewSettings.TopFrame * h));
                Left = Window.GetWindow(AppManager.Instance.MainView).Left + (AppManager.Instance.MainViewModel.IsFolding ? 0 : AppManager.Instance.MainViewModel.ViewSettings.LeftFrame) * h;
                Top = Window.GetWindow(AppManager.Instance.MainView).Top + (AppManager.Instance.MainViewModel.ViewSettings.TopFrame * h);
                // ShowDialog blocks until DialogResult is set or the window closes; any exception
                // in this method is written to the console and reported as null.
                return _instance.ShowDialog();
            }
            catch (Exception ex)
            {
                Console.WriteLine(ex.Message);
                return null;
            }
        }
        #region
        public string Title
        {
            get { return lblTitle.Text; }
            set { lblTitle.Text = value; }
        }

        public string Message
        {
            get { return lblMsg.Text; }
            set { lblMsg.Text = value; }
        }

        public string ButtonContent
        {
            get { return btn.Content.ToString(); }
            set { btn.Content = value; }
        }

        private void Yes_MouseLeftButtonDown(object sender, RoutedEventArgs e)
        {
            try
            {
                BigDataMethod.clickEvent("AU1008");
                // Setting DialogResult on a window shown with ShowDialog ends the dialog, so Show
                // returns true here and false from the No handler.
                DialogResult = true;
                _instance = null;
            }
            catch (Exception ex)
            {
                Console.WriteLine(ex.Message);
            }
        }

        private void No_MouseLeftButtonDown(object sender, RoutedEventArgs e)
        {
            try
            {
                BigDataMethod.clickEvent("AU1009");
                DialogResult = false;
                _instance = null;
            }
            catch (Exception ex)
            {
                Console.WriteLine(ex.Message);
            }
        }

        #endregion

        public Size SetSize
        {
            // Reads and writes the size of the inner main element, not the window; the setter also
            // applies font sizes from the view settings to the title, message and both buttons.
            get { return new Size(main.Width, main.Height); }
            set
            {
                main.Width = value.Width;
                main.Height = value.Height;
                lblTitle.FontSize = AppManager.Instance.MainViewModel.ViewSettings.UmPontSize;
                lblMsg.FontSize = AppManager.Instance.MainViewModel.ViewSettings.HomePageControlFontsize;
                btn.FontSize = AppManager.Instance.MainViewModel.ViewSettings.HomePageControlFontsize;
                btn1.FontSize = AppManager.Instance.MainViewModel.ViewSettings.HomePageControlFontsize;
                line.Width = value.Width * 0;
            }
        }

        public void ForceClose()
        {
            try
            {
                // The field is reset before Close, so it no longer points to this window even if
                // Close throws.
                _instance = null;
                Close();

            }
            catch (Exception ex)
            {
                Console.WriteLine(ex.Message);
            }
        }

        private void TextBlock_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            // Logs a click event carrying the phone summary, then calls OpenUrlOnDefaultbrowser
            // with argument 1.
            BigDataMethod.clickEvent("AU1007", "state", AppManager.Instance.BigData_PhoneSummy());
            EvritraBusiness.OpenUrlOnDefaultbrowser(1);
        }
    }
}
