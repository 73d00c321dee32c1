using System;
using System.ServiceProcess;
using System.Threading.Tasks;

namespace QuariZo.src.Utils
{
    /// <summary>
    /// Polls the tunnel's Windows service and raises StatusChanged when it starts or stops
    /// running; a missing service counts as not running.
    /// </summary>
    public class ServiceWatcher
    {
        private readonly string serviceName;
        private readonly int intervalMs;
        private bool running;

        public event Action<bool>? StatusChanged;

        public ServiceWatcher(string tunnelName, int intervalMs)
        {
            serviceName = "WireGuardTunnel$" + tunnelName;
            this.intervalMs = intervalMs;
        }

        public void Start()
        {
            _ = Task.Run(async () =>
            {
                while (true)
                {
                    bool now = IsRunning();
                    if (now != running)
                    {
                        running = now;
                        try { StatusChanged?.Invoke(now); } catch { }
                    }
                    await Task.Delay(intervalMs);
                }
            });
        }

        private bool IsRunning()
        {
            try
            {
                using var sc = new ServiceController(serviceName);
                return sc.Status == ServiceControllerStatus.Running;
            }
            catch
            {
                return false;
            }
        }
    }
}
