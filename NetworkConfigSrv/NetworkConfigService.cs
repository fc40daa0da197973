using System;
using System.Configuration;
using System.Diagnostics;
using System.ServiceModel.Web;
using System.ServiceProcess;

namespace NetworkConfigSrv
{
    /// <summary>
    /// Hosts K2ConfigService as a REST service at the baseAddress that App.config gives.
    /// </summary>
    public class NetworkConfigService : ServiceBase
    {
        WebServiceHost host;

        public NetworkConfigService()
        {
            ServiceName = "NetworkConfigSrv";
        }

        protected override void OnStart(string[] args)
        {
            // The service's parts log to this source only when it exists.
            if (!EventLog.SourceExists("NetworkConfigSource"))
            {
                EventLog.CreateEventSource("NetworkConfigSource", "NetworkConfigLog");
            }
            host = new WebServiceHost(typeof(K2ConfigWCFService.K2ConfigService), new Uri(ConfigurationManager.AppSettings["baseAddress"]));
            host.Open();
        }

        protected override void OnStop()
        {
            host.Close();
        }
    }
}
