// Stand-in for the Windows service manager's ServiceController, whose members throw under Mono.
// Every named service runs until Stop is called on it in this process; a later Refresh then
// finds it stopped. The comma-separated names in SERVICES_NOT_INSTALLED are not installed, so
// reading their Status throws; those in SERVICES_NOT_STOPPING stay StopPending once stopped.
using System.Collections.Generic;
using System.Linq;

namespace System.ServiceProcess
{
    public enum ServiceControllerStatus
    {
        Stopped = 1,
        StopPending = 3,
        Running = 4,
    }

    public class ServiceController
    {
        static readonly HashSet<string> stopped = new HashSet<string>();
        string serviceName;
        ServiceControllerStatus status;

        public string ServiceName
        {
            get { return serviceName; }
            set { serviceName = value; Refresh(); }
        }

        public ServiceControllerStatus Status
        {
            get
            {
                if (Named("SERVICES_NOT_INSTALLED")) throw new InvalidOperationException("Service " + serviceName + " was not found on this computer.");
                return status;
            }
        }

        public void Stop()
        {
            lock (stopped) stopped.Add(serviceName);
            status = ServiceControllerStatus.StopPending;
        }

        public void Refresh()
        {
            lock (stopped) status = !stopped.Contains(serviceName) ? ServiceControllerStatus.Running
                : Named("SERVICES_NOT_STOPPING") ? ServiceControllerStatus.StopPending : ServiceControllerStatus.Stopped;
        }

        bool Named(string setting)
        {
            return (Environment.GetEnvironmentVariable(setting) ?? "").Split(',').Contains(serviceName);
        }
    }
}
