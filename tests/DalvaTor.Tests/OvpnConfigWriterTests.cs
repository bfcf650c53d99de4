/*
 * Drives OvpnConfigWriter with a configuration parsed from JSON and reads back the real files at
 * Constants.CONF_FILE_NAME and AUTH_CONF_FILE_NAME. Dispose deletes both files and clears the
 * VPNSettings that Write stores, so each test starts with neither.
 */
using System;
using System.IO;
using System.Linq;
using System.Text;
using DalvaTor.Globals;
using DalvaTor.WebView;
using DalvaTor.WebView.Models;
using Newtonsoft.Json;
using Xunit;

namespace DalvaTor.Tests
{
    [Collection("Process-wide state")]
    public class OvpnConfigWriterTests : IDisposable
    {
        /// <summary>
        /// Multi-line values, so the tests can check that each lands unchanged between its tags.
        /// </summary>
        private const string CA = "-----BEGIN CERTIFICATE-----\nMIIBca\n-----END CERTIFICATE-----";
        private const string TA = "-----BEGIN OpenVPN Static key V1-----\n0a1b\n-----END OpenVPN Static key V1-----";

        public void Dispose()
        {
            OvpnConfigWriter.Delete();
            ApplicationModels.Instance.RuntimeSettingsModel.VPNSettings = null;
        }

        /// <summary>
        /// Parsed from JSON, as the bridge's connect receives it.
        /// </summary>
        private static VPNConfigDto Received(string extra = "")
        {
            // JsonConvert.ToString quotes and escapes the multi-line keys. extra goes in just
            // before the closing brace, so it must start with a comma. The JSON has no auth, comp,
            // custom or timeout.
            return JsonConvert.DeserializeObject<VPNConfigDto>(
                "{\"addresses\":[\"vpn1.example\",\"vpn2.example\"],\"port\":\"1194\",\"proto\":\"udp\"," +
                "\"uname\":\"-u1\",\"passwd\":\"-p1\",\"cipher\":\"AES-256-GCM\"," +
                "\"ca\":" + JsonConvert.ToString(CA) + ",\"ta\":" + JsonConvert.ToString(TA) + extra + "}");
        }

        [Fact]
        public void Write_WritesTheConfigurationAndTheVpnLogin()
        {
            OvpnConfigWriter.Write(Received());

            string[] conf = File.ReadAllLines(Constants.CONF_FILE_NAME);
            Assert.Equal(new[] { "client", "dev tun", "proto udp", "remote vpn1.example 1194", "remote vpn2.example 1194" }, conf.Take(5));
            Assert.Contains(conf, line => line.StartsWith("auth-user-pass ") && line.Contains(Constants.AUTH_CONF_FILE_NAME));
            Assert.Contains("cipher AES-256-GCM", conf);
            // Auth and comp are absent, so their lines are left out, and the trailing space keeps
            // auth-user-pass from matching.
            Assert.DoesNotContain(conf, line => line.StartsWith("auth ") || line.StartsWith("comp-lzo"));
            // ReadAllLines drops the line ends, so the lines are joined with \n to match the
            // tagged blocks.
            string text = string.Join("\n", conf);
            Assert.Contains("<ca>\n" + CA + "\n</ca>", text);
            Assert.Contains("key-direction 1\n<tls-auth>\n" + TA + "\n</tls-auth>", text);

            string hash = DeviceIdentifier.Hash;
            // The login file holds the device hash followed by the received username, then the
            // Base64 of the hash followed by the received password.
            Assert.Equal(new[] { hash + "-u1", Convert.ToBase64String(Encoding.UTF8.GetBytes(hash + "-p1")) },
                File.ReadAllLines(Constants.AUTH_CONF_FILE_NAME));
        }

        [Fact]
        public void DeleteAuthFile_KeepsTheConfiguration_AndDeleteRemovesBoth()
        {
            OvpnConfigWriter.Write(Received());

            OvpnConfigWriter.DeleteAuthFile();
            Assert.False(File.Exists(Constants.AUTH_CONF_FILE_NAME));
            Assert.True(File.Exists(Constants.CONF_FILE_NAME));

            // Written again so that the login file exists for Delete to remove.
            OvpnConfigWriter.Write(Received());
            OvpnConfigWriter.Delete();
            Assert.False(File.Exists(Constants.AUTH_CONF_FILE_NAME));
            Assert.False(File.Exists(Constants.CONF_FILE_NAME));
        }

        [Fact]
        public void ResolveTimeoutSeconds_TakesTheReceivedTimeoutElseTheDefaultLimit()
        {
            Assert.Equal(12, OvpnConfigWriter.ResolveTimeoutSeconds(Received(",\"timeout\":12")));
            Assert.Equal(Constants.VPN_CONNECT_LIMIT_TIME - 1, OvpnConfigWriter.ResolveTimeoutSeconds(Received()));
        }
    }
}
