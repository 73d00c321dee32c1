using System;
using System.Diagnostics.CodeAnalysis;
using System.IO.Pipes;
using System.Runtime.InteropServices;
using System.Runtime.Versioning;
using Microsoft.AspNetCore.Connections;
using Microsoft.AspNetCore.Connections.Features;
using Microsoft.Extensions.Logging;
using Microsoft.Win32.SafeHandles;

namespace QuariZo.src.Utils;

/// <summary>
/// Verifies the Authenticode signer of a named pipe CLIENT before allowing it to
/// talk to the service. Plugged into Kestrel via ConnectionBuilder.UseClientSignatureGate.
/// </summary>
[SupportedOSPlatform("windows")]
public static class PipeConnectionAuthenticator
{
    /// <summary>
    /// Returns the process id of the client connected to a pipe server handle.
    /// </summary>
    [DllImport("kernel32.dll", SetLastError = true)]
    private static extern bool GetNamedPipeClientProcessId(IntPtr pipe, out uint clientProcessId);

    /// <summary>
    /// Installs a connection-middleware that checks the caller's signature for
    /// every Kestrel named-pipe connection.
    /// </summary>
    public static IConnectionBuilder UseClientSignatureGate(this IConnectionBuilder builder, ILoggerFactory loggerFactory)
    {
        var logger = loggerFactory.CreateLogger("PipeConnectionAuthenticator");

        return builder.Use(next => async context =>
        {
            var namedPipeFeature = context.Features.Get<IConnectionNamedPipeFeature>();
            if (namedPipeFeature == null)
            {
                // Not a named-pipe connection; pass it through.
                await next(context);
                return;
            }

            // Resolve the client process from the pipe.
            uint clientPid = 0;
            try
            {
                var pipe = namedPipeFeature.NamedPipe;
                // The raw handle is used only for this synchronous call, while the pipe is still
                // held by the connection.
                if (!GetNamedPipeClientProcessId(pipe.SafePipeHandle.DangerousGetHandle(), out clientPid))
                {
                    int err = Marshal.GetLastWin32Error();
                    logger.LogWarning("Pipe gate: GetNamedPipeClientProcessId failed (err={Err}); aborting", err);
                    // Abort comes before return and next is never called, so a rejected client
                    // gets no gRPC traffic processed.
                    context.Abort();
                    return;
                }
            }
            catch (Exception ex)
            {
                logger.LogWarning("Pipe gate: could not read client PID: {Msg}; aborting", ex.Message);
                context.Abort();
                return;
            }

            // Verify also rejects when it throws internally, so every outcome other than Allowed
            // here closes the connection.
            var (result, reason) = ClientAuthenticator.Verify(clientPid);
            if (result != ClientAuthenticator.AuthResult.Allowed)
            {
                logger.LogWarning("Pipe gate: REJECTED client pid={Pid}: {Reason}", clientPid, reason);
                context.Abort();
                return;
            }

            logger.LogInformation("Pipe gate: allowed client pid={Pid} ({Reason})", clientPid, reason);
            await next(context);
        });
    }
}
