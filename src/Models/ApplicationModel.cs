using System.Collections.Generic;
using DalvaTor.ViewModels;
using DalvaTor.Globals;
namespace DalvaTor.Models
{
    /// <summary>
    /// Runtime connection state for the session; nothing here is saved to the registry.
    /// </summary>
    public class ApplicationModel : NotifyWindowViewModel
    {
        private ConnectionStatus connectionStatus;
        public ConnectionStatus ConnectionStatus
        {
            get => connectionStatus;
            set
            {
                connectionStatus = value;
                OnPropertyChanged(nameof(ConnectionStatus));

                // Mirror onto the shared observable state so the tray tooltip and any
                // bound view update off this one source.
                VpnState.Instance.ConnectionStatus = value;
            }
        }

        //Specifies if user click on Disconnect button
        public bool IsClickDisconnect = true;

        //Specifies If network is disable by VPN connection
        public bool IsDisableNetwork;
        /// <summary>
        /// Null until DNS servers are assigned; readers must handle null rather than an empty list.
        /// </summary>
        public List<string> DNS = null;

        //Specifies if we are in a manual reconnection cycle
        public bool IsManualReconnecting;
    }
}
