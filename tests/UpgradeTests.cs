/*
 * Runs whole upgrades on a fresh installation and checks the exit codes, the files each upgrade
 * leaves and the lines it logs. Each test starts with Installation.Setup, so earlier runs leave
 * nothing behind. The tests run one at a time, since they all share one installation folder.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Threading.Tasks;
using AlviRex;
using Xunit;

namespace Tests
{
    public class UpgradeTests
    {
        // Upgrades the installation with a pack, as the window does; gives the exit code and the logged lines.
        private static async Task<(int ExitCode, String Log)> Upgrade(String pack)
        {
            // Bat mode, as in the window, so nothing is drawn.
            ValleliaUpgradeBaseUtil util = new ValleliaUpgradeBaseUtil(false, true);
            int exitCode = await util.StartExecutingUpgrade(pack);
            // The lines are joined with newlines and end with one, so an assertion can match a
            // whole logged line.
            return (exitCode, String.Join("\n", util.GetRichTextBoxOutput()) + "\n");
        }

        [Fact]
        public async Task UpgradesOnceAndRefusesAPackThatIsNotNewer()
        {
            Installation.Setup();
            var upgrade = await Upgrade(Installation.Pack("upgrade.zip"));
            Assert.Equal(0, upgrade.ExitCode);
            Assert.Contains("VERSION=5.2.0", Installation.Read("conf/product.version"));
            Assert.Equal("0\n", Installation.Read("logs/post_upgrade.log"));
            Assert.Contains("] Upgrade Completed\n", upgrade.Log);

            // The same pack again is refused with exit code 1. Each run adds one line to
            // logs/post_upgrade.log: 0 after the success and 1 after this refusal.
            Assert.Equal(1, (await Upgrade(Installation.Pack("upgrade.zip"))).ExitCode);
            Assert.Equal("0\n1\n", Installation.Read("logs/post_upgrade.log"));
        }

        [Fact]
        public async Task RefusesWhileTheServiceRunsWithoutPreUpgradeScriptAndForAPythonNotAllowed()
        {
            Installation.Setup();
            // While this file exists the upgrade is refused; it is deleted so that the next step
            // gets past that check.
            Installation.Write("ValleliaService.running", "");
            Assert.Equal(1, (await Upgrade(Installation.Pack("upgrade.zip"))).ExitCode);
            Assert.Equal("1\n", Installation.Read("logs/post_upgrade.log"));
            File.Delete(Path.Combine(Installation.Home, "ValleliaService.running"));

            // PackWith with null content leaves the pre-upgrade script out of the pack.
            var upgrade = await Upgrade(Installation.PackWith("upgrade.zip", "scripts/preUpgradeStart.bat", null));
            Assert.Equal(1, upgrade.ExitCode);
            Assert.Contains("] Pre Upgrade Checks Failed\n", upgrade.Log);

            // The installed Python is 3.9.13, which this version file does not list as allowed, so
            // the upgrade is refused and the python folder stays alone with its single file.
            String pythonVersion = "PYTHON_VERSION=3.11.9\nPREVIOUS_PYTHON_VERSIONS_ALLOWED_FOR_UPGRADE=3.10.11\n";
            Assert.Equal(1, (await Upgrade(Installation.PackWith("python-upgrade.zip", "python/python.version", pythonVersion))).ExitCode);
            Assert.Equal(new[] { Path.Combine(Installation.Home, "python") }, Directory.GetDirectories(Installation.Home, "python*"));
            Assert.Single(Directory.GetFiles(Path.Combine(Installation.Home, "python")));
        }

        [Fact]
        public async Task SwapsPythonAndPamForANewPythonAndPutsThemBackWhenRefused()
        {
            Installation.Setup();
            String installedPam = Installation.Read("pam/README");
            var upgrade = await Upgrade(Installation.Pack("python-upgrade.zip"));
            Assert.Equal(0, upgrade.ExitCode);
            Assert.Equal("3.11.9", FileVersionInfo.GetVersionInfo(Path.Combine(Installation.Home, "python", "python.exe")).ProductVersion);
            Assert.Equal(File.ReadAllText(Path.Combine(Installation.Repository, "stubs", "pack", "pam", "README")), Installation.Read("pam/README"));
            // The replaced python and pam folders are kept under names that carry the new Python
            // version.
            String oldPython = Assert.Single(Directory.GetDirectories(Installation.Home, "python_old_for_python_upgrade_3.11.9_*"));
            Assert.Equal("3.9.13", FileVersionInfo.GetVersionInfo(Path.Combine(oldPython, "python.exe")).ProductVersion);
            String oldPam = Assert.Single(Directory.GetDirectories(Installation.Home, "pam_old_for_python_upgrade_3.11.9_*"));
            Assert.Equal(installedPam, File.ReadAllText(Path.Combine(oldPam, "README")));
            Assert.Contains("-- EXECUTING patchUpdaterPython.bat --\n", upgrade.Log);
            Assert.DoesNotContain("-- EXECUTING patchUpdater.bat --\n", upgrade.Log);

            Installation.Setup();
            // With the version set to 5.2.0 the upgrade is refused with 1; python is again 3.9.13
            // and pam is unchanged, so nothing that was swapped stays swapped.
            Installation.Write("conf/product.version", "VERSION=5.2.0\n");
            Assert.Equal(1, (await Upgrade(Installation.Pack("python-upgrade.zip"))).ExitCode);
            Assert.Equal("3.9.13", FileVersionInfo.GetVersionInfo(Path.Combine(Installation.Home, "python", "python.exe")).ProductVersion);
            Assert.Equal(installedPam, Installation.Read("pam/README"));
        }

        [Fact]
        public async Task CopiesNoEntryThatLeadsOutOfTheFolder()
        {
            Installation.Setup();
            ValleliaUpgradeBaseUtil util = new ValleliaUpgradeBaseUtil(false, true);
            // The entry pam/../../x points outside the installation, so the copy returns false and
            // no x file appears beside it.
            Boolean isCopied = await util.CopyPythonDirectory(Installation.PackWith("upgrade.zip", "pam/../../x", "outside"), DateTime.Now, "3.11.9");
            util.UninitializeLogFile();
            Assert.False(isCopied);
            Assert.False(File.Exists(Path.Combine(Installation.Home, "..", "x")));
        }

        [Fact]
        public async Task ReportsAPatchUpdaterThatFails()
        {
            Installation.Setup();
            // A patch updater that exits with 3 makes the upgrade return 3, while post_upgrade.log
            // records 2.
            Installation.Write("scripts/patchUpdater.bat", "exit 3\n");
            var upgrade = await Upgrade(Installation.Pack("upgrade.zip"));
            Assert.Equal(3, upgrade.ExitCode);
            Assert.Equal("2\n", Installation.Read("logs/post_upgrade.log"));
            Assert.Contains("] Upgrade Failed\n", upgrade.Log);
        }
    }
}
