/*
 * Converts between a WireGuardBuilder and the protobuf messages, applies optional settings to a
 * builder, and resolves a server pool name to one IP address string. ConvertToProto reads the
 * builder's fields; UpdateConfigKeyIP and ParseWireGuardOptionConfiguration change the builder
 * they are given and return that same instance. resolveDNS tries the system resolver first, unless
 * the kill switch is active, then goes through explicit DNS servers in order, skipping
 * tunnel-local addresses. WireGuardFields holds the raw values as public fields, and Builder
 * declares the setters and config rendering that subclasses supply.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Threading.Tasks;
using QuariZo.Protos;
using DnsClient;
using DnsClient.Protocol;

namespace QuariZo.src.Utils
{
    public class WireGuardHelper
    {
        /// <summary>
        /// The four /1 prefixes together cover every IPv4 and IPv6 address, two halves per family.
        /// </summary>
        public static List<string> publicNetworks = new List<string>(4) { "0.0.0.0/1", "128.0.0.0/1", "::/1", "8000::/1" };
        public static List<string> excludeLan = new List<string>(2) { "0.0.0.0/0", "::/0" };
        /// <summary>
        /// AllowLAN starts false and is recomputed only when AllowedIPS is set.
        /// </summary>
        public static GetWireGuardConfigurationResponse ConvertToProto(WireGuardBuilder builder)
        {
            var protoConfig = new GetWireGuardConfigurationResponse
            {
                PublicKey = builder.PublicKey,
                AllowLAN = false,
            };

            // DNS
            protoConfig.DNS.Add(builder.DNS);

            if (builder.AllowedIPS != null)
            {
                bool isUniversalRoute = builder.AllowedIPS.Any(ip => ip?.Trim() == "0.0.0.0/0" || ip?.Trim() == "::/0");
                protoConfig.AllowLAN = !isUniversalRoute;
            }

            // Optional values are copied only when set, so unset ones keep the message's defaults.
            if (builder.ListenPort != null) { protoConfig.ListenPort = builder.ListenPort.Value; }
            if (builder.MTU != null) { protoConfig.MTU = builder.MTU.Value; }
            if (builder.PersistentKeepalive != null) { protoConfig.PersistentKeepalive = builder.PersistentKeepalive.Value; }

            // Port from endpoint
            if (!string.IsNullOrWhiteSpace(builder.Endpoint) &&
                int.TryParse(builder.Endpoint.Split(":")[1], out int port))
            {
                // "host:51820" yields 51820; a non-numeric second part leaves EndpointPort unset.
                protoConfig.EndpointPort = port;
            }

            return protoConfig;
        }

        /// <summary>
        /// Index 0 carries the IPv4 address and index 1 the IPv6 one, and both replace the
        /// builder's address list together with the private key.
        /// </summary>
        public static WireGuardBuilder UpdateConfigKeyIP(WireGuardBuilder builder, UpdateConfigPrivateKeyRequest updated_KeyIP)
        {
            String[] ipMap = new String[2];
            ipMap[0] = updated_KeyIP.Ipv4;
            ipMap[1] = updated_KeyIP.Ipv6;
            builder.SetPrivateKey(updated_KeyIP.PrivateKey);
            builder.SetAddresses(ipMap.ToList());
            return builder;
        }

        public static WireGuardBuilder ParseWireGuardOptionConfiguration(WireGuardBuilder builder, OptionalConfiguration new_optionals)
        {
            if (new_optionals.DNS != null && new_optionals.DNS.Count > 0)
            {
                // Replaced only for a non-empty list, so an empty DNS list keeps the builder's
                // current servers.
                builder.SetDNS(new_optionals.DNS.ToList());
            }

            if (new_optionals.HasAllowLAN)
            {
                builder.SetAllowLocalNetwork(new_optionals.AllowLAN);
            }
            else
            {
                // If AllowedIPS is already set, keep it; otherwise default to not blocking LAN
                if (builder.AllowedIPS == null || builder.AllowedIPS.Count == 0)
                {
                    // Applied only when no AllowedIPS exist yet, so routes already present stay as
                    // they are when AllowLAN is absent.
                    builder.SetAllowLocalNetwork(false);
                }
            }

            // An absent optional resets the value to null, so ConvertToProto then leaves that
            // proto field unset; the same applies to MTU and keepalive below.
            if (new_optionals.HasListenPort) { builder.SetListenPort(new_optionals.ListenPort); } else { builder.ListenPort = null; }

            if (new_optionals.HasMTU) { builder.SetMTU(new_optionals.MTU); } else { builder.MTU = null; }

            if (new_optionals.HasPersistentKeepalive) { builder.SetKeepAliveSeconds(new_optionals.PersistentKeepalive); } else { builder.PersistentKeepalive = null; }

            // Endpoint port update with a single split
            try
            {
                if (!string.IsNullOrWhiteSpace(builder.Endpoint))
                {
                    var parts = builder.Endpoint.Split(":");
                    if (parts.Length > 1)
                    {
                        if (new_optionals.HasEndpointPort)
                        {
                            // Keeps the host and swaps in the new port, e.g. "host:51820" with
                            // port 443 becomes "host:443".
                            string endpoint = $"{parts[0]}:{new_optionals.EndpointPort}";
                            builder.SetEndpoint(endpoint);
                        }
                        else
                        {
                            // Rebuilds the endpoint from its first two colon-separated parts, so
                            // "host:51820" comes back unchanged.
                            string endpoint = parts[0] + ":" + parts[1];
                            builder.SetEndpoint(endpoint);
                        }
                    }
                }
            }
            catch { /* Silently handle endpoint parse errors */ }

            return builder;
        }

        /// <summary>
        /// Throws for a blank pool before any lookup; otherwise returns the first address found,
        /// preferring IPv4 at each stage, or null once every resolver has failed.
        /// </summary>
        public static async Task<string?> resolveDNS(string pool, List<string>? configDns = null)
        {
            if (string.IsNullOrWhiteSpace(pool))
            {
                throw new ArgumentException("Pool hostname cannot be null or empty", nameof(pool));
            }

            bool killSwitch = false;
            // If the status can't be read, the kill switch is treated as inactive.
            try { killSwitch = KillSwitch.getKillSwitchStatus(); } catch { }

            // Try the system resolver first, bounded by a short timeout so an
            // unreachable DNS server can't hang the config step. Skipped while
            // the kill switch is active.
            if (!killSwitch)
            {
                try
                {
                    // Cancels the system lookup after 1.5 seconds, which lands in the catch below.
                    using var cts = new System.Threading.CancellationTokenSource(TimeSpan.FromMilliseconds(1500));
                    var addresses = await System.Net.Dns.GetHostAddressesAsync(pool, cts.Token);
                    var v4 = addresses.FirstOrDefault(a => a.AddressFamily == System.Net.Sockets.AddressFamily.InterNetwork);
                    // IPv4 is returned whenever present, and IPv6 only when the answer holds no
                    // IPv4 address.
                    if (v4 != null) return v4.ToString();
                    var v6 = addresses.FirstOrDefault(a => a.AddressFamily == System.Net.Sockets.AddressFamily.InterNetworkV6);
                    if (v6 != null) return v6.ToString();
                }
                catch (Exception sysEx)
                {
                    // Failures and timeouts are logged and the explicit resolvers are tried next;
                    // an answer with no usable address falls through the same way.
                    System.Console.WriteLine($"System DNS resolve for {pool} failed/timed out ({sysEx.Message}); trying explicit resolvers");
                }
            }

            // Explicit resolvers: DNS servers from the configuration first
            // (tunnel-local addresses skipped), then the fallback resolver.
            var resolvers = new List<string>();
            if (configDns != null)
            {
                foreach (var d in configDns)
                {
                    var ip = d?.Trim();
                    if (string.IsNullOrEmpty(ip) || IsTunnelLocalAddress(ip) || resolvers.Contains(ip)) continue;
                    resolvers.Add(ip);
                }
            }
            // The environment variable overrides the built-in fallback, which is always tried last
            // unless the configuration already listed it.
            var fallbackResolver = Environment.GetEnvironmentVariable("GALLEREL_FALLBACK_DNS") ?? "203.0.113.2";
            if (!resolvers.Contains(fallbackResolver)) resolvers.Add(fallbackResolver);

            foreach (var resolver in resolvers)
            {
                try
                {
                    // Entries that are not IP literals, such as host names, are skipped without
                    // logging.
                    if (!System.Net.IPAddress.TryParse(resolver, out var dnsServerIp)) continue;

                    // Tight timeout + no TCP fallback so one slow/blocked
                    // resolver can't stall the whole resolve.
                    var lookupOptions = new LookupClientOptions(dnsServerIp)
                    {
                        Timeout = TimeSpan.FromSeconds(2),
                        Retries = 1,
                        UseTcpFallback = false,
                    };
                    // A new client is created for each resolver, so the options above apply only
                    // to that server.
                    var dnsClient = new LookupClient(lookupOptions);
                    var result = await dnsClient.QueryAsync(pool, QueryType.A, QueryClass.IN);
                    foreach (var record in result.Answers.ARecords())
                    {
                        // Returns on the first A record; the loop is only a way to take the first
                        // item.
                        return record.Address.ToString();
                    }

                    // The AAAA query is sent only when the A query returned no records.
                    result = await dnsClient.QueryAsync(pool, QueryType.AAAA, QueryClass.IN);
                    foreach (var record in result.Answers.AaaaRecords())
                    {
                        return record.Address.ToString();
                    }
                }
                catch (Exception ex)
                {
                    // Any exception, including a timeout, moves on to the next resolver.
                    System.Console.WriteLine($"DNS resolve for {pool} via {resolver} failed ({ex.Message}); trying next");
                    // Try next resolver
                }
            }
            System.Console.WriteLine("DNS resolution failed for " + pool + " via all resolvers");
            // Callers receive null rather than an exception once every resolver has failed.
            return null;
        }

        internal static bool IsTunnelLocalAddress(string ip) => ip == "10.0.0.1" || ip.StartsWith("10.0.0.");
    }

    /// <summary>
    /// Values are public fields, not properties, so reflection over public instance fields, as in
    /// ProcessConfig, can find them in any subclass; a null int? means the setting is unset.
    /// </summary>
    public abstract class WireGuardFields
    {
        public string PrivateKey;
        /// <summary>
        /// Interface addresses; UpdateConfigKeyIP fills it as IPv4 then IPv6.
        /// </summary>
        public List<string> Address;
        public List<string> DNS;
        public int? ListenPort;
        public int? MTU;

        public string PublicKey;
        public string Endpoint;
        /// <summary>
        /// The routes sent through the tunnel; ConvertToProto reads them to decide AllowLAN.
        /// </summary>
        public List<string> AllowedIPS;
        public string PresharedKey;
        public int? PersistentKeepalive;
    }

    /// <summary>
    /// Declares one setter per configurable value plus BuildConfig, which renders the fields as
    /// config text; subclasses decide how each setter maps onto the fields.
    /// </summary>
    public abstract class Builder : WireGuardFields
    {
        public abstract string BuildConfig();
        public abstract void SetEndpoint(string endpoint);
        public abstract void SetAddresses(List<string> addresses);
        public abstract void SetPeerPublicKey(string publicKey);
        public abstract void SetPrivateKey(string privateKey);
        public abstract void SetListenPort(int listenPort);
        public abstract void SetAllowLocalNetwork(bool allowLocalNetwork);
        public abstract void SetMTU(int mtu);
        public abstract void SetKeepAliveSeconds(int keepAliveSeconds);
        public abstract void SetDNS(List<string> dns);
    }
}
