using System;
using System.Diagnostics;
using System.IO;
using AlviRex;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Tests
{
    // The stand-in installation that the library under test works on: its bin folder is the tests' build.
    static class Installation
    {
        public static readonly String Home = Path.GetFullPath(Path.Combine(Path.GetDirectoryName(new Uri(typeof(ValleliaUpgradeBaseUtil).Assembly.CodeBase).LocalPath), ".."));
        public static readonly String Repository = Path.GetFullPath(Path.Combine(Home, "..", ".."));

        // Lays a fresh installation with stubs/setup. The library's folder is relative to "/" (see the README).
        public static void Setup()
        {
            Directory.SetCurrentDirectory("/");
            Assert.Equal(0, Run("sh", Path.Combine(Repository, "stubs", "setup") + " " + Home).ExitCode);
        }

        public static (int ExitCode, String Output) Run(String command, String arguments)
        {
            using (Process process = Process.Start(new ProcessStartInfo(command, arguments) { UseShellExecute = false, RedirectStandardOutput = true }))
            {
                String output = process.StandardOutput.ReadToEnd();
                process.WaitForExit();
                return (process.ExitCode, output);
            }
        }

        public static String Pack(String name)
        {
            return Path.Combine(Home, "packs", name);
        }

        public static String Read(String path)
        {
            return File.ReadAllText(Path.Combine(Home, path));
        }
    }
}
