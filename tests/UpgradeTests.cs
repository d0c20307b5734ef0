using System;
using System.IO;
using System.Threading.Tasks;
using AlviRex;
using Xunit;

namespace Tests
{
    public class UpgradeTests
    {
        [Fact]
        public async Task UpgradesOnceAndRefusesAPackThatIsNotNewer()
        {
            Installation.Setup();
            ValleliaUpgradeBaseUtil util = new ValleliaUpgradeBaseUtil(false, true);
            Assert.Equal(0, await util.StartExecutingUpgrade(Installation.Pack("upgrade.zip")));
            Assert.Contains("VERSION=5.2.0", Installation.Read("conf/product.version"));
            Assert.Equal("0\n", Installation.Read("logs/post_upgrade.log"));
            Assert.Contains(util.GetRichTextBoxOutput(), line => line.EndsWith("] Upgrade Completed"));

            Assert.Equal(1, await new ValleliaUpgradeBaseUtil(false, true).StartExecutingUpgrade(Installation.Pack("upgrade.zip")));
            Assert.Equal("0\n1\n", Installation.Read("logs/post_upgrade.log"));
        }
    }
}
