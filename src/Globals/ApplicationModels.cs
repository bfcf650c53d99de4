/*
 * Holds one process-wide instance of each shared model, reached through Instance. Each model is
 * created the first time its property is read, and the same object is returned afterwards, so
 * every caller reads and changes the same state.
 */
using DalvaTor.Models;

namespace DalvaTor.Globals
{
    public class ApplicationModels
    {
        #region Singelton
        /// <summary>
        /// The constructor is private, so Instance is the only way to get an object.
        /// </summary>
        ApplicationModels() { }

        public static ApplicationModels Instance { get; } = new ApplicationModels();
        #endregion

        #region Models
        private LocationsModel _locationsModel;
        /// <summary>
        /// The `??` fallback builds the model only when the field is still null; later reads return
        /// the stored object.
        /// </summary>
        public LocationsModel LocationsModel => _locationsModel ?? (_locationsModel = new LocationsModel());

        private UserSettingsModel _userSettingsModel;
        public UserSettingsModel UserSettingsModel => _userSettingsModel ?? (_userSettingsModel = new UserSettingsModel());

        private ApplicationModel _applicationModel;
        public ApplicationModel ApplicationModel => _applicationModel ?? (_applicationModel = new ApplicationModel());

        private RuntimeSettingsModel _runtimeSettingsModel;
        public RuntimeSettingsModel RuntimeSettingsModel => _runtimeSettingsModel ?? (_runtimeSettingsModel = new RuntimeSettingsModel());
        #endregion
    }
}
