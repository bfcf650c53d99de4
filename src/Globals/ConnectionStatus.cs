namespace DalvaTor.Globals
{
    /// <summary>
    /// States of the VPN connection. Disconnected comes first, so it is the initial state.
    /// </summary>
    public enum ConnectionStatus
    {
        Disconnected,
        Connecting,
        Connected,
        Disconnecting,
        Failed
    }
}
