using System;
using System.Diagnostics;
using System.IO;

namespace Tests
{
    /// <summary>
    /// Starts the built programs under mono, as the README does.
    /// </summary>
    static class Programs
    {
        // tests/bin/CONFIG/net48 -> the repository root and CONFIG
        static readonly DirectoryInfo outDir = new DirectoryInfo(AppDomain.CurrentDomain.BaseDirectory);
        public static readonly string Root = outDir.Parent.Parent.Parent.Parent.FullName;
        static readonly string config = outDir.Parent.Name;

        public static string Exe(string part, string name)
        {
            return Path.Combine(Root, part, "bin", config, "net48", name);
        }

        public static string NewFolder()
        {
            string dir = Path.Combine(Path.GetTempPath(), "diagtools-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(dir);
            return dir;
        }

        /// <summary>
        /// Runs exe under mono in workDir and returns its exit code, standard output and error.
        /// </summary>
        public static int Run(string exe, string args, string workDir, Action<ProcessStartInfo> setup, out string output)
        {
            var info = new ProcessStartInfo("mono", "\"" + exe + "\" " + args)
            {
                WorkingDirectory = workDir,
                UseShellExecute = false,
                RedirectStandardOutput = true,
                RedirectStandardError = true,
            };
            if (setup != null) setup(info);
            using (var p = Process.Start(info))
            {
                var err = p.StandardError.ReadToEndAsync();
                output = p.StandardOutput.ReadToEnd() + err.Result;
                p.WaitForExit();
                return p.ExitCode;
            }
        }
    }
}
