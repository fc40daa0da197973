/*
 * Runs DeleteAsset.exe against a media store folder made for each test, which the AppServerClient
 * stub reaches through MEDIA_STORE, and checks the exit code, the output, which asset folders
 * remain and whether the caller's named semaphore was posted. An asset is a folder V/name holding
 * one file, so the UML V:name maps to it in the store. The caller's signal is a POSIX named
 * semaphore created through libc before each run and unlinked after it.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Runtime.InteropServices;
using Xunit;

namespace Tests
{
    public class DeleteAssetTests
    {
        static readonly string exe = Programs.Exe("DeleteAsset", "DeleteAsset.exe");
        readonly string store = Programs.NewFolder();

        [StructLayout(LayoutKind.Sequential)]
        struct Timespec { public long Seconds; public long Nanoseconds; }

        [DllImport("libc", SetLastError = true)]
        static extern IntPtr sem_open(string name, int flags, uint mode, uint value);
        [DllImport("libc", SetLastError = true)]
        static extern int sem_timedwait(IntPtr sem, ref Timespec deadline);
        [DllImport("libc")]
        static extern int sem_unlink(string name);

        int Run(string args, out string output)
        {
            return Programs.Run(exe, args, store, i => i.EnvironmentVariables["MEDIA_STORE"] = store, out output);
        }

        /// <summary>
        /// Runs with "/signal NAME" before args, NAME a new semaphore; tells whether the run posted
        /// it.
        /// </summary>
        int RunSignalling(string args, Action<ProcessStartInfo> setup, out string output, out bool signalled)
        {
            // Eight hex digits of a new GUID keep the name apart from other runs, since named
            // semaphores share one system-wide namespace.
            string name = "evt" + Guid.NewGuid().ToString("N").Substring(0, 8);
            // The count starts at 0, so the wait below succeeds only after the run posts it; octal
            // 600 gives the owner read and write.
            IntPtr sem = sem_open("/" + name, 0x40 /* O_CREAT */, Convert.ToUInt32("600", 8), 0);
            Assert.NotEqual(IntPtr.Zero, sem);
            try
            {
                int code = Programs.Run(exe, "/signal " + name + " " + args, store, setup, out output);
                // The deadline is absolute, in seconds since the epoch, so a run that never posted
                // makes sem_timedwait return -1 after about five seconds.
                var deadline = new Timespec { Seconds = DateTimeOffset.UtcNow.ToUnixTimeSeconds() + 5 };
                signalled = sem_timedwait(sem, ref deadline) == 0;
                return code;
            }
            finally
            {
                // Unlinking in finally frees the name even when the run or an assertion throws.
                sem_unlink("/" + name);
            }
        }

        string Asset(string name)
        {
            string path = Path.Combine(store, "V", name);
            Directory.CreateDirectory(path);
            File.WriteAllText(Path.Combine(path, "essence"), "media");
            return path;
        }

        [Fact]
        public void DeletesTheAssetThenSignalsTheWaitingCaller()
        {
            string clip = Asset("clip1"), other = Asset("clip2");
            string output;
            bool signalled;
            // This setup replaces the one Run gives, so it has to set MEDIA_STORE itself.
            Assert.Equal(0, RunSignalling("/uml V:clip1", i => i.EnvironmentVariables["MEDIA_STORE"] = store, out output, out signalled));
            Assert.True(signalled);
            Assert.False(Directory.Exists(clip));
            Assert.True(Directory.Exists(other));

            // A run without /signal deletes the asset as well.
            Assert.Equal(0, Run("/uml V:clip2", out output));
            Assert.False(Directory.Exists(other));
        }

        [Fact]
        public void AnAbsentAssetIsOnlyLoggedAndTheCallerSignalled()
        {
            string clip = Asset("clip1");
            string output;
            bool signalled;
            Assert.Equal(0, RunSignalling("/uml V:clip9", i => i.EnvironmentVariables["MEDIA_STORE"] = store, out output, out signalled));
            Assert.True(signalled);
            Assert.Contains("edl/cmf//localhost/V:clip9 does not exist", output);
            Assert.True(Directory.Exists(clip));
        }

        /// <summary>
        /// Both a help request and a signal without /uml must print the usage and fail.
        /// </summary>
        [Theory]
        [InlineData("/?")]
        [InlineData("/signal evtNone")]
        public void UsageIsPrintedAndTheRunFails(string args)
        {
            string output;
            Assert.NotEqual(0, Run(args, out output));
            Assert.Contains("Example usage: DeleteAsset.exe /signal <signal name> /uml <asset UML>", output);
        }

        [Fact]
        public void AUmlWithoutAVolumeFailsAndSignalsTheCaller()
        {
            string output;
            bool signalled;
            Assert.NotEqual(0, RunSignalling("/uml clip1", null, out output, out signalled));
            Assert.True(signalled);
            Assert.Contains("Unable to parse the supplied UML; missing volume string", output);
        }

        [Fact]
        public void AStoreOutOfReachTimesOutAndSignalsTheCaller()
        {
            string output;
            bool signalled;
            // Without MEDIA_STORE the stub's CreateAppServer throws RemotingTimeoutException,
            // which the run must report as a timeout while still posting the signal.
            int code = RunSignalling("/uml V:clip1", i => i.EnvironmentVariables.Remove("MEDIA_STORE"), out output, out signalled);
            Assert.NotEqual(0, code);
            Assert.True(signalled);
            Assert.Contains("Timed out when trying to connect to server", output);
        }
    }
}
