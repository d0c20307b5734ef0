/*
 * Windows form that runs the library's upgrade on a .zip pack the user picks and shows the logged
 * lines as they come. Each Upgrade click checks the path, builds a new ValleliaUpgradeBaseUtil,
 * starts the 200 ms timer and awaits the upgrade. The timer ticks, and one last call after the
 * await, move the lines the util has not yet handed out into the log box. Both buttons stay
 * disabled until the run's result is shown.
 */
using System;
using System.IO;
using System.Windows.Forms;
using AlviRex;

namespace ValleliaUpgradeUtils
{
    public partial class UpgradeManager : Form
    {
        private Boolean isCommandLine;
        /// <summary>
        /// Replaced on each run; the timer reads its lines from the latest one.
        /// </summary>
        private ValleliaUpgradeBaseUtil upgradeUtil;

        public UpgradeManager(Boolean isCommandLine)
        {
            InitializeComponent();
            this.isCommandLine = isCommandLine;
        }

        private void browseButton_Click(object sender, EventArgs e)
        {
            using (OpenFileDialog openFileDialog = new OpenFileDialog())
            {
                openFileDialog.Filter = "Upgrade pack (*.zip)|*.zip";
                if (openFileDialog.ShowDialog() == DialogResult.OK)
                {
                    packPathTextBox.Text = openFileDialog.FileName;
                }
            }
        }

        private async void upgradeButton_Click(object sender, EventArgs e)
        {
            String filePath = packPathTextBox.Text;
            // An empty or missing path only sets the prompt, and the log stays as it was.
            if (filePath == "" || !File.Exists(filePath))
            {
                statusLabel.Text = "Choose an upgrade pack (.zip)";
                return;
            }
            browseButton.Enabled = false;
            upgradeButton.Enabled = false;
            statusLabel.Text = "Upgrading ...";
            // The window has no console: the library draws nothing, as for a run from a .bat file.
            upgradeUtil = new ValleliaUpgradeBaseUtil(isCommandLine, true);
            logTimer.Start();
            int exitCode = await upgradeUtil.StartExecutingUpgrade(filePath);
            logTimer.Stop();
            // Picks up the lines logged after the timer's last tick.
            MoveLogLines();
            if (exitCode == 0)
                statusLabel.Text = "Upgrade Completed";
            else
                statusLabel.Text = "Upgrade Failed. See the log file " + upgradeUtil.GetVariablePath("logFile");
            browseButton.Enabled = true;
            upgradeButton.Enabled = true;
        }

        private void logTimer_Tick(object sender, EventArgs e)
        {
            MoveLogLines();
        }

        private void MoveLogLines()
        {
            foreach (String line in upgradeUtil.GetRichTextBoxOutput())
            {
                logRichTextBox.AppendText(line + Environment.NewLine);
            }
        }
    }
}
