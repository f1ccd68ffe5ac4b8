// Stand-in for the NSIS uninstaller (nsis.exe in the install folder) that the real installer
// payload lays out. Run as `nsis.exe /S _?=<install folder>`, it removes what the installer
// stand-in laid out: Lite\ZalreFen.exe, Lite\Uninstall.exe and the uninstall registry key.
// Without _?= it works on its own folder, as NSIS does.
using System;
using System.IO;
using System.Linq;
using Microsoft.Win32;

namespace NsisUninstaller
{
    static class Program
    {
        const string UninstallKey = @"SOFTWARE\Microsoft\Windows\CurrentVersion\Uninstall\ZalreFenLite";

        static int Main(string[] args)
        {
            string dir = args.Where(a => a.StartsWith("_?=")).Select(a => a.Substring(3)).FirstOrDefault()
                ?? AppDomain.CurrentDomain.BaseDirectory;
            string lite = Path.Combine(dir, "Lite");
            foreach (var file in new[] { "ZalreFen.exe", "Uninstall.exe" })
            {
                try { File.Delete(Path.Combine(lite, file)); }
                catch (IOException) { }            // a running Uninstall.exe stays until reboot
                catch (UnauthorizedAccessException) { }
            }
            if (Directory.Exists(lite) && !Directory.EnumerateFileSystemEntries(lite).Any())
                Directory.Delete(lite);
            Registry.LocalMachine.DeleteSubKeyTree(UninstallKey, false);
            return 0;
        }
    }
}
