// Stand-in for the video server's hardware that the diagnostics exercise: the RTS, the carrier
// board, four codec channels and their FPGAs, and the platform number. Its settings are read
// from the environment each time they are asked for:
//   DIAG_PLATFORM    platform number: 0, or 101 for the second title (default 0)
//   DIAG_CHANNELS    the fitted codec channels, such as 1,2,3,4 (default)
//   DIAG_RTS_ERROR   the code that loading the RTS images gives; 0 loads (default)
//   DIAG_BOOT_STOP   CHANNEL:STAGE, a channel that stops booting at that stage, such as 2:3
//   DIAG_FAIL        the names of the tests that fail, separated by commas
//   DIAG_ALT_FPGA    the alternate FPGA images that are loaded: media, codec or media,codec
//   DIAG_PROMPT      the name of a test that needs the operator
using System;
using System.Linq;
using System.Threading;

namespace DiagHardware
{
    public static class Device
    {
        /// <summary>
        /// How long one test, or one boot stage, keeps the hardware busy.
        /// </summary>
        public const int TestMilliseconds = 800, StageMilliseconds = 100;

        static string Setting(string name, string byDefault)
        {
            return Environment.GetEnvironmentVariable(name) ?? byDefault;
        }

        static string[] List(string name, string byDefault)
        {
            return Setting(name, byDefault).Split(',').Select(s => s.Trim()).ToArray();
        }

        public static int PlatformNumber { get { return int.Parse(Setting("DIAG_PLATFORM", "0")); } }

        public static bool ChannelFitted(int channel) { return List("DIAG_CHANNELS", "1,2,3,4").Contains(channel.ToString()); }

        public static bool AltMediaFpga { get { return List("DIAG_ALT_FPGA", "").Contains("media"); } }

        public static bool AltCodecFpga { get { return List("DIAG_ALT_FPGA", "").Contains("codec"); } }

        public static string PromptTest { get { return Setting("DIAG_PROMPT", ""); } }

        /// <summary>
        /// Loads the RTS images and gives 0 or the error code.
        /// </summary>
        public static int LoadRts()
        {
            Thread.Sleep(4 * StageMilliseconds);
            return int.Parse(Setting("DIAG_RTS_ERROR", "0"));
        }

        /// <summary>
        /// Takes a channel through one stage of its boot; false where it stops.
        /// </summary>
        public static bool BootStage(int channel, int stage)
        {
            Thread.Sleep(StageMilliseconds);
            return Setting("DIAG_BOOT_STOP", "") != channel + ":" + stage;
        }

        public static bool RunTest(string test)
        {
            Thread.Sleep(TestMilliseconds);
            return !List("DIAG_FAIL", "").Contains(test);
        }
    }
}
