using System;
using System.IO;
using LanneLin.Common;
using LanneLin.Models;
using Microsoft.Win32;
using Stubs;
using Xunit;

namespace Upgrade.Tests
{
    /// <summary>
    /// The upgrader against the update server stand-in. Each test runs the upgrader in a fresh
    /// AppDomain, as a new ZalreFen.Upgrade.exe process would run, with a config file whose
    /// WebGateCatchUrl points at the stand-in; the local version is HKLM DisplayVersion.
    /// </summary>
    public class UpgradeCheckTests : IDisposable
    {
        const string UninstallKey = @"SOFTWARE\Microsoft\Windows\CurrentVersion\Uninstall\ZalreFenLite";
        const string Param = "/S /NCRC";

        readonly string work = Path.Combine(Path.GetTempPath(), "upgrade-tests-" + Guid.NewGuid().ToString("N"));
        readonly string package;
        readonly string downloaded;
        readonly object oldVersion;
        readonly UpdateServer server;
        readonly AppDomain domain;
        readonly Upgrader upgrader;

        public UpgradeCheckTests()
        {
            Directory.CreateDirectory(work);
            package = Path.Combine(work, "pkg-" + Guid.NewGuid().ToString("N") + ".exe");
            File.Copy(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "UpgradePackage.exe"), package);
            downloaded = Path.Combine(Path.GetTempPath(), Path.GetFileName(package));
            using (RegistryKey key = Registry.LocalMachine.OpenSubKey(UninstallKey))
                oldVersion = key?.GetValue("DisplayVersion");

            server = new UpdateServer("2.1.0", package, Param, "fix one\nfix two");
            string config = Path.Combine(work, "ZalreFen.Upgrade.exe.config");
            File.WriteAllText(config, "<?xml version=\"1.0\"?><configuration><appSettings>" +
                $"<add key=\"WebGateCatchUrl\" value=\"{server.CheckUrl}\" /></appSettings></configuration>");
            domain = AppDomain.CreateDomain("upgrader", null, new AppDomainSetup
            {
                ApplicationBase = AppDomain.CurrentDomain.BaseDirectory,
                ConfigurationFile = config
            });
            upgrader = (Upgrader)domain.CreateInstanceAndUnwrap(typeof(Upgrader).Assembly.FullName, typeof(Upgrader).FullName);
        }

        public void Dispose()
        {
            AppDomain.Unload(domain);
            server.Dispose();
            if (oldVersion == null)
                Registry.LocalMachine.DeleteSubKeyTree(UninstallKey, false);
            else
                using (RegistryKey key = Registry.LocalMachine.CreateSubKey(UninstallKey))
                    key.SetValue("DisplayVersion", oldVersion);
            File.Delete(downloaded);
            File.Delete(downloaded + ".args");
            Directory.Delete(work, true);
        }

        static void SetLocalVersion(string version)
        {
            using (RegistryKey key = Registry.LocalMachine.CreateSubKey(UninstallKey))
                key.SetValue("DisplayVersion", version);
        }

        [Fact]
        public void NewerServedVersionIsAnUpgrade()
        {
            SetLocalVersion("2.0.5");

            Assert.True(upgrader.Check(out string version, out string locversion, out bool locneedupdate));
            Assert.Equal("2.1.0", version);
            Assert.Equal("2.0.5", locversion);
            Assert.True(locneedupdate);
        }

        [Fact]
        public void EqualVersionIsNoUpgrade()
        {
            SetLocalVersion("2.1.0");

            Assert.False(upgrader.Check(out _, out string locversion, out bool locneedupdate));
            Assert.Equal("2.1.0", locversion);
            Assert.False(locneedupdate);
        }

        [Fact]
        public void ServerErrorAnswerIsNoUpgrade()
        {
            SetLocalVersion("2.0.5");
            server.ErrorCode = 3;

            Assert.False(upgrader.Check(out _, out _, out bool locneedupdate));
            Assert.False(locneedupdate);
        }

        [Fact]
        public void SilentUpgradeDownloadsThePackageAndKeepsItWhenSizeAndMd5Match()
        {
            SetLocalVersion("2.0.5");

            upgrader.SilentUpgrade();

            // kept in %TEMP%: a download failing the size/MD5 check is deleted
            Assert.Equal(File.ReadAllBytes(package), File.ReadAllBytes(downloaded));
        }

        [Fact]
        public void DownloadNotMatchingSizeAndMd5IsNotRun()
        {
            SetLocalVersion("2.0.5");
            Assert.True(upgrader.Check(out _, out _, out _));
            File.AppendAllText(package, "changed after LanneLin.json was read");

            Assert.True(upgrader.SilentUpgrade());
            Assert.False(File.Exists(downloaded));
            Assert.False(File.Exists(downloaded + ".args"));
        }
    }

    /// <summary>The upgrader's own calls, made inside the test's AppDomain for it.</summary>
    public class Upgrader : MarshalByRefObject
    {
        public bool Check(out string version, out string locversion, out bool locneedupdate)
        {
            bool update = RequestHelper.CheckLanneLin(out UpgradeInfo info);
            version = info.version;
            locversion = info.locversion;
            locneedupdate = info.locneedupdate;
            return update;
        }

        /// <summary>
        /// False when it stopped at RequestHelper.RunFile: under Mono that method can't be
        /// compiled, as it calls MainApp, whose static field is the WPF App, so the package is
        /// started (and its arguments recorded) only where WPF exists.
        /// </summary>
        public bool SilentUpgrade()
        {
            try
            {
                RequestHelper.SlientUpgrade();
                return true;
            }
            catch (TypeLoadException e) when (e.Message.Contains("LanneLin.MainApp"))
            {
                return false;
            }
        }
    }
}
