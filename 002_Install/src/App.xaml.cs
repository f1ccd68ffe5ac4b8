/*
 * Runs at application startup to enforce a single instance, then prepares logging and the UI
 * language. A named mutex keyed on the assembly name detects an earlier instance; if one exists,
 * its main window is brought forward and shutdown is requested. InitiateLogger points LogHelper at
 * a log file under %PROGRAMDATA% and grants access to that folder. LoadLanguageFile then puts the
 * Chinese or English resource dictionary into merged slot 0, based on the current culture.
 */
using System;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Threading;
using System.Windows;
using System.Windows.Threading;

namespace Install
{
    /// <summary>
    /// App.xaml 的交互逻辑
    /// </summary>
    public partial class App : Application
    {
        private const string _proDataPath = @"\Evritra\ZalreFenLite\";
        private static Mutex mutex;
        private void Application_Startup(object sender, StartupEventArgs e)
        {
            bool createdNew;
            string strName = Assembly.GetExecutingAssembly().GetName().Name;
            // createdNew comes back false when a mutex of this name already exists, which is how a
            // second launch is detected.
            mutex = new Mutex(true, strName, out createdNew);

            if (!createdNew)
            {
                //显示已经打开的进程
                Process[] processes = Process.GetProcessesByName(Path.GetFileNameWithoutExtension(strName));
                if (processes.FirstOrDefault() != null)
                {
                    // An nCmdShow of 1 is SW_SHOWNORMAL, which restores that process's main
                    // window.
                    ShowWindow(processes.FirstOrDefault().MainWindowHandle, 1);
                }
                App.Current.Shutdown();
            }
            InitiateLogger();
            LoadLanguageFile();
        }

        private void InitiateLogger()
        {
            try
            {
                var logPath = Environment.ExpandEnvironmentVariables("%PROGRAMDATA%") + _proDataPath;
                var logFilepath = logPath + @"logs\Lite_Install_Log.txt";
                LogHelper.LogPath = logFilepath;
                var dir = Path.GetDirectoryName(logFilepath);
                this.MakeSurePath(dir);
                LogHelper.WriteLog("______________install__init________________");
                // The trailing backslash is trimmed because, directly before the closing quote,
                // command-line parsing would read it as an escaped quote.
                logPath = logPath.TrimEnd(new char[] { '\\' });
                Process.Start("icacls", string.Format(" \"{0}\" /grant Everyone:(M)", logPath));
            }
            catch (Exception ex)
            {
                LogHelper.Error(ex);
            }
        }


        /// <summary>
        /// Recurses up to the parent first, so ancestors are created top-down. Returns true only
        /// when this directory was missing and got created, and false when it already existed or
        /// anything threw.
        /// </summary>
        private bool MakeSurePath(string dir)
        {
            try
            {
                if (!Directory.Exists(dir))
                {
                    string d = Path.GetDirectoryName(dir);
                    MakeSurePath(d);
                    Directory.CreateDirectory(dir);
                    return true;
                }
            }
            catch (Exception)
            {
            }
            return false;
        }

        private void LoadLanguageFile()
        {
            // The name is lowercased so that "zh-CN" matches; every other culture, including other
            // Chinese ones, gets English.
            string ri = CultureInfo.CurrentCulture.Name.ToLower();
            var dict = new ResourceDictionary();
            try
            {
                if ("zh-cn" == ri)
                {
                    dict.Source = new Uri("Language\\zh.xaml", UriKind.Relative);
                }
                else
                {
                    dict.Source = new Uri("Language\\en.xaml", UriKind.Relative);
                }
                // Replacing slot 0 keeps a single language dictionary merged. If anything throws,
                // the empty catch leaves the existing resources untouched.
                if (Application.Current.Resources.MergedDictionaries.Count == 0)
                {
                    Application.Current.Resources.MergedDictionaries.Add(dict);
                }
                else
                {
                    Application.Current.Resources.MergedDictionaries[0] = dict;
                }
            }
            catch (Exception)
            {

            }
        }


        [DllImport("user32.dll", EntryPoint = "ShowWindow")]
        private static extern bool ShowWindow(IntPtr hwnd, int nCmdShow);
    }
}
