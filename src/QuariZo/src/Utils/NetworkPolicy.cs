using System;

namespace QuariZo.src.Utils
{
    /// <summary>
    /// What the kill switch permits are decided from.
    /// </summary>
    public sealed record NetworkState
    {
        public bool VpnUp { get; init; }
        public bool KillSwitchOn { get; init; }
        public bool AllowLan { get; init; }
    }

    /// <summary>
    /// The permits that the kill switch needs for a NetworkState.
    /// </summary>
    public sealed record NetworkPlan(bool PermitAdapter, bool PermitLan);

    public static class NetworkPolicy
    {
        public static NetworkPlan Decide(NetworkState state) =>
            new NetworkPlan(state.KillSwitchOn && state.VpnUp, state.KillSwitchOn && state.AllowLan);

        public static void ApplyWfpPermits(NetworkPlan plan, Func<Tunnel.Driver.Adapter?> adapter, string configFilePath, Action<string, string> log)
        {
            KillSwitch.KillSwitchPermitLan(plan.PermitLan);
            log("INFO", $"ApplyWfpPermits: LAN permit {(plan.PermitLan ? "added" : "removed")}");
            if (!plan.PermitAdapter) return;

            var tunnelAdapter = adapter();
            if (tunnelAdapter == null)
            {
                log("WARN", "ApplyWfpPermits: no adapter to permit");
                return;
            }
            bool permitted = KillSwitch.KillSwitchPermitAdapter(tunnelAdapter, configFilePath);
            log(permitted ? "INFO" : "WARN", $"ApplyWfpPermits: KillSwitchPermitAdapter={permitted}");
        }
    }
}
