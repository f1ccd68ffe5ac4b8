using System;
using System.IO;
using Microsoft.Win32;
using Uninstall;
using Xunit;

namespace Uninstall.Tests
{
    public class UninstallerTests : IDisposable
    {
        const string UninstallKey = @"SOFTWARE\Microsoft\Windows\CurrentVersion\Uninstall\ZalreFenLite";
        readonly string dir = Path.Combine(Path.GetTempPath(), "Uninstall Tests " + Guid.NewGuid().ToString("N"));

        static UninstallerTests()
        {
            // Mono keeps HKLM in files: a store of this test run's own, inherited by the stand-in it starts.
            string store = Path.Combine(Path.GetTempPath(), "Uninstall.Tests.registry");
            if (Directory.Exists(store)) Directory.Delete(store, true);
            Environment.SetEnvironmentVariable("MONO_REGISTRY_PATH", store);
        }

        public void Dispose()
        {
            if (Directory.Exists(dir)) Directory.Delete(dir, true);
        }

        [Fact]
        public void UninstallRunsTheRecordedUninstallerAndEndsInFinish()
        {
            string nsis = Path.Combine(dir, "nsis.exe");
            string app = Path.Combine(dir, "Lite", "ZalreFen.exe");
            Directory.CreateDirectory(Path.GetDirectoryName(app));
            File.Copy(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "NsisUninstaller.exe"), nsis);
            File.WriteAllBytes(app, new byte[0]);
            using (var key = Registry.LocalMachine.CreateSubKey(UninstallKey))
            {
                key.SetValue("UninstallNsisPath", nsis);
            }

            var uninstaller = new Uninstaller();
            Assert.Equal(nsis, uninstaller.NsisUninstallPath);
            Assert.Equal(RunNsisState.undone, uninstaller.NsisState);

            uninstaller.StartUninstall();

            Assert.Equal(RunNsisState.finish, uninstaller.NsisState);
            Assert.False(File.Exists(app));
            Assert.Null(Registry.LocalMachine.OpenSubKey(UninstallKey));
        }

        [Fact]
        public void WithNoRecordedUninstallerTheRunStillEndsInFinish()
        {
            Registry.LocalMachine.DeleteSubKeyTree(UninstallKey, false);

            var uninstaller = new Uninstaller();
            Assert.False(File.Exists(uninstaller.NsisUninstallPath));

            uninstaller.StartUninstall();
            Assert.Equal(RunNsisState.finish, uninstaller.NsisState);
        }
    }
}
