// Stand-in for the NSIS installer payload that Install.exe carries as Install.Resource.NsisInstaller.exe.
// Run as `NsisInstaller.exe /S /D=<folder>` (/D= takes the rest of the line, spaces included), it lays
// out what the suite expects in <folder>: nsis.exe (the uninstaller stand-in), Lite\ZalreFen.exe and
// Lite\Uninstall.exe (blank placeholders), and creates the HKLM uninstall key with DisplayVersion.
using System;
using System.IO;
using Microsoft.Win32;

namespace NsisInstaller
{
    static class Program
    {
        const string UninstallKey = @"SOFTWARE\Microsoft\Windows\CurrentVersion\Uninstall\ZalreFenLite";
        const string DisplayVersion = "1.0.0.0";

        static int Main(string[] args)
        {
            string line = string.Join(" ", args);
            int at = line.IndexOf("/D=", StringComparison.Ordinal);
            if (at < 0) return 2;
            string dir = line.Substring(at + 3);

            string lite = Path.Combine(dir, "Lite");
            Directory.CreateDirectory(lite);
            using (var payload = typeof(Program).Assembly.GetManifestResourceStream("nsis.exe"))
            using (var file = File.Create(Path.Combine(dir, "nsis.exe")))
            {
                payload.CopyTo(file);
            }
            File.WriteAllBytes(Path.Combine(lite, "ZalreFen.exe"), new byte[0]);
            File.WriteAllBytes(Path.Combine(lite, "Uninstall.exe"), new byte[0]);

            using (var key = Registry.LocalMachine.CreateSubKey(UninstallKey))
            {
                key.SetValue("DisplayVersion", DisplayVersion);
            }
            return 0;
        }
    }
}
