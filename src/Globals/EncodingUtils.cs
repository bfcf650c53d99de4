using System;
using System.Text;

namespace DalvaTor.Globals
{
    /// <summary>
    /// Base64 over UTF-8, for the values kept in the registry and the VPN password.
    /// </summary>
    public static class EncodingUtils
    {
        public static string Base64Encode(string plainText)
        {
            return Convert.ToBase64String(Encoding.UTF8.GetBytes(plainText));
        }

        /// <summary>
        /// An empty string decodes to an empty string, as a first start reads from the registry.
        /// </summary>
        public static string Base64Decode(string base64Text)
        {
            return Encoding.UTF8.GetString(Convert.FromBase64String(base64Text));
        }
    }
}
