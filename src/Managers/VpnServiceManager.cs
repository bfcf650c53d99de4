/*
 * Sends custom control codes to the background VPN Windows service to connect, disconnect, or
 * bring the network interface up or down. When the service is stopped, it reports that through a
 * notification instead.
 */
using System.Linq;
using System.ServiceProcess;
using DalvaTor.Globals;

namespace DalvaTor.Managers
{
    public class VpnServiceManager
    {
        public void Connect()
        {
            // The constructor does not check that the service exists; reading Status throws when
            // the service is not installed.
            using (ServiceController serviceController = new ServiceController(Constants.DefaultServiceName))
            {
                // Any state other than Stopped, including pending states, is treated as running.
                if (serviceController.Status != ServiceControllerStatus.Stopped)
                {
                    // 128 is sent for connect; custom service control codes lie between 128 and
                    // 255, and the service's own handler gives them meaning.
                    serviceController.ExecuteCommand(128);
                }
                else
                {
                    ApplicationManagers.Instance.NotificationsManager.ShowNotification("Connection service is not running", NotificationType.Error);
                }
            }
        }

        public void Disconnect()
        {
            using (ServiceController serviceController = new ServiceController(Constants.DefaultServiceName))
            {
                if (serviceController.Status != ServiceControllerStatus.Stopped)
                {
                    // 255 is sent for disconnect.
                    serviceController.ExecuteCommand(255);
                }
                else
                {
                    ApplicationManagers.Instance.NotificationsManager.ShowNotification("Connection service is not running", NotificationType.Error);
                }
            }
        }

        /// <summary>
        /// notify only suppresses the restored notice and the stopped-service error; the sticky
        /// blocked alert appears whatever its value.
        /// </summary>
        public void EnableInterface(bool enable, bool notify = true)
        {
            using (ServiceController serviceController = new ServiceController(Constants.DefaultServiceName))
            {
                if (serviceController.Status != ServiceControllerStatus.Stopped)
                {
                    if (enable)
                    {
                        // 144 is sent to bring the interface back up.
                        serviceController.ExecuteCommand(144);
                        // Restoring internet clears the standing kill-switch alert.
                        ApplicationManagers.Instance.NotificationsManager.CloseSticky();
                        if (notify)
                        {
                            ApplicationManagers.Instance.NotificationsManager.ShowNotification("Internet access restored", NotificationType.Information);
                        }
                    }
                    else
                    {
                        // 136 is sent to take the interface down.
                        serviceController.ExecuteCommand(136);

                        // Tell the user their traffic is blocked and that it isn't a bug.
                        ApplicationManagers.Instance.NotificationsManager.ShowSticky(
                            "Internet blocked",
                            "The VPN dropped. Traffic is blocked while DalvaTor reconnects. To restore " +
                            "access, turn the kill switch off from the tray menu or Connection settings.");
                    }
                }
                else if (notify)
                {
                    ApplicationManagers.Instance.NotificationsManager.ShowNotification("Connection service is not running", NotificationType.Error);
                }
            }
        }
    }
}
