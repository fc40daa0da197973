/*
 * Tests the network configuration service over HTTP against a process started by mono-service,
 * plus one check of SetHostTable inside this process. RunningService starts the executable with
 * its own folder, lock file, event log and WMI repository, then waits until GetMessage answers.
 * When disposed, it kills the process whose id is in the lock file. The "service" collection runs
 * the fixture-backed class and the stop test one after another, because both reach the service at
 * the same base address from the executable's config. Answers are parsed as XML whatever the
 * request's content type.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Threading;
using System.Xml.Linq;
using Xunit;

namespace Tests
{
    /// <summary>
    /// NetworkConfigSrv.exe started with mono-service, as the README starts it, in a run folder of
    /// its own; the hosts file is the file of that Windows name in the run folder.
    /// </summary>
    public sealed class RunningService : IDisposable
    {
        /// <summary>
        /// The executable built for the current configuration; its .config file also supplies the
        /// base address.
        /// </summary>
        static readonly string exe = Programs.Exe("NetworkConfigSrv", "NetworkConfigSrv.exe");
        /// <summary>
        /// Value of the add element keyed "baseAddress". Single throws unless there is exactly one
        /// such element.
        /// </summary>
        public static readonly string BaseAddress = (string)XDocument.Load(exe + ".config").Descendants("add")
            .Single(a => (string)a.Attribute("key") == "baseAddress").Attribute("value");
        public readonly string Folder = Programs.NewFolder();
        string LockFile { get { return Path.Combine(Folder, "service.lock"); } }
        /// <summary>
        /// On Linux "C:\..." is not rooted and backslashes are ordinary characters. Path.Combine
        /// therefore gives one file inside Folder whose name is the whole Windows path, and the
        /// service, run with Folder as its directory, treats that file as its hosts file.
        /// </summary>
        public string HostsFile { get { return Path.Combine(Folder, @"C:\Windows\System32\drivers\etc\hosts"); } }

        public RunningService()
        {
            // mono-service forks the service off and returns; the service keeps no pipe of ours.
            var info = new ProcessStartInfo("mono-service", "-d:" + Folder + " -l:" + LockFile + " \"" + exe + "\"") { UseShellExecute = false };
            // Each instance keeps its event log in its own folder.
            info.EnvironmentVariables["MONO_EVENTLOG_TYPE"] = "local:" + Path.Combine(Folder, "eventlog");
            info.EnvironmentVariables["WMI_REPOSITORY"] = Path.Combine(Programs.Root, "stubs", "WmiStub", "repository.xml");
            // The exit of mono-service only means the daemon has forked. The loop then polls
            // GetMessage up to 100 times at 200 ms, about 20 seconds.
            Process.Start(info).WaitForExit();
            for (int i = 0; i < 100 && !Answers(); i++) Thread.Sleep(200);
        }

        public bool Answers()
        {
            // Any exception, a refused connection or an answer that is not XML, counts as not
            // answering.
            try { Get("GetMessage"); return true; }
            catch (Exception) { return false; }
        }

        public XElement Get(string operation)
        {
            // A GET on the base address followed by the operation name, with the answer parsed as
            // one XML element.
            using (var client = new WebClient())
                return XElement.Parse(client.DownloadString(BaseAddress + operation));
        }

        public XElement Post(string operation, string contentType, string body)
        {
            using (var client = new WebClient())
            {
                // The content type tells the service how to read the body: JSON for strings and
                // arrays, XML for SetDeviceInfo.
                client.Headers[HttpRequestHeader.ContentType] = contentType;
                return XElement.Parse(client.UploadString(BaseAddress + operation, body));
            }
        }

        public void Stop()
        {
            // Without the lock file there is no process id to stop, so nothing is done.
            if (!File.Exists(LockFile)) return;
            var process = Process.GetProcessById(int.Parse(File.ReadAllText(LockFile).Trim()));
            // Sends kill's default signal, then waits up to 20 seconds for the service process to
            // end.
            Process.Start("kill", process.Id.ToString()).WaitForExit();
            process.WaitForExit(20000);
        }

        public void Dispose() { Stop(); }
    }

    /// <summary>
    /// Only the name matters: classes tagged "service" run one after another, never in parallel.
    /// </summary>
    [CollectionDefinition("service")]
    public class ServiceCollection { }

    [Collection("service")]
    public class NetworkConfigServiceTests : IClassFixture<RunningService>
    {
        readonly RunningService service;

        public NetworkConfigServiceTests(RunningService service) { this.service = service; }

        static XElement Adapter(XElement info, int index)
        {
            // Gives null for an index that is absent, which lets the listing test check the
            // adapters it leaves out.
            return info.Elements("AdapterInfo").SingleOrDefault(a => (int)a.Attribute("interfaceIndex") == index);
        }

        [Fact]
        public void GetMessageNamesTheMachine()
        {
            Assert.Equal("Hello! This is " + Environment.MachineName, service.Get("GetMessage").Value);
        }

        [Fact]
        public void GetDeviceInfoListsTheIpEnabledAdaptersButLoopback()
        {
            XElement info = service.Get("GetDeviceInfo");
            // Attributes in document order: index, enabled, name, speed, address, mask, gateway
            // and MAC.
            XElement eth1 = Adapter(info, 11);
            Assert.Equal(new[] { "11", "true", "eth1", "1000000000", "192.0.2.11", "255.255.255.0", "192.0.2.1", "00:80:C8:00:00:11" },
                eth1.Attributes().Select(a => a.Value));
            Assert.NotNull(Adapter(info, 12));
            // Neither 1, the loopback, nor 13 is listed.
            Assert.Null(Adapter(info, 1));
            Assert.Null(Adapter(info, 13));
        }

        [Fact]
        public void GetHostTableReadsTheHostsFile()
        {
            File.WriteAllLines(service.HostsFile, new[] { "127.0.0.1 localhost", "192.0.2.50 studio1 studio1_he0" });
            Assert.Equal(new[] { "127.0.0.1 localhost", "192.0.2.50 studio1 studio1_he0" }, service.Get("GetHostTable").Elements().Select(e => e.Value));
            File.Delete(service.HostsFile);
            // With the file gone, the operation still answers, with one error entry in place of
            // the lines.
            Assert.Equal(new[] { "An exception occurred when trying to access the host table" }, service.Get("GetHostTable").Elements().Select(e => e.Value));
        }

        [Fact]
        public void SetHostTableMergesTheEntriesIntoTheHostsFile()
        {
            // The file has a comment, studio1 twice (once in capitals), a blank line and a studio3
            // entry that is not in the request.
            File.WriteAllLines(service.HostsFile, new[] { "# studio hosts", "192.0.2.50 studio1 studio1_he0", "192.0.2.51 STUDIO1 again", "", "192.0.2.52 studio3 studio3_he0" });
            // The entry for this machine's own host name does not reach the file, as the expected
            // lines show.
            string own = Dns.GetHostName();
            string entries = "[\"192.0.2.60 studio1 studio1_he0\", \"192.0.2.70 studio2 studio2_he0\", \"192.0.2.80 studio4\", \"192.0.2.90 " + own + " " + own + "_he0\"]";
            Assert.Equal("true", service.Post("SetHostTable", "application/json", entries).Value);
            // Worked through: the comment stays, studio1's first line takes the new address and
            // its capitalised repeat is dropped. The blank line and studio3 stay, studio2 and
            // studio4 are appended, and the file ends with an empty line.
            Assert.Equal(new[] { "# studio hosts", "192.0.2.60 studio1 studio1_he0", "", "192.0.2.52 studio3 studio3_he0", "192.0.2.70 studio2 studio2_he0", "192.0.2.80 studio4", "" },
                File.ReadAllLines(service.HostsFile));
        }

        [Fact]
        public void GetInterfaceIPGivesTheFirstConnectedAdapterThatMatches()
        {
            // Matching ignores case, so "^ETH" finds eth1 and its address comes back as a URL.
            // "eth3" finds no connected adapter and gives the loopback address.
            Assert.Equal("http://192.0.2.11/", service.Post("GetInterfaceIP", "application/json", "\"^ETH\"").Value);
            Assert.Equal("http://127.0.0.1/", service.Post("GetInterfaceIP", "application/json", "\"eth3\"").Value);
        }

        [Fact]
        public void SetDeviceInfoRenamesAndReaddressesEachAdapter()
        {
            // Adapter 12 asks for "ETH1", which clashes with eth1 regardless of case, so it is
            // named "ETH2".
            string doc = "<DeviceInfo><AdapterInfo interfaceIndex=\"12\" name=\"ETH1\" ipAddress=\"198.51.100.20\" subnetMask=\"255.255.0.0\" gateway=\"198.51.100.1\" /></DeviceInfo>";
            Assert.Equal("0", service.Post("SetDeviceInfo", "application/xml", doc).Value);
            XElement media = null;
            // Polls up to 50 times at 100 ms each until adapter 12's gateway reads the new value.
            for (int i = 0; i < 50 && (media == null || (string)media.Attribute("gateway") != "198.51.100.1"); i++, Thread.Sleep(100))
                media = Adapter(service.Get("GetDeviceInfo"), 12);
            Assert.Equal(new[] { "ETH2", "198.51.100.20", "255.255.0.0", "198.51.100.1" },
                new[] { "name", "ipAddress", "subnetMask", "gateway" }.Select(a => (string)media.Attribute(a)));
        }
    }

    [Collection("service")]
    public class NetworkConfigServiceStopTests
    {
        [Fact]
        public void StoppingTheServiceClosesTheHost()
        {
            // Uses its own instance. The shared collection keeps it from overlapping with the
            // fixture's service at the same address.
            using (var service = new RunningService())
            {
                Assert.True(service.Answers());
                service.Stop();
                // After Stop, GetMessage no longer answers.
                Assert.False(service.Answers());
            }
        }
    }

    /// <summary>
    /// SetHostTable in process, where the hosts file is a file of that Windows name in DiagRun's
    /// folder.
    /// </summary>
    [Collection("diag")]
    public class HostTableTests
    {
        [Fact]
        public void AHostsFileThatCannotBeReadIsLeftAsItIs()
        {
            // A relative name, resolved against the current directory that DiagRun sets, so it is
            // one file named by the whole Windows path.
            const string hosts = @"C:\Windows\System32\drivers\etc\hosts";
            File.WriteAllLines(hosts, new[] { "192.0.2.50 studio1" });
            // Held open without sharing reads, so only reading it fails.
            using (new FileStream(hosts, FileMode.Open, FileAccess.Read, FileShare.Write))
                Assert.False(new K2ConfigWCFService.K2ConfigService().SetHostTable(new[] { "192.0.2.70 studio2" }));
            // SetHostTable returns false and the file keeps its one line.
            Assert.Equal(new[] { "192.0.2.50 studio1" }, File.ReadAllLines(hosts));
        }
    }
}
