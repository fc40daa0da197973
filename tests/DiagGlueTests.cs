/*
 * Drives DiagGlue directly with the calls the START button makes, then reads the result it keeps
 * for each part: 0 for the carrier tests, 1 to 4 for the channels and 99 for the whole run.
 * StartRun clears old workers, loads, and starts channel 1's CreateIPM on a pool thread, because
 * that call does not return while its channel is held. It hands back that task so a test can tell
 * when the call returns. Each test first sets the device through DiagRun's environment variables
 * and ends with KillThreads, so no worker carries over into the next test.
 */
using System;
using System.Runtime.InteropServices;
using System.Threading.Tasks;
using Xunit;

namespace Tests
{
    [Collection("diag")]
    public class DiagGlueTests
    {
        /// <summary>
        /// Values SemGetResults reports: Fail and Pass are final, Run while a part is under test
        /// and Load before it starts. A wait for "below Run" therefore means "ended".
        /// </summary>
        const int Fail = 0, Pass = 1, Run = 2, Load = 3;
        /// <summary>
        /// xUnit builds the class anew for each fact, so each test gets its own DiagGlue.
        /// </summary>
        readonly DiagGlue glue = new DiagGlue();

        /// <summary>
        /// The calls that START makes, channel 1's worker included.
        /// </summary>
        Task<int> StartRun()
        {
            // Kills any worker left from an earlier run first, so the setup below starts with no
            // threads running.
            glue.KillThreads();
            glue.SetupFRUS();
            glue.InitThreads();
            // Sets the whole run (99) to Load before anything runs; the first test waits for it to
            // leave that value.
            glue.SemSetResults(99, Load);
            // DiagRun.Device sets rtsError to "0" by default, which LoadRTSDiags reports as 0;
            // other values are load errors.
            Assert.Equal(0, glue.LoadRTSDiags(0));
            // CreateIPM does not return while its channel runs, so it goes on a pool thread.
            Task<int> channel1 = Task.Run(() => glue.CreateIPM(1));
            glue.GetTestOptions();
            glue.StartCarrierDiags();
            return channel1;
        }

        /// <summary>
        /// The window keeps a channel present while its CreateIPM has not returned.
        /// </summary>
        [Fact]
        public async Task ARunWhoseTestsAllPassEndsInPassAndHoldsItsChannelUntilKilled()
        {
            DiagRun.Device(channels: "1");
            Task<int> channel1 = StartRun();
            DiagRun.WaitFor(() => glue.SemGetResults(99) != Load);
            Assert.Equal(new[] { Pass, Pass, Pass }, new[] { glue.SemGetResults(0), glue.SemGetResults(1), glue.SemGetResults(99) });
            // Half a second after the run has ended, channel 1's CreateIPM still has not returned:
            // the channel is held.
            Assert.NotSame(channel1, await Task.WhenAny(channel1, Task.Delay(500)));
            glue.KillThreads();
            // Once killed, it returns within two seconds. It returns 0 after a finished run, where
            // a run killed midway gives -1.
            Assert.Same(channel1, await Task.WhenAny(channel1, Task.Delay(2000)));
            Assert.Equal(0, await channel1);
        }

        [Fact]
        public void AFailingTestFailsItsPartAndTheRun()
        {
            DiagRun.Device(channels: "1", fail: "PCI Bus");
            StartRun();
            // Waits for the carrier and channel 1 both to drop below Run, to Fail or Pass.
            DiagRun.WaitFor(() => glue.SemGetResults(0) < Run && glue.SemGetResults(1) < Run);
            // The failing carrier test fails part 0 and the run (99), but channel 1 still passes.
            Assert.Equal(new[] { Fail, Pass, Fail }, new[] { glue.SemGetResults(0), glue.SemGetResults(1), glue.SemGetResults(99) });
            Assert.Contains("PCI Bus................. FAILED", DiagRun.Log("carrier.log"));
            glue.KillThreads();
        }

        [Fact]
        public void AnUnfittedChannelStaysOutOfRun()
        {
            DiagRun.Device(channels: "1");
            StartRun();
            // Channel 2 is not in DIAG_CHANNELS, so CreateIPM refuses it at once with -1 instead
            // of blocking.
            Assert.Equal(-1, glue.CreateIPM(2));
            Assert.False(glue.FRUListActv(3));
            // The run leaves channel 2's result at Load.
            Assert.Equal(Load, glue.SemGetResults(2));
            glue.KillThreads();
        }

        [Fact]
        public async Task TheKillFlagEndsTheRun()
        {
            DiagRun.Device(channels: "1");
            Task<int> channel1 = StartRun();
            // Kills the run while channel 1 is still at Run.
            DiagRun.WaitFor(() => glue.SemGetResults(1) == Run);
            glue.KillThreads();
            Assert.Same(channel1, await Task.WhenAny(channel1, Task.Delay(2000)));
            // A run killed midway makes CreateIPM return -1.
            Assert.Equal(-1, await channel1);
        }

        [Fact]
        public unsafe void TheTestListsReadAsTheWindowReadsThem()
        {
            // Positions are 1-based: the four carrier tests are at 1 to 4, and "end" follows them
            // at 5.
            Assert.Equal("RTS Memory", glue.GetTestListItem(1));
            Assert.Equal("Audio Crosspoint", glue.GetTestListItem(4));
            Assert.Equal("end", glue.GetTestListItem(5));

            Assert.False(glue.gTestlistdone);
            // GetTestOptions builds the channel test list and sets gTestlistdone.
            glue.GetTestOptions();
            Assert.True(glue.gTestlistdone);
            Assert.Equal(5, glue.GetListSize());
            // GetTestList gives a pointer to an ANSI string, which is read back through Marshal.
            Assert.Equal("Video Loopback", Marshal.PtrToStringAnsi(new IntPtr(glue.GetTestList(1))));
            Assert.Equal("Timecode", Marshal.PtrToStringAnsi(new IntPtr(glue.GetTestList(4))));
            glue.ReleaseResources();
        }
    }
}
