// Stand-in for the Windows service manager, as far as System.ServiceProcess.ServiceController is
// used. The service "WireGuardTunnel$<tunnel name>" is the tunnel process of the tunnel stand-in
// (Tunnel.cs): Running while that process lives. A service that does not exist throws
// InvalidOperationException, as the real one does.
namespace System.ServiceProcess
{
    public enum ServiceControllerStatus
    {
        Stopped = 1,
        Running = 4,
    }

    public class ServiceController : IDisposable
    {
        private const string TunnelServicePrefix = "WireGuardTunnel$";
        private readonly string serviceName;

        public ServiceController(string name)
        {
            serviceName = name;
        }

        public ServiceControllerStatus Status
        {
            get
            {
                var state = serviceName.StartsWith(TunnelServicePrefix)
                    ? Tunnel.Service.ReadState(serviceName.Substring(TunnelServicePrefix.Length))
                    : null;
                if (state == null)
                {
                    throw new InvalidOperationException($"Service {serviceName} was not found on computer '.'.");
                }
                return Tunnel.Service.IsAlive(state.Pid) ? ServiceControllerStatus.Running : ServiceControllerStatus.Stopped;
            }
        }

        public void Dispose() { }
    }
}
