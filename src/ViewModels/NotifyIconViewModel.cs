/*
 * Backs the tray icon. It exposes the shared VpnState for binding, and offers commands to show or
 * hide the main window, restore internet access through the service, and shut the application
 * down.
 */
using System.Windows;
using System.Windows.Input;
using DalvaTor.Globals;
using DalvaTor.Managers;

namespace DalvaTor.ViewModels
{
    public class NotifyIconViewModel : NotifyWindowViewModel
    {
        /// <summary>
        /// The same singleton that ApplicationModel writes to, so tray bindings follow connection
        /// status changes.
        /// </summary>
        public VpnState VpnState { get; } = VpnState.Instance;

        /// <summary>
        /// Expression-bodied, so each read builds a new DelegateCommand.
        /// </summary>
        public ICommand ShowWindowCommand =>
           new DelegateCommand
           {
               CanExecuteFunc = () => Application.Current.MainWindow != null,
               CommandAction = () =>
               {
                   ApplicationManagers.Instance.WindowsManager.ShowMainWindow();
               }
           };

        public ICommand HideWindowCommand =>
          new DelegateCommand
          {
              CommandAction = () =>
              {
                  // CanExecuteFunc keeps this from running when there is no main window.
                  Application.Current.MainWindow.Hide();
                  ApplicationManagers.Instance.NotificationsManager.ShowNotification(
                  "DalvaTor is still running", NotificationType.Information);
              },
              CanExecuteFunc = () => Application.Current.MainWindow != null
          };

        // Asks the service to bring the network interface back up, restoring internet access.
        public ICommand RestoreInternetCommand =>
          new DelegateCommand
          {
              CommandAction = () =>
              {
                  // Failures are shown, not thrown, so an unreachable service cannot crash the
                  // tray menu.
                  try
                  {
                      // Passes notify as true, so the user sees either the restored notice or the
                      // stopped-service error.
                      ApplicationManagers.Instance.VpnServiceManager.EnableInterface(true);
                  }
                  catch
                  {
                      ApplicationManagers.Instance.NotificationsManager.ShowNotification(
                      "Internet access could not be restored", NotificationType.Error);
                  }
              }
          };

        public ICommand ExitApplicationCommand =>
          new DelegateCommand
          {
              CommandAction = () =>
              {
                  // Shutdown is handed to App rather than performed here.
                  App.RequestShutdown();
              }
          };

    }
}
