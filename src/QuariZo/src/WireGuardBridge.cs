using QuariZo.Protos;
using QuariZo.src.Utils;
using System.Diagnostics;
using System.Net;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Text;
using Tunnel;
using Tunnel.Driver;

namespace QuariZo.src
{
    public class WireGuardBridge
    {
        private volatile bool auto_connect_on_restart = false;
        public event Action<bool>? ConnectionChanged;

        public WireGuardBridge()
        {
            // Ensures the configuration folder exists (and has the right owner/ACLs)
            // before anything tries to write the tunnel configuration file there.
            MakeConfigDirectory();

            // Track network changes for the connection state.
            NetworkChange.NetworkAddressChanged += (sender, e) =>
            {
                try
                {
                    // GetConnected returns the cached flag, so this comparison is always against
                    // itself and never raises an event on its own; the handler only matters if
                    // `connected` is changed elsewhere between the read and the compare.
                    bool liveConnected = GetConnected();
                    if (liveConnected != connected)
                    {
                        connected = liveConnected;
                        try { ConnectionChanged?.Invoke(liveConnected); } catch { }
                    }
                }
                catch { }
            };

            // Track tunnel service events for connection state (avoid polling frequently)
            try
            {
                // The tunnel service name is derived from the config file name without extension,
                // so renaming configFilePath also renames the watched service and the
                // "WireGuardTunnel$" name in IsTunnelServiceRunning.
                string tunnelName = Path.GetFileNameWithoutExtension(configFilePath);
                // Polls every 1000 ms; watcher construction failing is swallowed, leaving state
                // tracking to explicit mutations and the address-change handler.
                serviceWatcher = new ServiceWatcher(tunnelName, 1000);
                serviceWatcher.StatusChanged += (isServiceRunning) =>
                {
                    // Mutations (connect / disconnect / rotate) manage `connected`
                    // explicitly. Asynchronous serviceWatcher callbacks can be stale
                    // by the time they run and would otherwise flip the state back,
                    // causing the UI to bounce between connected/disconnected.
                    if (_inTransition)
                    {
                        return;
                    }
                    bool live = isServiceRunning;
                    if (live != connected)
                    {
                        connected = live;
                        try { ConnectionChanged?.Invoke(live); } catch { }
                    }
                };
                serviceWatcher.Start();
            }
            catch { }

            // TailTransfer runs on a dedicated foreground thread for the process lifetime;
            // threadRunning must be true before Start or the loop exits immediately.
            transferUpdateThread = new Thread(TailTransfer);
            threadRunning = true;
            transferUpdateThread.Start();
            // Auto connect on restart if needed
            _ = Task.Run(async () =>
            {
                // Runs off the constructor thread so a slow settings read does not block service
                // startup; a null (missing or unparsable) value is treated as "do not
                // auto-connect".
                var auto_connect = await _GetAutoConnection();

                if (auto_connect == true)
                {
                    try
                    {
                        // Auto-connect is skipped when no tunnel config has ever been written, so
                        // a fresh install never tries to bring up an empty tunnel.
                        if (File.Exists(configFilePath))
                        {
                            auto_connect_on_restart = true;
                            await ToggleConnection(true);
                        }
                    }
                    catch
                    {

                    }
                }
            });
        }
        private static readonly string userDirectory = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "GallerelVPN");
        private static readonly string configFilePath = Path.Combine(userDirectory, "GallerelVPN.conf");
        private static readonly string settingsFile = Path.Combine(userDirectory, "ServiceSettings.conf");

        /// <summary>
        /// Shared by all instances; holds the allow_lan and auto_connect_on_restart keys as text
        /// parsed with bool.TryParse, so any value other than "True"/"False" (case-insensitive)
        /// reads as unset.
        /// </summary>
        private static FileSystem file = new FileSystem(settingsFile);

        // Connection status is recorded by this process after Service.Add().
        private volatile bool threadRunning;
        private volatile bool connected = false;
        private Thread transferUpdateThread;

        // Serializes every tunnel/adapter mutation (Service.Add, Service.Remove,
        // KillSwitch adapter updates, SetConfiguration).
        private readonly SemaphoreSlim _tunnelMutation = new(1, 1);

        // While true, serviceWatcher must NOT override `connected` with the
        // lagging SCM-derived tunnel-service status. Set around every
        // connect/disconnect/rotate transition.
        private volatile bool _inTransition = false;

        // Watches the WireGuard tunnel Windows service so the exposed connection
        // state reflects the actual SCM service.
        private ServiceWatcher? serviceWatcher;

        // Diagnostic logging, so connection problems can be diagnosed after the fact.
        private static string? _diagLogPath;
        private static readonly object _diagGate = new();

        /// <summary>
        /// The path is resolved once and cached; if ProgramData cannot be created, logging falls
        /// back to the temp folder for the rest of the process.
        /// </summary>
        private static string DiagLogPath()
        {
            if (_diagLogPath != null)
            {
                return _diagLogPath;
            }
            try
            {
                var dir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "GallerelVPN");
                Directory.CreateDirectory(dir);
                _diagLogPath = Path.Combine(dir, "service.log");
            }
            catch
            {
                _diagLogPath = Path.Combine(Path.GetTempPath(), "gallerel-service.log");
            }
            return _diagLogPath;
        }

        /// <summary>
        /// Logging must never throw into callers: every failure, including a locked log file, is
        /// swallowed. The lock serialises appends from concurrent tasks so lines do not interleave.
        /// </summary>
        private static void Diag(string level, string message, Exception? ex = null)
        {
            try
            {
                // Timestamps are UTC with millisecond precision, e.g. "2024-05-01 09:03:07.042Z",
                // so ordering across threads is readable from the log.
                var ts = DateTime.UtcNow.ToString("yyyy-MM-dd HH:mm:ss.fff'Z'");
                var line = $"[{ts}] [{level}] [WireGuardBridge] {message}";
                if (ex != null)
                {
                    line += $" | {ex}";
                }
                lock (_diagGate)
                {
                    File.AppendAllText(DiagLogPath(), line + "\r\n", Encoding.UTF8);
                }
            }
            catch { }
        }

        // Redact secrets (PrivateKey/PresharedKey) before logging a config, but keep
        // Endpoint/AllowedIPs/DNS so the log shows the effective configuration.
        private static string RedactConfig(string config)
        {
            try
            {
                return string.Join(" | ", config.Replace("\r\n", "\n").Split('\n')
                    .Select(l =>
                    {
                        var t = l.Trim();
                        if (t.Length == 0) return null;
                        var eq = t.IndexOf('=');
                        if (eq > 0)
                        {
                            var key = t.Substring(0, eq).Trim();
                            if (key.Equals("PrivateKey", StringComparison.OrdinalIgnoreCase)
                                || key.Equals("PresharedKey", StringComparison.OrdinalIgnoreCase))
                            {
                                return key + " = <redacted>";
                            }
                        }
                        return t;
                    })
                    .Where(l => l != null));
            }
            catch
            {
                // On any parsing failure the raw config is never logged, so a key cannot leak
                // through the fallback.
                return "<unreadable>";
            }
        }

        // Describes the live WireGuard adapter from the driver's point of view:
        // what the adapter believes its config is and whether it has ever completed a
        // handshake.
        private string DescribeAdapter(string when)
        {
            try
            {
                var adapter = Tunnel.Service.GetAdapter(configFilePath);
                var iface = adapter.GetConfiguration();
                ulong luid = adapter.GetLuid();
                // Only the first peer is described; the bridge always programs a single peer, so
                // extra peers are not shown.
                Tunnel.Driver.Adapter.Peer? primary = (iface.Peers != null && iface.Peers.Length > 0)
                    ? iface.Peers[0]
                    : null;
                string allowedIps = primary?.AllowedIPs == null
                    ? "<none>"
                    : string.Join(",", primary.AllowedIPs.Select(a => $"{a.Address}/{a.Cidr}"));
                string endpoint = primary?.Endpoint?.ToString() ?? "<none>";
                // DateTime.MinValue is the "never handshaken" marker, so any later value counts as
                // a completed handshake.
                bool handshake = primary != null && primary.LastHandshake > DateTime.MinValue;
                return $"adapter[{when}]: luid={luid} listenPort={iface.ListenPort} "
                    + $"peers={iface.Peers?.Length ?? 0} endpoint={endpoint} "
                    + $"allowedIPs=[{allowedIps}] lastHandshake={(handshake ? primary!.LastHandshake.ToString("o") : "none")} "
                    + $"rx={primary?.RxBytes ?? 0} tx={primary?.TxBytes ?? 0}";
            }
            catch (Exception ex)
            {
                // Diagnostics must not throw; the exception type and message are embedded instead
                // so the log still records why the adapter could not be read.
                return $"adapter[{when}]: <unreadable: {ex.GetType().Name}: {ex.Message}>";
            }
        }

        public bool GetConnected()
        {
            return connected;
        }

        // Liveness check for the tunnel service itself, via a cheap SCM query.
        private bool IsTunnelServiceRunning()
        {
            string name = Path.GetFileNameWithoutExtension(configFilePath);
            // Matches the service name the tunnel library registers for this config file; a
            // missing service throws and is reported as not running.
            string serviceName = "WireGuardTunnel$" + name;
            try
            {
                using var sc = new System.ServiceProcess.ServiceController(serviceName);
                return sc.Status == System.ServiceProcess.ServiceControllerStatus.Running;
            }
            catch
            {
                return false;
            }
        }

        public async Task<bool> ToggleConnection(bool status)
        {
            // Kill switch and LAN state are captured before the lock only for the ENTER log line;
            // they are not used for the transition itself.
            bool beforeKs = KillSwitch.getKillSwitchStatus();
            bool beforeLan = IsAllowLanEnabled();
            Diag("INFO", $"ToggleConnection: ENTER status={status} KS={beforeKs} LAN={beforeLan}");
            var swTotal = Stopwatch.StartNew();
            // Hold the mutation lock for the whole connect/disconnect so a keepalive
            // rotation can never drive SetConfiguration concurrently with a Service.Add.
            await _tunnelMutation.WaitAsync();
            Diag("INFO", $"ToggleConnection: acquired mutation after {swTotal.ElapsedMilliseconds}ms");
            // Set only after the lock is taken, so a concurrent mutation's finally cannot clear
            // the flag while this transition is running.
            _inTransition = true;
            try
            {
                if (!status)
                {
                    var sw = Stopwatch.StartNew();
                    // Service.Remove runs on the thread pool because it blocks on the SCM; an
                    // exception here propagates to the caller after the finally has released the
                    // lock and raised ConnectionChanged.
                    await Task.Run(() => Tunnel.Service.Remove(configFilePath, true));
                    sw.Stop();
                    Diag("INFO", $"ToggleConnection: Service.Remove took {sw.ElapsedMilliseconds}ms");
                    // Set only after Remove returns; if Remove throws, `connected` keeps its
                    // previous value.
                    connected = false;
                    return false;

                }
                else
                {
                    try
                    {
                        var sw = Stopwatch.StartNew();
                        await Task.Run(() => Tunnel.Service.Add(configFilePath, true));
                        sw.Stop();
                        Diag("INFO", $"ToggleConnection: Service.Add took {sw.ElapsedMilliseconds}ms");
                        connected = true;
                        return true;
                    }
                    catch (Exception ex)
                    {
                        Diag("ERROR", "ToggleConnection: Service.Add failed", ex);
                        // A failed Add is reported as false instead of thrown, so callers see a
                        // plain disconnected result and the error lives only in the diagnostic
                        // log.
                        connected = false;
                        return false;
                    }
                }
            }
            finally
            {
                // Order matters: the flag is cleared and the lock released before listeners are
                // notified, so a handler that calls back into the bridge does not deadlock on the
                // semaphore.
                _inTransition = false;
                _tunnelMutation.Release();
                // Raised on every exit path, including exceptions, with whatever `connected` holds
                // at that point.
                try { ConnectionChanged?.Invoke(connected); } catch { }
                swTotal.Stop();
                Diag("INFO", $"ToggleConnection: EXIT status={status} total={swTotal.ElapsedMilliseconds}ms connected={connected}");
            }
        }

        // Full location/config change. The new configuration is written to disk and
        // either applied in place to the running adapter or, when that is not possible,
        // the tunnel service is re-added so it reads the new file from scratch.
        // A SetConfiguration that fails must never leave the user silently
        // disconnected with no error -- failures return Success=false.
        public async Task<Tuple<bool, string>> SetConfiguration(WireGuardConfiguration request)
        {
            try
            {
                // The builder is parsed from the incoming request; the config file path is passed
                // in, and oldAllowedIps below are copied from this same builder before
                // SetAllowLocalNetwork can change its AllowedIPS.
                var builder = WireGuardBuilder.ParseWireGuardConfiguration(request, configFilePath);

                // Snapshot old AllowedIPs before overwriting for the hot-path decision.
                var oldAllowedIps = builder.AllowedIPS != null ? new List<string>(builder.AllowedIPS) : null;

                // Capture the persisted LAN toggle once (the file value won't change within
                // this call) so both the hot path and the rebuild path use the same value.
                bool allowLan = false;
                // "<unset>" means the read threw before a value came back; "<null>" means the key
                // is absent; both leave allowLan false.
                string? allowLanRaw = "<unset>";
                try
                {
                    string? allowLanValue = await file.GetValue("allow_lan");
                    allowLanRaw = allowLanValue ?? "<null>";
                    if (bool.TryParse(allowLanValue, out bool allowLanParsed))
                    {
                        allowLan = allowLanParsed;
                    }
                }
                catch (Exception ex)
                {
                    Diag("WARN", "SetConfiguration: read allow_lan failed", ex);
                }
                // Applied before the route comparison, so enabling LAN can itself alter AllowedIPS
                // and push the change to the rebuild path.
                builder.SetAllowLocalNetwork(allowLan);

                // SameRouteSet treats null or empty lists as different, so a config without
                // AllowedIPs always takes the rebuild path.
                bool routesChanged = !SameRouteSet(oldAllowedIps, builder.AllowedIPS);
                // With LAN access on, the in-place path is never used, even when routes are
                // unchanged.
                bool canUseInPlace = !routesChanged && !allowLan;

                // Always persist the new configuration to the file -- the rebuild path
                // reads from disk, and the in-place path will also work from the file.
                Diag("INFO", $"SetConfiguration: allow_lan raw='{allowLanRaw}' parsed={allowLan} "
                    + $"oldAllowedIPs=[{(oldAllowedIps != null ? string.Join(",", oldAllowedIps) : "<none>")}] "
                    + $"=> AllowedIPs=[{(builder.AllowedIPS != null ? string.Join(",", builder.AllowedIPS) : "<none>")}] "
                    + $"routesChanged={routesChanged} canUseInPlace={canUseInPlace} "
                    + $"endpoint={builder.Endpoint} dns=[{(builder.DNS != null ? string.Join(",", builder.DNS) : "<none>")}] "
                    + $"mtu={(builder.MTU.HasValue ? builder.MTU.ToString() : "<null>")} "
                    + $"KS={KillSwitch.getKillSwitchStatus()}");

                // Written before either path runs, so even a failed apply leaves the new config on
                // disk for the next connect.
                await File.WriteAllBytesAsync(configFilePath, Encoding.UTF8.GetBytes(builder.BuildConfig()));

                // Fast in-place hot path: when the routes are unchanged and LAN access is
                // off, update the adapter directly via adapter.SetConfiguration(...) under
                // the tunnel mutation lock. The tunnel service process keeps running.
                //
                // Falls back to the rebuild path whenever:
                //   * tunnel service is not running (no adapter to reprogram), or
                //   * the AllowedIPs set changed, or
                //   * AllowLAN is enabled (local routes must be reprogrammed), or
                //   * the in-place update throws (e.g. endpoint not an IP literal)
                if (IsTunnelServiceRunning() && canUseInPlace)
                {
                    bool inPlaceApplied = false;
                    try
                    {
                        // The lock is taken inside the outer try so a failure anywhere, including
                        // building the interface, lands in the catch that falls back to rebuild.
                        await _tunnelMutation.WaitAsync();
                        try
                        {
                            // Re-parse from the freshly written file so the adapter gets
                            // the exact configuration that was just committed to disk.
                            WireGuardBuilder freshBuilder = WireGuardConfigProcessor.ProcessConfig(configFilePath);
                            Diag("INFO", $"SetConfiguration: in-place START parsed endpoint={freshBuilder.Endpoint} "
                                + $"allowedIPs=[{(freshBuilder.AllowedIPS != null ? string.Join(",", freshBuilder.AllowedIPS) : "<none>")}] "
                                + $"hasPrivKey={!string.IsNullOrWhiteSpace(freshBuilder.PrivateKey)} "
                                + $"hasPubKey={!string.IsNullOrWhiteSpace(freshBuilder.PublicKey)}");

                            // Throws when the endpoint is a hostname or a key is not valid base64;
                            // either case falls back to the rebuild path.
                            Tunnel.Driver.Adapter.Interface newIface = BuildAdapterInterfaceFromConfig(freshBuilder);

                            var adapter = Tunnel.Service.GetAdapter(configFilePath);
                            adapter.SetConfiguration(newIface);
                            // Set only after the driver call returns; a kill-switch failure below
                            // does not undo it.
                            inPlaceApplied = true;
                            Diag("INFO", "SetConfiguration: in-place IOCTL applied OK");

                            // Re-permit the adapter in the kill switch after the update.
                            try
                            {
                                if (KillSwitch.getKillSwitchStatus())
                                {
                                    // Only runs when the kill switch is on, because only then does
                                    // the adapter LUID need an explicit permit for traffic to
                                    // pass.
                                    bool permitted = KillSwitch.KillSwitchPermitAdapter(adapter, configFilePath);
                                    Diag("INFO", $"SetConfiguration: KillSwitchPermitAdapter(in-place)={permitted}");
                                }
                            }
                            catch (Exception ksEx)
                            {
                                // Best effort -- the in-place SetConfiguration already took
                                // effect, so only a warning is logged.
                                Diag("WARN", "SetConfiguration: KillSwitchPermitAdapter(in-place) threw (ignored)", ksEx);
                            }
                        }
                        finally
                        {
                            // Released before the policy is applied below;
                            // ApplyKillSwitchAllowances does not take this lock.
                            _tunnelMutation.Release();
                        }
                    }
                    catch (Exception ex)
                    {
                        Diag("ERROR", "SetConfiguration: in-place adapter update FAILED; falling back to tunnel rebuild", ex);
                        // fall through to the rebuild path below; `inPlaceApplied` stays false
                    }

                    if (inPlaceApplied)
                    {
                        // Apply the network policy against the new adapter state.
                        try
                        {
                            // Policy is applied outside the mutation lock, so a concurrent connect
                            // or disconnect can change the adapter while the permits are being
                            // computed.
                            await Task.Run(() => ApplyKillSwitchAllowances());
                        }
                        catch (Exception ex)
                        {
                            Diag("WARN", "SetConfiguration: allowances after in-place threw (ignored)", ex);
                        }

                        // The in-place path does not run VerifyTunnelUp; a successful driver call
                        // is taken as enough proof the tunnel is up.
                        connected = true;
                        try { ConnectionChanged?.Invoke(true); } catch { }
                        Diag("INFO", "SetConfiguration: EXIT success (in-place)");
                        return new Tuple<bool, string>(true, "Success");
                    }
                    // else: fall through to the rebuild path below.
                }
                else
                {
                    Diag("INFO", "SetConfiguration: using REBUILD path "
                        + $"(serviceRunning={IsTunnelServiceRunning()} routesChanged={routesChanged} allowLan={allowLan}) — "
                        + "routes must be reprogrammed by the tunnel service");
                }

                // Service.Add on an existing tunnel re-adds it so the service reads the new file;
                // `_inTransition` keeps the lagging SCM status from flipping `connected` during
                // the restart.
                await _tunnelMutation.WaitAsync();
                _inTransition = true;
                Exception? addError = null;
                var swAdd = Stopwatch.StartNew();
                try
                {
                    Diag("INFO", "SetConfiguration: rebuild Service.Add START");
                    await Task.Run(() =>
                    {
                        try
                        {
                            Tunnel.Service.Add(configFilePath, true);
                        }
                        catch (Exception ex)
                        {
                            // The exception is captured inside the task rather than thrown, so the
                            // finally below always clears the flag and releases the lock before
                            // the failure is reported.
                            addError = ex;
                        }
                    });
                }
                finally
                {
                    _inTransition = false;
                    _tunnelMutation.Release();
                    swAdd.Stop();
                }

                if (addError != null)
                {
                    connected = false;
                    Diag("ERROR", $"SetConfiguration: rebuild Service.Add FAILED after {swAdd.ElapsedMilliseconds}ms", addError);
                    try { ConnectionChanged?.Invoke(false); } catch { }
                    return new Tuple<bool, string>(false, "Failed to start tunnel: " + addError.Message);
                }

                // Set optimistically after Add returns; the VerifyTunnelUp result below overwrites
                // it within about 5 s.
                connected = true;
                Diag("INFO", $"SetConfiguration: rebuild Service.Add OK in {swAdd.ElapsedMilliseconds}ms");

                // Verify with the driver that the adapter actually has a peer configured.
                bool tunnelUp = await VerifyTunnelUp();
                connected = tunnelUp;
                Diag(tunnelUp ? "INFO" : "ERROR",
                    $"SetConfiguration: verified tunnelUp={tunnelUp} serviceRunning={IsTunnelServiceRunning()}");
                Diag("INFO", DescribeAdapter("after-rebuild"));
                if (!tunnelUp)
                {
                    try { ConnectionChanged?.Invoke(false); } catch { }
                    return new Tuple<bool, string>(false, "Tunnel did not come up after applying the configuration");
                }

                // Free the adapter LUID straight away so traffic flows.
                if (KillSwitch.getKillSwitchStatus())
                {
                    try
                    {
                        bool success = false;
                        // Up to 5 attempts 200 ms apart (about 800 ms of delay in total), because
                        // the new adapter may not yet be ready to permit right after Add; a throw
                        // ends the retries and is swallowed.
                        for (int attempt = 1; attempt <= 5 && !success; attempt++)
                        {
                            var adapter = Tunnel.Service.GetAdapter(configFilePath);
                            success = KillSwitch.KillSwitchPermitAdapter(adapter, configFilePath);
                            if (!success)
                            {
                                await Task.Delay(200);
                            }
                        }
                    }
                    catch { }
                }

                // Apply the network policy against the new adapter state.
                try
                {
                    // Failures are swallowed silently here, unlike the in-place path which logs
                    // them.
                    await Task.Run(() => ApplyKillSwitchAllowances());
                }
                catch
                {
                }

                try { ConnectionChanged?.Invoke(true); } catch { }
                Diag("INFO", "SetConfiguration: EXIT success (rebuild)");
                return new Tuple<bool, string>(true, "Success");
            }
            catch (Exception ex)
            {
                // Catches failures before either path runs, such as a bad request or a failed file
                // write; the tunnel is left as it was.
                Diag("ERROR", "SetConfiguration: EXCEPTION (location change failed)", ex);
                return new Tuple<bool, string>(false, ex.Message);
            }
        }

        public async Task<bool> RemoveConfig()
        {
            await _tunnelMutation.WaitAsync();
            _inTransition = true;
            // Cleared before the removal work starts so listeners polling GetConnected already see
            // disconnected while removal runs.
            connected = false;
            try
            {
                // Each step is attempted independently so a failing tunnel removal still deletes
                // the config and settings files.
                var removed = await Task.Run(() =>
                {
                    try
                    {
                        Tunnel.Service.Remove(configFilePath, true);
                    }
                    catch { }
                    try
                    {
                        File.Delete(configFilePath);
                    }
                    catch { }
                    try
                    {
                        // Also deletes the settings file, so the allow_lan and auto-connect
                        // preferences reset along with the tunnel.
                        file.DeleteFile();
                    }
                    catch { }
                    auto_connect_on_restart = false;
                    return true;
                });
                connected = false;
                return removed;
            }
            finally
            {
                _inTransition = false;
                _tunnelMutation.Release();
                // Raised after the lock is released; the watcher's own stop event fell inside the
                // transition and was dropped.
                try { ConnectionChanged?.Invoke(false); } catch { }
            }
        }

        public GetWireGuardConfigurationResponse? GetConfiguration()
        {
            if (File.Exists (configFilePath))
            {
                var update = WireGuardConfigProcessor.ProcessConfig(configFilePath);
                // Returns null when there is no file or the processor yields nothing, so callers
                // can distinguish "no config" from an error response.
                if (update != null) { 
                    return WireGuardHelper.ConvertToProto(update); 
                }
            }
            return null;
        }

        public async Task<Tuple<bool, string>> UpdateConfigurationKeyIP(UpdateConfigPrivateKeyRequest update)
        {
            if (File.Exists(configFilePath))
            {
                try
                {
                    var config = WireGuardConfigProcessor.ProcessConfig(configFilePath);
                    var updatedConfig = WireGuardHelper.UpdateConfigKeyIP(config, update);
                    await File.WriteAllBytesAsync(configFilePath, Encoding.UTF8.GetBytes(updatedConfig.BuildConfig()));
                    // Only restarts the tunnel when the adapter reports a configured peer;
                    // otherwise the new key and IP stay on disk for the next connect.
                    bool? configStatus = GetConfigurationStatus();
                    if (configStatus is true)
                    {
                        await _tunnelMutation.WaitAsync();
                        _inTransition = true;
                        // Set before Add so listeners see connected during the restart;
                        // `_inTransition` stops the service watcher from flipping it while the old
                        // service goes down.
                        connected = true;
                        Exception? restartError = null;
                        try
                        {
                            await Task.Run(() => Tunnel.Service.Add(configFilePath, true));
                            connected = true;
                        }
                        catch (Exception ex)
                        {
                            restartError = ex;
                            connected = false;
                        }
                        finally
                        {
                            _inTransition = false;
                            _tunnelMutation.Release();
                        }
                        if (restartError != null)
                        {
                            try { ConnectionChanged?.Invoke(false); } catch { }
                            return new Tuple<bool, string>(false, "Failed to start tunnel: " + restartError.Message);
                        }
                    }
                    return new Tuple<bool, string>(true, "Success");
                }
                catch
                {
                    // Any other failure, such as an unreadable file, is reported with this parse
                    // message.
                    return new Tuple<bool, string>(false, "Failed to parse the data provided");
                }
            }
            else
            {
                return new Tuple<bool, string>(false, "Config file is not available");
            }
        }

        public async Task<Tuple<bool, string>> SetOptionalConfiguration(OptionalConfiguration new_optionals)
        {
            // Capture the full request payload up front so an ill-typed optional
            // (DNS / AllowLAN / MTU / ListenPort / EndpointPort) is visible even
            // if we early-return before parsing.
            Diag("INFO", $"SetOptionalConfiguration: ENTER "
                + $"allowLan={(new_optionals.HasAllowLAN ? new_optionals.AllowLAN.ToString() : "<unset>")} "
                + $"dns=[{(new_optionals.DNS != null ? string.Join(",", new_optionals.DNS) : "<none>")}] "
                + $"mtu={(new_optionals.HasMTU ? new_optionals.MTU.ToString() : "<unset>")} "
                + $"listenPort={(new_optionals.HasListenPort ? new_optionals.ListenPort.ToString() : "<unset>")} "
                + $"endpointPort={(new_optionals.HasEndpointPort ? new_optionals.EndpointPort.ToString() : "<unset>")} "
                + $"keepAlive={(new_optionals.HasPersistentKeepalive ? new_optionals.PersistentKeepalive.ToString() : "<unset>")} "
                + $"KS={KillSwitch.getKillSwitchStatus()}");

            if (File.Exists(configFilePath))
            {
                var cfg = WireGuardConfigProcessor.ProcessConfig(configFilePath);
                // Snapshot existing AllowedIPs BEFORE ParseWireGuardOptionConfiguration
                // mutates the builder in-place; needed to decide whether routes changed.
                var oldAllowedIps = cfg.AllowedIPS != null ? new List<string>(cfg.AllowedIPS) : null;

                var result = WireGuardHelper.ParseWireGuardOptionConfiguration(cfg, new_optionals);

                Diag("INFO", $"SetOptionalConfiguration: route change "
                    + $"oldAllowedIPs=[{(oldAllowedIps != null ? string.Join(",", oldAllowedIps) : "<none>")}] "
                    + $"newAllowedIPs=[{(result.AllowedIPS != null ? string.Join(",", result.AllowedIPS) : "<none>")}] "
                    + $"routesChanged={!SameRouteSet(oldAllowedIps, result.AllowedIPS)} "
                    + $"endpoint={result.Endpoint} "
                    + $"dns=[{(result.DNS != null ? string.Join(",", result.DNS) : "<none>")}] "
                    + $"mtu={(result.MTU.HasValue ? result.MTU.ToString() : "<null>")} "
                    + $"keepAlive={(result.PersistentKeepalive.HasValue ? result.PersistentKeepalive.ToString() : "<null>")}");

                try
                {
                    // Persist the requested LAN preference before writing the config.
                    if (new_optionals.HasAllowLAN)
                    {
                        try
                        {
                            // The preference is saved even if the config write below fails, so the
                            // next SetConfiguration or connect uses it.
                            await file.SetValue("allow_lan", new_optionals.AllowLAN.ToString());
                            Diag("INFO", $"SetOptionalConfiguration: persisted allow_lan={new_optionals.AllowLAN}");
                        }
                        catch (Exception persistEx)
                        {
                            Diag("WARN", "SetOptionalConfiguration: persist allow_lan FAILED", persistEx);
                        }
                    }
                    else
                    {
                        Diag("INFO", "SetOptionalConfiguration: allow_lan NOT present in request — preference unchanged");
                    }

                    var builder = result.BuildConfig();
                    // Only the redacted form is logged; the unredacted text goes only to the
                    // config file.
                    Diag("INFO", "SetOptionalConfiguration: writing config => " + RedactConfig(builder));
                    await File.WriteAllBytesAsync(configFilePath, Encoding.UTF8.GetBytes(builder));

                    bool? configurationStatus = GetConfigurationStatus();
                    Diag("INFO", $"SetOptionalConfiguration: tunnelUp={(configurationStatus.HasValue ? configurationStatus.Value.ToString() : "<null>")}");
                    if (configurationStatus is true)
                    {
                        Diag("INFO", DescribeAdapter("before-apply"));
                        // Restart the tunnel with the new config in the background.
                        _ = Task.Run(async () =>
                        {
                            await _tunnelMutation.WaitAsync();
                            _inTransition = true;
                            connected = true;
                            Exception? restartError = null;
                            var swRestart = Stopwatch.StartNew();
                            try
                            {
                                Diag("INFO", "SetOptionalConfiguration: Service.Add (restart, background) START");
                                try
                                {
                                    Tunnel.Service.Add(configFilePath, true);
                                }
                                catch (Exception ex)
                                {
                                    restartError = ex;
                                }
                                // Recorded inside the transition so `connected` is consistent with
                                // the Add result before the watcher may update it again.
                                connected = restartError == null;
                            }
                            finally
                            {
                                _inTransition = false;
                                _tunnelMutation.Release();
                                swRestart.Stop();
                            }
                            if (restartError != null)
                            {
                                Diag("ERROR", $"SetOptionalConfiguration: Service.Add FAILED after {swRestart.ElapsedMilliseconds}ms", restartError);
                                connected = false;
                                try { ConnectionChanged?.Invoke(false); } catch { }
                                Diag("INFO", DescribeAdapter("after-failed-apply"));
                            }
                            else
                            {
                                Diag("INFO", $"SetOptionalConfiguration: Service.Add OK in {swRestart.ElapsedMilliseconds}ms");
                                // Runs after the lock is released; up to about 5 s of polling can
                                // overlap with other mutations.
                                bool up = await VerifyTunnelUp();
                                connected = up;
                                Diag(up ? "INFO" : "ERROR",
                                    $"SetOptionalConfiguration: verified tunnelUp={up} "
                                    + $"serviceRunning={IsTunnelServiceRunning()}");
                                Diag("INFO", DescribeAdapter("after-apply"));

                                // Raised before the kill-switch permit so the UI updates promptly;
                                // the permit and policy follow only when the tunnel is verified
                                // up.
                                try { ConnectionChanged?.Invoke(up); } catch { }
                                if (!up)
                                {
                                    Diag("ERROR", "SetOptionalConfiguration: tunnel did NOT come back up after applying settings");
                                }
                                else
                                {
                                    // Free the adapter LUID straight away.
                                    if (KillSwitch.getKillSwitchStatus())
                                    {
                                        try
                                        {
                                            var adapter = Tunnel.Service.GetAdapter(configFilePath);
                                            KillSwitch.KillSwitchPermitAdapter(adapter, configFilePath);
                                        }
                                        catch (Exception ex)
                                        {
                                            Diag("WARN", "SetOptionalConfiguration: permit after restart threw (ignored)", ex);
                                        }
                                    }
                                    try
                                    {
                                        // Called directly on this background task rather than
                                        // through Task.Run, since it is already off the request
                                        // thread.
                                        ApplyKillSwitchAllowances();
                                    }
                                    catch (Exception ex)
                                    {
                                        Diag("WARN", "SetOptionalConfiguration: allowances after restart threw (ignored)", ex);
                                    }
                                }
                            }
                        });
                    }
                    else
                    {
                        Diag("INFO", "SetOptionalConfiguration: tunnel DOWN — config saved, applies on next connect");
                        // The network policy must be applied even while the tunnel is down.
                        try
                        {
                            // With the kill switch on and the tunnel down, the LAN preference must
                            // still reach the firewall rules, so allowances are applied anyway.
                            await Task.Run(() => ApplyKillSwitchAllowances());
                        }
                        catch { }
                    }

                    // `connected` here reflects the state before the background restart completes,
                    // not its outcome.
                    Diag("INFO", $"SetOptionalConfiguration: EXIT (config saved) connected={connected}");
                    return new Tuple<bool, string>(true, "Success");
                }
                catch (Exception ex)
                {
                    Diag("ERROR", "SetOptionalConfiguration: EXCEPTION", ex);
                    Diag("INFO", DescribeAdapter("after-exception"));
                    return new Tuple<bool, string>(false, "Failed to apply settings: " + ex.Message);
                }
            }
            else
            {
                Diag("WARN", "SetOptionalConfiguration: config file not available");
                return new Tuple<bool, string>(false, "Config file is not available");
            }
        }

        // Polls the WireGuard driver (via Tunnel.Service.GetAdapter) until the adapter
        // reports a configured peer and a bound listen port, or the timeout elapses.
        // IsTunnelServiceRunning alone is not enough: the service can be running
        // while the adapter itself has not come up.
        private async Task<bool> VerifyTunnelUp(int timeoutMs = 5000, int intervalMs = 150)
        {
            // Wall-clock deadline: with the defaults this makes about 33 polls at 150 ms over 5 s;
            // a clock jump can shorten or lengthen the wait.
            DateTime deadline = DateTime.UtcNow.AddMilliseconds(timeoutMs);
            while (DateTime.UtcNow < deadline)
            {
                if (IsTunnelServiceRunning())
                {
                    try
                    {
                        Tunnel.Driver.Adapter adapter = Tunnel.Service.GetAdapter(configFilePath);
                        Tunnel.Driver.Adapter.Interface iface = adapter.GetConfiguration();
                        // A configured peer plus a bound listen port is sufficient proof
                        // the tunnel configuration is live. Otherwise keep polling
                        // within the deadline.
                        if (iface.Peers != null && iface.Peers.Length > 0 && iface.ListenPort != 0)
                        {
                            return true;
                        }
                    }
                    catch { }
                }
                try
                {
                    await Task.Delay(intervalMs);
                }
                catch
                {
                    // Task.Delay only throws on cancellation or an invalid interval; either way
                    // polling stops and the tunnel is reported down.
                    break;
                }
            }
            return false;
        }

        // Decides whether a config change keeps the same routes. Both lists are
        // normalized (trim, drop empties, ordinal-ignore-case sort) before comparison.
        // A null or empty list is treated as not-same so a full reapply is triggered.
        private static bool SameRouteSet(List<string>? a, List<string>? b)
        {
            // Null or empty counts as changed so that an unknown route set always forces a full
            // rebuild.
            if (a == null || b == null)
                return false;
            if (a.Count == 0 || b.Count == 0)
                return false;

            var na = a.Select(x => x?.Trim() ?? string.Empty).Where(x => x.Length > 0).OrderBy(x => x, StringComparer.OrdinalIgnoreCase).ToList();
            var nb = b.Select(x => x?.Trim() ?? string.Empty).Where(x => x.Length > 0).OrderBy(x => x, StringComparer.OrdinalIgnoreCase).ToList();
            if (na.Count != nb.Count)
                return false;
            for (int i = 0; i < na.Count; i++)
            {
                if (!string.Equals(na[i], nb[i], StringComparison.OrdinalIgnoreCase))
                    return false;
            }
            return true;
        }

        // Builds a Tunnel.Driver.Adapter.Interface from the parsed config, copying
        // PrivateKey, ListenPort, and a single peer with PublicKey, PresharedKey,
        // PersistentKeepalive, Endpoint and AllowedIPs.
        private static Tunnel.Driver.Adapter.Interface BuildAdapterInterfaceFromConfig(WireGuardBuilder cfg)
        {
            var iface = new Tunnel.Driver.Adapter.Interface();
            if (!string.IsNullOrWhiteSpace(cfg.PrivateKey))
            {
                // Convert.FromBase64String throws on malformed keys, which sends the caller to the
                // rebuild path instead of pushing a corrupt key to the driver.
                iface.PrivateKey = new Tunnel.Driver.Adapter.Key(Convert.FromBase64String(cfg.PrivateKey));
            }
            if (cfg.ListenPort.HasValue)
            {
                // Cast without range checks; a value above 65535 wraps, e.g. 65536 becomes 0.
                iface.ListenPort = (ushort)cfg.ListenPort.Value;
            }

            var peer = new Tunnel.Driver.Adapter.Peer();
            if (!string.IsNullOrWhiteSpace(cfg.PublicKey))
            {
                peer.PublicKey = new Tunnel.Driver.Adapter.Key(Convert.FromBase64String(cfg.PublicKey));
            }
            if (!string.IsNullOrWhiteSpace(cfg.PresharedKey))
            {
                peer.PresharedKey = new Tunnel.Driver.Adapter.Key(Convert.FromBase64String(cfg.PresharedKey));
            }
            if (cfg.PersistentKeepalive.HasValue)
            {
                peer.PersistentKeepalive = (ushort)cfg.PersistentKeepalive.Value;
            }

            // Endpoint is stored as "host:port" in cfg.Endpoint.
            if (!string.IsNullOrWhiteSpace(cfg.Endpoint))
            {
                // LastIndexOf handles IPv6 endpoints: "[fe80::1]:51820" splits at the final colon,
                // then the brackets are trimmed. A port that does not parse leaves the endpoint
                // unset rather than failing.
                int colon = cfg.Endpoint!.LastIndexOf(':');
                if (colon > 0)
                {
                    string host = cfg.Endpoint.Substring(0, colon).Trim(new[] { '[', ']' });
                    if (int.TryParse(cfg.Endpoint.Substring(colon + 1), out int port))
                    {
                        // The hot path must not resolve DNS names; a hostname endpoint
                        // makes the caller fall back to the rebuild path.
                        if (!IPAddress.TryParse(host, out IPAddress? literal))
                        {
                            // Thrown on purpose so the in-place attempt aborts and the rebuild
                            // path, which resolves hostnames, applies the config.
                            throw new Exception(
                                $"endpoint not pre-resolved ({host}); falling back to rebuild");
                        }
                        peer.Endpoint = new IPEndPoint(literal, port);
                    }
                }
            }

            // AllowedIPs: each string is "address" or "address/prefix". Bare host
            // addresses default to /32 or /128.
            var allowed = new List<Tunnel.Driver.Adapter.AllowedIP>();
            if (cfg.AllowedIPS != null)
            {
                foreach (string raw in cfg.AllowedIPS)
                {
                    string s = raw.Trim();
                    if (s.Length == 0) continue;
                    int slash = s.IndexOf('/');
                    string cidrText = slash >= 0 ? s.Substring(0, slash) : s;
                    byte cidr = slash >= 0 && byte.TryParse(s.Substring(slash + 1), out byte c)
                        ? c
                        : (IPAddress.TryParse(cidrText, out IPAddress? literal)
                           && literal.AddressFamily == AddressFamily.InterNetworkV6
                            ? (byte)128
                            : (byte)32);
                    // Entries that are not IP literals are dropped silently, so the driver may
                    // receive fewer routes than the file lists.
                    if (IPAddress.TryParse(cidrText, out IPAddress? addr))
                    {
                        allowed.Add(new Tunnel.Driver.Adapter.AllowedIP
                        {
                            Address = addr,
                            Cidr = cidr,
                        });
                    }
                }
            }
            peer.AllowedIPs = allowed.ToArray();

            // Exactly one peer is programmed; multi-peer configs are reduced to the first peer's
            // fields.
            iface.Peers = new[] { peer };
            return iface;
        }

        public Tunnel.Driver.Adapter.Interface? GetAdapterConfiguration()
        {
            try
            {
                var adapter = Tunnel.Service.GetAdapter(configFilePath);
                return adapter.GetConfiguration();
            }
            catch
            {
                return null;
            }
        }

        // Stats straight from the WireGuardNT driver, as a single snapshot with named fields.
        public readonly record struct TunnelStatsSnapshot(
            bool Connected,
            ulong LastHandshakeAgeSeconds,
            bool HasHandshake,
            ulong RxBytes,
            ulong TxBytes,
            string? Endpoint,
            string? PeerPublicKey);

        public TunnelStatsSnapshot GetTunnelStats()
        {
            // Anything but an explicit true (down or unknown) reports a fully zeroed, disconnected
            // snapshot.
            if (GetConfigurationStatus() != true)
            {
                return new TunnelStatsSnapshot(false, 0, false, 0, 0, null, null);
            }
            try
            {
                var iface = GetAdapterConfiguration();
                Tunnel.Driver.Adapter.Peer? peer = (iface?.Peers != null && iface.Peers.Length > 0)
                    ? iface.Peers[0]
                    : null;
                if (peer == null)
                {
                    return new TunnelStatsSnapshot(true, 0, false, 0, 0, null, null);
                }
                bool hasHandshake = peer.LastHandshake > DateTime.MinValue;
                ulong ageSeconds = 0;
                if (hasHandshake)
                {
                    // Converted to UTC before subtracting; a handshake time in the future is
                    // clamped to age 0.
                    var age = DateTime.UtcNow - peer.LastHandshake.ToUniversalTime();
                    ageSeconds = age.TotalSeconds > 0 ? (ulong)age.TotalSeconds : 0;
                }
                return new TunnelStatsSnapshot(
                    true,
                    ageSeconds,
                    hasHandshake,
                    peer.RxBytes,
                    peer.TxBytes,
                    peer.Endpoint?.ToString(),
                    peer.PublicKey?.ToString());
            }
            catch
            {
                // A read error after the status check still reports Connected=true, since the
                // status check said the tunnel was up.
                return new TunnelStatsSnapshot(true, 0, false, 0, 0, null, null);
            }
        }

        public bool? GetConfigurationStatus()
        {
            try
            {
                // GetAdapter throwing means no adapter exists; only an "Element not found" message
                // clears `connected`, other errors return null and leave it unchanged.
                var adapter = Tunnel.Service.GetAdapter(configFilePath);
                // An adapter without a configured peer is reported as down.
                try
                {
                    var cfg = adapter.GetConfiguration();
                    if (cfg.Peers == null || cfg.Peers.Length == 0)
                    {
                        // Side effect: a status query can clear `connected` without raising
                        // ConnectionChanged.
                        connected = false;
                        return false;
                    }
                }
                catch
                {
                    // Adapter configuration unreadable -> still reported as up.
                }
                return true;
            }
            catch (Exception ex)
            {
                if (ex.Message.Contains("Element not found"))
                {
                    connected = false;
                }
                return null;
            }
        }

        public bool GetKillSwitchStatus()
        {
            return KillSwitch.getKillSwitchStatus();
        }

        public bool ToggleKillSwitch(bool status)
        {
            // Allowances are re-applied whatever the toggle result, so LAN and VPN permits match
            // the new kill-switch state.
            bool result = KillSwitch.ToggleKillSwitch(status);
            try
            {
                ApplyKillSwitchAllowances();
            }
            catch (Exception ex)
            {
                Diag("WARN", "ToggleKillSwitch: ApplyKillSwitchAllowances threw (ignored)", ex);
            }
            return result;
        }

        // Async variant that acquires the tunnel mutation lock before running the
        // (potentially slow) synchronous toggle off the calling thread.
        public async Task<bool> ToggleKillSwitchAsync(bool status)
        {
            Diag("INFO", $"ToggleKillSwitchAsync: ENTER status={status}");
            var sw = Stopwatch.StartNew();
            await _tunnelMutation.WaitAsync();
            try
            {
                // Runs on the thread pool while the async lock is held, so the synchronous toggle
                // never overlaps a tunnel mutation.
                return await Task.Run(() => ToggleKillSwitch(status));
            }
            finally
            {
                _tunnelMutation.Release();
                sw.Stop();
                Diag("INFO", $"ToggleKillSwitchAsync: EXIT status={status} took {sw.ElapsedMilliseconds}ms");
            }
        }

        private bool IsAllowLanEnabled()
        {
            try
            {
                // Blocks synchronously on the async read; callers reach this from thread-pool
                // threads, and any failure or unparsable value means LAN is off.
                var val = file.GetValue("allow_lan").GetAwaiter().GetResult();
                if (bool.TryParse(val, out bool lan))
                {
                    return lan;
                }
            }
            catch { }
            return false;
        }

        private NetworkState CurrentNetworkState()
        {
            // VpnUp uses the live adapter status, not the cached `connected` flag;
            // any error or missing peer counts as no VPN.
            bool? live = GetConfigurationStatus();
            return new NetworkState
            {
                VpnUp = live is true,
                KillSwitchOn = KillSwitch.getKillSwitchStatus(),
                AllowLan = IsAllowLanEnabled(),
            };
        }

        // Decides the network plan from the current state (VPN up, kill switch,
        // LAN access) and applies the WFP permits for it.
        // Best effort: any failure is logged and swallowed.
        public void ApplyKillSwitchAllowances()
        {
            try
            {
                var state = CurrentNetworkState();
                // The plan is decided once from a snapshot; the adapter callback below still
                // checks VpnUp from that same snapshot so the permits match the decision.
                var plan = NetworkPolicy.Decide(state);
                Diag("INFO", $"ApplyKillSwitchAllowances: state[{state}] plan[{plan}]");
                NetworkPolicy.ApplyWfpPermits(
                    plan,
                    () =>
                    {
                        try
                        {
                            return state.VpnUp ? Tunnel.Service.GetAdapter(configFilePath) : null;
                        }
                        catch
                        {
                            return null;
                        }
                    },
                    configFilePath,
                    (level, msg) => Diag(level, msg));
            }
            catch (Exception ex)
            {
                Diag("WARN", "ApplyKillSwitchAllowances: threw (ignored)", ex);
            }
        }

        public async Task<bool> SetAutoConnectOnRestart(bool enable)
        {
            try
            {
                // The in-memory flag changes only after the value is persisted; a failed or false
                // write turns auto-connect off in memory.
                var ok = await file.SetValue("auto_connect_on_restart", enable.ToString());
                if (ok)
                {
                    auto_connect_on_restart = enable;
                    return enable;
                }
            }
            catch { }
            auto_connect_on_restart = false;
            return false;
        }

        private void TailTransfer()
        {
            try
            {
                Tunnel.Driver.Adapter? adapter = null;
                // Reacquires the adapter whenever the handle goes stale, so each new tunnel
                // service instance gets its LUID permitted in the kill switch.
                while (threadRunning)
                {
                    if (adapter == null)
                    {
                        // We need to wait until the service has finally started before we can capture a
                        // device using the wireguard driver. Note that every time a service is started
                        // with an interface, the device is torn down and replaced with a fresh new one,
                        // so this only really works for monitoring a single started service.
                        while (threadRunning)
                        {
                            try
                            {
                                adapter = Tunnel.Service.GetAdapter(configFilePath);
                                // Permitting right after acquisition lets traffic through the kill
                                // switch for the fresh adapter; a throw here is treated like a
                                // missing adapter and retried a second later.
                                KillSwitch.KillSwitchPermitAdapter(adapter, configFilePath);
                                break;
                            }
                            catch (Exception)
                            {
                                // Then adapter didn't exist. Wait a bit until it's created.
                                try
                                {
                                    Thread.Sleep(1000);
                                }
                                catch { }
                            }
                        }
                    }
                    if (adapter != null)
                    {
                        try
                        {
                            // As soon as this returns an error, we know that a new service has been
                            // started and we're monitoring the wrong adapter.
                            adapter.GetConfiguration();
                            Thread.Sleep(1000);
                        }
                        catch (Exception)
                        {
                            // The adapter handle is now invalid. Drop it and re-acquire.
                            adapter = null;
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                // Any escape from the loop ends the thread for good; nothing restarts it.
                Console.WriteLine(ex.Message);
            }
        }

        public async Task<(bool, bool)> GetInitialState()
        {
            // A missing or unparsable setting reports auto-connect as false and clears the
            // in-memory flag.
            var autoConnect = (await _GetAutoConnection()) == true;
            auto_connect_on_restart = autoConnect;
            return (GetKillSwitchStatus(), autoConnect);
        }

        public async Task<bool?> _GetAutoConnection()
        {
            var fileValue = await file.GetValue("auto_connect_on_restart");
            if (bool.TryParse(fileValue, out bool ret))
            {
                return ret;
            }
            return null;
        }

        // --- Config directory -------------------------------------------------
        // The configuration folder must exist and be accessible. It is created with an
        // explicit SDDL only when absent, so existing ACLs are never changed.
        [System.Runtime.Versioning.SupportedOSPlatform("windows")]
        private void MakeConfigDirectory()
        {
            try
            {
                // An existing folder is left as is, so its ACLs are never rewritten; if the
                // existence check itself throws, creation is still attempted below.
                if (Directory.Exists(userDirectory))
                {
                    return;
                }
            }
            catch { }
            // O: BUILTIN\Administrators owns the folder; D: inherited full access for
            // Administrators and SYSTEM.
            try
            {
                var security = new System.Security.AccessControl.DirectorySecurity();
                // Owner and group are BUILTIN\Administrators; the DACL is protected (P), so parent
                // ACLs are not inherited, and grants full access to Administrators and SYSTEM with
                // object and container inheritance (OICI), so files written inside get the same
                // two entries.
                security.SetSecurityDescriptorSddlForm("O:BAG:BAD:PAI(A;OICI;FA;;;BA)(A;OICI;FA;;;SY)");
                System.IO.FileSystemAclExtensions.CreateDirectory(security, userDirectory);
            }
            catch (Exception)
            {
                // If the ACL-aware create throws, the folder is still created with inherited
                // default permissions so the service can keep working; a failure here is swallowed
                // and surfaces later as a failed config write.
                try
                {
                    Directory.CreateDirectory(userDirectory);
                }
                catch { }
            }
        }
    }
}
