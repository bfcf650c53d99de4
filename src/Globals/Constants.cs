/*
 * Gathers the fixed names, paths, registry value names and timings shared across the client. It
 * also computes VPN credentials on each read from the API client hash and the runtime VPN
 * settings.
 */
using DalvaTor.Managers;
using DalvaTor.Models;
using System;
using System.IO;

namespace DalvaTor.Globals
{
    public static class Constants
    {
        public const string OpenVpnProcessName = "openvpn.exe";

        public const string TapAdapterName = "TAP-Windows";
        public const string BaseSiteUrl = "https://vendor.example";
        public const string SupportUrl = "https://support.vendor.example/hc";
        public const string PurchaseUrl = "https://vendor.example/order.html?utm_source=windows";
        public const string DefaultServiceName = "DalvaTorService";

        /// <summary>
        /// Under the machine-wide common application data folder, so the temp files below sit in
        /// one place for every user account.
        /// </summary>
        public static readonly string BASE_FOLDER_PATH_APP = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "DalvaTor");
        /// <summary>
        /// A relative path, so it resolves against the process's current working directory rather
        /// than the executable's folder.
        /// </summary>
        public static readonly string BASE_EXECUTED_FOLDER_PATH = Path.Combine(".", "Resources");

        /// <summary>
        /// Picks the x64 or x86 subfolder by the operating system's bitness, not the bitness of
        /// this process.
        /// </summary>
        public static readonly string BaseOpenVPNFolderPath = Path.Combine(@".\", "Resources", Environment.Is64BitOperatingSystem ? "x64" : "x86");
        public static readonly string CONF_FILE_NAME = Path.Combine(BASE_FOLDER_PATH_APP, "Temp", "c.tmp");
        public static readonly string AUTH_CONF_FILE_NAME = Path.Combine(BASE_FOLDER_PATH_APP, "Temp", "a.tmp");
        public static readonly string DISCONNECT_BAT_FILE_NAME = Path.Combine(BASE_EXECUTED_FOLDER_PATH, "disconnect.bat");
        public static readonly string TAP_INSTALL_FILE = "TapInstall.bat";
        /// <summary>
        /// Read anew on each access from RuntimeSettingsModel, so VPNSettings must be assigned
        /// before any credential property is read.
        /// </summary>
        private static string userNameSuffix => ApplicationModels.Instance.RuntimeSettingsModel.VPNSettings.UName;
        private static string passwordSuffix => ApplicationModels.Instance.RuntimeSettingsModel.VPNSettings.Passwd;
        /// <summary>
        /// The username is the API client hash with the runtime UName appended; it follows whatever
        /// runtime settings are current at the moment of the read.
        /// </summary>
        public static string OpenVpnUserName => ApplicationManagers.Instance.ApiCommunicationManager.ApiClientHash + userNameSuffix;
        /// <summary>
        /// The password joins the hash and Passwd first, then Base64-encodes the whole string.
        /// </summary>
        public static string OpenVpnPassword => EncodingUtils.Base64Encode(ApplicationManagers.Instance.ApiCommunicationManager.ApiClientHash + passwordSuffix);


        public const string APP_NAME = "DalvaTor";
        public const string VPN_CONNECTION_NAME = "DalvaTor";

        /// <summary>
        /// Static and writable rather than const, so its value can be replaced at run time.
        /// </summary>
        public static TimeSpan Interval = TimeSpan.FromMilliseconds(500);

        //Time for update client to let it time to connect
        public const int STATUS_UPDATE_DELAY = 5;

        //Time in seconds to check when VPN connection/disconnection happen
        public static long VPNConnectCheckIntervalSec = 1;

        //The limit of connection time in seconds to determind if the time should be re-set or not
        public const int VPN_CONNECT_LIMIT_TIME = 31;

        /// <summary>
        /// Registry value names; UserSettingsModel writes and reads values under these same names
        /// as string literals.
        /// </summary>
        public class Settings
        {
            public const string Account = "Account";
            public const string Token = "Token";
            public const string LastRequestTime = "LastRequestTime";
            public const string Config = "Config";
            public const string EnableSwitch = "EnableSwitch";
            public const string AlwaysOn = "AlwaysOn";
            public const string EnableStartup = "EnableStartup";
            public const string Protocol = "Protocol";
            public const string SelectedLocation = "SelectedLocation";
            public const string ConnectedCount = "ConnectedCount";
        }

        //Used to set a custom repair button if the system is win 7
        public const string WIN_7 = "7";
    }
}
