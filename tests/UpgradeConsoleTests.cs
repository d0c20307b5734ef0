using System;
using System.IO;
using System.Linq;
using Xunit;

namespace Tests
{
    public class UpgradeConsoleTests
    {
        // The example runs as its own process, so that the library's command-line mode stays out of this one.
        [Fact]
        public void UpgradesInBatModeAndDrawsNothing()
        {
            Installation.Setup();
            var run = Installation.Run("mono", Path.Combine(Installation.Home, "bin", "UpgradeConsole.exe") + " " + Installation.Pack("upgrade.zip") + " bat");
            Assert.Equal(0, run.ExitCode);
            Assert.Equal("", run.Output);
            String log = File.ReadAllText(Directory.GetFiles(Path.Combine(Installation.Home, "logs"), "upgrade_*.log").Single());
            Assert.Contains("Checking the upgrade pack: False " + Installation.Pack("upgrade.zip") + " 1 True", log);
        }
    }
}
