// Stand-in for the WireGuard tunnel library (its tunnel service and the WireGuardNT driver), the
// members that the service calls. No packets move: a tunnel is a process of this program started
// with "/service <config file> <parent pid>", and its adapter is a state file in the system temp
// folder that every process of the service can read. The tunnel holds a UDP socket on 127.0.0.1
// at its listen port and sends nothing; no handshake happens, so LastHandshake stays
// DateTime.MinValue and the byte counts stay 0.
using System.Diagnostics;
using System.Net;
using System.Net.Sockets;
using QuariZo.src.Utils;
using Stubs;

namespace Tunnel
{
    public static class Service
    {
        private static readonly TimeSpan StartTimeout = TimeSpan.FromSeconds(15);
        private static readonly TimeSpan StopTimeout = TimeSpan.FromSeconds(5);

        private static string TunnelName(string configFile) => Path.GetFileNameWithoutExtension(configFile);

        private static string StateName(string tunnelName) => "tunnel." + tunnelName;

        internal static TunnelState? ReadState(string tunnelName) => StateFile.Read<TunnelState>(StateName(tunnelName));

        internal static void WriteState(string tunnelName, TunnelState state) => StateFile.Write(StateName(tunnelName), state);

        internal static bool IsAlive(int pid)
        {
            try
            {
                using var process = Process.GetProcessById(pid);
                return !process.HasExited;
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Installs and starts the tunnel for the file: a tunnel already running for it is stopped
        /// first, so the new one reads the file anew. Returns once the tunnel reports its adapter.
        /// </summary>
        public static void Add(string configFile, bool ephemeral)
        {
            Remove(configFile, true);
            var self = Environment.ProcessPath!;
            var start = new ProcessStartInfo(self) { UseShellExecute = false };
            if (Path.GetFileNameWithoutExtension(self) == "dotnet")
            {
                start.ArgumentList.Add(typeof(Service).Assembly.Location);
            }
            start.ArgumentList.Add("/service");
            start.ArgumentList.Add(Path.GetFullPath(configFile));
            start.ArgumentList.Add(Environment.ProcessId.ToString());

            using var process = Process.Start(start)!;
            var deadline = DateTime.UtcNow + StartTimeout;
            while (ReadState(TunnelName(configFile))?.Pid != process.Id)
            {
                if (process.HasExited)
                {
                    throw new InvalidOperationException($"The tunnel service exited with code {process.ExitCode}");
                }
                if (DateTime.UtcNow > deadline)
                {
                    throw new TimeoutException("The tunnel service did not start");
                }
                Thread.Sleep(50);
            }
        }

        /// <summary>
        /// The tunnel service: publishes the adapter of the file's configuration and blocks until
        /// the tunnel is removed or replaced; the adapter's listen port is taken on as it changes.
        /// Returns at once when the configuration can't be read or its endpoint resolved.
        /// </summary>
        public static void Run(string configFile)
        {
            var name = TunnelName(configFile);
            TunnelState? state;
            try
            {
                var config = WireGuardConfigProcessor.ProcessConfig(configFile);
                state = new TunnelState
                {
                    Pid = Environment.ProcessId,
                    Luid = (ulong)Random.Shared.NextInt64(1, long.MaxValue),
                    PrivateKey = config.PrivateKey,
                    ListenPort = config.ListenPort ?? 0,
                    PublicKey = config.PublicKey,
                    PresharedKey = config.PresharedKey,
                    PersistentKeepalive = config.PersistentKeepalive ?? 0,
                    Endpoint = ResolveEndpoint(config.Endpoint),
                    AllowedIPs = config.AllowedIPS?.Where(ip => ip.Length > 0).ToArray() ?? Array.Empty<string>(),
                };
            }
            catch
            {
                // The configuration can't be read or its endpoint resolved: the tunnel never
                // comes up, and Run returns as it does when a tunnel stops.
                return;
            }
            Socket? socket = null;
            try
            {
                while (state != null && state.Pid == Environment.ProcessId)
                {
                    if (socket == null || state.ListenPort != ((IPEndPoint)socket.LocalEndPoint!).Port)
                    {
                        socket?.Dispose();
                        socket = new Socket(AddressFamily.InterNetwork, SocketType.Dgram, ProtocolType.Udp);
                        socket.Bind(new IPEndPoint(IPAddress.Loopback, state.ListenPort));
                        state.ListenPort = ((IPEndPoint)socket.LocalEndPoint!).Port;
                        WriteState(name, state);
                    }
                    Thread.Sleep(100);
                    state = ReadState(name);
                }
            }
            finally
            {
                socket?.Dispose();
                if (ReadState(name)?.Pid == Environment.ProcessId)
                {
                    StateFile.Delete(StateName(name));
                }
            }
        }

        private static string? ResolveEndpoint(string? endpoint)
        {
            if (string.IsNullOrWhiteSpace(endpoint)) return null;
            int colon = endpoint.LastIndexOf(':');
            var address = Dns.GetHostAddresses(endpoint.Substring(0, colon).Trim('[', ']'))
                .OrderBy(a => a.AddressFamily != AddressFamily.InterNetwork)
                .First();
            return new IPEndPoint(address, int.Parse(endpoint.Substring(colon + 1))).ToString();
        }

        /// <summary>
        /// Stops the file's tunnel and removes its state; nothing happens when none runs.
        /// </summary>
        public static void Remove(string configFile, bool waitForStop)
        {
            var name = TunnelName(configFile);
            var state = ReadState(name);
            if (state == null) return;
            // The tunnel process ends by itself once its state is gone.
            StateFile.Delete(StateName(name));
            var deadline = DateTime.UtcNow + StopTimeout;
            while (waitForStop && state.Pid != Environment.ProcessId && IsAlive(state.Pid) && DateTime.UtcNow < deadline)
            {
                Thread.Sleep(50);
            }
        }

        public static Driver.Adapter GetAdapter(string configFile)
        {
            var name = TunnelName(configFile);
            var state = ReadState(name);
            if (state == null || !IsAlive(state.Pid))
            {
                throw new InvalidOperationException("Element not found.");
            }
            return new Driver.Adapter(name, state.Pid, state.Luid);
        }
    }

    // The adapter state that a tunnel publishes; one peer, as the service programs it.
    internal sealed class TunnelState
    {
        public int Pid { get; set; }
        public ulong Luid { get; set; }
        public string? PrivateKey { get; set; }
        public int ListenPort { get; set; }
        public string? PublicKey { get; set; }
        public string? PresharedKey { get; set; }
        public int PersistentKeepalive { get; set; }
        public string? Endpoint { get; set; }
        public string[] AllowedIPs { get; set; } = Array.Empty<string>();
    }
}

namespace Tunnel.Driver
{
    public class Adapter
    {
        private readonly string tunnelName;
        private readonly int pid;
        private readonly ulong luid;

        internal Adapter(string tunnelName, int pid, ulong luid)
        {
            this.tunnelName = tunnelName;
            this.pid = pid;
            this.luid = luid;
        }

        public ulong GetLuid() => luid;

        public Interface GetConfiguration()
        {
            var state = Current();
            return new Interface
            {
                PrivateKey = Key.FromBase64(state.PrivateKey),
                ListenPort = (ushort)state.ListenPort,
                Peers = state.PublicKey == null ? Array.Empty<Peer>() : new[]
                {
                    new Peer
                    {
                        PublicKey = Key.FromBase64(state.PublicKey),
                        PresharedKey = Key.FromBase64(state.PresharedKey),
                        PersistentKeepalive = (ushort)state.PersistentKeepalive,
                        Endpoint = state.Endpoint == null ? null : IPEndPoint.Parse(state.Endpoint),
                        AllowedIPs = state.AllowedIPs.Select(ip => new AllowedIP
                        {
                            Address = IPAddress.Parse(ip.Split('/')[0]),
                            Cidr = byte.Parse(ip.Split('/')[1]),
                        }).ToArray(),
                    },
                },
            };
        }

        /// <summary>
        /// The running tunnel takes the new configuration on; a listen port of 0 keeps the current
        /// one.
        /// </summary>
        public void SetConfiguration(Interface iface)
        {
            var state = Current();
            var peer = iface.Peers?.FirstOrDefault();
            state.PrivateKey = iface.PrivateKey?.ToString();
            if (iface.ListenPort != 0) state.ListenPort = iface.ListenPort;
            state.PublicKey = peer?.PublicKey?.ToString();
            state.PresharedKey = peer?.PresharedKey?.ToString();
            state.PersistentKeepalive = peer?.PersistentKeepalive ?? 0;
            state.Endpoint = peer?.Endpoint?.ToString();
            state.AllowedIPs = peer?.AllowedIPs?.Select(ip => $"{ip.Address}/{ip.Cidr}").ToArray() ?? Array.Empty<string>();
            Service.WriteState(tunnelName, state);
        }

        // Throws once the tunnel's process has gone or been replaced.
        private TunnelState Current()
        {
            var state = Service.ReadState(tunnelName);
            if (state == null || state.Pid != pid || !Service.IsAlive(pid))
            {
                throw new InvalidOperationException("The adapter is no longer present.");
            }
            return state;
        }

        public class Interface
        {
            public Key? PrivateKey { get; set; }
            public ushort ListenPort { get; set; }
            public Peer[]? Peers { get; set; }
        }

        public class Peer
        {
            public Key? PublicKey { get; set; }
            public Key? PresharedKey { get; set; }
            public ushort PersistentKeepalive { get; set; }
            public IPEndPoint? Endpoint { get; set; }
            public AllowedIP[]? AllowedIPs { get; set; }
            public DateTime LastHandshake { get; set; } = DateTime.MinValue;
            public ulong RxBytes { get; set; }
            public ulong TxBytes { get; set; }
        }

        public class Key
        {
            private readonly byte[] bytes;

            public Key(byte[] bytes)
            {
                this.bytes = bytes;
            }

            internal static Key? FromBase64(string? base64) => base64 == null ? null : new Key(Convert.FromBase64String(base64));

            public override string ToString() => Convert.ToBase64String(bytes);
        }

        public class AllowedIP
        {
            public IPAddress Address { get; set; } = IPAddress.Any;
            public byte Cidr { get; set; }
        }
    }
}
