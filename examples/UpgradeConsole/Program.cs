using System;
using AlviRex;

namespace UpgradeConsole
{
    // The library's command-line mode. `UpgradeConsole PACK.zip` upgrades the installation that this
    // program sits in (in its bin folder), drawing a status line and a progress bar in the console;
    // `UpgradeConsole PACK.zip bat` draws nothing, as when the upgrade runs from a .bat file.
    static class Program
    {
        static int Main(String[] args)
        {
            ValleliaUpgradeBaseUtil upgradeUtil = new ValleliaUpgradeBaseUtil(true, args.Length > 1 && args[1] == "bat");
            return upgradeUtil.StartExecutingUpgrade(args[0]).Result;
        }
    }
}
