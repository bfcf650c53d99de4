/*
 * Hands out one shared instance of each manager through Instance, so state set on a manager in one
 * place, such as the tray icon App gives NotificationsManager, is seen by every other caller. Each
 * property returns its field when it is set, and otherwise stores a new manager there first.
 */
namespace DalvaTor.Managers
{
    /// <summary>
    /// Process-wide holder of the managers. Each manager is created lazily on first access, and
    /// the lazy creation is not thread-safe.
    /// </summary>
    public class ApplicationManagers
    {
        #region Singelton
        /// <summary>
        /// Private, so Instance is the only object of this class and every caller shares its
        /// fields.
        /// </summary>
        ApplicationManagers() { }

        public static ApplicationManagers Instance { get; } = new ApplicationManagers();
        #endregion

        #region Managers
        private ApiCommunicationManager _apiCommunicationManager;
        /// <summary>
        /// The ?? assignment is how each property below works: the first read finds the field null,
        /// then creates and stores the manager, and later reads return that stored object.
        /// </summary>
        public ApiCommunicationManager ApiCommunicationManager => _apiCommunicationManager ?? (_apiCommunicationManager = new ApiCommunicationManager());

        private UpdateManager _updateManager;
        public UpdateManager UpdateManager => _updateManager ?? (_updateManager = new UpdateManager());

        private RegistryToolsManager _registryToolsManager;
        public RegistryToolsManager RegistryToolsManager => _registryToolsManager ?? (_registryToolsManager = new RegistryToolsManager());

        private ProcessManager _processManager;
        public ProcessManager ProcessManager => _processManager ?? (_processManager = new ProcessManager());

        private AdaptersManager _adaptersManager;
        public AdaptersManager AdaptersManager => _adaptersManager ?? (_adaptersManager = new AdaptersManager());

        private VpnServiceManager _vpnServiceManager;
        public VpnServiceManager VpnServiceManager => _vpnServiceManager ?? (_vpnServiceManager = new VpnServiceManager());

        private WindowsManager _windowsManager;
        public WindowsManager WindowsManager => _windowsManager ?? (_windowsManager = new WindowsManager());

        private NotificationsManager _notificationsManager;
        public NotificationsManager NotificationsManager => _notificationsManager ?? (_notificationsManager = new NotificationsManager());
        #endregion
    }
}
