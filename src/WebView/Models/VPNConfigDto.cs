using Newtonsoft.Json;
using System.Collections.Generic;

namespace DalvaTor.WebView.Models
{
    /// <summary>
    /// VPN configuration as received in JSON form.
    /// </summary>
    public class VPNConfigDto
    {
        /// <summary>
        /// Field names follow the JSON keys, so renaming a property is safe but changing a
        /// JsonProperty string breaks parsing of the received configuration.
        /// </summary>
        [JsonProperty("name")] public string Name { get; set; }

        /// <summary>
        /// Server addresses, in order. The first entry is the initial address.
        /// </summary>
        [JsonProperty("addresses")] public List<string> Addresses { get; set; }

        /// <summary>First server address, or null when there is none.</summary>
        public string FirstAddress => (Addresses != null && Addresses.Count > 0) ? Addresses[0] : null;

        [JsonProperty("uname")] public string Username { get; set; }

        [JsonProperty("passwd")] public string Password { get; set; }

        /// <summary>
        /// Nullable so an absent key stays null instead of reading as zero; the same holds for
        /// ReconnectOnBoot and KillSwitch.
        /// </summary>
        [JsonProperty("timeout")] public int? Timeout { get; set; }

        /// <summary>
        /// Port arrives as a string, so any numeric check is left to the consumer.
        /// </summary>
        [JsonProperty("port")] public string Port { get; set; }

        [JsonProperty("proto")] public string Proto { get; set; }

        [JsonProperty("custom")] public string Custom { get; set; }

        [JsonProperty("cipher")] public string Cipher { get; set; }
        [JsonProperty("auth")] public string Auth { get; set; }

        [JsonProperty("comp")] public string Comp { get; set; }

        [JsonProperty("reconnectOnBoot")] public bool? ReconnectOnBoot { get; set; }

        [JsonProperty("killSwitch")] public bool? KillSwitch { get; set; }

        [JsonProperty("ca")] public string CA { get; set; }
        [JsonProperty("ta")] public string TA { get; set; }
    }
}
