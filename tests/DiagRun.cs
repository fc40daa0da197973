using System;
using System.IO;
using System.Threading;
using Xunit;

namespace Tests
{
    /// <summary>
    /// The run folder that DiagGlue and the window work in, where c:\profile\diag\... are file
    /// names, and the hardware stand-in's settings. The tests that use them run one at a time.
    /// </summary>
    public sealed class DiagRun
    {
        public readonly string Folder = Programs.NewFolder();

        public DiagRun()
        {
            Environment.CurrentDirectory = Folder;
        }

        public static string LogPath(string name)
        {
            return @"c:\profile\diag\" + name;
        }

        public static string Log(string name)
        {
            return File.Exists(LogPath(name)) ? File.ReadAllText(LogPath(name)) : "";
        }

        /// <summary>
        /// Sets the device: every channel fitted and every test passing unless given otherwise.
        /// </summary>
        public static void Device(string channels = "1,2,3,4", string fail = "", string rtsError = "0", string bootStop = "", string altFpga = "", string platform = "0")
        {
            Environment.SetEnvironmentVariable("DIAG_CHANNELS", channels);
            Environment.SetEnvironmentVariable("DIAG_FAIL", fail);
            Environment.SetEnvironmentVariable("DIAG_RTS_ERROR", rtsError);
            Environment.SetEnvironmentVariable("DIAG_BOOT_STOP", bootStop);
            Environment.SetEnvironmentVariable("DIAG_ALT_FPGA", altFpga);
            Environment.SetEnvironmentVariable("DIAG_PLATFORM", platform);
        }

        public static void WaitFor(Func<bool> condition, int seconds = 30)
        {
            for (var end = DateTime.Now.AddSeconds(seconds); !condition(); Thread.Sleep(100))
                Assert.True(DateTime.Now < end, "timed out");
        }
    }

    [CollectionDefinition("diag")]
    public class DiagCollection : ICollectionFixture<DiagRun> { }
}
