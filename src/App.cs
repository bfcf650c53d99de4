using System;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Input;
using Hardcodet.Wpf.TaskbarNotification;
using DalvaTor.Globals;
using DalvaTor.Managers;
using DalvaTor.ViewModels;

namespace DalvaTor
{
    /// <summary>
    /// The application. On start it loads the user's settings, creates the main window and shows it
    /// unless the command line has --tray (what the bridge's app.setRunAtLogin writes), and creates
    /// the tray icon.
    /// </summary>
    public class App : Application
    {
        private const string TrayArgument = "--tray";

        private TaskbarIcon _trayIcon;

        #region Start
        [STAThread]
        public static void Main()
        {
            new App().Run();
        }

        protected override void OnStartup(StartupEventArgs e)
        {
            base.OnStartup(e);
            ApplicationModels.Instance.UserSettingsModel.LoadState();

            MainWindow = new MainWindow();
            if (!e.Args.Contains(TrayArgument))
                MainWindow.Show();

            _trayIcon = CreateTrayIcon();
            ApplicationManagers.Instance.NotificationsManager.TaskbarIcon = _trayIcon;
        }

        /// <summary>
        /// The tray icon, backed by a NotifyIconViewModel: its menu runs the view model's commands,
        /// a double-click shows the window and the tooltip follows VpnState.ConnectionStatus.
        /// </summary>
        private static TaskbarIcon CreateTrayIcon()
        {
            NotifyIconViewModel viewModel = new NotifyIconViewModel();
            TaskbarIcon trayIcon = new TaskbarIcon
            {
                DataContext = viewModel,
                Icon = System.Drawing.SystemIcons.Application,
                DoubleClickCommand = viewModel.ShowWindowCommand,
                ContextMenu = new ContextMenu
                {
                    Items =
                    {
                        CreateMenuItem("Show window", viewModel.ShowWindowCommand),
                        CreateMenuItem("Hide window", viewModel.HideWindowCommand),
                        CreateMenuItem("Restore internet", viewModel.RestoreInternetCommand),
                        CreateMenuItem("Exit", viewModel.ExitApplicationCommand),
                    }
                }
            };
            trayIcon.SetBinding(TaskbarIcon.ToolTipTextProperty,
                new Binding("VpnState.ConnectionStatus") { StringFormat = Constants.APP_NAME + ": {0}" });
            trayIcon.ForceCreate(false);
            return trayIcon;
        }

        private static MenuItem CreateMenuItem(string header, ICommand command)
        {
            return new MenuItem { Header = header, Command = command };
        }
        #endregion

        #region Shutdown
        /// <summary>
        /// The application's own exit path: closes the main window, so its bridge is disposed,
        /// removes the tray icon and shuts down.
        /// </summary>
        public static void RequestShutdown()
        {
            App app = (App)Current;
            app.MainWindow?.Close();
            app._trayIcon?.Dispose();
            app.Shutdown();
        }
        #endregion
    }
}
