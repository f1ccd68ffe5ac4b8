using System;
using System.Windows;
using System.Reflection;
using System.IO;
using Microsoft.Win32;
using System.Diagnostics;
using RunAsUser;

namespace Install
{
    /// <summary>
    /// Holds the install state and target folder. The constructor reads the registry, so after an
    /// earlier install InstallPath already points at the recorded folder.
    /// </summary>
    public class Installer : ViewModelBase
    {
        public const string APP_Regist_Key = "ZalreFenLite";
        public const string APP_Path_Key = "ZalreFenLite";
        //registkey
        private const string uninstallkey32 = @"SOFTWARE\Microsoft\Windows\CurrentVersion\Uninstall\ZalreFenLite";
        private string RegistryKey64 = @"SOFTWARE\\Microsoft\\Windows\\CurrentVersion\\Uninstall\\ZalreFenLite";
        private string installPath = @"C:\Program Files (x86)\Evritra\ZalreFenLite";
        private string Key_UninstallNsisPath = "UninstallNsisPath";
        private string Key_apppath = "apppath";
        private string Key_UninstallString = "UninstallString";
        private string Key_UninstallPath = "UninstallPath";


        


        private string exeFile = System.Reflection.Assembly.GetEntryAssembly().GetName().Name + ".exe";
        private string uninstallExeFile = "Uninstall.exe";
        private string SubDir = "Lite";
        private string exeFileInstalled = "ZalreFen.exe";
        
        private string embeddedFile = "Evritra One.exe";
        private string tempEmbeddedFile = "";
        private string embeddedTempPath = "";
        private string NsisInstall = "NsisInstaller.exe";
        private string nsisFile = "nsis.exe";
        private string hasInstallPath = "";
        private string HasInstalledPath = "";

        private RunNsisState nsisState;
        public RunNsisState NsisState
        {
            get { return nsisState; }
            set
            {
                if (nsisState == value) return;
                nsisState = value;
            }
        }

        private InstallState installState;
        private UInt64 installPackageSize;
        private UInt64 spaceNeed;
        public event Action<InstallState> StateChangedEvent;
        public InstallState State
        {
            get { return installState; }
            set
            {
                // StateChangedEvent fires only on a real change, so assigning the current state
                // again notifies no one.
                if (installState == value) return;
                installState = value;
                StateChangedEvent?.Invoke(value);
            }
        }

        /// <summary>
        /// Returns null, not empty, when no earlier install was found.
        /// </summary>
        public string HasInstallPath
        {
            get
            {
                if (hasInstalled)
                    return this.hasInstallPath;
                else
                    return null;

            }
        }

        /// <summary>
        /// 获取和修改安装位置
        /// </summary>
        public string InstallPath
        {
            get { return installPath; }
            set
            {
                if (value == installPath) return;
                installPath = value;

            }
        }

        private bool hasInstalled = false;
        public bool HasInstalled => hasInstalled;

        public Installer()
        {
            CheckPCInstallState();
        }

        public void BeforeInstall()
        {
        }

        /// <summary>
        /// 启动应用程序
        /// </summary>
        public void LaunchApp()
        {
            // Builds a path like C:\Program Files
            // (x86)\Evritra\ZalreFenLite/Lite/ZalreFen.exe. Windows accepts the mixed
            // separators.
            var path = $"{installPath}/{SubDir}/{exeFileInstalled}";
            LaunchApp(path);
        }

        /// <summary>
        /// 根据给定路径启动应用
        /// </summary>
        /// <param name="exePath"></param>
        private void LaunchApp(string exePath)
        {
            RunProcessAsCommonUser.CreateProcess(exePath);
        }

        /// <summary>
        /// 启动安装
        /// </summary>
        public void StartInstall()
        {
            StartInstall(installPath);
        }

        /// <summary>
        /// 指定路径安装
        /// </summary>
        /// <param name="path"></param>
        public void StartInstall(string path)
        {
            // NSIS silent switches: /S suppresses the UI, and /D= must come last and stays
            // unquoted because it takes the rest of the line, spaces included.
            string tarValue = $"/S /D={path}";
            try
            {
                // embeddedTempPath is set only by ReleaseEmbeddedFile, which must run before this.
                Process releaseProcess = startProcess(embeddedTempPath, $"{tarValue}");
                //等待两分钟 没跑完直接退出
                var exited = releaseProcess.WaitForExit(1000 * 120);
                if (!exited)
                {
                    LogHelper.WriteLog("time out once,retry");
                    // The stalled installer is killed before the retry so two copies never write
                    // the same folder. The 200 ms pause gives it time to end.
                    releaseProcess.Kill();
                    System.Threading.Thread.Sleep(200);
                    releaseProcess = startProcess(embeddedTempPath, tarValue);
                    exited = releaseProcess.WaitForExit(1000 * 120);
                    if (!exited)
                    {
                        LogHelper.WriteLog("time out 2, failed");
                        releaseProcess.Kill();
                        System.Threading.Thread.Sleep(200);
                    }

                }
                
                // True only if one of the two runs ended within its 120 s. The worst case before
                // giving up is about 240 s plus the pauses.
                if (exited)
                {
                    nsisState = RunNsisState.finish;
                    return;
                }

                
                nsisState = RunNsisState.undone;
                return;
            }
            catch (Exception ex)
            {
                // Failures to start are only logged, and nsisState keeps whatever value it had.
                LogHelper.WriteLog(ex.Message);
            }
        }

        private Process startProcess(string command, string args)
        {
            Process process = new Process();
            process.StartInfo = new ProcessStartInfo(command, args);
            //install中0x2100 出现RedirectStandardOutput 进程不结束情况
            process.StartInfo.RedirectStandardOutput = false;
            // stderr is redirected and read asynchronously so the child never blocks on a full
            // pipe. BeginErrorReadLine requires both this and UseShellExecute = false.
            process.StartInfo.RedirectStandardError = true;
            process.StartInfo.UseShellExecute = false;
            process.Start();
            process.BeginErrorReadLine();
            return process;
        }


        private void CheckPCInstallState()
        {


            var path = CheckRegistryKey();
            // ReadRegistryKey never returns null, so an empty string is the only "not installed"
            // signal.
            if (path == "")
            {
                hasInstalled = false;
                return;
            }

            hasInstalled = true;
            installPath = path;
            hasInstallPath = path;

        }

        /// <summary>
        /// 判断当前电脑是否已经安装
        /// </summary>
        /// <returns></returns>
        private string CheckRegistryKey()
        {
            // Detection relies on the UninstallPath value that WriteUnstallExeRegistryKey records.
            var path = ReadRegistryKey(uninstallkey32, Key_UninstallPath);
            return path;
        }

        public void WriteNsisUninstallKey()
        {
            var nsisPath = installPath + $"\\{nsisFile}";
            WriteRegistryKey(uninstallkey32, Key_UninstallNsisPath, nsisPath);
        }

        /// <summary>
        /// 现在使用Uninstall.exe 作为卸载表示
        /// </summary>
        public void WriteUnstallExeRegistryKey()
        {
            // For example, C:\Program Files (x86)\Evritra\ZalreFenLite\Lite\Uninstall.exe.
            // UninstallString is the value Windows runs to uninstall.
            var uninstallStringPath = $"{installPath}\\{SubDir}\\{uninstallExeFile}";
            WriteRegistryKey(uninstallkey32, Key_UninstallString, uninstallStringPath);

            //判断用的卸载目录
            var uninstallPath = $"{installPath}";
            WriteRegistryKey(uninstallkey32, Key_UninstallPath, uninstallPath);
        }

        /// <summary>
        /// Returns an empty string for a missing subkey, a missing or empty value, or any
        /// exception.
        /// </summary>
        private string ReadRegistryKey(string subKey, string key, int platform = 32)
        {
            if (platform == 32)
            {
                try
                {
                    RegistryKey r = Registry.LocalMachine.OpenSubKey(subKey, false);
                    if (r.GetValue(key) == null)
                    {
                        return string.Empty;
                    }
                    string ret = r.GetValue(key).ToString();
                    r.Close();
                    if (ret == null || ret == "")
                    {
                        return "";
                    }
                    return ret;
                }
                catch (Exception ex)
                {
                    return "";
                }
            }
            else
            {
                var path = Utility.Get64BitRegistryKey("HKEY_LOCAL_MACHINE", subKey, key);
                if (path == null)
                {
                    return "";
                }
                return path;
            }
        }

        /// <summary>
        /// The subkey must already exist because it is only opened for writing, never created.
        /// Failures, including missing rights on HKLM, are logged and not thrown.
        /// </summary>
        private void WriteRegistryKey(string subkey, string key, string keyValue, int platform = 32)
        {
            if (platform == 32)
            {
                try
                {
                    RegistryKey hkml = Registry.LocalMachine;
                    RegistryKey software = hkml.OpenSubKey(subkey, true);
                    software.SetValue(key, keyValue, RegistryValueKind.String);
                    software.Close();
                }
                catch (Exception ex)
                {
                    LogHelper.WriteLog(ex.Message);
                }
            }
            else
            {
                if (Utility.Set64BitRegistryKey("HKEY_LOCAL_MACHINE", subkey, key, keyValue) == null)
                {
                    LogHelper.WriteLog("写注册表 失败");
                }

                return;
            }

        }

        /// <summary>
        /// Writes the embedded NSIS installer to a fixed file under the temp Evritra One folder.
        /// Returns false on any failure, and then StartInstall has no path to run.
        /// </summary>
        public bool ReleaseEmbeddedFile()
        {
            try
            {
                var path = System.IO.Path.GetTempPath() ;
                path += @"Evritra One\";
                if (!Directory.Exists(path))
                {
                    Directory.CreateDirectory(path);
                }
                path += @"lenovotemp.exe";
                this.tempEmbeddedFile = path;
                // A running exe cannot be deleted, so every process with the temp file's name is
                // killed before the old copy is removed.
                if (File.Exists(path))
                {
                    //文件如果存在则杀进程，删除文件
                    Process[] ps = Process.GetProcessesByName("lenovotemp");
                    if (ps.Length != 0)
                    {
                        foreach (var p in ps)
                        {
                            p.Kill();
                        }
                    }

                    File.Delete(path);

                }

                // Set before writing so StartInstall runs exactly this file.
                this.embeddedTempPath = path;
                ReleaseEmbeddedFile(path);
                return true;
            }
            catch (Exception)
            {
                return false;
            }
        }

        private void ReleaseEmbeddedFile(string path)
        {
            var asm = System.Reflection.Assembly.GetExecutingAssembly();
            string appName = "Install";
            string folder = "Resource";
            string file = NsisInstall;
            // Manifest resource names are the default namespace, folder and file joined by dots.
            // Renaming the Resource folder or the namespace makes the lookup return null.
            string resource = $"{appName}.{folder}.{file}";

            var stream = asm.GetManifestResourceStream(resource);
            if (stream == null)
            {
                throw new Exception("嵌入NsisInstaller.exe资源没有找到");
            }
            StreamToFile(stream, path);
        }


        private void StreamToFile(Stream stream, string filepath)
        {
            byte[] buffer = new byte[stream.Length];
            stream.Read(buffer, 0, buffer.Length);
            stream.Seek(0, SeekOrigin.Begin);
            // CreateNew throws if the file exists, which is why the caller deletes any old copy
            // first.
            var fileStream = new System.IO.FileStream(filepath, System.IO.FileMode.CreateNew);
            System.IO.BinaryWriter w = new System.IO.BinaryWriter(fileStream);
            w.Write(buffer);
            w.Close();
            fileStream.Close();
        }

        public void RemoveEmbeddedFile()
        {
            try
            {
                if (File.Exists(tempEmbeddedFile))
                {
                    File.Delete(tempEmbeddedFile);
                }
            }
            catch (Exception e)
            {
                // A failed cleanup is shown to the user instead of being logged.
                MessageBox.Show($"{e.Message}");
            }
        }

        private long GetInstallPackageSize(string filePath)
        {
            if (!File.Exists(filePath))
            {
                return 0;
            }
            var file = new FileInfo(filePath);
            return file.Length;

        }

        private long GetFileSizeInDisk()
        {
            try
            {
                return 0;
            }
            catch (Exception e)
            {
                return 0;
            }
        }

        /// <summary>
        /// 判断是否是指定品牌的机器
        /// </summary>
        /// <returns></returns>
        public bool isEvritraMechine()
        {
            //通过wmic获取的品牌名称为小写，通过信息更新插件获得的是大写，这里统一按照wmic获取内容，统一转换为小写;
            if (CommonHelper.WmiQueryBrand() == "evritra")
            {
                // Only an exact match of the lowercased brand name counts.
                return true;
            }

            return false;
        }

    }
}
