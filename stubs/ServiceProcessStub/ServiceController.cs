// Stand-in for the Windows service manager's ServiceController, whose members throw under Mono.
// Every named service runs until Stop is called on it in this process; a later Refresh then
// finds it stopped.
using System.Collections.Generic;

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

        public string ServiceName
        {
            get { return serviceName; }
            set { serviceName = value; Refresh(); }
        }

        public ServiceControllerStatus Status { get; private set; }

        public void Stop()
        {
            lock (stopped) stopped.Add(serviceName);
            Status = ServiceControllerStatus.StopPending;
        }

        public void Refresh()
        {
            lock (stopped) Status = stopped.Contains(serviceName) ? ServiceControllerStatus.Stopped : ServiceControllerStatus.Running;
        }
    }
}
