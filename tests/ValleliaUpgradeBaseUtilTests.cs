/*
 * Calls ValleliaUpgradeBaseUtil's members one at a time on a fresh installation. It covers the
 * settings read from conf files, running a script, writing and draining log lines, and the table
 * that maps a step to its progress and message. Each test builds the util in bat mode and calls
 * UninitializeLogFile itself, as no full upgrade runs.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Threading.Tasks;
using AlviRex;
using Xunit;

namespace Tests
{
    public class ValleliaUpgradeBaseUtilTests
    {
        [Fact]
        public void ReadsTheSettingsOfTheConfFiles()
        {
            Installation.Setup();
            // The commented and blank lines are skipped, and spaces and quotes around the value
            // are trimmed. The later empty SERVICE_NAME= does not replace the value, so
            // serviceName is OtherService.
            Installation.Write("conf/installer.properties", "# SERVICE_NAME=Commented\n\n  SERVICE_NAME = \"OtherService\"\nSERVICE_NAME=\n");
            Installation.Write("conf/server.properties", "IS_BUNDLED_DB=true\nDATABASE_TYPE=SQLServer\n");
            Installation.Write("conf/app_server.properties", "service_type=2\n");
            Installation.Write("conf/app.version", "VERSION=6.0.0\n");
            ValleliaUpgradeBaseUtil util = new ValleliaUpgradeBaseUtil(false, true);
            util.UninitializeLogFile();
            Assert.Equal("OtherService", util.GetVariablePath("serviceName"));
            Assert.Equal("True", util.GetVariablePath("isBundledDB"));
            Assert.Equal("2", util.GetVariablePath("serviceType"));
            Assert.Equal("True", util.GetVariablePath("isSqlServer"));
            // appVersion does not come from conf/app.version: writing 6.0.0 there leaves it at
            // 5.1.0.
            Assert.Equal("5.1.0", util.GetVariablePath("appVersion"));
            Assert.Throws<ArgumentException>(() => util.GetVariablePath("pythonPath"));
        }

        [Fact]
        public async Task RunsAScriptAndKeepsItsLastOutputAndErrorLines()
        {
            Installation.Setup();
            Installation.Write("scripts/lines.bat", "echo one\necho two\necho three >&2\necho four >&2\nexit 7\n");
            ValleliaUpgradeBaseUtil util = new ValleliaUpgradeBaseUtil(false, true);
            // The script's exit code 7 is returned; GetOutput and GetError then hold the last
            // stdout and stderr lines, two and four.
            Assert.Equal(7, await util.ExecuteBatScript("lines.bat", ""));
            util.UninitializeLogFile();
            Assert.Equal("two", util.GetOutput());
            Assert.Equal("four", util.GetError());
        }

        [Fact]
        public void LogsToTheLogFileAndHandsEachLineOnce()
        {
            Installation.Setup();
            ValleliaUpgradeBaseUtil util = new ValleliaUpgradeBaseUtil(false, true);
            String logFile = util.GetVariablePath("logFile");
            util.RecordEventInLog("to the log");
            util.UninitializeLogFile();
            String otherLogFile = Path.Combine(Installation.Home, "logs", "other.log");
            util.SetLogVariable(otherLogFile);
            // After SetLogVariable, InitializeLogFile opens the other file, so the next line goes
            // there.
            util.InitializeLogFile();
            util.RecordEventInLog("to the other log");
            util.UninitializeLogFile();
            util.SetLogVariable(logFile);

            // Lines from both log files come back in order, each only once, so a second call
            // returns nothing. Each line is stamped as [ text - number ] before the message.
            List<String> lines = util.GetRichTextBoxOutput();
            Assert.Equal(new[] { lines[0] }, File.ReadAllLines(logFile));
            Assert.Matches(@"^\[ .+ - \d+ \] to the log$", lines[0]);
            Assert.Equal(new[] { lines[1] }, File.ReadAllLines(otherLogFile));
            Assert.Equal(2, lines.Count);
            Assert.Empty(util.GetRichTextBoxOutput());
        }

        [Fact]
        public void MapsAStepToItsProgressAndMessage()
        {
            Installation.Setup();
            ValleliaUpgradeBaseUtil util = new ValleliaUpgradeBaseUtil(false, true);
            util.UninitializeLogFile();
            // migrateStart maps to 50 with a message, while upgradeProcessorEnd maps to 45 and
            // EXITCODE : 0 to 100, both without one.
            Assert.Equal(50, util.GetUpdateValue("migrateStart"));
            Assert.Equal("Migrating database schema ...", util.GetUpdateMessage("migrateStart"));
            Assert.Equal(45, util.GetUpdateValue("upgradeProcessorEnd"));
            Assert.Null(util.GetUpdateMessage("upgradeProcessorEnd"));
            Assert.Equal(100, util.GetUpdateValue("EXITCODE : 0"));
            Assert.Null(util.GetUpdateMessage("EXITCODE : 0"));
        }
    }
}
