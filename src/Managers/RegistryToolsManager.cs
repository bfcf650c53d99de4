/*
 * Reads, writes and deletes named values under Software\<app name> in the current-user or
 * local-machine hive. The overloads without an app name pass APP_NAME. Each public method opens
 * its own key and disposes it when done.
 */
using Microsoft.Win32;

namespace DalvaTor.Managers
{
    public class RegistryToolsManager
    {
        public void SaveSetting(string app_name, string name, object value, RegistryHive registryHive = RegistryHive.CurrentUser)
        {
            // SetValue infers the registry type from the object: an int becomes a DWORD, a string
            // stays a string, and other objects such as enums and DateTime are stored as their
            // ToString text.
            using (var key = GetRegistryKey(app_name, registryHive))
                key.SetValue(name, value);
        }
        public void SaveSetting(string name, object value, RegistryHive registryHive = RegistryHive.CurrentUser)
        {
            SaveSetting(Globals.Constants.APP_NAME, name, value, registryHive);
        }
        public object GetSetting(string app_name, string name, object default_value, RegistryHive registryHive = RegistryHive.CurrentUser)
        {
            // Returns default_value when the named value is absent.
            using (var key = GetRegistryKey(app_name, registryHive))
                return key.GetValue(name, default_value);
        }
        public object GetSetting(string name, object default_value, RegistryHive registryHive = RegistryHive.CurrentUser)
        {
            return GetSetting(Globals.Constants.APP_NAME, name, default_value, registryHive);
        }
        public void DeleteSetting(string app_name, string name, RegistryHive registryHive = RegistryHive.CurrentUser)
        {
            using (var key = GetRegistryKey(app_name, registryHive))
            {
                try
                {
                    // Any exception, such as one for a missing value, is swallowed, so deleting an
                    // absent setting does nothing.
                    key.DeleteValue(name);
                }
                catch { }
            }
        }
        public void DeleteSetting(string name, RegistryHive registryHive = RegistryHive.CurrentUser)
        {
            DeleteSetting(Globals.Constants.APP_NAME, name, registryHive);
        }

        /// <summary>
        /// Returns HKCU or HKLM Software\&lt;appName&gt;, creating it when absent. Any other hive
        /// falls back to HKCU. HKLM needs write access. The caller disposes the returned key.
        /// </summary>
        private RegistryKey GetRegistryKey(string appName, RegistryHive registryHive = RegistryHive.LocalMachine)
        {
            RegistryKey key;

            // Both hives open Software for writing; under HKLM this needs administrative rights.
            if (registryHive == RegistryHive.LocalMachine)
                key = Registry.LocalMachine.OpenSubKey("Software", true);
            else
                key = Registry.CurrentUser.OpenSubKey("Software", true);
            // The Software key is disposed once CreateSubKey has returned its own handle.
            // CreateSubKey also opens an existing key, so repeated calls reach the same subkey.
            using (key)
                return key.CreateSubKey(appName);
        }
    }
}
