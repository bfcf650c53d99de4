/*
 * Connects a page hosted in WebView2 to native Windows functions. The page posts JSON messages
 * shaped as {id, cmd, args}. The bridge looks up cmd in a table of async handlers filled by the
 * Register* methods, and answers each call by running a script that passes {id, ok, value or
 * error} to window.__peachBridge.__resolve. VPN commands drive the shared VpnState singleton,
 * while a dispatcher timer checks the adapter, the VPN client process and the routing table to
 * move the status from Connecting to Connected, or back to Disconnected, engaging or releasing the
 * kill switch as it goes. Every status change is pushed to the page through
 * window.__peachBridge.onStatus and also recycles the process-wide HttpClient used by the fetch
 * command; the other handlers read and write per-user registry values, proxy HTTP requests and
 * give fixed answers to purchase and window commands.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Net.Http;
using System.Net.NetworkInformation;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading.Tasks;
using Microsoft.Web.WebView2.Core;
using Microsoft.Win32;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Hardcodet.Wpf.TaskbarNotification;
using DalvaTor.Globals;
using DalvaTor.Managers;
using DalvaTor.WebView.Models;

namespace DalvaTor.WebView
{
    /// <summary>
    /// Construction needs a live CoreWebView2. The instance must be disposed to stop the poll timer
    /// and detach from the WebView and VpnState events.
    /// </summary>
    internal class PeachJSBridge : IDisposable
    {
        /// <summary>
        /// Holds the older per-user values: the base64 token read by getApiToken, plus the other
        /// names in LegacyRegistryValues that deleteApiToken removes.
        /// </summary>
        private const string LegacyRegistryPath = @"Software\DalvaTor";
        private const string LegacyTokenValueName = "Token";
        /// <summary>
        /// Subkey for the secureStorage.* handlers; each value is stored as base64 of the UTF-8
        /// text and decoded on read.
        /// </summary>
        private const string SecureRegistryPath = @"Software\DalvaTor\Secure";
        private const string RunRegistryPath = @"Software\Microsoft\Windows\CurrentVersion\Run";
        private const string RunRegistryValueName = "DalvaTor";

        /// <summary>
        /// Read only by deleteApiToken, which deletes each of these names under LegacyRegistryPath
        /// one by one, so a missing name does not stop the rest.
        /// </summary>
        private static readonly string[] LegacyRegistryValues = new[]
        {
            "Token",
            "Account",
            "Config",
            "EnableSwitch",
            "EnableStartup",
            "SelectedLocation",
            "Protocol",
            "LastRequestTime",
            "ConnectedCount",
        };

        /// <summary>
        /// Used both to receive page messages and to run the reply and status scripts, which is why
        /// replies are sent back on the UI context.
        /// </summary>
        private readonly CoreWebView2 _webView;
        /// <summary>
        /// Command name to handler. The comparer is ordinal, so "getStatus" and "getstatus" are
        /// different commands, and a later registration with the same name replaces the earlier
        /// one.
        /// </summary>
        private readonly Dictionary<string, Func<JToken, Task<object>>> _handlers
            = new Dictionary<string, Func<JToken, Task<object>>>(StringComparer.Ordinal);

        /// <summary>
        /// Static and created lazily, so every bridge instance and every fetch share one client
        /// until ResetHttpClient drops it.
        /// </summary>
        private static System.Net.Http.HttpClient _httpClient;
        private static readonly object HttpClientLock = new object();

        /// <summary>
        /// Creates the client on first use under HttpClientLock, so concurrent fetches cannot build
        /// two instances; after a reset the next call builds a fresh one.
        /// </summary>
        private static System.Net.Http.HttpClient GetHttpClient()
        {
            lock (HttpClientLock)
            {
                if (_httpClient == null)
                {
                    _httpClient = new System.Net.Http.HttpClient(new HttpClientHandler
                    {
                        AllowAutoRedirect = true,
                    });
                }
                return _httpClient;
            }
        }

        /// <summary>
        /// Swaps the field to null inside the lock so the next GetHttpClient builds a new client,
        /// then disposes the old one outside the caller's path.
        /// </summary>
        private static void ResetHttpClient()
        {
            lock (HttpClientLock)
            {
                var old = _httpClient;
                _httpClient = null;
                if (old != null)
                {
                    // Disposal runs on a background task and ignores any exception, so a
                    // status-change handler on the UI thread never blocks or fails because of it.
                    Task.Run(() =>
                    {
                        try { old.Dispose(); } catch { }
                    });
                }
            }
        }

        /// <summary>
        /// The user's kill-switch setting, taken from the connect config or from setKillSwitch. It
        /// decides whether a dropped or failed tunnel engages the switch.
        /// </summary>
        private bool _killSwitchEnabled;
        /// <summary>
        /// Whether the kill switch is currently applied. It is static, so the value is shared
        /// across bridge instances and survives one being disposed and replaced. It is set only
        /// after EnableInterface(false, true) succeeds and cleared on the EnableInterface(true,
        /// ...) paths.
        /// </summary>
        private static bool _killSwitchEngaged;
        /// <summary>
        /// Set by suspendKillSwitch when it lifts an engaged switch. It is cleared by a successful
        /// connect, by resumeKillSwitch, by disconnect and by the connect timeout, which re-engages
        /// the switch if it is still enabled.
        /// </summary>
        private bool _killSwitchSuspended;
        /// <summary>
        /// Taken from the connect config and reported in status payloads. It is cleared whenever
        /// the tunnel ends or the configuration is removed.
        /// </summary>
        private string _lastServerAddress;
        private bool _disposed;

        private System.Windows.Threading.DispatcherTimer _connectivityTimer;
        /// <summary>
        /// Counts failed Connecting checks since polling started. Start, stop and success all reset
        /// it to zero.
        /// </summary>
        private int _connectingTicks;
        /// <summary>
        /// Tick budget for a connect attempt. Each connect overwrites it with the resolved timeout
        /// plus one, and WaitForConnectionVerdict uses it to size its own ceiling.
        /// </summary>
        private int _connectLimitTicks = Constants.VPN_CONNECT_LIMIT_TIME;

        /// <summary>
        /// Subscribes to page messages, fills the handler table, then listens to VpnState so every
        /// status change is pushed to the page.
        /// </summary>
        public PeachJSBridge(CoreWebView2 webView)
        {
            _webView = webView ?? throw new ArgumentNullException(nameof(webView));
            _webView.WebMessageReceived += OnWebMessageReceived;

            RegisterVPNHandlers();
            RegisterDeviceHandlers();
            RegisterFetchHandler();
            RegisterPurchasesHandlers();
            RegisterWindowHandlers();

            VpnState.Instance.PropertyChanged += OnVpnStatePropertyChanged;
        }

        /// <summary>
        /// Safe to call twice. Setting _disposed also makes a pending WaitForConnectionVerdict
        /// return without throwing. The shared HttpClient is left alone because other instances may
        /// use it.
        /// </summary>
        public void Dispose()
        {
            if (_disposed) return;
            _disposed = true;
            StopConnectivityPolling();
            _webView.WebMessageReceived -= OnWebMessageReceived;
            VpnState.Instance.PropertyChanged -= OnVpnStatePropertyChanged;
        }

        #region Inbound JS messages

        /// <summary>
        /// Is async void because it is an event handler, so every exception must be caught here.
        /// Messages without an id or cmd get no reply at all, an unknown cmd gets an error reply,
        /// and a handler's exception becomes an error reply carrying its message.
        /// </summary>
        private async void OnWebMessageReceived(
            object sender, CoreWebView2WebMessageReceivedEventArgs e)
        {
            string callId = null;

            try
            {
                // WebMessageAsJson is the posted value serialized as JSON. A message that is not a
                // JSON object fails here, before callId is set, so the outer catch sends nothing
                // back.
                var envelope = JObject.Parse(e.WebMessageAsJson);
                callId = (string)envelope["id"];
                string cmd = (string)envelope["cmd"];

                // Without an id the page could not match a reply to its promise, so the message is
                // dropped silently.
                if (string.IsNullOrEmpty(callId) || string.IsNullOrEmpty(cmd))
                    return;

                // Both replies and errors go through __resolve with the same id, so the page's
                // pending call always settles when a handler exists or the command is unknown.
                if (!_handlers.TryGetValue(cmd, out Func<JToken, Task<object>> handler))
                {
                    await ReplyError(callId, "unknown cmd: " + cmd);
                    return;
                }

                try
                {
                    // ConfigureAwait(true) brings the continuation back to the UI context, where
                    // the reply script is then run on the WebView. This holds even for handlers
                    // like fetch that finish on a pool thread.
                    object result = await handler(envelope["args"]).ConfigureAwait(true);
                    await ReplyValue(callId, result);
                }
                catch (Exception inner)
                {
                    await ReplyError(callId, inner.Message);
                }
            }
            catch (Exception outer)
            {
                // Only reachable when the failure came after the id was read, for example from
                // ReplyError itself. A second failure while reporting is ignored, so the event
                // handler never throws.
                if (callId != null)
                {
                    try { await ReplyError(callId, outer.Message); }
                    catch { /* swallow */ }
                }
            }
        }

        /// <summary>
        /// A null result becomes a JSON null value. Anything else, including the anonymous objects
        /// built by handlers, is serialized with JToken.FromObject. For example, true for
        /// getRunAtLogin arrives as {"id":"7","ok":true,"value":true}.
        /// </summary>
        private Task ReplyValue(string callId, object value)
        {
            JToken valueToken = value == null
                ? JValue.CreateNull()
                : JToken.FromObject(value);

            var envelope = new JObject
            {
                ["id"] = callId,
                ["ok"] = true,
                ["value"] = valueToken,
            };

            // Each && guards the next step, so if the page has not installed window.__peachBridge
            // or its __resolve function, the script evaluates to false instead of throwing.
            return DispatchToJS(
                "window.__peachBridge && window.__peachBridge.__resolve && " +
                "window.__peachBridge.__resolve({0});", envelope);
        }

        private Task ReplyError(string callId, string error)
        {
            var envelope = new JObject
            {
                ["id"] = callId,
                ["ok"] = false,
                ["error"] = error ?? "error",
            };

            return DispatchToJS(
                "window.__peachBridge && window.__peachBridge.__resolve && " +
                "window.__peachBridge.__resolve({0});", envelope);
        }

        /// <summary>
        /// Serializes the payload to single-line JSON and places it as a literal argument in the
        /// script. Script failures, such as a closed page, are ignored, so callers never see an
        /// error from sending.
        /// </summary>
        private async Task DispatchToJS(string scriptFormat, JToken payload)
        {
            string json = payload.ToString(Formatting.None);
            // Only {0} in the format string is a placeholder. The braces inside the JSON are part
            // of the argument, so they are not read as format items.
            string script = string.Format(scriptFormat, json);
            try { await _webView.ExecuteScriptAsync(script); }
            catch { /* swallow — page may have closed */ }
        }

        #endregion

        #region VPN handlers

        private void RegisterVPNHandlers()
        {
            // Answers with a snapshot of the current state and does not re-check the adapter or
            // process.
            _handlers["getStatus"] = args => Task.FromResult(BuildStatusPayload());

            _handlers["loadStatus"] = async args =>
            {
                await EmitStatusEvent();
                return null;
            };

            // Re-checks the settled states against the machine. A Connected state whose adapter or
            // process is gone becomes Disconnected, and a Disconnected state with both present
            // becomes Connected and starts polling. Connecting and Disconnecting are left alone.
            _handlers["loadConfiguration"] = async args =>
            {
                var state = VpnState.Instance;
                if (state.ConnectionStatus == ConnectionStatus.Connected
                    || state.ConnectionStatus == ConnectionStatus.Disconnected)
                {
                    // Both the adapter and the process must be present to count as connected. The
                    // routing check used during connect is not applied here.
                    var corrected = IsTapAdapterUp() && IsOpenVpnRunning()
                        ? ConnectionStatus.Connected
                        : ConnectionStatus.Disconnected;
                    // Changing the status raises PropertyChanged, which already emits a status
                    // event, so this path returns without emitting a second one.
                    if (state.ConnectionStatus != corrected)
                    {
                        state.ConnectionStatus = corrected;
                        if (corrected == ConnectionStatus.Connected)
                            StartConnectivityPolling();
                        return null;
                    }
                }

                await EmitStatusEvent();
                return null;
            };

            // The promise settles only when the attempt ends. It returns null once the poller
            // reports Connected, and throws if setup fails, if the tunnel times out, or if the
            // wait ceiling passes while still Connecting.
            _handlers["connect"] = async args =>
            {
                // config is a JSON string nested inside args, so it is deserialized separately. A
                // missing or empty string is rejected before any state changes.
                string configJson = (string)args?["config"];
                if (string.IsNullOrEmpty(configJson))
                    throw new ArgumentException("connect: missing config string");

                VPNConfigDto vpnConfig;
                try
                {
                    vpnConfig = JsonConvert.DeserializeObject<VPNConfigDto>(configJson);
                }
                catch (Exception ex)
                {
                    throw new ArgumentException("connect: failed to parse VPNConfig: " + ex.Message);
                }

                // A null DTO, for example from the text "null", and a config with no first address
                // are both rejected before the status leaves its current value.
                if (vpnConfig == null || string.IsNullOrEmpty(vpnConfig.FirstAddress))
                    throw new ArgumentException("connect: VPNConfig.addresses is empty");

                _lastServerAddress = vpnConfig.FirstAddress;
                // Status becomes Connecting before the slow setup work, so the page sees the
                // attempt start and the poller's Connecting branch applies once it runs.
                VpnState.Instance.ConnectionStatus = ConnectionStatus.Connecting;

                try
                {
                    // Writing the config, making sure the driver is present and starting the
                    // service run off the UI thread, in this order, so the service starts with the
                    // config already written.
                    await Task.Run(() =>
                    {
                        OvpnConfigWriter.Write(vpnConfig);
                        ApplicationManagers.Instance.AdaptersManager.EnsureTapDriver();
                        ApplicationManagers.Instance.VpnServiceManager.Connect();
                        // Assigned only after Connect returns without throwing, so a failed setup
                        // leaves the previous kill-switch setting in place.
                        _killSwitchEnabled = vpnConfig.KillSwitch == true;
                        // The extra tick lets the poller make one more check after the timeout.
                        // For example, a 30-second timeout gives 31, so the 32nd failed check ends
                        // the attempt.
                        _connectLimitTicks = OvpnConfigWriter.ResolveTimeoutSeconds(vpnConfig) + 1;
                    });

                }
                catch
                {
                    // Undoes the Connecting state and removes the auth file written for this
                    // attempt before the error goes back to the page as a rejected call.
                    VpnState.Instance.ConnectionStatus = ConnectionStatus.Disconnected;
                    OvpnConfigWriter.DeleteAuthFile();
                    throw;
                }

                // Polling starts only after setup succeeds. From here the tick handler alone
                // decides the Connecting outcome.
                StartConnectivityPolling();

                await WaitForConnectionVerdict();

                return null;
            };

            // Polling stops before the status changes, so a tick cannot turn the teardown into a
            // kill-switch engagement. The kill-switch flags are cleared once the service has
            // stopped.
            _handlers["disconnect"] = async args =>
            {
                // Stopping first also means a tick in flight cannot see Connected with a missing
                // process and treat the user's disconnect as a drop.
                StopConnectivityPolling();
                VpnState.Instance.ConnectionStatus = ConnectionStatus.Disconnecting;

                await Task.Run(() =>
                {
                    ApplicationManagers.Instance.VpnServiceManager.Disconnect();
                });

                VpnState.Instance.ConnectionStatus = ConnectionStatus.Disconnected;
                _killSwitchEnabled = false;
                _killSwitchSuspended = false;
                try
                {
                    // Passes the current engaged flag as the second argument. The flag is cleared
                    // only if the call returns normally, so it stays set if the call throws.
                    ApplicationManagers.Instance.VpnServiceManager.EnableInterface(true, _killSwitchEngaged);
                    _killSwitchEngaged = false;
                }
                catch { /* heuristic teardown */ }
                _lastServerAddress = null;
                return null;
            };

            // Clears the setting and lifts any engaged switch whatever the current status is, then
            // pushes the new state without waiting for the script.
            _handlers["releaseKillSwitch"] = args =>
            {
                _killSwitchEnabled = false;
                try
                {
                    ApplicationManagers.Instance.VpnServiceManager.EnableInterface(true, true);
                    _killSwitchEngaged = false;
                }
                catch { /* heuristic teardown */ }
                _ = EmitStatusEvent();
                return Task.FromResult<object>(null);
            };

            // Any non-boolean or missing value counts as false through Convert.ToBoolean. Turning
            // the setting off also lifts a switch that is already engaged. Turning it on engages
            // nothing until a drop or timeout occurs.
            _handlers["setKillSwitch"] = args =>
            {
                bool enabled = Convert.ToBoolean(args?["enabled"] ?? false);
                _killSwitchEnabled = enabled;
                if (!enabled && _killSwitchEngaged)
                {
                    try
                    {
                        ApplicationManagers.Instance.VpnServiceManager.EnableInterface(true, true);
                        _killSwitchEngaged = false;
                    }
                    catch { /* heuristic teardown */ }
                    _ = EmitStatusEvent();
                }
                return Task.FromResult<object>(null);
            };

            // Only acts when the switch is engaged. It lifts the switch and marks it suspended, so
            // a later resume or a connect timeout can put it back.
            _handlers["suspendKillSwitch"] = args =>
            {
                if (_killSwitchEngaged)
                {
                    try
                    {
                        ApplicationManagers.Instance.VpnServiceManager.EnableInterface(true, false);
                    }
                    catch { /* heuristic teardown */ }
                    // Set outside the try, so the state reads as not engaged even if
                    // EnableInterface threw.
                    _killSwitchEngaged = false;
                    _killSwitchSuspended = true;
                    _ = EmitStatusEvent();
                }
                return Task.FromResult<object>(null);
            };

            // Re-applies a suspended switch. Doing nothing while Connecting keeps the suspension
            // in place, so the poller's success path clears it or its timeout path re-engages it.
            _handlers["resumeKillSwitch"] = args =>
            {
                if (!_killSwitchSuspended)
                    return Task.FromResult<object>(null);

                // The suspension flag is left set here on purpose. The tick handler reads it when
                // the attempt ends.
                if (VpnState.Instance.ConnectionStatus
                    == ConnectionStatus.Connecting)
                    return Task.FromResult<object>(null);

                _killSwitchSuspended = false;
                // The switch is re-engaged only if the user still wants it and no tunnel is up. In
                // every case the suspension ends and a status event is sent.
                if (_killSwitchEnabled
                    && VpnState.Instance.ConnectionStatus
                        != ConnectionStatus.Connected)
                {
                    try
                    {
                        ApplicationManagers.Instance.VpnServiceManager
                            .EnableInterface(false, true);
                        _killSwitchEngaged = true;
                    }
                    catch { /* heuristic teardown */ }
                }
                _ = EmitStatusEvent();
                return Task.FromResult<object>(null);
            };

            // Removes the written config and forgets the server address. Connection status and
            // kill-switch state are not touched.
            _handlers["removeConfiguration"] = args =>
            {
                OvpnConfigWriter.Delete();
                _lastServerAddress = null;
                return Task.FromResult<object>(null);
            };
        }

        /// <summary>
        /// Always replaces any running timer and resets the tick count, so calling it twice never
        /// leaves two timers firing.
        /// </summary>
        private void StartConnectivityPolling()
        {
            // Uses Background priority so the checks run after input and rendering work on the UI
            // thread.
            StopConnectivityPolling();

            _connectingTicks = 0;
            _connectivityTimer = new System.Windows.Threading.DispatcherTimer(
                System.Windows.Threading.DispatcherPriority.Background)
            {
                Interval = TimeSpan.FromSeconds(Constants.VPNConnectCheckIntervalSec),
            };
            _connectivityTimer.Tick += OnConnectivityTick;
            _connectivityTimer.Start();
        }

        private void StopConnectivityPolling()
        {
            if (_connectivityTimer == null)
                return;
            _connectivityTimer.Stop();
            _connectivityTimer.Tick -= OnConnectivityTick;
            _connectivityTimer = null;
            _connectingTicks = 0;
        }

        /// <summary>
        /// Runs on the UI thread every VPNConnectCheckIntervalSec seconds. Connecting resolves to
        /// Connected on success or to Disconnected after the tick budget runs out. Connected is
        /// watched for the process or adapter going away. Any other status stops polling.
        /// </summary>
        private void OnConnectivityTick(object sender, EventArgs e)
        {
            var status = VpnState.Instance.ConnectionStatus;

            if (status == ConnectionStatus.Connecting)
            {
                // All three checks must pass, because an adapter can report Up before the tunnel
                // routes traffic. The extra routing check applies only to this
                // Connecting-to-Connected step.
                if (IsTapAdapterUp() && IsOpenVpnRunning() && IsTunnelCarryingTraffic())
                {
                    VpnState.Instance.ConnectionStatus = ConnectionStatus.Connected;
                    _connectingTicks = 0;
                    // The auth file is needed only while the tunnel is being set up, so it is
                    // removed as soon as the tunnel is up.
                    OvpnConfigWriter.DeleteAuthFile();
                    _killSwitchSuspended = false;
                    if (_killSwitchEngaged)
                        ReleaseKillSwitch();
                    return;
                }
                // The counter goes up only on failed checks. With a limit of 31, the first 31
                // failures keep waiting and the 32nd ends the attempt.
                if (++_connectingTicks > _connectLimitTicks)
                {
                    StopConnectivityPolling();
                    _lastServerAddress = null;
                    VpnState.Instance.ConnectionStatus
                        = ConnectionStatus.Disconnected;
                    OvpnConfigWriter.DeleteAuthFile();

                    // A switch suspended during the attempt is re-engaged on timeout if still
                    // enabled, so the machine is not left unprotected after a failed connect.
                    if (_killSwitchSuspended)
                    {
                        _killSwitchSuspended = false;
                        if (_killSwitchEnabled && !_killSwitchEngaged)
                        {
                            try
                            {
                                ApplicationManagers.Instance
                                    .VpnServiceManager.EnableInterface(
                                        false, true);
                                _killSwitchEngaged = true;
                            }
                            catch { /* heuristic teardown */ }
                        }
                    }
                }
                return;
            }

            // A drop is detected when either the process or the adapter is gone. Traffic routing
            // is not checked once connected.
            if (status == ConnectionStatus.Connected)
            {
                // The kill switch engages before the status changes, so the status event sent by
                // PropertyChanged already reports it as engaged.
                if (!IsOpenVpnRunning() || !IsTapAdapterUp())
                {
                    if (_killSwitchEnabled)
                    {
                        try
                        {
                            ApplicationManagers.Instance.VpnServiceManager
                                .EnableInterface(false, true);
                            _killSwitchEngaged = true;
                        }
                        catch { /* heuristic teardown */ }
                    }
                    StopConnectivityPolling();
                    _lastServerAddress = null;
                    VpnState.Instance.ConnectionStatus = ConnectionStatus.Disconnected;
                }
                return;
            }

            // Disconnecting, Disconnected and Failed all stop the timer. Only connect and
            // loadConfiguration start it again.
            StopConnectivityPolling();
        }

        /// <summary>
        /// Extra seconds added to the connect wait ceiling, beyond twice the tick budget.
        /// </summary>
        private const int WaitSlackTicks = 15;


        /// <summary>
        /// Polls the shared status once a second until it leaves Connecting. When the bridge is
        /// disposed it returns quietly, and it throws only if the status ends up as something other
        /// than Connected.
        /// </summary>
        private async Task WaitForConnectionVerdict()
        {
            // The ceiling is counted in seconds of one-second waits. For example, a tick budget of
            // 31 gives (31 × 2 + 15) × 1000 = 77000 ms.
            int ceilingMs = (_connectLimitTicks * 2 + WaitSlackTicks) * 1000;
            int waitedMs = 0;
            while (VpnState.Instance.ConnectionStatus == ConnectionStatus.Connecting)
            {
                if (_disposed)
                    return;
                if (waitedMs >= ceilingMs)
                    break;
                await Task.Delay(1000);
                waitedMs += 1000;
            }
            if (_disposed)
                return;
            // Reached after the ceiling as well as after a verdict. A status still Connecting at
            // the ceiling also throws, even though the poller may resolve it later.
            if (VpnState.Instance.ConnectionStatus != ConnectionStatus.Connected)
                throw new InvalidOperationException(
                    "connect: the tunnel did not come up");
        }

        /// <summary>
        /// Same lift as releaseKillSwitch but without changing the setting or emitting. The engaged
        /// flag is cleared only if the call succeeds.
        /// </summary>
        private void ReleaseKillSwitch()
        {
            try
            {
                ApplicationManagers.Instance.VpnServiceManager
                    .EnableInterface(true, true);
                _killSwitchEngaged = false;
            }
            catch { /* heuristic teardown */ }
        }

        /// <summary>
        /// Checks that an adapter is Up whose description contains either the TAP adapter name or
        /// the VPN connection name, ignoring case.
        /// </summary>
        private static bool IsTapAdapterUp()
        {
            try
            {
                // Without any available network, no adapter can count as the tunnel, so the loop
                // is skipped.
                if (!NetworkInterface.GetIsNetworkAvailable())
                    return false;
                foreach (var adapter in NetworkInterface.GetAllNetworkInterfaces())
                {
                    if (adapter.OperationalStatus != OperationalStatus.Up)
                        continue;
                    string description = adapter.Description ?? string.Empty;
                    // Both names are matched as substrings, so a longer driver description that
                    // includes either name still counts.
                    if (description.IndexOf(Constants.TapAdapterName,
                            StringComparison.OrdinalIgnoreCase) >= 0
                        || description.IndexOf(Constants.VPN_CONNECTION_NAME,
                            StringComparison.OrdinalIgnoreCase) >= 0)
                        return true;
                }
            }
            catch { /* fall through to false so the poller can retry */ }
            return false;
        }

        /// <summary>
        /// True when the OS best public route egresses through the tunnel adapter.
        /// An unconfigured adapter still reports Up, so this gates the verdict on
        /// the tunnel actually carrying traffic.
        /// </summary>
        private static bool IsTunnelCarryingTraffic()
        {
            // Any exception counts as carrying traffic, so a failing probe does not keep the
            // attempt in Connecting until the timeout.
            try
            {
                // 8.8.8.8
                const uint publicProbe = 0x08080808u;
                // The probe value has the same four bytes in either byte order, so the
                // network-order argument needs no conversion. A non-zero return is an error code
                // and counts as not carrying traffic.
                if (GetBestInterface(publicProbe, out uint bestIf) != 0)
                    return false;
                foreach (var adapter in NetworkInterface.GetAllNetworkInterfaces())
                {
                    if (adapter.OperationalStatus != OperationalStatus.Up)
                        continue;
                    string description = adapter.Description ?? string.Empty;
                    if (description.IndexOf(Constants.TapAdapterName,
                            StringComparison.OrdinalIgnoreCase) < 0
                        && description.IndexOf(Constants.VPN_CONNECTION_NAME,
                            StringComparison.OrdinalIgnoreCase) < 0)
                        continue;
                    // The best route's interface index is compared with the IPv4 index of each
                    // matching Up adapter. An adapter without IPv4 properties is skipped.
                    var v4 = adapter.GetIPProperties()?.GetIPv4Properties();
                    if (v4 != null && v4.Index == bestIf)
                        return true;
                }
            }
            catch
            {
                return true;
            }
            return false;
        }

        /// <summary>
        /// The Windows IP Helper call that returns the index of the interface the OS would use to
        /// reach a given IPv4 address. It returns 0 on success.
        /// </summary>
        [DllImport("iphlpapi.dll", SetLastError = true)]
        private static extern int GetBestInterface(uint destAddr, out uint bestIfIndex);

        /// <summary>
        /// Reports whether any process with the configured name exists, whatever its state.
        /// Exceptions count as not running.
        /// </summary>
        private static bool IsOpenVpnRunning()
        {
            try
            {
                string name = Constants.OpenVpnProcessName;
                // Process.GetProcessesByName expects the name without its extension, so a trailing
                // ".exe" is removed first.
                if (name.EndsWith(".exe", StringComparison.OrdinalIgnoreCase))
                    name = name.Substring(0, name.Length - 4);
                return Process.GetProcessesByName(name).Length > 0;
            }
            catch { /* fall through to false so the poller can retry */ }
            return false;
        }

        /// <summary>
        /// Numeric codes sent to the page. Failed and any unlisted value share code 0, and 4 is
        /// never produced.
        /// </summary>
        private static int StatusCodeFor(ConnectionStatus status)
        {
            switch (status)
            {
                case ConnectionStatus.Disconnected: return 1;
                case ConnectionStatus.Connecting:   return 2;
                case ConnectionStatus.Connected:    return 3;
                case ConnectionStatus.Disconnecting:return 5;
                case ConnectionStatus.Failed:       return 0;
                default:                            return 0;
            }
        }

        private static string StatusStringFor(ConnectionStatus status)
        {
            switch (status)
            {
                case ConnectionStatus.Disconnected: return "disconnected";
                case ConnectionStatus.Connecting:   return "connecting";
                case ConnectionStatus.Connected:    return "connected";
                case ConnectionStatus.Disconnecting:return "disconnecting";
                case ConnectionStatus.Failed:       return "invalid";
                default:                            return "invalid";
            }
        }

        /// <summary>
        /// killSwitchEnabled in the payload reports whether the switch is engaged right now, not
        /// the user setting held in _killSwitchEnabled.
        /// </summary>
        private object BuildStatusPayload()
        {
            var status = VpnState.Instance.ConnectionStatus;
            return new
            {
                status = StatusStringFor(status),
                killSwitchEnabled = _killSwitchEngaged,
                statusCode = StatusCodeFor(status),
                lastServerAddress = _lastServerAddress,
                isEngaged = IsEngagedStatus(status),
            };
        }

        private static bool IsEngagedStatus(ConnectionStatus status)
        {
            return status == ConnectionStatus.Connected
                || status == ConnectionStatus.Connecting;
        }

        /// <summary>
        /// Only ConnectionStatus changes are acted on. Every such change is pushed to the page, and
        /// the two settled states also recycle the HttpClient.
        /// </summary>
        private void OnVpnStatePropertyChanged(object sender,
            System.ComponentModel.PropertyChangedEventArgs e)
        {
            if (e.PropertyName != nameof(VpnState.ConnectionStatus))
                return;
            var status = VpnState.Instance.ConnectionStatus;
            // Recycling when the tunnel comes up or goes down makes later fetches open new
            // connections, instead of reusing ones pooled over the previous route.
            if (status == ConnectionStatus.Connected
                || status == ConnectionStatus.Disconnected)
                ResetHttpClient();
            _ = EmitStatusEvent();
        }

        /// <summary>
        /// Builds a fresh payload at call time, so back-to-back events each carry the state as of
        /// their own call. Callers mostly discard the task.
        /// </summary>
        private Task EmitStatusEvent()
        {
            var payload = JToken.FromObject(BuildStatusPayload());
            return DispatchToJS(
                "window.__peachBridge && window.__peachBridge.onStatus && " +
                "window.__peachBridge.onStatus({0});", payload);
        }

        #endregion

        #region Device + credentials handlers

        private void RegisterDeviceHandlers()
        {
            // Returns the precomputed value from DeviceIdentifier.Hash unchanged.
            _handlers["getDeviceIdentifier"] = args =>
                Task.FromResult<object>(DeviceIdentifier.Hash);

            _handlers["getOsVersion"] = args =>
            {
                var v = Environment.OSVersion.Version;
                return Task.FromResult<object>(
                    string.Format("{0}.{1}.{2}", v.Major, v.Minor, v.Build));
            };

            // Reads the base64 token value from the legacy key and returns it as UTF-8 text. A
            // missing key, a missing value or bad base64 all give null rather than an error.
            _handlers["getApiToken"] = args =>
            {
                using (var key = Registry.CurrentUser.OpenSubKey(LegacyRegistryPath))
                {
                    string raw = key?.GetValue(LegacyTokenValueName) as string;
                    if (string.IsNullOrEmpty(raw))
                        return Task.FromResult<object>(null);
                    try
                    {
                        byte[] bytes = Convert.FromBase64String(raw);
                        return Task.FromResult<object>(Encoding.UTF8.GetString(bytes));
                    }
                    catch { return Task.FromResult<object>(null); }
                }
            };

            // Only a string "key" property is accepted. Any other shape, or an empty key, returns
            // null without touching the registry.
            _handlers["secureStorage.get"] = args =>
            {
                // The first Type test repeats what the JObject cast already guarantees. A
                // non-string key, such as a number, falls through to null.
                string key = (args as JObject)?.Type == JTokenType.Object
                    && (args as JObject)["key"]?.Type == JTokenType.String
                    ? (string)(args as JObject)["key"]
                    : null;
                if (string.IsNullOrEmpty(key))
                    return Task.FromResult<object>(null);

                using (var sub = Registry.CurrentUser.OpenSubKey(SecureRegistryPath))
                {
                    string raw = sub?.GetValue(key) as string;
                    if (string.IsNullOrEmpty(raw))
                        return Task.FromResult<object>(null);
                    try
                    {
                        byte[] bytes = Convert.FromBase64String(raw);
                        return Task.FromResult<object>(Encoding.UTF8.GetString(bytes));
                    }
                    catch { return Task.FromResult<object>(null); }
                }
            };

            // Stores the value as base64 of its UTF-8 bytes. The key must be a non-empty string
            // and the value a string. An empty string is allowed and stored, but a null or
            // non-string value is ignored.
            _handlers["secureStorage.set"] = args =>
            {
                string key = null;
                string value = null;
                if (args is JObject o)
                {
                    if (o["key"]?.Type == JTokenType.String) key = (string)o["key"];
                    if (o["value"]?.Type == JTokenType.String) value = (string)o["value"];
                }

                // Rejected input still resolves with null, so the page cannot tell a refused write
                // from a stored one.
                if (string.IsNullOrEmpty(key) || value == null)
                    return Task.FromResult<object>(null);

                try
                {
                    // CreateSubKey creates the secure path if it does not exist yet. Failures are
                    // swallowed, so the page always sees success.
                    using (var sub = Registry.CurrentUser.CreateSubKey(SecureRegistryPath))
                    {
                        sub.SetValue(key, Convert.ToBase64String(Encoding.UTF8.GetBytes(value)));
                    }
                }
                catch { /* swallow — registry write failures shouldn't poison the bridge */ }
                return Task.FromResult<object>(null);
            };

            // Deleting a missing value, or from a missing subkey, does nothing. Other registry
            // errors are swallowed too.
            _handlers["secureStorage.remove"] = args =>
            {
                string key = (args as JObject)?.Type == JTokenType.Object
                    && (args as JObject)["key"]?.Type == JTokenType.String
                    ? (string)(args as JObject)["key"]
                    : null;
                if (string.IsNullOrEmpty(key))
                    return Task.FromResult<object>(null);

                try
                {
                    using (var sub = Registry.CurrentUser.OpenSubKey(
                        SecureRegistryPath, writable: true))
                    {
                        sub?.DeleteValue(key, throwOnMissingValue: false);
                    }
                }
                catch { /* swallow */ }
                return Task.FromResult<object>(null);
            };

            // True whenever the Run value exists, whatever command line it holds.
            _handlers["app.getRunAtLogin"] = args =>
            {
                using (var key = Registry.CurrentUser.OpenSubKey(RunRegistryPath))
                    return Task.FromResult<object>(
                        key?.GetValue(RunRegistryValueName) != null);
            };

            // Only a JSON boolean true enables login startup. Any other or missing value removes
            // the entry.
            _handlers["app.setRunAtLogin"] = args =>
            {
                bool enabled = false;
                // The Type check means a string such as "true" does not count, and the entry is
                // removed instead.
                if (args is JObject o && o["enabled"] != null
                    && o["enabled"].Type == JTokenType.Boolean)
                    enabled = (bool)o["enabled"];

                using (var key = Registry.CurrentUser.OpenSubKey(
                    RunRegistryPath, writable: true))
                {
                    if (key == null)
                        return Task.FromResult<object>(null);
                    if (enabled)
                    {
                        // The path is quoted so spaces in it survive, and --tray is appended. For
                        // example, C:\Apps\x.exe is stored as "C:\Apps\x.exe" --tray.
                        string exe = Process.GetCurrentProcess().MainModule.FileName;
                        key.SetValue(RunRegistryValueName,
                            "\"" + exe + "\"" + " --tray");
                    }
                    else
                    {
                        try { key.DeleteValue(RunRegistryValueName, throwOnMissingValue: false); }
                        catch { /* swallow */ }
                    }
                }
                return Task.FromResult<object>(null);
            };

            // Resolves at once. The shutdown is only queued on the application dispatcher.
            _handlers["app.quit"] = args =>
            {
                // BeginInvoke queues the call rather than running it inline, so this handler
                // returns before App.RequestShutdown runs.
                System.Windows.Application.Current.Dispatcher.BeginInvoke(
                    new Action(App.RequestShutdown));
                return Task.FromResult<object>(null);
            };

            // Clears every legacy value, not just the token. Each deletion is tried separately, so
            // one failure does not stop the rest.
            _handlers["deleteApiToken"] = args =>
            {
                try
                {
                    using (var key = Registry.CurrentUser.OpenSubKey(LegacyRegistryPath, writable: true))
                    {
                        if (key == null) return Task.FromResult<object>(null);
                        foreach (string name in LegacyRegistryValues)
                        {
                            try { key.DeleteValue(name, throwOnMissingValue: false); }
                            catch { /* swallow per-value races */ }
                        }
                    }
                }
                catch { /* swallow */ }
                return Task.FromResult<object>(null);
            };
        }

        #endregion

        #region Network fetch

        /// <summary>
        /// HandleFetch is static and keeps no per-instance state. All fetches share the static
        /// HttpClient.
        /// </summary>
        private void RegisterFetchHandler()
        {
            _handlers["fetch"] = HandleFetch;
        }


        /// <summary>
        /// Performs an HTTP request on behalf of the SPA. Returns a small
        /// envelope: { status, statusText, headers, body, bodyIsBase64,
        /// urlOfRecord }. Redirects have already been followed before we
        /// build the envelope, so urlOfRecord is the final URL the host
        /// actually talked to.
        /// </summary>
        private static async Task<object> HandleFetch(JToken args)
        {
            // Checks run in this order: args must be an object, and url must be a non-empty
            // absolute URI. A relative URL such as "/api" is rejected.
            if (args == null || args.Type != JTokenType.Object)
                throw new ArgumentException("fetch: args must be object");

            string urlString = (string)args["url"];
            if (string.IsNullOrEmpty(urlString) ||
                !Uri.TryCreate(urlString, UriKind.Absolute, out Uri uri))
                throw new ArgumentException("fetch: invalid url");

            // The method is upper-cased, so "post" is sent as POST, and a missing method means
            // GET.
            string method = (string)args["method"] ?? "GET";
            string body = (string)args["body"];

            using (var req = new HttpRequestMessage(new HttpMethod(method.ToUpperInvariant()), uri))
            {
                JToken headers = args["headers"];
                // Headers are added without validation. Ones that belong on content, such as
                // Content-Type, cannot be placed on the request and are handled again below when
                // there is a body.
                if (headers != null && headers.Type == JTokenType.Object)
                {
                    foreach (var prop in ((JObject)headers).Properties())
                    {
                        string name = prop.Name;
                        string value = (string)prop.Value;
                        if (string.IsNullOrEmpty(name) || value == null) continue;

                        // The result is ignored, so a header that cannot be added is skipped
                        // silently.
                        req.Headers.TryAddWithoutValidation(name, value);
                    }
                }

                // An empty or missing body sends no content, so Content-* headers are dropped for
                // that request.
                if (!string.IsNullOrEmpty(body))
                {
                    req.Content = new StringContent(body, Encoding.UTF8);

                    if (headers != null && headers.Type == JTokenType.Object)
                    {
                        foreach (var prop in ((JObject)headers).Properties())
                        {
                            // Each page-supplied Content-* header replaces the default set by
                            // StringContent. For example, Content-Type: application/json overrides
                            // the default text/plain; charset=utf-8.
                            if (prop.Name.StartsWith("Content-", StringComparison.OrdinalIgnoreCase))
                            {
                                req.Content.Headers.Remove(prop.Name);
                                req.Content.Headers.TryAddWithoutValidation(prop.Name, (string)prop.Value);
                            }
                        }
                    }
                }

                // ConfigureAwait(false) lets the rest run on a pool thread. The caller's own await
                // returns the reply to the UI context.
                using (System.Net.Http.HttpResponseMessage response = await GetHttpClient().SendAsync(req)
                    .ConfigureAwait(false))
                {
                    // The whole body is buffered into memory before it is encoded for the page.
                    byte[] bodyBytes = response.Content == null
                        ? new byte[0]
                        : await response.Content.ReadAsByteArrayAsync().ConfigureAwait(false);

                    string bodyOut;
                    bool bodyIsBase64 = false;
                    // Text is sent as is when the bytes are strict UTF-8. Otherwise, for example
                    // with PNG data, the bytes go out as base64 and bodyIsBase64 is true.
                    if (bodyBytes.Length == 0)
                    {
                        bodyOut = string.Empty;
                    }
                    else if (TryDecodeUtf8(bodyBytes, out string decoded))
                    {
                        bodyOut = decoded;
                    }
                    else
                    {
                        bodyOut = Convert.ToBase64String(bodyBytes);
                        bodyIsBase64 = true;
                    }

                    // Repeated values are joined with ", ". Content headers are copied after
                    // response headers, so the content value wins if the same name appears in
                    // both.
                    var headersOut = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
                    foreach (var kv in response.Headers)
                    {
                        headersOut[kv.Key] = string.Join(", ", kv.Value);
                    }
                    // The bytes and headers read here are from the final response, after any
                    // redirects the handler followed.
                    if (response.Content != null)
                    {
                        foreach (var kv in response.Content.Headers)
                        {
                            headersOut[kv.Key] = string.Join(", ", kv.Value);
                        }
                    }

                    // status is the numeric HTTP code. A non-success code is still returned as a
                    // normal value, not as an error reply.
                    return new
                    {
                        status = (int)response.StatusCode,
                        statusText = response.ReasonPhrase ?? string.Empty,
                        headers = headersOut,
                        body = bodyOut,
                        bodyIsBase64,
                        urlOfRecord = (response.RequestMessage?.RequestUri ?? uri).ToString(),
                    };
                }
            }
        }

        /// <summary>
        /// Succeeds only when every byte sequence is valid UTF-8.
        /// </summary>
        private static bool TryDecodeUtf8(byte[] data, out string decoded)
        {
            try
            {
                // throwOnInvalidBytes makes bad sequences throw instead of becoming replacement
                // characters, which is what sends binary bodies to base64.
                var encoding = new UTF8Encoding(encoderShouldEmitUTF8Identifier: false, throwOnInvalidBytes: true);
                decoded = encoding.GetString(data);
                return true;
            }
            catch
            {
                decoded = null;
                return false;
            }
        }

        #endregion

        #region Purchases — no-op stubs on Windows

        /// <summary>
        /// Every purchase command is answered with a fixed result and without any call out.
        /// </summary>
        private void RegisterPurchasesHandlers()
        {
            _handlers["purchases.fetchProducts"] = args =>
                Task.FromResult<object>(new object[0]);

            // The lambda throws before returning a Task. The inner catch in OnWebMessageReceived
            // turns that into an error reply with this message.
            _handlers["purchases.purchase"] = args =>
                throw new NotSupportedException(
                    "purchases.purchase: not supported on Windows");

            // Returns an empty restore list, so the page sees no prior purchases.
            _handlers["purchases.restore"] = args =>
                Task.FromResult<object>(new { productIdentifiers = new string[0] });

            _handlers["purchases.getReceipt"] = args =>
                Task.FromResult<object>(null);

            _handlers["purchases.finishTransaction"] = args =>
                Task.FromResult<object>(null);
        }

        /// <summary>
        /// The command is accepted and resolves with null but has no effect, so the page does not
        /// get an unknown cmd error.
        /// </summary>
        private void RegisterWindowHandlers()
        {
            _handlers["popover.setKeepOpen"] = args =>
                Task.FromResult<object>(null);
        }

        #endregion

    }
}
