/*
 * Checks UserSettingsModel against the settings it keeps through RegistryToolsManager: values
 * saved on the shared instance are read back by a new instance, unexpected stored text loads as
 * defaults, and the account and update flags follow the data they read. Dispose deletes every
 * stored setting and clears the shared AppUpdateSettings, so a test never sees values left by
 * another.
 */
using System;
using DalvaTor.ApiManagement.Models.Responses;
using DalvaTor.Globals;
using DalvaTor.Managers;
using DalvaTor.Models;
using Xunit;

namespace DalvaTor.Tests
{
    [Collection("Process-wide state")]
    public class UserSettingsModelTests : IDisposable
    {
        /// <summary>
        /// The setting names Dispose deletes after each test.
        /// </summary>
        private static readonly string[] StoredValues =
        {
            Constants.Settings.EnableSwitch, Constants.Settings.EnableStartup, Constants.Settings.SelectedLocation,
            Constants.Settings.Protocol, Constants.Settings.Token, Constants.Settings.LastRequestTime,
            Constants.Settings.Config, Constants.Settings.Account, Constants.Settings.ConnectedCount,
        };

        public void Dispose()
        {
            foreach (string name in StoredValues)
                ApplicationManagers.Instance.RegistryToolsManager.DeleteSetting(name);
            ApplicationModels.Instance.RuntimeSettingsModel.AppUpdateSettings = null;
        }

        [Fact]
        public void SaveState_ThenLoadState_GivesBackEachSavedValue()
        {
            UserSettingsModel saved = ApplicationModels.Instance.UserSettingsModel;
            saved.EnableKillSwitch = true;
            saved.EnableOnStartup = true;
            saved.SelectLocationName = "Frankfurt";
            saved.Protocol = Protocol.OpenVPNUDP;
            // A non-ASCII letter, which must come back unchanged.
            saved.Token = "token-\u00e4";
            saved.LastRequestTime = new DateTime(2026, 3, 4, 5, 6, 7);
            saved.Config = "{\"servers\":2}";
            saved.ClientInfo = new ClientsInfoResponse { Email = "user@example.org", Linked = 1, ExpirationTime = 1900000000, RequestTime = 1800000000 };
            saved.ConnectedCount = 7;
            saved.SaveState();

            // A new instance has nothing in memory, so each value asserted below comes from what
            // SaveState stored.
            UserSettingsModel loaded = new UserSettingsModel();
            loaded.LoadState();

            Assert.True(loaded.EnableKillSwitch);
            Assert.True(loaded.EnableOnStartup);
            Assert.Equal("Frankfurt", loaded.SelectLocationName);
            Assert.Equal(Protocol.OpenVPNUDP, loaded.Protocol);
            Assert.Equal("token-\u00e4", loaded.Token);
            Assert.Equal(new DateTime(2026, 3, 4, 5, 6, 7), loaded.LastRequestTime);
            Assert.Equal("{\"servers\":2}", loaded.Config);
            Assert.Equal("user@example.org", loaded.UserEmail);
            // Linked is 1, above zero, so the account counts as linked.
            Assert.True(loaded.IsUserLinked);
            Assert.Equal(1900000000, loaded.ClientInfo.ExpirationTime);
            Assert.Equal(1800000000, loaded.ClientInfo.RequestTime);
            Assert.Equal(7, loaded.ConnectedCount);
        }

        [Fact]
        public void LoadState_ReadsUnexpectedStoredTextAsDefaults()
        {
            RegistryToolsManager registry = ApplicationManagers.Instance.RegistryToolsManager;
            // Text that is not what the model stores: the test expects both flags, even the one
            // stored as "True", to load as false, and a name that is no Protocol member to load as
            // Auto.
            registry.SaveSetting(Constants.Settings.EnableSwitch, "yes");
            registry.SaveSetting(Constants.Settings.EnableStartup, "True");
            registry.SaveSetting(Constants.Settings.Protocol, "OpenVPNTCP");

            UserSettingsModel loaded = new UserSettingsModel();
            loaded.LoadState();

            Assert.False(loaded.EnableKillSwitch);
            Assert.False(loaded.EnableOnStartup);
            Assert.Equal(Protocol.Auto, loaded.Protocol);
            // Nothing is stored for the account, so ClientInfo stays null.
            Assert.Null(loaded.ClientInfo);
        }

        [Fact]
        public void IsFreeAccount_HoldsWithoutAccountOrOnceExpired()
        {
            long now = DateTimeOffset.UtcNow.ToUnixTimeSeconds();
            const long day = 24 * 60 * 60;
            UserSettingsModel settings = new UserSettingsModel();

            // A new instance has no ClientInfo, which counts as free.
            Assert.True(settings.IsFreeAccount);

            // Expiry a day after the request time and still ahead: not free.
            settings.ClientInfo = new ClientsInfoResponse { ExpirationTime = now + day, RequestTime = now };
            Assert.False(settings.IsFreeAccount);

            // Expiry a day after the request time but a day in the past: free.
            settings.ClientInfo = new ClientsInfoResponse { ExpirationTime = now - day, RequestTime = now - 2 * day };
            Assert.True(settings.IsFreeAccount);

            // An expiry before the server's request time is free even while it lies ahead here.
            settings.ClientInfo = new ClientsInfoResponse { ExpirationTime = now + day, RequestTime = now + 2 * day };
            Assert.True(settings.IsFreeAccount);
        }

        [Fact]
        public void IsNewVersion_HoldsOnlyForAVersionNewerThanTheRunningOne()
        {
            UserSettingsModel settings = ApplicationModels.Instance.UserSettingsModel;
            RuntimeSettingsModel runtime = ApplicationModels.Instance.RuntimeSettingsModel;

            // IsNewVersion is read on UserSettingsModel but follows the update version set on the
            // shared RuntimeSettingsModel, and 99.0 is expected to be newer than the running
            // assembly.
            runtime.AppUpdateSettings = new AppUpdate { Version = "99.0" };
            Assert.True(settings.IsNewVersion);

            // The running assembly's own version is not newer, so an equal version gives false.
            runtime.AppUpdateSettings = new AppUpdate { Version = typeof(UserSettingsModel).Assembly.GetName().Version.ToString() };
            Assert.False(settings.IsNewVersion);
        }
    }
}
