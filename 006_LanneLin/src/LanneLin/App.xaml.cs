/*
 * Builds and shows the main window from the application constructor; Topmost is set only around
 * Show, so the window opens in front without staying pinned above others.
 */
namespace LanneLin {
    using System.Windows;
    using System.Windows.Media.Animation;
    using LanneLin.Common;
    using LanneLin.ViewModels;
    using LanneLin.Models;
    using NLog;

    /// <summary>
    /// Interaction logic for App.xaml
    /// </summary>
    public partial class App : System.Windows.Application {

        public App()
        {   
             MainWindow mainWindow = new MainWindow();
             mainWindow.Topmost = true;
             mainWindow.Show();
             mainWindow.Topmost = false;
        }
    }
}
