using System;
using System.IO;
using Install;
using Microsoft.Win32;
using Xunit;

namespace Install.Tests
{
    public class InstallerTests : IDisposable
    {
        const string UninstallKey = @"SOFTWARE\Microsoft\Windows\CurrentVersion\Uninstall\ZalreFenLite";
        readonly string dir = Path.Combine(Path.GetTempPath(), "Install.Tests." + Guid.NewGuid().ToString("N"));
        // The payload is written under a Windows path ("...\Evritra One\lenovotemp.exe"), which is one
        // file name here, while Mono's Process.Start reads the backslash as a folder separator.
        readonly string released = Path.GetTempPath() + @"Evritra One\lenovotemp.exe";
        readonly string started = Path.Combine(Path.GetTempPath(), "Evritra One", "lenovotemp.exe");

        static InstallerTests()
        {
            // Mono keeps HKLM in files: a store of this test run's own, inherited by the stand-in it starts.
            string store = Path.Combine(Path.GetTempPath(), "Install.Tests.registry");
            if (Directory.Exists(store)) Directory.Delete(store, true);
            Environment.SetEnvironmentVariable("MONO_REGISTRY_PATH", store);
        }

        public void Dispose()
        {
            if (Directory.Exists(dir)) Directory.Delete(dir, true);
            // RemoveEmbeddedFile can't run here (it names a WPF MessageBox), so the payload copies go here.
            if (File.Exists(released)) File.Delete(released);
            if (File.Exists(started)) File.Delete(started);
        }

        [Fact]
        public void InstallRunsTheEmbeddedPayloadAndRecordsTheUninstallValues()
        {
            Registry.LocalMachine.DeleteSubKeyTree(UninstallKey, false);
            string path = Path.Combine(dir, "ZalreFenLite");
            var installer = new Installer();
            Assert.False(installer.HasInstalled);
            installer.InstallPath = path;

            Assert.True(installer.ReleaseEmbeddedFile());
            if (released != started)
            {
                Directory.CreateDirectory(Path.GetDirectoryName(started));
                File.Copy(released, started, true);
            }
            installer.StartInstall();
            installer.WriteNsisUninstallKey();
            installer.WriteUnstallExeRegistryKey();

            Assert.Equal(RunNsisState.finish, installer.NsisState);
            Assert.True(File.Exists(Path.Combine(path, "nsis.exe")));
            Assert.True(File.Exists(Path.Combine(path, "Lite", "ZalreFen.exe")));
            using (var key = Registry.LocalMachine.OpenSubKey(UninstallKey))
            {
                Assert.Equal(path + @"\nsis.exe", key.GetValue("UninstallNsisPath"));
                Assert.Equal(path + @"\Lite\Uninstall.exe", key.GetValue("UninstallString"));
                Assert.Equal(path, key.GetValue("UninstallPath"));
            }
        }

        [Fact]
        public void AnEarlierInstallIsFoundAtItsRecordedFolder()
        {
            using (var key = Registry.LocalMachine.CreateSubKey(UninstallKey))
            {
                key.SetValue("UninstallPath", dir);
            }

            var installer = new Installer();

            Assert.True(installer.HasInstalled);
            Assert.Equal(dir, installer.HasInstallPath);
            Assert.Equal(dir, installer.InstallPath);
        }

        [Fact]
        public void FreeSpaceComesFromTheDriveOfTheFolderAndIsNoneForAnEmptyPath()
        {
            Assert.True(CommonHelper.GetDiskFreeSpace(Path.GetTempPath()) > 0);
            Assert.Equal(0, CommonHelper.GetDiskFreeSpace(""));
        }
    }
}
