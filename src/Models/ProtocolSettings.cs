using DalvaTor.Globals;

namespace DalvaTor.Models
{
    /// <summary>
    /// One entry per Protocol in RuntimeSettingsModel.ProtocolSettings, with the port and transport
    /// used for that protocol.
    /// </summary>
    public class ProtocolSettings
    {
        public string Title { get; set; }
        public string Name { get; set; }
        public int Resolve { get; set; }
        public string Condition { get; set; }
        public string Secret { get; set; }
        public string Port { get; set; }
        public string Proto { get; set; }
    }
}
