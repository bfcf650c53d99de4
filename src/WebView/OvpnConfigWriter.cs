using System.IO;
using System.Text;
using DalvaTor.Globals;
using DalvaTor.Models;
using DalvaTor.WebView.Models;

namespace DalvaTor.WebView
{
    /// <summary>
    /// Writes the OpenVPN client configuration and the login file that the service starts OpenVPN
    /// with, and removes them again.
    /// </summary>
    public static class OvpnConfigWriter
    {
        #region Write
        /// <summary>
        /// Keeps the received login and crypto options in RuntimeSettingsModel.VPNSettings, then
        /// writes the configuration to Constants.CONF_FILE_NAME and the login that
        /// Constants.OpenVpnUserName and OpenVpnPassword derive from them to
        /// Constants.AUTH_CONF_FILE_NAME. A line whose value is empty is left out.
        /// </summary>
        public static void Write(VPNConfigDto config)
        {
            ApplicationModels.Instance.RuntimeSettingsModel.VPNSettings = new VPNSettings
            {
                UName = config.Username,
                Passwd = config.Password,
                Cipher = config.Cipher,
                Auth = config.Auth,
                Comp = config.Comp,
                CA = config.CA,
                TA = config.TA,
                CustomOptions = config.Custom,
            };

            StringBuilder conf = new StringBuilder();
            conf.AppendLine("client");
            conf.AppendLine("dev tun");
            AppendOption(conf, "proto", config.Proto);
            foreach (string address in config.Addresses)
            {
                if (!string.IsNullOrEmpty(address))
                    conf.AppendLine(("remote " + address + " " + config.Port).TrimEnd());
            }
            // OpenVPN reads a backslash as an escape, so the Windows path is quoted with its
            // backslashes doubled.
            conf.AppendLine("auth-user-pass \"" + Constants.AUTH_CONF_FILE_NAME.Replace(@"\", @"\\") + "\"");
            AppendOption(conf, "cipher", config.Cipher);
            AppendOption(conf, "auth", config.Auth);
            AppendOption(conf, "comp-lzo", config.Comp);
            AppendInline(conf, "ca", config.CA);
            if (!string.IsNullOrEmpty(config.TA))
            {
                conf.AppendLine("key-direction 1");
                AppendInline(conf, "tls-auth", config.TA);
            }
            if (!string.IsNullOrEmpty(config.Custom))
                conf.AppendLine(config.Custom);

            // Both files lie in the same Temp folder.
            Directory.CreateDirectory(Path.GetDirectoryName(Constants.CONF_FILE_NAME));
            File.WriteAllText(Constants.CONF_FILE_NAME, conf.ToString());
            File.WriteAllLines(Constants.AUTH_CONF_FILE_NAME, new[] { Constants.OpenVpnUserName, Constants.OpenVpnPassword });
        }

        private static void AppendOption(StringBuilder conf, string name, string value)
        {
            if (!string.IsNullOrEmpty(value))
                conf.AppendLine(name + " " + value);
        }

        private static void AppendInline(StringBuilder conf, string tag, string content)
        {
            if (string.IsNullOrEmpty(content))
                return;
            conf.AppendLine("<" + tag + ">");
            conf.AppendLine(content.Trim());
            conf.AppendLine("</" + tag + ">");
        }
        #endregion

        #region Timeout
        /// <summary>
        /// The received timeout when present and positive, else Constants.VPN_CONNECT_LIMIT_TIME - 1,
        /// so that the bridge's default limit of 31 ticks stands.
        /// </summary>
        public static int ResolveTimeoutSeconds(VPNConfigDto config)
        {
            return config.Timeout > 0 ? config.Timeout.Value : Constants.VPN_CONNECT_LIMIT_TIME - 1;
        }
        #endregion

        #region Delete
        /// <summary>
        /// Removes the login file when present.
        /// </summary>
        public static void DeleteAuthFile()
        {
            if (File.Exists(Constants.AUTH_CONF_FILE_NAME))
                File.Delete(Constants.AUTH_CONF_FILE_NAME);
        }

        /// <summary>
        /// Removes the configuration and the login file when present.
        /// </summary>
        public static void Delete()
        {
            if (File.Exists(Constants.CONF_FILE_NAME))
                File.Delete(Constants.CONF_FILE_NAME);
            DeleteAuthFile();
        }
        #endregion
    }
}
