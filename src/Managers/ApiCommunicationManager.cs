using DalvaTor.Globals;

namespace DalvaTor.Managers
{
    /// <summary>
    /// This client's identity towards the API and the VPN login.
    /// </summary>
    public class ApiCommunicationManager
    {
        /// <summary>
        /// This client's hash: the same DeviceIdentifier.Hash that the web UI gets from the bridge's
        /// getDeviceIdentifier. Constants.OpenVpnUserName and OpenVpnPassword build the VPN login on
        /// it.
        /// </summary>
        public string ApiClientHash => DeviceIdentifier.Hash;
    }
}
