using System;
using System.Linq;
using Wfp;

namespace QuariZo.src.Utils
{
    /// <summary>
    /// The kill switch: a filter that blocks all traffic, with permits for the tunnel's adapter,
    /// the tunnel's endpoint and, when allowed, the local networks. Every filter it adds carries
    /// its name prefix, so that disabling removes them all.
    /// </summary>
    public static class KillSwitch
    {
        private const string FilterPrefix = "GallerelVPN ";
        private const string BlockAllFilter = FilterPrefix + "block all";
        private const string PermitAdapterFilter = FilterPrefix + "permit adapter";
        private const string PermitEndpointFilter = FilterPrefix + "permit endpoint";
        private const string PermitLanFilter = FilterPrefix + "permit LAN";

        // The private IPv4 ranges, link-local and IPv6 unique-local.
        private static readonly string[] LocalNetworks =
            { "10.0.0.0/8", "172.16.0.0/12", "192.168.0.0/16", "169.254.0.0/16", "fe80::/10", "fc00::/7" };

        public static void KillSwitchEnable() => FilterEngine.AddFilter(BlockAllFilter, "all traffic");

        public static void KillSwitchDisable()
        {
            foreach (var name in FilterEngine.Filters().Keys.Where(n => n.StartsWith(FilterPrefix)))
            {
                FilterEngine.DeleteFilter(name);
            }
        }

        public static int KillSwitchStatus() => FilterEngine.Filters().ContainsKey(BlockAllFilter) ? 1 : 0;

        public static bool getKillSwitchStatus() => KillSwitchStatus() != 0;

        public static bool ToggleKillSwitch(bool status)
        {
            if (status) { KillSwitchEnable(); } else { KillSwitchDisable(); }
            return getKillSwitchStatus();
        }

        /// <summary>
        /// Permits the adapter's traffic and the traffic to the tunnel's endpoint, so the tunnel
        /// works while all else is blocked. False when the file has no endpoint or the adapter is
        /// gone.
        /// </summary>
        public static bool KillSwitchPermitAdapter(Tunnel.Driver.Adapter adapter, string configFilePath)
        {
            string? endpoint;
            ulong luid;
            try
            {
                endpoint = WireGuardConfigProcessor.ProcessConfig(configFilePath).Endpoint;
                adapter.GetConfiguration();
                luid = adapter.GetLuid();
            }
            catch
            {
                return false;
            }
            if (string.IsNullOrWhiteSpace(endpoint)) return false;
            FilterEngine.AddFilter(PermitAdapterFilter, $"interface luid {luid}");
            FilterEngine.AddFilter(PermitEndpointFilter, $"udp remote {endpoint}");
            return true;
        }

        public static void KillSwitchPermitLan(bool permit)
        {
            if (permit) { FilterEngine.AddFilter(PermitLanFilter, "remote " + string.Join(", ", LocalNetworks)); }
            else { FilterEngine.DeleteFilter(PermitLanFilter); }
        }
    }
}
