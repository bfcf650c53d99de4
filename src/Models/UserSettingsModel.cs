/*
 * Keeps the user's preferences, account data and session token as bindable properties, and
 * persists them as values under the current user's registry key. SaveState writes every setting.
 * LoadState reads them back and assigns through the property setters, so a load raises change
 * notifications. Account info is stored as Base64 JSON and drives the derived UserEmail,
 * IsUserLinked and IsFreeAccount values.
 */
using System;
using System.Net.Http;

using DalvaTor.ViewModels;
using Newtonsoft.Json;
using DalvaTor.ApiManagement.Models.Responses;
using DalvaTor.Managers;
using DalvaTor.Globals;
using Microsoft.Win32;

namespace DalvaTor.Models
{
    public class UserSettingsModel : NotifyWindowViewModel
    {
        #region Private Members
        /// <summary>
        /// The stored on/off strings. LoadState compares them exactly, so any other stored text,
        /// such as a different casing, reads as off.
        /// </summary>
        const string ACTION_ON = "Yes";
        const string ACTION_OFF = "NO";
        private bool enableOnStartup;
        private bool enableKillSwitch;
        private string selectLocationName = string.Empty;
        private Protocol protocol = Protocol.Auto;
        private string token = string.Empty;
        private DateTime lastRequestTime = DateTime.MinValue;
        private string config = string.Empty;
        private ClientsInfoResponse clientInfo;
        private LocationData selectedServerLocation;
        private ConfigurationResponse configuration;

        /// <summary>
        /// A public field rather than a property, so changing it raises no notification.
        /// </summary>
        public int ConnectedCount = 0;
        #endregion
        public bool EnableOnStartup
        {
            get
            {
                return enableOnStartup;
            }
            set
            {
                enableOnStartup = value;
                OnPropertyChanged(nameof(EnableOnStartup));
            }
        }

        public bool EnableKillSwitch
        {
            get
            {
                return enableKillSwitch;
            }
            set
            {
                enableKillSwitch = value;
                OnPropertyChanged(nameof(EnableKillSwitch));
            }
        }

        public string SelectLocationName
        {
            get
            {
                return selectLocationName;
            }
            set
            {
                selectLocationName = value;
                OnPropertyChanged(nameof(SelectLocationName));
            }
        }

        public Protocol Protocol
        {
            get
            {
                return protocol;
            }
            set
            {
                protocol = value;
                OnPropertyChanged(nameof(Protocol));
            }
        }

        public string Token
        {
            get
            {
                return token;
            }
            set
            {
                token = value;
                OnPropertyChanged(nameof(Token));
            }
        }

        public DateTime LastRequestTime
        {
            get
            {
                return lastRequestTime;
            }
            set
            {
                lastRequestTime = value;
                OnPropertyChanged(nameof(LastRequestTime));
            }
        }

        public string Config
        {
            get
            {
                return config;
            }
            set
            {
                config = value;
                OnPropertyChanged(nameof(Config));
                // A Config change also tells bindings to re-read IsNewVersion.
                OnPropertyChanged(nameof(IsNewVersion));
            }
        }

        public ClientsInfoResponse ClientInfo
        {
            get
            {
                return clientInfo;
            }
            set
            {
                clientInfo = value;
                OnPropertyChanged(nameof(ClientInfo));
                OnPropertyChanged(nameof(UserEmail));
                // UserEmail and IsFreeAccount derive from ClientInfo, so they are re-announced
                // whenever it changes.
                OnPropertyChanged(nameof(IsFreeAccount));
            }
        }
        public string UserEmail => ClientInfo?.Email;

        /// <summary>
        /// With a null ClientInfo the lifted comparison is false, so the user counts as unlinked.
        /// </summary>
        public bool IsUserLinked => ClientInfo?.Linked > 0;

        public bool IsFreeAccount
        {
            get
            {
                // No account info, or an expiration earlier than the request time, counts as free
                // without looking at the clock. For example, ExpirationTime 1000 with RequestTime
                // 2000 returns true.
                if (ClientInfo == null || ClientInfo.ExpirationTime < ClientInfo.RequestTime)
                {
                    return true;
                }

                // Otherwise the Unix-seconds expiration becomes a DateTime, and the account is
                // free once that moment is earlier than DateTime.Now.
                var exDate = DateTimeOffset.FromUnixTimeSeconds(ClientInfo.ExpirationTime).DateTime;
                return exDate.Ticks < DateTime.Now.Ticks;
            }
        }
        public LocationData SelectedServerLocation
        {
            get
            {
                return selectedServerLocation;
            }
            set
            {
                selectedServerLocation = value;
                // Also updates SelectLocationName from the new value, so the value must not be
                // null; assigning null throws here.
                SelectLocationName = selectedServerLocation.LocationName;
                OnPropertyChanged(nameof(SelectedServerLocation));
            }
        }

        public ConfigurationResponse Configuration
        {
            get
            {
                return configuration;
            }
            set
            {
                configuration = value;
                OnPropertyChanged(nameof(Configuration));
            }
        }

        /// <summary>
        /// Computed on every read by calling the update manager.
        /// </summary>
        public bool IsNewVersion => ApplicationManagers.Instance.UpdateManager.CheckForNewVersion();

        public void SaveState()
        {
            RegistryToolsManager registryToolsManager = ApplicationManagers.Instance.RegistryToolsManager;
            // The value names match Constants.Settings, and LoadState must read them back under
            // the same names.
            registryToolsManager.SaveSetting("EnableStartup", EnableOnStartup ? ACTION_ON : ACTION_OFF, Microsoft.Win32.RegistryHive.CurrentUser);
            registryToolsManager.SaveSetting("EnableSwitch", EnableKillSwitch ? ACTION_ON : ACTION_OFF, Microsoft.Win32.RegistryHive.CurrentUser);
            registryToolsManager.SaveSetting("SelectedLocation", SelectLocationName, Microsoft.Win32.RegistryHive.CurrentUser);
            // Protocol is an enum, so SetValue stores its name as a string; LoadState parses that
            // name back.
            registryToolsManager.SaveSetting("Protocol", Protocol, Microsoft.Win32.RegistryHive.CurrentUser);
            // The token is stored as Base64 text, and LoadState decodes it.
            registryToolsManager.SaveSetting("Token", EncodingUtils.Base64Encode(Token), Microsoft.Win32.RegistryHive.CurrentUser);
            // The DateTime is stored as its ToString text in the current culture's format and is
            // later read back with DateTime.TryParse.
            registryToolsManager.SaveSetting("LastRequestTime", LastRequestTime, Microsoft.Win32.RegistryHive.CurrentUser);
            registryToolsManager.SaveSetting("Config", Config ?? string.Empty, Microsoft.Win32.RegistryHive.CurrentUser);
            // ClientInfo is serialized to JSON, then Base64-encoded; a null ClientInfo serializes
            // as the text null.
            registryToolsManager.SaveSetting("Account", EncodingUtils.Base64Encode(JsonConvert.SerializeObject(ClientInfo)), Microsoft.Win32.RegistryHive.CurrentUser);
            // An int, so it is stored as a DWORD.
            registryToolsManager.SaveSetting("ConnectedCount", ConnectedCount, Microsoft.Win32.RegistryHive.CurrentUser);
        }

        public void LoadState()
        {
            RegistryToolsManager registryToolsManager = ApplicationManagers.Instance.RegistryToolsManager;

            // Missing values default to ACTION_OFF, so both switches start off on a first run.
            EnableKillSwitch = (string)registryToolsManager.GetSetting("EnableSwitch", ACTION_OFF, Microsoft.Win32.RegistryHive.CurrentUser) == ACTION_ON;
            EnableOnStartup = (string)registryToolsManager.GetSetting("EnableStartup", ACTION_OFF, Microsoft.Win32.RegistryHive.CurrentUser) == ACTION_ON;
            SelectLocationName = (string)registryToolsManager.GetSetting("SelectedLocation", "", Microsoft.Win32.RegistryHive.CurrentUser);
            // When nothing is stored, the fallback is OpenVPNUDP's name. When the stored text is
            // not a Protocol name, TryParse leaves tmpProtocol at the enum's default value.
            Enum.TryParse(registryToolsManager
                             .GetSetting("Protocol", Protocol.OpenVPNUDP, Microsoft.Win32.RegistryHive.CurrentUser).ToString(),
                             out Protocol tmpProtocol);
            Protocol = tmpProtocol;
            Token = EncodingUtils.Base64Decode((string)registryToolsManager.GetSetting("Token", "", Microsoft.Win32.RegistryHive.CurrentUser));
            // A missing value or unparseable text gives DateTime.MinValue.
            LastRequestTime = DateTime.TryParse(registryToolsManager.GetSetting("LastRequestTime", DateTime.MinValue, Microsoft.Win32.RegistryHive.CurrentUser)?.ToString() ?? "", out DateTime tmpDate) ? tmpDate : DateTime.MinValue;
            // A missing Config gives null here, not the empty string the field starts with.
            Config = registryToolsManager.GetSetting("Config", null, Microsoft.Win32.RegistryHive.CurrentUser)?.ToString();
            // Reverses SaveState: Base64 is decoded, then the JSON is deserialized; the stored
            // text null yields a null ClientInfo.
            ClientInfo = JsonConvert.DeserializeObject<ClientsInfoResponse>(EncodingUtils.Base64Decode(registryToolsManager.GetSetting("Account", "", Microsoft.Win32.RegistryHive.CurrentUser).ToString()));
            // ConnectedCount is stored as a DWORD, so its text parses as an int; a missing value
            // gives 0.
            ConnectedCount = int.Parse(registryToolsManager.GetSetting("ConnectedCount", 0, Microsoft.Win32.RegistryHive.CurrentUser)?.ToString());
        }
    }
}
