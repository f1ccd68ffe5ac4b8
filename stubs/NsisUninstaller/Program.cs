// Stand-in for the NSIS uninstaller (nsis.exe in the install folder) that the real installer
// payload lays out. Run as `nsis.exe /S _?=<install folder>`, it removes what the installer
// stand-in laid out: Lite\ZalreFen.exe, Lite\Uninstall.exe and the uninstall registry key.
// _?= takes the rest of the line, spaces included; without it the stand-in works on its own folder,
// as NSIS does.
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
            string line = string.Join(" ", args);
            int at = line.IndexOf("_?=", StringComparison.Ordinal);
            string dir = at < 0 ? AppDomain.CurrentDomain.BaseDirectory : line.Substring(at + 3);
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
