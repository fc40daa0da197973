/*
 * Runs the process as a Windows service that hosts a single NetworkConfigService instance.
 */
using System.ServiceProcess;

namespace NetworkConfigSrv
{
    static class Program
    {
        static void Main()
        {
            ServiceBase[] servicesToRun = new ServiceBase[] { new NetworkConfigService() };
            // Blocks until the service stops.
            ServiceBase.Run(servicesToRun);
        }
    }
}
