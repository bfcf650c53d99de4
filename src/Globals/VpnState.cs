using DalvaTor.ViewModels;

namespace DalvaTor.Globals
{
    /// <summary>
    /// The one observable connection state of the process. ApplicationModel mirrors onto it, the
    /// tray icon binds to it and PeachJSBridge reads, sets and listens to it.
    /// </summary>
    public class VpnState : NotifyWindowViewModel
    {
        #region Singelton
        VpnState() { }

        public static VpnState Instance { get; } = new VpnState();
        #endregion

        private ConnectionStatus connectionStatus = ConnectionStatus.Disconnected;
        public ConnectionStatus ConnectionStatus
        {
            get => connectionStatus;
            set
            {
                connectionStatus = value;
                OnPropertyChanged(nameof(ConnectionStatus));
            }
        }
    }
}
