using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using QuariZo.Protos;

namespace QuariZo.src.Utils
{
    /// <summary>
    /// The tunnel configuration: its fields are read back from the file by
    /// WireGuardConfigProcessor.ProcessConfig and written to it by BuildConfig.
    /// </summary>
    public class WireGuardBuilder : Builder
    {
        public WireGuardBuilder() { }

        public override void SetEndpoint(string endpoint) => Endpoint = endpoint;
        public override void SetAddresses(List<string> addresses) => Address = addresses;
        public override void SetPeerPublicKey(string publicKey) => PublicKey = publicKey;
        public override void SetPrivateKey(string privateKey) => PrivateKey = privateKey;
        public override void SetListenPort(int listenPort) => ListenPort = listenPort;
        public override void SetMTU(int mtu) => MTU = mtu;
        public override void SetKeepAliveSeconds(int keepAliveSeconds) => PersistentKeepalive = keepAliveSeconds;
        public override void SetDNS(List<string> dns) => DNS = dns;

        // ConvertToProto reads AllowLAN back from which of the two route sets is in place.
        public override void SetAllowLocalNetwork(bool allowLocalNetwork) =>
            AllowedIPS = new List<string>(allowLocalNetwork ? WireGuardHelper.publicNetworks : WireGuardHelper.excludeLan);

        public override string BuildConfig()
        {
            return new WireGuardConfigProcessor.ConfigBuilder()
                .Append("[Interface]")
                .Append("PrivateKey", PrivateKey)
                .Append("Address", Join(Address))
                .Append("DNS", Join(DNS))
                .Append("ListenPort", ListenPort?.ToString())
                .Append("MTU", MTU?.ToString())
                .Append("")
                .Append("[Peer]")
                .Append("PublicKey", PublicKey)
                .Append("PresharedKey", PresharedKey)
                .Append("Endpoint", Endpoint)
                .Append("AllowedIPs", Join(AllowedIPS))
                .Append("PersistentKeepalive", PersistentKeepalive?.ToString())
                .ToString();
        }

        private static string Join(List<string>? values) => values == null ? "" : string.Join(", ", values);

        /// <summary>
        /// Starts from the current file, so the optional settings and the old routes carry over,
        /// and takes the endpoint, addresses, keys and DNS of the request.
        /// </summary>
        public static WireGuardBuilder ParseWireGuardConfiguration(WireGuardConfiguration request, string configFilePath)
        {
            var builder = File.Exists(configFilePath) ? WireGuardConfigProcessor.ProcessConfig(configFilePath) : new WireGuardBuilder();
            builder.SetEndpoint(request.Endpoint);
            builder.SetAddresses(request.Addresses.ToList());
            builder.SetPrivateKey(request.Keypair.PrivateKey);
            builder.SetPeerPublicKey(request.Keypair.PublicKey);
            builder.SetDNS(request.Dns.ToList());
            return builder;
        }
    }
}
