using System;
using System.Diagnostics;
using System.IO;
using Microsoft.Win32;

namespace Uninstall
{
    /// <summary>
    /// Holds the uninstall state and runs the NSIS uninstaller whose path the installer recorded
    /// under the uninstall key (UninstallNsisPath). The constructor reads the registry.
    /// </summary>
    public class Uninstaller
    {
        private const string uninstallkey32 = @"SOFTWARE\Microsoft\Windows\CurrentVersion\Uninstall\ZalreFenLite";
        private const string Key_UninstallNsisPath = "UninstallNsisPath";

        private UninstallState uninstallState;
        public event Action<UninstallState> StateChangedEvent;
        public UninstallState State
        {
            get { return uninstallState; }
            set
            {
                // StateChangedEvent fires only on a real change.
                if (uninstallState == value) return;
                uninstallState = value;
                StateChangedEvent?.Invoke(value);
            }
        }

        // Polled by the progress thread while StartUninstall runs on another thread.
        private volatile RunNsisState nsisState;
        public RunNsisState NsisState => nsisState;

        /// <summary>
        /// Empty when the uninstall key or its UninstallNsisPath value is missing.
        /// </summary>
        public string NsisUninstallPath { get; }

        public Uninstaller()
        {
            NsisUninstallPath = ReadRegistryKey(uninstallkey32, Key_UninstallNsisPath);
        }

        /// <summary>
        /// Runs the NSIS uninstaller silently and waits for it (two minutes at most). NsisState
        /// becomes finish in every outcome, so the progress bar always reaches 100.
        /// </summary>
        public void StartUninstall()
        {
            try
            {
                // Without _?= an NSIS uninstaller copies itself to %TEMP%, starts the copy and
                // returns at once; with it, it runs in place and ends when the files are removed.
                // _?= must come last and stays unquoted.
                var installDir = Path.GetDirectoryName(NsisUninstallPath);
                var process = Process.Start(new ProcessStartInfo(NsisUninstallPath, $"/S _?={installDir}") { UseShellExecute = false });
                if (!process.WaitForExit(1000 * 120))
                {
                    MyLog.Info("uninstall time out");
                    process.Kill();
                }
            }
            catch (Exception ex)
            {
                MyLog.Error(ex);
            }
            finally
            {
                nsisState = RunNsisState.finish;
            }
        }

        private static string ReadRegistryKey(string subKey, string key)
        {
            try
            {
                using (RegistryKey r = Registry.LocalMachine.OpenSubKey(subKey, false))
                {
                    return r?.GetValue(key)?.ToString() ?? "";
                }
            }
            catch (Exception ex)
            {
                MyLog.Error(ex);
                return "";
            }
        }
    }
}
