using System.Net;
using System.Threading.Channels;
using FluentValidation;
using Google.Protobuf.WellKnownTypes;
using Grpc.Core;
using QuariZo.Protos;
using QuariZo.src;
using QuariZo.src.Utils;
using QuariZo.Validators;

namespace QuariZo.Services;

/// <summary>
/// The gRPC face of the WireGuardBridge: one call per bridge operation. A request that fails its
/// validator is answered with Success=false and the validator's messages.
/// </summary>
public class WireGuardService : WireGuard.WireGuardBase
{
    private static readonly WireGuardConfigurationValidator configurationValidator = new();
    private static readonly UpdateConfigPrivateKeyRequestValidator privateKeyValidator = new();
    private static readonly OptionalConfigurationInnerValidator optionalValidator = new();

    private readonly WireGuardBridge bridge;

    public WireGuardService(WireGuardBridge bridge)
    {
        this.bridge = bridge;
    }

    public override async Task<OperationResult> SetConfiguration(WireGuardConfiguration request, ServerCallContext context)
    {
        if (Invalid(configurationValidator, request) is { } invalid) return invalid;

        // The endpoint goes on as address:port when its host resolves; otherwise the hostname stays.
        var parts = request.Endpoint.Split(':');
        if (!IPAddress.TryParse(parts[0], out _))
        {
            var address = await WireGuardHelper.resolveDNS(parts[0], request.Dns.ToList());
            if (address != null)
            {
                request.Endpoint = new IPEndPoint(IPAddress.Parse(address), int.Parse(parts[1])).ToString();
            }
        }
        return Result(await bridge.SetConfiguration(request));
    }

    public override Task<GetWireGuardConfigurationResponse> GetConfiguration(Empty request, ServerCallContext context)
    {
        var configuration = bridge.GetConfiguration()
            ?? throw new RpcException(new Status(StatusCode.NotFound, "No configuration"));
        return Task.FromResult(configuration);
    }

    public override async Task<OperationResult> UpdateConfigPrivateKey(UpdateConfigPrivateKeyRequest request, ServerCallContext context)
    {
        if (Invalid(privateKeyValidator, request) is { } invalid) return invalid;
        return Result(await bridge.UpdateConfigurationKeyIP(request));
    }

    public override async Task<OperationResult> SetOptionalConfiguration(OptionalConfiguration request, ServerCallContext context)
    {
        if (Invalid(optionalValidator, request) is { } invalid) return invalid;
        return Result(await bridge.SetOptionalConfiguration(request));
    }

    public override async Task<BoolValue> RemoveConfiguration(Empty request, ServerCallContext context) =>
        new BoolValue { Value = await bridge.RemoveConfig() };

    public override async Task<BoolValue> ToggleConnection(BoolValue request, ServerCallContext context) =>
        new BoolValue { Value = await bridge.ToggleConnection(request.Value) };

    public override Task<BoolValue> GetConnectionStatus(Empty request, ServerCallContext context) =>
        Task.FromResult(new BoolValue { Value = bridge.GetConnected() });

    /// <summary>
    /// The current state, then each change of it, until the caller cancels.
    /// </summary>
    public override async Task WatchConnection(Empty request, IServerStreamWriter<BoolValue> responseStream, ServerCallContext context)
    {
        var changes = Channel.CreateUnbounded<bool>();
        Action<bool> onChanged = connected => changes.Writer.TryWrite(connected);
        bridge.ConnectionChanged += onChanged;
        try
        {
            await responseStream.WriteAsync(new BoolValue { Value = bridge.GetConnected() });
            await foreach (var connected in changes.Reader.ReadAllAsync(context.CancellationToken))
            {
                await responseStream.WriteAsync(new BoolValue { Value = connected });
            }
        }
        catch (OperationCanceledException) { }
        finally
        {
            bridge.ConnectionChanged -= onChanged;
        }
    }

    public override Task<BoolValue> GetKillSwitchStatus(Empty request, ServerCallContext context) =>
        Task.FromResult(new BoolValue { Value = bridge.GetKillSwitchStatus() });

    public override async Task<BoolValue> ToggleKillSwitch(BoolValue request, ServerCallContext context) =>
        new BoolValue { Value = await bridge.ToggleKillSwitchAsync(request.Value) };

    public override async Task<BoolValue> SetAutoConnectOnRestart(BoolValue request, ServerCallContext context) =>
        new BoolValue { Value = await bridge.SetAutoConnectOnRestart(request.Value) };

    public override async Task<InitialState> GetInitialState(Empty request, ServerCallContext context)
    {
        var (killSwitch, autoConnect) = await bridge.GetInitialState();
        return new InitialState { KillSwitch = killSwitch, AutoConnect = autoConnect };
    }

    public override Task<TunnelStats> GetTunnelStats(Empty request, ServerCallContext context)
    {
        var stats = bridge.GetTunnelStats();
        return Task.FromResult(new TunnelStats
        {
            Connected = stats.Connected,
            LastHandshakeAgeSeconds = stats.LastHandshakeAgeSeconds,
            HasHandshake = stats.HasHandshake,
            RxBytes = stats.RxBytes,
            TxBytes = stats.TxBytes,
            Endpoint = stats.Endpoint ?? "",
            PeerPublicKey = stats.PeerPublicKey ?? "",
        });
    }

    private static OperationResult? Invalid<T>(IValidator<T> validator, T request)
    {
        var validation = validator.Validate(request);
        return validation.IsValid
            ? null
            : new OperationResult { Success = false, Message = string.Join("; ", validation.Errors.Select(e => e.ErrorMessage)) };
    }

    private static OperationResult Result(Tuple<bool, string> result) =>
        new OperationResult { Success = result.Item1, Message = result.Item2 };
}
