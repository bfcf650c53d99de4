namespace DalvaTor.Models
{
    /// <summary>
    /// The transport the user chose. Auto comes first, so it is the default value.
    /// </summary>
    public enum Protocol
    {
        Auto,
        OpenVPNUDP
    }
}
