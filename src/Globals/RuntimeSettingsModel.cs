/*
 * Holds the per-protocol settings, VPN settings and app update data; each property stays null
 * until it is assigned.
 */
using DalvaTor.ApiManagement.Models.Responses;
using DalvaTor.Models;
using System.Collections.Generic;

namespace DalvaTor.Globals
{
    public class RuntimeSettingsModel
    {
        public Dictionary<Protocol, ProtocolSettings> ProtocolSettings { get; set; }
        public VPNSettings VPNSettings { get; set; }
        public AppUpdate AppUpdateSettings { get; set; }

    }
}
