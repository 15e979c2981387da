using System;
using System.IO;
using System.Threading;
using Microsoft.Win32;
using Xunit;

namespace Intel.SBA.SbaCcf.Tests
{
    /// <summary>
    /// SbaCcfCfg against Mono's emulated LocalMachine and the dashboard stand-in, copied into a
    /// temporary folder.
    /// </summary>
    public class SbaCcfCfgTests : IDisposable
    {
        private const string CcdKey = @"Software\Intel\WirelessCCD";
        /// <summary>
        /// Unique for each test instance; Dispose deletes it recursively, together with any copied
        /// dashboard.
        /// </summary>
        private readonly string _dir = Path.Combine(Path.GetTempPath(), "SbaCcfCfgTests-" + Guid.NewGuid().ToString("N"));

        public SbaCcfCfgTests()
        {
            // Forces TestEnvironment's static setup to run before the registry is first touched.
            TestEnvironment.Use();
            Environment.SetEnvironmentVariable("SPEEDY_TLI_DIR", _dir);
            SbaCcf.Instance.Init("SbaCcfCfgTests");
            // The false argument keeps this from throwing when the key does not exist yet.
            Registry.LocalMachine.DeleteSubKeyTree(CcdKey, false);
        }

        public void Dispose()
        {
            Registry.LocalMachine.DeleteSubKeyTree(CcdKey, false);
            Directory.Delete(_dir, true);
        }

        /// <summary>
        /// Installs the dashboard stand-in under the given name where the registry points.
        /// </summary>
        private string Dashboard(string name)
        {
            string exe = Path.Combine(_dir, name);
            File.Copy(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "IntelConnectCenter.exe"), exe);
            // The folder is stored with a trailing separator, so the value is a directory path
            // rather than a file name.
            Assert.True(Utils.SetRegKeyString("HKEY_LOCAL_MACHINE", CcdKey, "PROSetBinDir", _dir + Path.DirectorySeparatorChar));
            return exe;
        }

        [Fact]
        public void RegisterWritesKeyAndGadgetFilesAndUnregisterRemovesThem()
        {
            Assert.True(SbaCcfCfg.RegisterSbaIntoCcf());
            Assert.True(SbaCcfCfg.IsSbaRegistryToCcf());
            string gadget = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData),
                @"Intel\STC\Gadgets", "{" + SbaCcf.Instance.AppData("APP_TYPE_ID") + "}");
            Assert.Contains("<gadget>", File.ReadAllText(gadget + ".xml"));
            Assert.True(File.Exists(gadget + ".png"));

            Assert.True(SbaCcfCfg.UnregistrySbaFromCcf());
            Assert.False(SbaCcfCfg.IsSbaRegistryToCcf());
            Assert.False(File.Exists(gadget + ".xml"));
            Assert.False(File.Exists(gadget + ".png"));
            // Unregistering a second time, with nothing left registered, must return false.
            Assert.False(SbaCcfCfg.UnregistrySbaFromCcf());
        }

        [Fact]
        public void IsCcfInstalledFindsEitherDashboardName()
        {
            Assert.False(SbaCcfCfg.IsCcfInstalled());
            // The older executable name ccdash.exe counts as installed, and deleting it makes
            // detection fail again.
            string old = Dashboard("ccdash.exe");
            Assert.True(SbaCcfCfg.IsCcfInstalled());
            File.Delete(old);
            Assert.False(SbaCcfCfg.IsCcfInstalled());
            Dashboard("IntelConnectCenter.exe");
            Assert.True(SbaCcfCfg.IsCcfInstalled());
        }

        [Fact]
        public void RunCcfDashboardStartsItInTheTaskTray()
        {
            Assert.False(SbaCcfCfg.RunCcfDashboard(true));
            string exe = Dashboard("IntelConnectCenter.exe");
            Assert.True(SbaCcfCfg.RunCcfDashboard(true));
            // Polls for up to 100 × 50 ms = 5 s because the dashboard runs as its own process and
            // writes its arguments file later.
            for (int i = 0; i < 100 && !File.Exists(exe + ".args"); i++)
            {
                Thread.Sleep(50);
            }
            // Passing true must start the dashboard with the single argument tasktrayonly.
            Assert.Equal("tasktrayonly", File.ReadAllText(exe + ".args").Trim());
        }
    }
}
