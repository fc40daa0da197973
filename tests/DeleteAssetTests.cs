using System;
using System.IO;
using System.Runtime.InteropServices;
using Xunit;

namespace Tests
{
    public class DeleteAssetTests
    {
        static readonly string exe = Programs.Exe("001_DeleteAsset", "DeleteAsset.exe");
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
            string name = "evt" + Guid.NewGuid().ToString("N").Substring(0, 8);
            IntPtr sem = sem_open("/" + name, 0x40 /* O_CREAT */, Convert.ToUInt32("600", 8), 0);
            Assert.NotEqual(IntPtr.Zero, sem);
            try
            {
                string clip = Asset("clip1"), other = Asset("clip2");
                string output;
                Assert.Equal(0, Run("/signal " + name + " /uml V:clip1", out output));
                var deadline = new Timespec { Seconds = DateTimeOffset.UtcNow.ToUnixTimeSeconds() + 5 };
                Assert.Equal(0, sem_timedwait(sem, ref deadline));
                Assert.False(Directory.Exists(clip));
                Assert.True(Directory.Exists(other));

                Assert.Equal(0, Run("/uml V:clip2", out output));
                Assert.False(Directory.Exists(other));
            }
            finally
            {
                sem_unlink("/" + name);
            }
        }

        [Fact]
        public void AnAbsentAssetIsOnlyLogged()
        {
            string clip = Asset("clip1");
            string output;
            Assert.Equal(0, Run("/uml V:clip9", out output));
            Assert.Contains("edl/cmf//localhost/V:clip9 does not exist", output);
            Assert.True(Directory.Exists(clip));
        }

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
        public void AUmlWithoutAVolumeFails()
        {
            string output;
            Assert.NotEqual(0, Run("/uml clip1", out output));
            Assert.Contains("Unable to parse the supplied UML; missing volume string", output);
        }

        [Fact]
        public void AStoreOutOfReachTimesOut()
        {
            string output;
            int code = Programs.Run(exe, "/uml V:clip1", store, i => i.EnvironmentVariables.Remove("MEDIA_STORE"), out output);
            Assert.NotEqual(0, code);
            Assert.Contains("Timed out when trying to connect to server", output);
        }
    }
}
