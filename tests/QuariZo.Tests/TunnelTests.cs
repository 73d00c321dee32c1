/*
 * Tests the program's tunnel service mode and the kill switch's decisions for each network state.
 * WriteConfig creates configuration files with random keys that the tests start, inspect and
 * remove through Tunnel.Service. Each test that creates a tunnel removes it in a finally block, so
 * a failed assertion does not leave an adapter or a kill switch filter behind.
 */
using System.Net;
using QuariZo.src.Utils;
using Xunit;
using static QuariZo.Tests.ServiceFixture;

namespace QuariZo.Tests;

/// <summary>
/// The tunnel service mode of the program and the kill switch's permits for its adapter.
/// </summary>
public class TunnelTests
{
    /// <summary>
    /// A null endpoint leaves the endpoint out of the file, which the kill switch test needs for
    /// its negative case.
    /// </summary>
    private static string WriteConfig(string name, string? endpoint)
    {
        var builder = new WireGuardBuilder();
        builder.SetPrivateKey(NewKey());
        builder.SetPeerPublicKey(NewKey());
        builder.SetAllowLocalNetwork(false);
        if (endpoint != null) builder.SetEndpoint(endpoint);
        var path = Path.Combine(Path.GetTempPath(), name + ".conf");
        File.WriteAllText(path, builder.BuildConfig());
        return path;
    }

    [Fact]
    public void ServiceMode_ServesTheTunnelUntilItsParentExits()
    {
        var parentConfig = WriteConfig("quarizo-test-parent", "127.0.0.1:51820");
        var config = WriteConfig("quarizo-test-child", "localhost:51820");
        // The first tunnel's parent is the test process, and the second tunnel's parent is the
        // first tunnel's process, so killing the first one tests how the second reacts.
        using var parent = StartProgram("/service", parentConfig, Environment.ProcessId.ToString());
        try
        {
            WaitFor(() => TunnelRuns(parentConfig), "the parent tunnel did not start");
            using var tunnel = StartProgram("/service", config, parent.Id.ToString());
            WaitFor(() => TunnelRuns(config), "the tunnel did not start");
            var iface = Tunnel.Service.GetAdapter(config).GetConfiguration();
            // No listen port was set in the file, so a nonzero port means the running tunnel chose
            // one itself.
            Assert.NotEqual(0, iface.ListenPort);
            // The file said localhost:51820, so the peer must show the resolved loopback address.
            Assert.Equal(new IPEndPoint(IPAddress.Loopback, 51820), iface.Peers![0].Endpoint);

            parent.Kill();

            // The child must notice that its parent is gone and exit within 10 seconds, taking its
            // tunnel down with it.
            Assert.True(tunnel.WaitForExit(10000));
            Assert.False(TunnelRuns(config));
        }
        finally
        {
            // Both removals run even after a failed assertion, so no tunnel stays installed.
            Tunnel.Service.Remove(parentConfig, true);
            Tunnel.Service.Remove(config, true);
        }
    }

    [Fact]
    public void KillSwitchPermitAdapter_NeedsTheEndpointOfTheConfiguration()
    {
        var config = WriteConfig("quarizo-test-killswitch", "127.0.0.1:51820");
        var withoutEndpoint = WriteConfig("quarizo-test-no-endpoint", null);
        Tunnel.Service.Add(config, true);
        try
        {
            var adapter = Tunnel.Service.GetAdapter(config);
            // The same adapter is refused when the file it is checked against has no endpoint.
            Assert.False(KillSwitch.KillSwitchPermitAdapter(adapter, withoutEndpoint));
            Assert.True(KillSwitch.KillSwitchPermitAdapter(adapter, config));
        }
        finally
        {
            // This clean-up runs in finally, so permits or filters added above never outlast the
            // test.
            KillSwitch.KillSwitchDisable();
            Tunnel.Service.Remove(config, true);
        }
    }

    [Theory]
    [InlineData(false, true, true, false, false)]
    [InlineData(true, false, false, false, false)]
    [InlineData(true, true, false, true, false)]
    [InlineData(true, false, true, false, true)]
    public void Decide_PermitsOnlyWhatTheKillSwitchWouldOtherwiseBlock(bool killSwitchOn, bool vpnUp, bool allowLan, bool permitAdapter, bool permitLan)
    {
        var plan = NetworkPolicy.Decide(new NetworkState { KillSwitchOn = killSwitchOn, VpnUp = vpnUp, AllowLan = allowLan });

        Assert.Equal(new NetworkPlan(permitAdapter, permitLan), plan);
    }
}
