using System;
using System.Reflection;
using DalvaTor.Globals;

namespace DalvaTor.Managers
{
    public class UpdateManager
    {
        /// <summary>
        /// True when RuntimeSettingsModel.AppUpdateSettings names a version newer than the running
        /// assembly's; false when it names none, an unreadable one or one that is not newer.
        /// </summary>
        public bool CheckForNewVersion()
        {
            string offered = ApplicationModels.Instance.RuntimeSettingsModel.AppUpdateSettings?.Version;
            return Version.TryParse(offered, out Version version)
                && version > Assembly.GetExecutingAssembly().GetName().Version;
        }
    }
}
