/*
 * Calls K2ConfigService and NetworkAdapterManager inside this process against the WMI repository
 * file named by WMI_REPOSITORY. Results are read back through GetDeviceInfo, GetAdapterInfo, the
 * event log or WMI itself. InProcessService is built once for the class: it points WMI at the
 * repository, sends Mono's event log to a fresh folder and creates the source the manager logs to.
 * Changes made through the service's SetInterfaceIP or SetDeviceInfo are applied after the call
 * returns, so those tests poll for up to five seconds. The manager's own calls are checked
 * straight away.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Management;
using System.Threading;
using System.Xml.Linq;
using K2ConfigWCFService;
using Xunit;

namespace Tests
{
    /// <summary>
    /// The WMI stand-in's repository and the event source that NetworkConfigService creates on
    /// start, for the calls made in this process.
    /// </summary>
    public sealed class InProcessService
    {
        /// <summary>
        /// The same XML is read by the GetAdapterInfo test to learn which adapters and properties
        /// to expect.
        /// </summary>
        public static readonly string Repository = Path.Combine(Programs.Root, "stubs", "WmiStub", "repository.xml");

        public InProcessService()
        {
            Environment.SetEnvironmentVariable("WMI_REPOSITORY", Repository);
            // "local:" plus a folder keeps the event log as files in that folder. A new folder
            // means LogMessages sees only entries written by this class.
            Environment.SetEnvironmentVariable("MONO_EVENTLOG_TYPE", "local:" + Programs.NewFolder());
            // The source is created once, before any test logs.
            EventLog.CreateEventSource("NetworkConfigSource", "NetworkConfigLog");
        }
    }

    /// <summary>
    /// What Mono's WCF can't carry (SetInterfaceIP's wrapped body) and the library's own calls,
    /// in process.
    /// </summary>
    public class NetworkAdapterManagerTests : IClassFixture<InProcessService>
    {
        /// <summary>
        /// The service call queues its work, while the manager acts at once.
        /// </summary>
        readonly K2ConfigService service = new K2ConfigService();
        readonly NetworkAdapterManager.NetworkAdapterManager manager = new NetworkAdapterManager.NetworkAdapterManager();

        string Attribute(int interfaceIndex, string name)
        {
            // Picks the adapter by interfaceIndex from GetDeviceInfo. Single throws if the index
            // is missing or repeated, so an adapter left out of the listing fails the test.
            return service.GetDeviceInfo().Elements().Where(a => (int)a.Attribute("interfaceIndex") == interfaceIndex).Select(a => (string)a.Attribute(name)).Single();
        }

        static string[] LogMessages()
        {
            // Reads every message in NetworkConfigLog from the folder that MONO_EVENTLOG_TYPE
            // names.
            return new EventLog("NetworkConfigLog").Entries.Cast<EventLogEntry>().Select(e => e.Message).ToArray();
        }

        [Fact]
        public void SetInterfaceIPChangesTheAddressOnceTheQueuedWorkRuns()
        {
            // Returns 0 before the change is applied.
            Assert.Equal(0u, service.SetInterfaceIP(12, "198.51.100.30", "255.255.255.0", "198.51.100.1", false));
            // Polls up to 50 times at 100 ms each until the gateway reads the new value, then
            // checks the address as well.
            for (int i = 0; i < 50 && Attribute(12, "gateway") != "198.51.100.1"; i++) Thread.Sleep(100);
            Assert.Equal("198.51.100.30", Attribute(12, "ipAddress"));
            Assert.Equal("198.51.100.1", Attribute(12, "gateway"));
        }

        [Fact]
        public void SetInterfaceIPChangesOnlyWhatDiffers()
        {
            string address = Attribute(11, "ipAddress"), mask = Attribute(11, "subnetMask");
            // Same address and mask with a new gateway: SetGateways is logged and EnableStatic is
            // not.
            Assert.Equal(0u, manager.SetInterfaceIP(11, address, mask, "192.0.2.254", false));
            Assert.Equal("192.0.2.254", Attribute(11, "gateway"));
            Assert.Contains("SetGateways: 192.0.2.254", LogMessages());
            Assert.DoesNotContain("EnableStatic: " + address + " : " + mask, LogMessages());

            // An empty gateway leaves the adapter's gateway equal to its own address.
            Assert.Equal(0u, manager.SetInterfaceIP(11, address, mask, "", false));
            Assert.Equal(address, Attribute(11, "gateway"));

            // A gateway equal to the address gives uint.MaxValue, and so does index 99.
            Assert.Equal(uint.MaxValue, manager.SetInterfaceIP(11, address, mask, address, false));
            Assert.Equal(uint.MaxValue, manager.SetInterfaceIP(99, address, mask, address, false));
        }

        [Fact]
        public void SetInterfaceNameRenamesAClashingName()
        {
            // Names clash regardless of case. "MEDIA" becomes "MEDIA #1", and asking for "media
            // #1" then keeps the name it already has. Adapter 12 asking for "Media #1" gets "Media
            // #2".
            manager.SetInterfaceName(11, "MEDIA");
            Assert.Equal("MEDIA #1", Attribute(11, "name"));
            manager.SetInterfaceName(11, "media #1");
            Assert.Equal("MEDIA #1", Attribute(11, "name"));
            manager.SetInterfaceName(12, "Media #1");
            Assert.Equal("Media #2", Attribute(12, "name"));
        }

        [Fact]
        public void GetAdapterInfoGivesEveryPropertyOfEveryAdapterWithItsValue()
        {
            // For each Win32_NetworkAdapter instance in the repository, its property names in file
            // order, joined by "|".
            var expected = XDocument.Load(InProcessService.Repository).Root.Elements("instance")
                .Where(e => (string)e.Attribute("class") == "Win32_NetworkAdapter")
                .Select(e => string.Join("|", e.Elements().Select(p => (string)p.Attribute("name"))));
            // GetAdapterInfo separates adapters by three newlines. Within a block, each property
            // is a name line followed by a value line, so even lines are names and odd lines are
            // values.
            string[][] blocks = manager.GetAdapterInfo().Split(new[] { Environment.NewLine + Environment.NewLine + Environment.NewLine }, StringSplitOptions.RemoveEmptyEntries)
                .Select(b => b.Trim().Split(new[] { Environment.NewLine }, StringSplitOptions.None)).ToArray();
            Assert.Equal(expected, blocks.Select(b => string.Join("|", b.Where((line, i) => i % 2 == 0))));
            // Values of the first adapter, in the same order as its properties.
            Assert.Equal(new[] { "1", "Loopback Pseudo-Interface 1", "True", "1073741824", "1" }, blocks[0].Where((line, i) => i % 2 == 1));
        }

        [Fact]
        public void WithoutTheEventSourceTheAdapterIsStillSet()
        {
            // Mono's default log on Linux holds no source.
            string eventLogType = Environment.GetEnvironmentVariable("MONO_EVENTLOG_TYPE");
            // Unsets the folder for the calls below. Each call must still return 0 and make its
            // change.
            Environment.SetEnvironmentVariable("MONO_EVENTLOG_TYPE", null);
            try
            {
                Assert.Equal(0u, manager.SetInterfaceIP(13, "203.0.113.13", "255.255.255.0", "203.0.113.1", false));
                // Asking for a case variant of "Loopback Pseudo-Interface 1" gives "loopback
                // pseudo-interface 2", which is read back from GetAdapterInfo's name and value
                // lines.
                Assert.Equal(0u, manager.SetInterfaceName(13, "loopback pseudo-interface 1"));
                Assert.Contains("NetConnectionID" + Environment.NewLine + "loopback pseudo-interface 2" + Environment.NewLine, manager.GetAdapterInfo());
                Assert.Equal(0u, service.SetDeviceInfo(XElement.Parse("<DeviceInfo><AdapterInfo interfaceIndex='13' name='eth3' ipAddress='203.0.113.23' subnetMask='255.255.255.0' gateway='203.0.113.1' /></DeviceInfo>")));
                string[] set = null;
                // SetDeviceInfo applies its change after returning. The loop reads
                // Win32_NetworkAdapterConfiguration for adapter 13 every 100 ms, for up to five
                // seconds.
                for (int i = 0; i < 50 && (set == null || set[0] != "203.0.113.23"); i++, Thread.Sleep(100))
                {
                    var config = new ManagementClass("Win32_NetworkAdapterConfiguration").GetInstances().Cast<ManagementObject>().Single(o => (uint)o["InterfaceIndex"] == 13);
                    // Each property is a string array, or null while unset; only its first entry
                    // is compared.
                    set = new[] { "IPAddress", "DefaultIPGateway" }.Select(p => config[p] == null ? null : ((string[])config[p])[0]).ToArray();
                }
                Assert.Equal(new[] { "203.0.113.23", "203.0.113.1" }, set);
                Assert.Contains("NetConnectionID" + Environment.NewLine + "eth3" + Environment.NewLine, manager.GetAdapterInfo());
            }
            finally
            {
                // Restores the folder so later tests in the class find their log entries again.
                Environment.SetEnvironmentVariable("MONO_EVENTLOG_TYPE", eventLogType);
            }
        }
    }
}
