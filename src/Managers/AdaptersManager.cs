using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net.NetworkInformation;
using System.Windows;
using Microsoft.Win32;
using DalvaTor.Globals;

namespace DalvaTor.Managers
{
    /// <summary>
    /// Finds the TAP adapter and compares its installed driver with the installer bundled in
    /// Resources.
    /// </summary>
    public class AdaptersManager
    {
        // The network adapter device class: each subkey is an adapter instance
        // (0000, 0001, ...) with its DriverDesc and DriverVersion values.
        private const string NetClassKey = @"SYSTEM\CurrentControlSet\Control\Class\{4d36e972-e325-11ce-bfc1-08002be10318}";

        public bool IsNetAdaptersExistsAndUp()
        {
            // Matches by description substring, case-sensitive, and requires the interface to be
            // Up.
            NetworkInterface adapter = GetTapNetAdapter(nic => (nic.Description.IndexOf(Constants.TapAdapterName) >= 0
                                                     || nic.Description.IndexOf(Constants.VPN_CONNECTION_NAME) >= 0)
                                                     && nic.OperationalStatus == OperationalStatus.Up);
            return adapter != null;
        }

        public bool IsTapNetAdapterExist()
        {
            NetworkInterface adapter = GetTapNetAdapter(nic => nic.Description.IndexOf(Constants.TapAdapterName) >= 0);
            return adapter != null;
        }

        private NetworkInterface GetTapNetAdapter(Func<NetworkInterface, bool> condition)
        {
            // Enumeration errors are swallowed, so a failure reads as no adapter.
            try
            {
                foreach (NetworkInterface nic in NetworkInterface.GetAllNetworkInterfaces())
                {
                    if (condition(nic))
                        return nic;
                }
            }
            catch (Exception)
            {
            }
            return null;
        }

        // Reads the installed TAP-Windows adapter driver version from the DriverVersion
        // value of its registry entry.
        public Version GetInstalledTapDriverVersion()
        {
            try
            {
                // The 64-bit view is forced so the real class key is read even from a 32-bit
                // process.
                using (RegistryKey baseKey = RegistryKey.OpenBaseKey(
                    RegistryHive.LocalMachine, RegistryView.Registry64))
                using (RegistryKey classKey = baseKey.OpenSubKey(NetClassKey))
                {
                    if (classKey == null)
                        return null;

                    foreach (string name in classKey.GetSubKeyNames())
                    {
                        using (RegistryKey instance = classKey.OpenSubKey(name))
                        {
                            if (instance == null)
                                continue;

                            string desc = instance.GetValue("DriverDesc") as string;
                            string provider = instance.GetValue("ProviderName") as string;
                            // An entry is skipped only when neither DriverDesc nor ProviderName
                            // mentions TAP-Windows. The first entry with a parseable version wins.
                            if ((desc == null || desc.IndexOf(Constants.TapAdapterName, StringComparison.OrdinalIgnoreCase) < 0)
                                && (provider == null || provider.IndexOf(Constants.TapAdapterName, StringComparison.OrdinalIgnoreCase) < 0))
                                continue;

                            Version version;
                            if (Version.TryParse(instance.GetValue("DriverVersion") as string, out version))
                                return version;
                        }
                    }
                }
            }
            catch (Exception)
            {
            }
            return null;
        }

        private static readonly System.Text.RegularExpressions.Regex BundledInstallerPattern =
            new System.Text.RegularExpressions.Regex(@"^tap-windows-(\d+\.\d+\.\d+)-",
                System.Text.RegularExpressions.RegexOptions.IgnoreCase);

        // Returns the TAP-Windows driver release (e.g. 9.27.6) of the installer bundled in
        // the given folder, or null when it cannot be determined. The release is read from
        // the installer's file name. Highest release wins when several installers are present.
        public Version GetBundledTapDriverVersion(string resourcesDir)
        {
            try
            {
                if (string.IsNullOrEmpty(resourcesDir) || !Directory.Exists(resourcesDir))
                    return null;

                // A name such as tap-windows-9.24.2-I601.exe yields 9.24.2. Files that do not
                // match the pattern are ignored.
                return Directory.GetFiles(resourcesDir, "tap-windows-*.exe")
                    .Select(f => BundledInstallerPattern.Match(Path.GetFileName(f)))
                    .Where(m => m.Success)
                    .Select(m => { Version v; return Version.TryParse(m.Groups[1].Value, out v) ? v : null; })
                    .Where(v => v != null)
                    .OrderByDescending(TapReleaseMinor)
                    .FirstOrDefault();
            }
            catch (Exception)
            {
                return null;
            }
        }

        // The installed driver is outdated when its release is older than the bundled one.
        // When either side cannot be determined it is never reported as outdated.
        public bool IsTapDriverOutdated(string resourcesDir)
        {
            Version installed = GetInstalledTapDriverVersion();
            Version bundled = GetBundledTapDriverVersion(resourcesDir);
            if (installed == null || bundled == null)
                return false;
            return TapReleaseMinor(installed) < TapReleaseMinor(bundled);
        }

        // Release number used to compare driver versions: the Minor component, or the
        // larger of Build and Revision when Minor is 0; -1 for no version.
        private static int TapReleaseMinor(Version v)
            => v == null ? -1 : (v.Minor == 0 ? Math.Max(Math.Max(v.Build, v.Revision), 0) : v.Minor);

        /// <summary>
        /// Checks whether the TAP adapter is missing or its driver is outdated and, if so,
        /// asks the user to (re)install it. Returns true when the installer was started,
        /// so the caller can abort the connect; otherwise false.
        /// </summary>
        public bool EnsureTapDriver()
        {
            // Resolved from the executable's path, unlike the relative Constants paths, so the
            // working directory does not matter here.
            string resourcesDir = Path.Combine(
                Path.GetDirectoryName(Process.GetCurrentProcess().MainModule.FileName),
                "Resources");

            bool adapterMissing = !IsTapNetAdapterExist();
            // Version checks run only when an adapter exists. A missing adapter takes precedence
            // and uses the install wording.
            bool driverOutdated = !adapterMissing && IsTapDriverOutdated(resourcesDir);

            if (!adapterMissing && !driverOutdated)
                return false;

            string msg = adapterMissing
                ? "Please install the TAP-Windows Provider V9 network adapter."
                : "A newer TAP-Windows network adapter driver is available. Update it now?";

            if (MessageBox.Show(msg, "Notice", MessageBoxButton.OKCancel) != MessageBoxResult.OK)
                return false;

            InstallAdapter(resourcesDir);
            return true;
        }

        public void InstallAdapter(string workingDirectory)
        {
            // TapInstall.bat is a bare file name, resolved inside the Resources working directory
            // passed in.
            ApplicationManagers.Instance.ProcessManager.RunCommand(Constants.TAP_INSTALL_FILE, "", true, true, workingDirectory);
        }
    }
}
