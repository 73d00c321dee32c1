/*
 * Runs the built program as a child process for integration tests and reaches it over a Unix
 * domain socket in the temporary directory, using both plain HTTP/2 and gRPC. Start launches the
 * program, polls the root path until it answers and only then creates the gRPC client, so callers
 * must not use Client before Start has returned. Stop ends the process and waits until its tunnel
 * is gone. Dispose first turns off the configuration and the kill switch, so they do not stay in
 * effect after the tests. All tests share one socket path, one configuration file and one running
 * service, so parallel test runs are disabled for the assembly.
 */
using System.Diagnostics;
using System.Net.Sockets;
using System.Security.Cryptography;
using Grpc.Net.Client;
using QuariZo.Protos;

[assembly: Xunit.CollectionBehavior(DisableTestParallelization = true)]

namespace QuariZo.Tests;

/// <summary>
/// The built program, started as a user would start it here, and a client on its socket.
/// </summary>
public sealed class ServiceFixture : IDisposable
{
    public static readonly string SocketPath = Path.Combine(Path.GetTempPath(), "GallerelVPN.Service");
    public static readonly string ConfigFile = Path.Combine(AppContext.BaseDirectory, "GallerelVPN", "GallerelVPN.conf");

    private Process? service;
    private GrpcChannel? channel;

    public WireGuard.WireGuardClient Client { get; private set; } = null!;
    public HttpClient Http { get; } = new(Handler()) { BaseAddress = new Uri("http://localhost"), DefaultRequestVersion = new Version(2, 0), DefaultVersionPolicy = HttpVersionPolicy.RequestVersionExact };

    public ServiceFixture() => Start();

    public static Process StartProgram(params string[] args)
    {
        // Standard output is redirected and then drained by an empty handler, so a talkative child
        // cannot block when the pipe buffer fills up.
        var start = new ProcessStartInfo("dotnet") { RedirectStandardOutput = true, UseShellExecute = false };
        start.ArgumentList.Add(Path.Combine(AppContext.BaseDirectory, "QuariZo.dll"));
        foreach (var arg in args) start.ArgumentList.Add(arg);
        // These variables are set only for the child process; the tests below rely on its
        // behaviour under them.
        start.Environment["GALLEREL_DEV"] = "true";
        start.Environment["GALLEREL_FALLBACK_DNS"] = "127.0.0.1";
        var process = Process.Start(start)!;
        process.OutputDataReceived += (_, _) => { };
        process.BeginOutputReadLine();
        return process;
    }

    public static void WaitFor(Func<bool> condition, string what, int seconds = 20)
    {
        // The loop polls every 100 ms and throws a TimeoutException with the given text once the
        // deadline has passed. The condition is checked once more before each timeout check, so a
        // condition that becomes true late still wins.
        var deadline = DateTime.UtcNow.AddSeconds(seconds);
        while (!condition())
        {
            if (DateTime.UtcNow > deadline) throw new TimeoutException(what);
            Thread.Sleep(100);
        }
    }

    public static bool TunnelRuns(string configFile)
    {
        // GetAdapter throws when no tunnel serves the file, so any exception counts as "not
        // running".
        try { Tunnel.Service.GetAdapter(configFile); return true; }
        catch { return false; }
    }

    /// <summary>
    /// 32 random bytes, the size of a WireGuard key, encoded as 44 Base64 characters.
    /// </summary>
    public static string NewKey() => Convert.ToBase64String(RandomNumberGenerator.GetBytes(32));

    /// <summary>
    /// Each call creates new random keys, so two configurations from this method never share a key.
    /// </summary>
    public static WireGuardConfiguration Configuration(string endpoint) => new()
    {
        Endpoint = endpoint,
        Addresses = { "10.64.0.2/32", "fd00::2/128" },
        Keypair = new KeyPair { PublicKey = NewKey(), PrivateKey = NewKey() },
        Dns = { "10.0.0.1" },
        Location = new LocationInfo { Name = "Test", Location = "Loopback" },
    };

    public void Start()
    {
        service = StartProgram();
        WaitFor(() =>
        {
            // The loop blocks on .Result; a refused connection or a startup error counts as not
            // ready yet.
            try { return Http.GetAsync("/").Result.IsSuccessStatusCode; }
            catch { return false; }
        }, "the service did not answer on its socket");
        // The channel gets its own handler, so gRPC traffic also goes over the Unix socket.
        channel = GrpcChannel.ForAddress("http://localhost", new GrpcChannelOptions { HttpHandler = Handler() });
        Client = new WireGuard.WireGuardClient(channel);
    }

    // Ends the service; its tunnel removes itself once its parent is gone.
    public void Stop()
    {
        channel?.Dispose();
        service?.Kill();
        service?.WaitForExit();
        service?.Dispose();
        // Killing the process is not enough for the test; the next Start needs the tunnel to be
        // gone as well.
        WaitFor(() => !TunnelRuns(ConfigFile), "the tunnel outlived the service");
    }

    public void Dispose()
    {
        // These clean-up calls are best effort: if the service is already unreachable, Stop must
        // still run.
        try { Client.RemoveConfiguration(new Google.Protobuf.WellKnownTypes.Empty()); } catch { }
        try { Client.ToggleKillSwitch(new Google.Protobuf.WellKnownTypes.BoolValue { Value = false }); } catch { }
        Stop();
    }

    private static SocketsHttpHandler Handler() => new()
    {
        ConnectCallback = async (_, token) =>
        {
            var socket = new Socket(AddressFamily.Unix, SocketType.Stream, ProtocolType.Unspecified);
            await socket.ConnectAsync(new UnixDomainSocketEndPoint(SocketPath), token);
            // The stream owns the socket, so disposing the stream also closes the socket.
            return new NetworkStream(socket, true);
        },
    };
}
