/*
 * Tests AdaptersManager against the machine's registry and a fresh temporary folder used as the
 * resources folder. A test names bundled TAP installers by creating empty files and writes an
 * installed-driver entry under a fixed subkey, and Dispose removes both afterwards.
 */
using System;
using System.Diagnostics;
using System.IO;
using DalvaTor.Globals;
using DalvaTor.Managers;
using Microsoft.Win32;
using Xunit;

namespace DalvaTor.Tests
{
    /// <summary>
    /// Sharing this collection with the other test classes keeps xUnit from running them in
    /// parallel, since they all touch the same process-wide managers and machine state.
    /// </summary>
    [Collection("Process-wide state")]
    public class AdaptersManagerTests : IDisposable
    {
        private const string NetClassKey = @"SYSTEM\CurrentControlSet\Control\Class\{4d36e972-e325-11ce-bfc1-08002be10318}";
        private const string EntryName = "9990";

        private readonly string resourcesDir = Path.Combine(Path.GetTempPath(), "DalvaTor.Tests." + Guid.NewGuid().ToString("N"));
        private readonly AdaptersManager adapters = ApplicationManagers.Instance.AdaptersManager;

        public AdaptersManagerTests()
        {
            Directory.CreateDirectory(resourcesDir);
        }

        public void Dispose()
        {
            Directory.Delete(resourcesDir, true);
            // classKey is null when the class key cannot be opened, and passing false lets a test
            // that never installed the entry clean up without an exception.
            using (RegistryKey classKey = Registry.LocalMachine.OpenSubKey(NetClassKey, true))
                classKey?.DeleteSubKeyTree(EntryName, false);
        }

        private void InstallTapEntry(string driverVersion)
        {
            using (RegistryKey entry = Registry.LocalMachine.CreateSubKey(NetClassKey + @"\" + EntryName))
            {
                entry.SetValue("DriverDesc", "TAP-Windows Adapter V9");
                entry.SetValue("DriverVersion", driverVersion);
            }
        }

        private void Bundle(params string[] installerNames)
        {
            foreach (string name in installerNames)
                File.WriteAllText(Path.Combine(resourcesDir, name), string.Empty);
        }

        [Fact]
        public void IsTapDriverOutdated_OnlyWhenTheInstalledReleaseIsOlder()
        {
            Bundle("tap-windows-9.24.2-I601.exe");
            Assert.False(adapters.IsTapDriverOutdated(resourcesDir));

            InstallTapEntry("9.0.0.21");
            Assert.True(adapters.IsTapDriverOutdated(resourcesDir));

            InstallTapEntry("9.0.0.24");
            Assert.False(adapters.IsTapDriverOutdated(resourcesDir));
        }

        [Fact]
        public void GetBundledTapDriverVersion_TakesTheHighestMatchingInstaller()
        {
            // 9.30 compares above 9.24.7, so expecting 9.24.7 means that name and the one without
            // a version are passed over; 9.9.2 loses because 9 is less than 24.
            Bundle("tap-windows-9.9.2-I601.exe", "tap-windows-9.24.7-I601.exe", "tap-windows-9.30-I601.exe", "tap-windows-latest.exe");

            Assert.Equal(new Version(9, 24, 7), adapters.GetBundledTapDriverVersion(resourcesDir));
        }

        [Fact]
        public void InstallAdapter_RunsTapInstallInsideTheFolderAndWaitsForIt()
        {
            // A shell script under the batch file's name, since this runs under Mono.
            string script = Path.Combine(resourcesDir, Constants.TAP_INSTALL_FILE);
            // The script creates its file in its working directory after a second, so finding it
            // right after InstallAdapter returns shows the run happened inside resourcesDir and
            // was waited for.
            File.WriteAllText(script, "#!/bin/sh\nsleep 1\ntouch installed\n");
            Process.Start("chmod", "+x \"" + script + "\"").WaitForExit();

            adapters.InstallAdapter(resourcesDir);

            Assert.True(File.Exists(Path.Combine(resourcesDir, "installed")));
        }
    }
}
