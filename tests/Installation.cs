using System;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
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

        // A copy of a sample pack with one entry written anew, or left out when content is null.
        public static String PackWith(String sample, String entry, String content)
        {
            String path = Pack(Path.GetRandomFileName());
            File.Copy(Pack(sample), path, true);
            using (ZipArchive zip = ZipFile.Open(path, ZipArchiveMode.Update))
            {
                zip.GetEntry(entry)?.Delete();
                if (content != null)
                    using (StreamWriter writer = new StreamWriter(zip.CreateEntry(entry).Open()))
                        writer.Write(content);
            }
            return path;
        }

        public static String Read(String path)
        {
            return File.ReadAllText(Path.Combine(Home, path));
        }

        public static void Write(String path, String content)
        {
            File.WriteAllText(Path.Combine(Home, path), content);
        }
    }
}
