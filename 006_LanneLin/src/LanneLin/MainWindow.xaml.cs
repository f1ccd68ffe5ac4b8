/*
 * Shows the upgrade window bound to the shared UpgradeViewModel and lets the user drag it by its
 * grid. On load, it points the native DLL search path three folders above the executable before
 * initialising analytics.
 */
using LanneLin.Common;
using LanneLin.Models;
using LanneLin.ViewModels;
using NLog;
using System;
using System.Media;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Shapes;
using Microsoft.Win32;
using System.Windows.Threading;

namespace LanneLin
{
    /// <summary>
    /// MainWindow.xaml 的交互逻辑
    /// </summary>
    public partial class MainWindow : Window
    {
        [DllImport("kernel32.dll", SetLastError = true, CharSet = CharSet.Auto)]
        private static extern bool SetDllDirectory(string lpPathName);

        private void AddResourceDictionary()
        {
            ResourceDictionary dictionary = new ResourceDictionary();
            dictionary.Source = new Uri("Style/Style.xaml", UriKind.RelativeOrAbsolute);
            this.Resources.MergedDictionaries.Add(dictionary);
        }

        private NLog.Logger _logger = NLog.LogManager.GetCurrentClassLogger();

        /// <summary>
        /// Style/Style.xaml is merged before InitializeComponent, so its resources are in place
        /// while the XAML loads.
        /// </summary>
        public MainWindow()
        {
            AddResourceDictionary();
            InitializeComponent();
            this.DataContext = UpgradeViewModel.Instance;
        }

        private void Grid_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            DragMove();
        }
        private void Window_Loaded(object sender, RoutedEventArgs e)
        {
            try
            {
                string path = System.Reflection.Assembly.GetExecutingAssembly().Location.ToString();//当前可执行程序的路径
                // Three GetDirectoryName calls drop the file name and two folders:
                // C:\a\b\c\app.exe gives C:\a.
                string nPath = System.IO.Path.GetDirectoryName(System.IO.Path.GetDirectoryName(System.IO.Path.GetDirectoryName(path)));
                // Set before BigDataMethod.Init so that native libraries loaded later are also
                // searched for in nPath; the returned bool is ignored.
                SetDllDirectory(nPath);
                _logger.Info(String.Format("Window_Loaded exepath = {0}, nPath = {1}",path,nPath))  ;  

                BigDataMethod.Init();
            }
            catch (Exception ex)
            {
                _logger.Error(ex);
            }
        }
    }
}
