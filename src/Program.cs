using System.Diagnostics;
using System.Runtime.InteropServices;
using System.Security.Cryptography.X509Certificates;
using QuariZo.Services;
using QuariZo.src;
using QuariZo.src.Utils;
using Grpc.AspNetCore.Server;
using Microsoft.AspNetCore.Server.Kestrel.Core;
using Microsoft.Extensions.DependencyInjection;
using System.IO;
using SystemEnv = System.Environment;

class Program
{
    static void Main(string[] args)
    {
        // CLI: disable kill switch (takes precedence over /service)
        if (args.Length >= 1 && (args[0] == "--disable_kill" || args[0] == "/disable_kill"))
        {
            try
            {
                // Hide any console window, if present
                var consoleWindow = NativeConsole.GetConsoleWindow();
                if (consoleWindow != IntPtr.Zero)
                {
                    // Command 0 hides the window.
                    NativeConsole.ShowWindow(consoleWindow, 0);
                }
            }
            catch { }
            try
            {
                // Try a few times to disable the kill switch
                for (var i = 0; i < 3; i++)
                {
                    try
                    {
                        KillSwitch.KillSwitchDisable();
                        // Stops as soon as the status reads nonzero. Otherwise it tries up to
                        // three times, 200 ms apart, about 600 ms at most.
                        if (KillSwitch.KillSwitchStatus() != 0) break;
                    }
                    catch { }
                    Thread.Sleep(200);
                }
            }
            catch { }
            try
            {
                // Also remove the tunnel service if running
                var sCfg = System.IO.Path.Combine(AppContext.BaseDirectory, "GallerelVPN", "GallerelVPN.conf");
                Tunnel.Service.Remove(sCfg, false);
            }
            catch { }
            return; // Exit quickly after cleanup
        }

        // Detect the service start args and forward directly to WireGuardTunnel service
        if (args.Length == 3 && args[0] == "/service")
        {
            try
            {
                RunTunnelService(args);
            }
            catch { }
            return;
        }

        var builder = WebApplication.CreateBuilder(args);

        // File logging to ProgramData
        try
        {
            var pd = Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData);
            var logFile = System.IO.Path.Combine(pd, "GallerelVPN", "service.log");
            builder.Logging.AddProvider(new FileLoggerProvider(logFile));
        }
        catch { }

        // Windows Service hosting — disabled when GALLEREL_DEV=true
        if (!string.Equals(System.Environment.GetEnvironmentVariable("GALLEREL_DEV"), "true", StringComparison.OrdinalIgnoreCase))
        {
            builder.Host.UseWindowsService();
        }

        // Configure client signature authentication for named pipe connections.
        var configuration = builder.Configuration;
        // The configuration value takes precedence over the environment variable.
        var thumbprint = configuration["GALLEREL_CLIENT_CERT_THUMBPRINT"] ?? System.Environment.GetEnvironmentVariable("GALLEREL_CLIENT_CERT_THUMBPRINT");
        var subject = configuration["GALLEREL_CLIENT_CERT_SUBJECT"] ?? System.Environment.GetEnvironmentVariable("GALLEREL_CLIENT_CERT_SUBJECT") ?? "Draberia";
        
        var enforceSignature = true;
        // Enforcement stays on unless the value parses as a boolean. An unparseable or missing
        // value keeps it true.
        if (bool.TryParse(configuration["GALLEREL_ENFORCE_CLIENT_SIGNATURE"] ?? System.Environment.GetEnvironmentVariable("GALLEREL_ENFORCE_CLIENT_SIGNATURE"), out var enforced))
        {
            enforceSignature = enforced;
        }

        ClientAuthenticator.Configure(
            thumbprint,
            subject,
            enforceSignature
        );

        // Secure transport: Named Pipe only
        builder.WebHost.ConfigureKestrel(serverOptions =>
        {
            serverOptions.Limits.MaxConcurrentConnections = 10;
            serverOptions.Limits.MaxConcurrentUpgradedConnections = 10;
            // The 512 KB body limit leaves room above the 256 KB gRPC message limit set below.
            serverOptions.Limits.MaxRequestBodySize = 512 * 1024;
            serverOptions.Limits.Http2.MaxStreamsPerConnection = 20;

            // Outside Windows there are no named pipes: a Unix domain socket in the temp folder.
            if (!OperatingSystem.IsWindows())
            {
                var socketPath = System.IO.Path.Combine(System.IO.Path.GetTempPath(), "GallerelVPN.Service");
                // Removes a leftover socket file from a previous run, since binding fails if the
                // path exists. A missing file is not an error.
                File.Delete(socketPath);
                serverOptions.ListenUnixSocket(socketPath, listenOptions => listenOptions.Protocols = HttpProtocols.Http2);
                return;
            }

            // Named pipe (no TLS).
            serverOptions.ListenNamedPipe("//Local/GallerelVPN/Service", listenOptions =>
            {
                listenOptions.Protocols = Microsoft.AspNetCore.Server.Kestrel.Core.HttpProtocols.Http2;
                
                // SECURITY CHECK: Use client signature authentication for named pipe security
                var loggerFactory = listenOptions.ApplicationServices.GetRequiredService<Microsoft.Extensions.Logging.ILoggerFactory>();
                PipeConnectionAuthenticator.UseClientSignatureGate(listenOptions, loggerFactory);
            });

            // TCP transport disabled (Named Pipe only)
        });

        // Named pipe transport WITHOUT TLS
        if (OperatingSystem.IsWindows())
        builder.WebHost.UseNamedPipes(opts =>
        {
            // SECURITY CHECK: Apply restrictive Windows ACLs
            opts.PipeSecurity = PipeSettings.CreateSystemIOPipeSecurity();

            // Access is then decided by the ACL above rather than by restricting the pipe to the
            // current user.
            opts.CurrentUserOnly = false;
        });

        // Configure gRPC
        builder.Services.AddGrpc(options =>
        {
            options.MaxReceiveMessageSize = 256 * 1024;
            options.MaxSendMessageSize = 256 * 1024;
        });

        // Register the WireGuard bridge as a singleton and trigger eager creation on service startup.
        builder.Services.AddSingleton<WireGuardBridge>();

        var app = builder.Build();

        // Try to wire + start the engine at service startup (non-fatal if it fails now)
        _ = Task.Run(() =>
        {
            try
            {
                // Resolving the singleton forces its construction now. A failure is swallowed, and
                // it is constructed again on first use.
                var __unused = app.Services.GetRequiredService<WireGuardBridge>();
            }
            catch (Exception)
            {
                // startup may fail until client configures the device
            }
        });

        app.MapGrpcService<WireGuardService>();
        app.MapGet("/", () => "This application requires an open port for its operation.\r\nFor enhanced security, all communication is handled using a Named Pipe under the hood.\r\nThis ensures reliable and secure data exchange between system components.\r\n\r\nBest, GallerelVPN");

        app.Run();
    }

    [STAThread]
    internal static void RunTunnelService(string[] args)
    {
        // Start a monitoring thread for caller process exit when ppid is present
        var monitor = new Thread(() =>
        {
            try
            {
                var currentProcess = Process.GetCurrentProcess();
                // args[2] must be an integer process id. A parse failure or an exited process ends
                // the monitor silently.
                var parentProcess = Process.GetProcessById(int.Parse(args[2]));
                // The service is removed only when the parent runs the same executable as this
                // process.
                if (parentProcess.MainModule!.FileName != currentProcess.MainModule!.FileName)
                {
                    return;
                }
                parentProcess.WaitForExit();
                Tunnel.Service.Remove(args[1], false);
            }
            catch { }
        });
        monitor.Start();
        // Blocks until tunnel stops
        Tunnel.Service.Run(args[1]);
        // Runs after Run returns, to stop a monitor that is still waiting on the parent.
        monitor.Interrupt();
    }
}
