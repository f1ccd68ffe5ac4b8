/*
 * Entry point of the upgrader: it sets up file logging, asks RequestHelper whether an upgrade is
 * needed, and fills the shared UpgradeViewModel before any window exists. When an upgrade is
 * needed and the program runs outside the temp folder, it kills other same-named processes, copies
 * its whole folder there, starts the copy with the same arguments and exits. The copy then either
 * shows the upgrade window (no argument, /C or -C) or upgrades silently (/S or -S). ShutdownWin
 * reaches the same static app field to close the window.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Reflection;
using System.Security.AccessControl;
using System.Security.Principal;
using System.Text;
using System.Windows;
using LanneLin.ViewModels;
using LanneLin.Common;
using LanneLin.Models;
using NLog;
using NLog.Config;
using NLog.Layouts;
using NLog.Targets;

namespace LanneLin
{
    class MainApp
    {
        /// <summary>
        /// 主程序入口
        /// </summary>
        /// <param name="args"></param>
        [STAThread]
        static void Main(string[] args)
        {
            try
            {
                // Logging is configured first because GetArguments and every later step write
                // through _logger.
                InitLog();
                _logger = LogManager.GetCurrentClassLogger();

                // The arguments are rejoined into one string for the log and for relaunching the
                // temp copy.
                string sysarg = GetArguments(args);
                _logger.Info("***************************************************");
                _logger.Info($"****************{DateTime.Now.ToString()}  arguments = {sysarg}*************");
                _logger.Info("***************************************************");
                
                UpgradeInfo upInfo = null;
                // CheckLanneLin returns false when no upgrade is needed. The view model is filled
                // in both branches before any window exists.
                if (!RequestHelper.CheckLanneLin(out upInfo)) //不需要升级
                {
                    UpgradeViewModel.Instance.SetUpgradeInfo(upInfo);
                    _logger.Info(string.Format("不需要升级..."));
                    // With no upgrade pending, the window opens only for a plain launch; any
                    // argument, such as /S, ends the process quietly.
                    if (args == null || args.Length == 0)
                    {
                        app = new App();
                        app.Run();
                    }
                    return;
                }
                else
                {
                    UpgradeViewModel.Instance.SetUpgradeInfo(upInfo);
                }

                string execlient = null;
                
                // False means this process is not the temp copy: execlient holds the copy's exe
                // path, or is empty if preparing failed, and RunFile starts it before Main
                // returns.
                if (!CheckIsReplicator(out execlient))
                {
                    RunFile(execlient, sysarg);
                }
                else{
                
                    // Switches are compared after ToUpper, so /c and -C both match; an
                    // unrecognised first argument falls through and the copy exits doing nothing.
                    if (args == null || args.Length == 0 || args[0].ToUpper() == "/C" || args[0].ToUpper() == "-C")
                    {
                        _logger.Info("提示升级开始...");
                        app = new App();
                        app.Run();
                    }
                    else if (args[0].ToUpper() == "/S" || args[0].ToUpper() == "-S")
                    {
                        _logger.Info("静默升级开始...");
                        RequestHelper.SlientUpgrade();
                    }
                }
            }
            catch (Exception e)
            {
                // Any exception from the upgrade flow, including a failed process start, is logged
                // with its stack trace, and Main then returns.
                _logger.Error($"升级异常...{e.Message}; {e.StackTrace}");
            }
        }


        #region helper Method

        /// <summary>
        /// Appended to the ProgramData folder; the leading backslash supplies the separator because
        /// plain concatenation is used.
        /// </summary>
        private const string LOGPATH = "\\Evritra\\ZalreFenLite\\logs\\";//log的目录

        //日志对象.
        private static NLog.Logger _logger;
        static App app;

        /// <summary>
        /// 初始化日志对象
        /// </summary>
        static void InitLog()
        {

            // If the Programdata variable is missing, null concatenates as an empty string and the
            // path becomes rooted at the current drive.
            string path = System.Environment.GetEnvironmentVariable("Programdata") + LOGPATH;
            MakeSurePath(path);

            string filename = path + "zalrefen_upgrade.txt";

            var config = new LoggingConfiguration();
            // KeepFileOpen false reopens the file for each write; once the file passes the size
            // limit it is archived with rolling numbers.
            var target = new FileTarget("logfile")
            {
                FileName = filename,
                Layout =
                    "${longdate}|${threadid}|${level:uppercase=true}|${logger}|${message}",
                Encoding = Encoding.UTF8,
                ArchiveAboveSize = 1048576,//1 MB
                ArchiveNumbering = ArchiveNumberingMode.Rolling,
                KeepFileOpen = false,
            };
            config.AddRule(NLog.LogLevel.Trace, NLog.LogLevel.Fatal, target);
            NLog.LogManager.Configuration = config;
        }

        //确保日志目录存在
        static bool MakeSurePath(string dir)
        {
            // Walks up with GetDirectoryName until an existing folder is found, then creates the
            // missing folders on the way back down. Returns true only when dir itself was missing;
            // InitLog ignores the result.
            if (!Directory.Exists(dir))
            {
                MakeSurePath(Path.GetDirectoryName(dir));
                Directory.CreateDirectory(dir);
                return true;
            }
            return false;
        }

        /// <summary>
        /// Posts Shutdown through the App's dispatcher, so it can be called from a worker thread;
        /// it does nothing when no window was started.
        /// </summary>
        public static void ShutdownWin()
        {
            if (app != null)
            {
                app.Dispatcher.BeginInvoke(new Action(() => { app.Shutdown(); }));
            }

        }

        /// <summary>
        /// 运行指定的程序
        /// </summary>
        /// <param name="execlient"></param>
        static void RunFile(string execlient, string args = "")
        {
            // An empty path, e.g. when preparing the temp copy failed, is only logged, and nothing
            // starts.
            if (String.IsNullOrEmpty(execlient))
            {
                _logger.Warn(String.Format("RunFile failed {0}", execlient));
                return;
            }

            // Empty args use the one-argument Process.Start; otherwise the joined string, e.g. "
            // /S ", becomes the command line and the new process splits it again.
            if (String.IsNullOrEmpty(args))
            {
                _logger.Info(String.Format("启动进程：{0}———args = {1}—————", execlient, args));
                System.Diagnostics.Process.Start(execlient);
            }

            else
            {
                _logger.Info(String.Format("启动进程：{0}———args = {1}—————", execlient, args));
                System.Diagnostics.Process.Start(execlient, args);
            }
        }

        /// <summary>
        /// 获得启动参数
        /// </summary>
        /// <param name="args"></param>
        /// <returns></returns>
        static String GetArguments(string[] args)
        {
            if (args == null)
            {

                _logger.Info("args == null");
                return "";
            }

            int argslength = args.Length;
            if (argslength > 0)
            {
                // Starts with a space and adds one after each argument: {"/S", "x"} becomes " /S x
                // ".
                string ret = " ";
                for (int i = 0; i < argslength; i++)
                {
                    ret += String.Format("{0} ", args[i]);
                }
                _logger.Info(String.Format("args == {0}", ret));
                return ret;
            }
            return "";
        }

        /// <summary>
        /// Copies every file, then recurses into each subfolder; an exception is logged and turns
        /// into false.
        /// </summary>
        static bool CopyDirectory(string SourcePath, string DestinationPath, bool overwriteexisting)
        {

            bool ret = false;
            try
            {
                // Trailing separators make plain concatenation work, e.g. C:\app and name.dll give
                // C:\app\name.dll.
                SourcePath = SourcePath.EndsWith(@"\") ? SourcePath : SourcePath + @"\";
                DestinationPath = DestinationPath.EndsWith(@"\") ? DestinationPath : DestinationPath + @"\";

                if (Directory.Exists(SourcePath))
                {
                    if (!Directory.Exists(DestinationPath))
                    {
                        Directory.CreateDirectory(DestinationPath);
                    }

                    foreach (string fileName in Directory.GetFiles(SourcePath))
                    {
                        FileInfo fileInfo = new FileInfo(fileName);
                        fileInfo.CopyTo(DestinationPath + fileInfo.Name, overwriteexisting);
                    }

                    foreach (string drectoryName in Directory.GetDirectories(SourcePath))
                    {
                        DirectoryInfo drectoryInfo = new DirectoryInfo(drectoryName);
                        if (!CopyDirectory(drectoryName, DestinationPath + drectoryInfo.Name, overwriteexisting))
                            ret = false;
                    }
                }
                ret = true;
            }
            catch (Exception e)
            {
                _logger.Error(e);
                ret = false;
            }
            return ret;
        }

        /// <summary>
        /// 检查升级程序是否自复制
        /// </summary>
        /// <param name="filePath"></param>
        /// <returns></returns>
        static bool CheckIsReplicator(out string filePath)
        {
            // filePath stays empty when this process is already the copy or when an exception
            // occurs before it is set.
            filePath = string.Empty;
            try
            {
                string dir = Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location);
                String tempDir = Path.Combine(Path.GetTempPath(), "ZalreFen.Upgrade");

                _logger.Info(String.Format("dir = {0}; tempDir = {1}; tempDir.Contains(dir) = {2} ;", dir, tempDir, tempDir.Contains(dir)));

                // Substring test on the full temp path: it holds when the executable's folder path
                // appears inside tempDir, for example when it is tempDir itself.
                if (tempDir.Contains(dir)) //运行形式
                {
                    //this is replicator
                    _logger.Info("in tempDir, upgrade action");
                    return true;
                }

                string fileName = Assembly.GetExecutingAssembly().GetName().Name;

                filePath = Path.Combine(tempDir, fileName + ".exe");

                //结束进程

                Process[] processes = Process.GetProcessesByName(fileName);
                // Every process named after the assembly, except this one, is killed before the
                // folder is copied.
                if (processes != null)
                {
                    for(int i = 0,length=processes.Length;i<length;i++)
                    if (processes[i].Id != Process.GetCurrentProcess().Id)
                    {
                        processes[i].Kill();

                    }

                }
                // The temp folder is deleted and recreated so no file from an earlier copy
                // survives; CopyDirectory's result is not checked.
                if (Directory.Exists(tempDir))
                {
                    Directory.Delete(tempDir, true);
                }

                Directory.CreateDirectory(tempDir);
                CopyDirectory(dir, tempDir, true);

                return false;
            }
            catch (Exception e)
            {
                _logger.Error(e);
                // On error the method still reports false, so Main goes on to RunFile with
                // whatever filePath holds.
                return false;
            }
        }

        #endregion

    }
}
