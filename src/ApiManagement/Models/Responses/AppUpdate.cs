namespace DalvaTor.ApiManagement.Models.Responses
{
    /// <summary>
    /// The newest release the API offers, held in RuntimeSettingsModel.AppUpdateSettings.
    /// </summary>
    public class AppUpdate
    {
        /// <summary>
        /// A version such as 1.2.0, which UpdateManager compares with the running assembly's.
        /// </summary>
        public string Version { get; set; }
    }
}
