/*
 * Holds the VPN connection parameters: secret, cipher, auth and compression options, CA and TA
 * material, custom options, and the UName and Passwd values that Constants appends to the API
 * client hash.
 */
using DalvaTor.Globals;

namespace DalvaTor.Models
{
    public class VPNSettings
    {
        public string Secret { get; set; }
        public string Cipher { get; set; }
        public string Auth { get; set; }
        public string Comp { get; set; }
        public string CA { get; set; }
        public string TA { get; set; }
        public string CustomOptions { get; set; }
        public string UName { get; set; }
        public string Passwd { get; set; }
    }

}
