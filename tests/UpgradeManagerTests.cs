/*
 * Drives the upgrade window in this process. It clicks Upgrade with a sample pack and waits for
 * the status to leave "Upgrading ...". It then checks the status and the log, and checks that an
 * empty path is refused without adding to the log.
 */
using System;
using System.Diagnostics;
using System.Threading;
using System.Windows.Forms;
using ValleliaUpgradeUtils;
using Xunit;

namespace Tests
{
    public class UpgradeManagerTests
    {
        [Fact]
        public void UpgradesThePackTypedInAndAsksForAPackWhenThereIsNone()
        {
            Installation.Setup();
            SynchronizationContext previous = SynchronizationContext.Current;
            // Lets the await in the click handler resume on this thread; the previous context is
            // put back in finally.
            SynchronizationContext.SetSynchronizationContext(new WindowsFormsSynchronizationContext());
            try
            {
                using (UpgradeManager window = new UpgradeManager(false))
                {
                    window.Show();
                    Control packPath = window.Controls["packPathTextBox"], status = window.Controls["statusLabel"], log = window.Controls["logRichTextBox"];
                    Button upgrade = (Button)window.Controls["upgradeButton"];

                    packPath.Text = Installation.Pack("upgrade.zip");
                    upgrade.PerformClick();
                    Stopwatch waited = Stopwatch.StartNew();
                    // The click returns at its first await, so DoEvents has to run the timer ticks
                    // and the continuation here; the one-minute cap stops a hung run from blocking
                    // the test.
                    while (status.Text == "Upgrading ..." && waited.Elapsed < TimeSpan.FromMinutes(1))
                    {
                        Application.DoEvents();
                        Thread.Sleep(10);
                    }
                    Assert.Equal("Upgrade Completed", status.Text);
                    Assert.Contains("-- EXECUTING patchUpdater.bat --", log.Text);
                    Assert.Contains("] Upgrade Completed", log.Text);

                    String logged = log.Text;
                    packPath.Text = "";
                    upgrade.PerformClick();
                    Assert.Equal("Choose an upgrade pack (.zip)", status.Text);
                    Assert.Equal(logged, log.Text);
                }
            }
            finally
            {
                SynchronizationContext.SetSynchronizationContext(previous);
            }
        }
    }
}
