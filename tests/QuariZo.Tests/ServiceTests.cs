/*
 * Runs end-to-end tests of the gRPC service through the shared ServiceFixture process, with the
 * same client calls a real user would make. xUnit creates a new instance for each test, and the
 * constructor removes any configuration and turns the kill switch off first, so each test starts
 * from a clean state. The tests check results both through the replies and through side effects:
 * the configuration file, the adapter returned by Tunnel.Service, and the service log.
 * AutoConnectOnRestart restarts the fixture's process, which replaces service.Client; after a
 * restart only service.Client is valid, not the client field stored here.
 */
using Google.Protobuf.WellKnownTypes;
using Grpc.Core;
using QuariZo.Protos;
using QuariZo.src.Utils;
using Xunit;
using static QuariZo.Tests.ServiceFixture;

namespace QuariZo.Tests;

/// <summary>
/// The jobs of the service, called over its socket as the client calls them. Each test starts
/// with no configuration, no settings and the kill switch off.
/// </summary>
public class ServiceTests : IClassFixture<ServiceFixture>
{
    private static readonly Empty empty = new();
    private readonly ServiceFixture service;
    private readonly WireGuard.WireGuardClient client;

    /// <summary>
    /// The client is stored once per test; it is valid only until a test calls service.Stop and
    /// service.Start.
    /// </summary>
    public ServiceTests(ServiceFixture service)
    {
        this.service = service;
        client = service.Client;
        // This reset runs before every test, so each test begins with no configuration and with
        // the kill switch off.
        client.RemoveConfiguration(empty);
        client.ToggleKillSwitch(new BoolValue { Value = false });
    }

    /// <summary>
    /// The helper fails the test with the service's own message if the configuration is refused, so
    /// later assertions never run against a tunnel that does not exist.
    /// </summary>
    private WireGuardConfiguration Connect(string endpoint = "localhost:51820")
    {
        var configuration = Configuration(endpoint);
        var result = client.SetConfiguration(configuration);
        Assert.True(result.Success, result.Message);
        return configuration;
    }

    [Fact]
    public async Task Start_AnswersTheNoticeOverTheSocket()
    {
        var text = await service.Http.GetStringAsync("/");
        Assert.StartsWith("This application requires an open port for its operation.", text);
        Assert.EndsWith("Best, GallerelVPN", text);
    }

    [Fact]
    public void SetConfiguration_ResolvesTheEndpointAndBringsTheTunnelUp()
    {
        var configuration = Connect();

        var stats = client.GetTunnelStats(empty);
        Assert.True(stats.Connected);
        Assert.Equal("127.0.0.1:51820", stats.Endpoint);
        Assert.Equal(configuration.Keypair.PublicKey, stats.PeerPublicKey);
        // Only the tunnel state and the configuration are checked here, so the test does not wait
        // for a peer to answer.
        Assert.False(stats.HasHandshake);
        Assert.True(client.GetConnectionStatus(empty).Value);
        var file = File.ReadAllText(ConfigFile);
        Assert.Contains("[Interface]", file);
        Assert.Contains("[Peer]", file);
    }

    [Fact]
    public void SetConfiguration_UpdatesARunningTunnelInPlace()
    {
        Connect();
        // The LUID identifies the adapter; if it stays the same after a second SetConfiguration,
        // the tunnel was updated and not torn down and built again.
        var luid = Tunnel.Service.GetAdapter(ConfigFile).GetLuid();

        var next = Connect("127.0.0.1:51821");

        Assert.Equal(luid, Tunnel.Service.GetAdapter(ConfigFile).GetLuid());
        var stats = client.GetTunnelStats(empty);
        Assert.Equal("127.0.0.1:51821", stats.Endpoint);
        Assert.Equal(next.Keypair.PublicKey, stats.PeerPublicKey);
    }

    [Fact]
    public void SetConfiguration_TurnsAwayAnInvalidRequestWithoutTouchingTheTunnel()
    {
        var result = client.SetConfiguration(Configuration(""));

        Assert.False(result.Success);
        Assert.Contains("Endpoint cannot be empty", result.Message);
        // The file must not exist, which shows that validation runs before anything is written or
        // started.
        Assert.False(File.Exists(ConfigFile));
    }

    [Fact]
    public void GetConfiguration_ReadsBackWhatWasSet_AndIsNotFoundWithoutOne()
    {
        // Without a configuration, the call fails with a gRPC NotFound status instead of returning
        // an empty message.
        var missing = Assert.Throws<RpcException>(() => client.GetConfiguration(empty));
        Assert.Equal(StatusCode.NotFound, missing.StatusCode);

        var set = Connect("127.0.0.1:51820");
        var configuration = client.GetConfiguration(empty);

        Assert.Equal(set.Keypair.PublicKey, configuration.PublicKey);
        // The reply exposes the public key, but the private key must not appear anywhere in its
        // text.
        Assert.DoesNotContain(set.Keypair.PrivateKey, configuration.ToString());
        Assert.False(configuration.AllowLAN);
        Assert.Equal(new[] { "10.0.0.1" }, configuration.DNS);
        Assert.Equal(51820, configuration.EndpointPort);
    }

    [Fact]
    public void UpdateConfigPrivateKey_RewritesTheKeyAndAddresses()
    {
        Connect();
        var key = NewKey();

        var result = client.UpdateConfigPrivateKey(new UpdateConfigPrivateKeyRequest { PrivateKey = key, Ipv4 = "10.64.0.3/32", Ipv6 = "fd00::3/128" });
        // This second request puts an IPv6 address in the Ipv4 field and must be refused; the
        // first change must still stay in effect.
        var refused = client.UpdateConfigPrivateKey(new UpdateConfigPrivateKeyRequest { PrivateKey = key, Ipv4 = "fd00::3/128", Ipv6 = "fd00::3/128" });

        Assert.True(result.Success, result.Message);
        var file = WireGuardConfigProcessor.ProcessConfig(ConfigFile);
        Assert.Equal(key, file.PrivateKey);
        Assert.Equal(new[] { "10.64.0.3/32", "fd00::3/128" }, file.Address);
        // The running adapter must report the new key as well, not only the file on disk.
        Assert.Equal(key, Tunnel.Service.GetAdapter(ConfigFile).GetConfiguration().PrivateKey?.ToString());
        Assert.False(refused.Success);
        Assert.Contains("IPv4 must be in valid CIDR notation", refused.Message);
    }

    [Fact]
    public void UpdateConfigPrivateKey_ReportsATunnelThatFailsToRestartAsDisconnected()
    {
        Connect();
        // An endpoint that the tunnel can't resolve when it restarts.
        File.WriteAllText(ConfigFile, File.ReadAllText(ConfigFile).Replace(":51820", ":abc"));

        var result = client.UpdateConfigPrivateKey(new UpdateConfigPrivateKeyRequest { PrivateKey = NewKey(), Ipv4 = "10.64.0.3/32", Ipv6 = "fd00::3/128" });

        Assert.False(result.Success);
        Assert.StartsWith("Failed to start tunnel", result.Message);
        // After the failed restart, the connection status must be false, not the state it had
        // before the update.
        Assert.False(client.GetConnectionStatus(empty).Value);
    }

    [Fact]
    public void SetOptionalConfiguration_RestartsTheRunningTunnelWithTheNewSettings()
    {
        Connect();
        var before = Tunnel.Service.GetAdapter(ConfigFile).GetLuid();

        // MTU 100 is below the minimum of 576, so this second call is refused.
        var result = client.SetOptionalConfiguration(new OptionalConfiguration { MTU = 1380, DNS = { "127.0.0.53" } });
        var refused = client.SetOptionalConfiguration(new OptionalConfiguration { MTU = 100 });

        Assert.True(result.Success, result.Message);
        // The restart does not finish when the call returns, so the test waits until the adapter
        // has a new LUID.
        WaitFor(() => TunnelRuns(ConfigFile) && Tunnel.Service.GetAdapter(ConfigFile).GetLuid() != before, "the tunnel was not restarted");
        var file = WireGuardConfigProcessor.ProcessConfig(ConfigFile);
        Assert.Equal(1380, file.MTU);
        Assert.Equal(new[] { "127.0.0.53" }, file.DNS);
        Assert.Equal(1380, client.GetConfiguration(empty).MTU);
        Assert.False(refused.Success);
        Assert.Contains("MTU must be between 576 and 9000", refused.Message);
    }

    [Fact]
    public void RemoveConfiguration_DropsTheConfigurationAndTheTunnel()
    {
        Connect();

        Assert.True(client.RemoveConfiguration(empty).Value);
        Assert.False(File.Exists(ConfigFile));
        Assert.False(TunnelRuns(ConfigFile));
        Assert.False(client.GetConnectionStatus(empty).Value);
        Assert.Throws<RpcException>(() => client.GetConfiguration(empty));
    }

    [Fact]
    public async Task ToggleConnection_TakesTheTunnelDownAndUp_AsWatchConnectionSees()
    {
        Connect();
        using var cancel = new CancellationTokenSource(TimeSpan.FromSeconds(30));
        // The stream is bounded by a 30 second token, so a missing update makes the test fail
        // instead of hanging.
        using var watch = client.WatchConnection(empty, cancellationToken: cancel.Token);
        async Task Sees(bool connected)
        {
            // Sees skips any updates that do not match yet, then asserts on the last value it
            // read; if the stream ends first, the assertion fails.
            while (await watch.ResponseStream.MoveNext(cancel.Token) && watch.ResponseStream.Current.Value != connected) { }
            Assert.Equal(connected, watch.ResponseStream.Current.Value);
        }
        await Sees(true);

        // The reply is the resulting connection state, so turning the connection off answers
        // false.
        Assert.False(client.ToggleConnection(new BoolValue { Value = false }).Value);
        await Sees(false);
        Assert.False(client.GetConnectionStatus(empty).Value);
        Assert.False(TunnelRuns(ConfigFile));

        Assert.True(client.ToggleConnection(new BoolValue { Value = true }).Value);
        await Sees(true);
        Assert.True(client.GetConnectionStatus(empty).Value);
        Assert.True(TunnelRuns(ConfigFile));
    }

    [Fact]
    public void ToggleConnection_WithoutAConfigurationAnswersFalseAtOnce()
    {
        var took = System.Diagnostics.Stopwatch.StartNew();

        Assert.False(client.ToggleConnection(new BoolValue { Value = true }).Value);
        // With no configuration, the call must fail quickly instead of waiting on a tunnel that
        // can never start.
        Assert.True(took.Elapsed < TimeSpan.FromSeconds(10), $"took {took.Elapsed}");
        Assert.False(client.GetConnectionStatus(empty).Value);
    }

    [Fact]
    public void ToggleKillSwitch_IsWhatGetKillSwitchStatusReports_AndItsPlanIsLogged()
    {
        // The service writes its log under the shared application data folder, not under the
        // test's own directories.
        var log = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "GallerelVPN", "service.log");
        Connect();

        Assert.True(client.ToggleKillSwitch(new BoolValue { Value = true }).Value);
        Assert.True(client.GetKillSwitchStatus(empty).Value);
        Assert.True(client.GetInitialState(empty).KillSwitch);
        // Only the newest matching log line is checked: the VPN is up and LAN is not allowed, so
        // the plan permits the adapter and nothing else.
        Assert.Contains("ApplyKillSwitchAllowances: state[NetworkState { VpnUp = True, KillSwitchOn = True, AllowLan = False }] plan[NetworkPlan { PermitAdapter = True, PermitLan = False }]", File.ReadLines(log).Last(l => l.Contains("ApplyKillSwitchAllowances")));

        Assert.False(client.ToggleKillSwitch(new BoolValue { Value = false }).Value);
        Assert.False(client.GetKillSwitchStatus(empty).Value);
    }

    [Fact]
    public void AutoConnectOnRestart_BringsTheTunnelUpWhenTheServiceStartsAgain()
    {
        Connect();
        Assert.True(client.SetAutoConnectOnRestart(new BoolValue { Value = true }).Value);
        Assert.True(client.GetInitialState(empty).AutoConnect);

        // This is a real process restart; afterwards only service.Client reaches the new process.
        service.Stop();
        service.Start();

        // Reconnecting happens after startup, so the test polls instead of checking once.
        WaitFor(() => service.Client.GetConnectionStatus(empty).Value, "the service did not reconnect");
        Assert.True(TunnelRuns(ConfigFile));
        Assert.True(service.Client.GetInitialState(empty).AutoConnect);
    }

    [Fact]
    public void DisableKill_TurnsOffTheServicesKillSwitchAndRemovesTheTunnel()
    {
        Connect();
        Assert.True(client.ToggleKillSwitch(new BoolValue { Value = true }).Value);

        // A second copy of the program with this flag has to switch off the kill switch of the
        // running service and remove its tunnel, then exit with code 0.
        using var disableKill = StartProgram("--disable_kill");
        disableKill.WaitForExit();

        Assert.Equal(0, disableKill.ExitCode);
        Assert.False(client.GetKillSwitchStatus(empty).Value);
        Assert.False(TunnelRuns(ConfigFile));
    }
}
