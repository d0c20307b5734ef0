/*
 * Runs a product upgrade from a package zip on Windows. It reads install settings from the conf
 * folder, runs batch scripts through cmd one after another, and can swap the bundled python and
 * pam folders for ones taken from the archive. All paths and settings are static fields resolved
 * from the executing assembly's folder, so every instance shares them. The constructor must run
 * first because it opens the log writer and loads the properties. StartExecutingUpgrade runs each
 * stage only while exitCode is still 0 and closes the log at the end. Logged lines either move a
 * console progress bar or are buffered for a caller to drain.
 */
using System;
using System.IO;
using System.Collections.Generic;
using System.Threading.Tasks;
using System.Diagnostics;
using System.Threading;
using System.Linq;
using System.IO.Compression;
using System.Reflection;
using System.Runtime.CompilerServices;

namespace AlviRex
{
    public class ValleliaUpgradeBaseUtil
    {
        /// <summary>
        /// CodeBase is a file URI; GetDirectoryName turns it into a path that starts with "file:\",
        /// and Substring(6) removes those six characters to leave the plain directory. The trailing
        /// backslash lets the other paths be built by plain concatenation, and ".." in them points
        /// at the install home one level up.
        /// </summary>
        static String folderPath = Path.GetDirectoryName(Assembly.GetExecutingAssembly().GetName().CodeBase).Substring(6) + "\\";
        static String homeFolder = folderPath + "..";
        static String scriptFolderPath = folderPath + "..\\scripts\\";
        /// <summary>
        /// The start time is part of the name, so each process writes its own log unless
        /// SetLogVariable replaces the path. Static initialisation runs once, so all instances in a
        /// process share this name.
        /// </summary>
        static String logFile = folderPath + "..\\logs\\upgrade_" + String.Format("{0:dd-MM-yyy-HH-mm-ss}", DateTime.Now) + ".log";
        /// <summary>
        /// Shared writer that InitializeLogFile opens in the constructor and UninitializeLogFile
        /// closes at the end of StartExecutingUpgrade, so all logging must happen between those two
        /// calls.
        /// </summary>
        private static StreamWriter file;
        /// <summary>
        /// Holds only the most recent stdout line of the last script run, overwritten line by line
        /// in ExecuteProcessAsync.
        /// </summary>
        String output = "";
        /// <summary>
        /// Holds the most recent stderr line; it stays null until some script writes to stderr.
        /// </summary>
        String errorLog = null;
        static String serverConfFile = folderPath + "..\\conf\\server.properties";
        /// <summary>
        /// Set from IS_BUNDLED_DB in server.properties and passed as the first script argument in
        /// StartExecutingUpgrade.
        /// </summary>
        static Boolean isBundledDB = false;
        static Boolean isSqlServer = false;
        static String appVersionFile = folderPath + "..\\conf\\app.version";
        static String productVersionFile = folderPath + "..\\conf\\product.version";
        /// <summary>
        /// Stays "5.0" unless a version file sets VERSION; product.version is read after
        /// app.version, so its value wins when both set it.
        /// </summary>
        static String appVersion = "5.0";
        static String installerConfFile = folderPath + "..\\conf\\installer.properties";
        static String serviceName = "ValleliaService";
        static String apacheServiceName = "ValleliaApache";
        static String appServerConfFile = folderPath + "..\\conf\\app_server.properties";
        /// <summary>
        /// Default used when app_server.properties lacks a numeric service_type; it becomes the
        /// third script argument.
        /// </summary>
        static int serviceType = 1;
        static String applicationLog = folderPath + "..\\logs\\application.log";
        /// <summary>
        /// Progress values are percentages of this total, and with a 50-character bar each
        /// character stands for 2 percent.
        /// </summary>
        static int totalTicks = 100;
        static int barWidth = 50;
        /// <summary>
        /// Console row for the next ConsoleLog message; rows 0 and 1 are kept for the status text
        /// and the progress bar.
        /// </summary>
        static int logLine = 2;
        static Boolean IsBatFileExecution = false;
        /// <summary>
        /// A key matches only when a whole logged message equals it, such as a marker line a script
        /// echoes while printTrace is on. For example, "migrateStart" gives 50, which draws 25 '#'
        /// characters. GetUpdateValue returns 100 for anything else, so 100 acts as "no match"
        /// here.
        /// </summary>
        private static readonly Dictionary<string, int> updateValues = new Dictionary<string, int>{
            { "isServiceRunning.bat", 5 },
            { "initializeDB.bat", 10 },
            { "patchUpdateCheck.bat", 15 },
            { "djangoUpgradeStart", 20 },
            { "upgradePreprocessorStart", 25 },
            { "upgradePreprocessorEnd", 30 },
            { "upgradeProcessorStart", 35 },
            { "upgradeProcessorEnd", 45 },
            { "migrateStart", 50 },
            { "migrateEnd", 60 },
            { "handlePatchStart", 65 },
            { "handlePatchEnd", 75 },
            { "upgradePostProcessorStart", 80 },
            { "upgradePostProcessorEnd", 95 },
        };

        /// <summary>
        /// Only the start markers have text, so an end marker moves the bar but leaves the previous
        /// status line in place.
        /// </summary>
        private static readonly Dictionary<string, string> updateMessages = new Dictionary<string, string>() {
            { "isServiceRunning.bat", "Verifying if the service is running ..." },
            { "initializeDB.bat", "Initializing the database ..." },
            { "patchUpdateCheck.bat", "Verifying patch version ..." },
            { "djangoUpgradeStart", "Getting ready to upgrade ..." },
            { "upgradePreprocessorStart", "Preparing database for upgrade ..." },
            { "upgradeProcessorStart", "Copying files ..." },
            { "migrateStart", "Migrating database schema ..." },
            { "handlePatchStart", "Migrating database values ..." },
            { "upgradePostProcessorStart", "Apply values or changes based on product version ..." },
        };
        /// <summary>
        /// Lines logged outside command-line mode wait here until GetRichTextBoxOutput drains them.
        /// </summary>
        private List<String> richTextList = new List<string>();
        static Boolean IsCommandLine = false;

        /// <summary>
        /// The flags are static and only ever set to true, so once any instance turns them on they
        /// stay on for the process. In command-line mode outside a bat run, the screen is cleared
        /// and two empty lines reserve rows 0 and 1 for ShowStatus and DrawProgressBar.
        /// </summary>
        public ValleliaUpgradeBaseUtil(Boolean isCommandLine = false, Boolean isBatFileExecution = false)
        {
            InitializeLogFile();
            ReadInstallerProperties();
            ReadServerProperties();
            ReadAppServerProperties();
            ReadAppVersionProperties();
            ReadProductVersionProperties();
            if (isBatFileExecution) IsBatFileExecution = true;
            if (isCommandLine)
            {
                IsCommandLine = true;
                if (!IsBatFileExecution)
                {
                    Console.Clear();
                    Console.WriteLine();
                    Console.WriteLine();
                }
            }
        }

        /// <summary>
        /// Exposes selected static settings by key as strings, with booleans as "True" or "False";
        /// any other key throws ArgumentException.
        /// </summary>
        public String GetVariablePath(String variableName)
        {
            switch (variableName)
            {
                case "folderPath":
                    return folderPath;
                case "homeFolder":
                    return homeFolder;
                case "scriptFolderPath":
                    return scriptFolderPath;
                case "logFile":
                    return logFile;
                case "applicationLog":
                    return applicationLog;
                case "appVersion":
                    return appVersion;
                case "isBundledDB":
                    return isBundledDB.ToString();
                case "serviceType":
                    return serviceType.ToString();
                case "serviceName":
                    return serviceName;
                case "isSqlServer":
                    return isSqlServer.ToString();
                default:
                    throw new ArgumentException("Invalid variable name");
            }
        }

        /// <summary>
        /// Changes only the stored path; the writer that is already open keeps writing to the old
        /// file until InitializeLogFile runs again.
        /// </summary>
        public void SetLogVariable(String logName)
        {
            logFile = logName;
        }

        /// <summary>
        /// FileStream does not create directories, so the logs folder must already exist or this
        /// throws.
        /// </summary>
        public void InitializeLogFile()
        {
            // Initialize the log file in append mode
            FileStream fs = new FileStream(logFile, FileMode.OpenOrCreate, FileAccess.Write);
            file = new System.IO.StreamWriter(fs);
            // OpenOrCreate does not truncate, so without this seek new lines would overwrite an
            // earlier log from its first byte.
            file.BaseStream.Seek(0, SeekOrigin.End); // Move to the end of the file
        }

        public void UninitializeLogFile()
        {
            file.Close();
        }

        // The output and error threads of a script log at the same time.
        [MethodImpl(MethodImplOptions.Synchronized)]
        public void RecordEventInLog(String message)
        {
            // Produces lines such as "[ <local time> - 7 ] message", where the number is the
            // managed thread id that tells the stdout and stderr reader threads apart.
            String line = "[ " + DateTime.Now.ToString() + " - " + Thread.CurrentThread.ManagedThreadId + " ] " + message;
            file.WriteLine(line);
            // Flushing after each line keeps the file current even if the process ends without
            // reaching UninitializeLogFile.
            file.Flush();
            if (IsCommandLine)
            {
                // For the message "migrateEnd" the value is 60 and the message is null, so only
                // the bar moves. An unknown line gives 100 and is skipped, so the bar reaches full
                // only through the explicit DrawProgressBar(totalTicks) call in
                // StartExecutingUpgrade.
                int value = GetUpdateValue(message);
                String newMessage = GetUpdateMessage(message);
                if (value != 100) DrawProgressBar(value);
                if (newMessage != null) ShowStatus(newMessage);
            }
            else
            {
                // Lines are kept rather than drawn, and the list keeps growing until a caller
                // drains it.
                richTextList.Add(line);
            }
        }

        public String GetOutput()
        {
            return output;
        }

        public String GetError()
        {
            return errorLog;
        }

        /// <summary>
        /// Uses the same instance lock as RecordEventInLog, so no line can be added between the
        /// copy and the Clear and then be lost.
        /// </summary>
        [MethodImpl(MethodImplOptions.Synchronized)]
        public List<String> GetRichTextBoxOutput()
        {
            List<String> temp = new List<String>(richTextList);
            richTextList.Clear();
            return temp;
        }

        /// <summary>
        /// Starts the command hidden, with folderPath as the working directory and both output
        /// streams redirected and read asynchronously. The task yields the process exit code.
        /// </summary>
        private async Task<int> ExecuteProcessAsync(string command, string arguments, bool printTrace)
        {
            using (AutoResetEvent outputWaitHandle = new AutoResetEvent(false))
            using (AutoResetEvent errorWaitHandle = new AutoResetEvent(false))
            using (Process process = new Process())
            {
                    ProcessStartInfo procStartInfo = new ProcessStartInfo(command, arguments)
                {
                    UseShellExecute = false,
                    CreateNoWindow = true,
                    WorkingDirectory = folderPath,
                    RedirectStandardError = true,
                    RedirectStandardOutput = true
                };

                process.StartInfo = procStartInfo;

                process.OutputDataReceived += (sender, e) =>
                {
                    // A null Data value marks the end of the stream, not an empty line.
                    if (e.Data == null)
                    {
                        outputWaitHandle.Set();
                    }
                    else
                    {
                        if (printTrace) RecordEventInLog(e.Data);
                        // Every line overwrites the previous one, so afterwards GetOutput returns
                        // only the final stdout line.
                        output = e.Data;
                    }
                };
                process.ErrorDataReceived += (sender, e) =>
                {
                    if (e.Data == null)
                    {
                        errorWaitHandle.Set();
                    }
                    else
                    {
                        errorLog = e.Data;
                        if (printTrace) RecordEventInLog(e.Data);
                    }
                };

                // BeginOutputReadLine and BeginErrorReadLine are valid only after Start; reading
                // both streams asynchronously stops the child from blocking when one pipe buffer
                // fills.
                process.Start();
                process.BeginOutputReadLine();
                process.BeginErrorReadLine();

                // Runs the blocking wait on a pool thread so the caller's thread stays free. The
                // parameterless WaitForExit also waits for the redirected streams to reach their
                // end, so all handlers have run before ExitCode is read.
                await Task.Run(() => process.WaitForExit());

                var exitCode = process.ExitCode;
                RecordEventInLog("EXITCODE : " + exitCode);
                return exitCode;
            }
        }

        public int GetUpdateValue(String data)
        {
            // Returns the mapped percentage, or 100 when the text is not a known marker.
            return updateValues.TryGetValue(data, out int value) ? value : 100;
        }

        public String GetUpdateMessage(String data)
        {
            // Returns null for text without a status message, which leaves the console status line
            // unchanged.
            return updateMessages.TryGetValue(data, out string value) ? value : null;
        }

        /// <summary>
        /// For scriptName "initializeDB.bat" with arguments "a b", the command becomes: /c
        /// ""&lt;scripts&gt;\initializeDB.bat" a b". cmd removes only the outermost quote pair, so
        /// the quoted script path keeps working when the folder contains spaces. Output lines are
        /// logged only when printTrace is true; the start banner and the exit code are always
        /// logged.
        /// </summary>
        private async Task<int> ExecuteScript(String scriptName, String scriptArguments, bool printTrace = false)
        {
            RecordEventInLog("-- EXECUTING " + scriptName + " --");
            String scriptPath = "\"" + scriptFolderPath + scriptName + "\"";
            String command = "/c \"" + scriptPath + " " + scriptArguments + "\"";
            RecordEventInLog(command);
            return await ExecuteProcessAsync("cmd", command, printTrace);
        }

        public async Task<int> ExecuteBatScript(String scriptName, String scriptArguments, bool printTrace = false)
        {
            return await ExecuteScript(scriptName, scriptArguments, printTrace);
        }

        /// <summary>
        /// Shared parsing rules for the property readers. Lines are trimmed, and blank lines, '#'
        /// comments and lines without '=' are skipped. Only parts[1] is used, so "A=b=c" gives the
        /// value "b". Surrounding double quotes are stripped from the value, and entries with an
        /// empty key or value are skipped. A missing or unreadable file leaves the defaults
        /// unchanged.
        /// </summary>
        private void ReadAppVersionProperties()
        {
            String[] keyValuePairs = null;
            try
            {
                keyValuePairs = File.ReadAllLines(appVersionFile);
            }
            catch (Exception e)
            {
            }
            if (keyValuePairs != null)
            {
                foreach (String keyValuePair in keyValuePairs)
                {

                    String trimmedKeyValuePair = keyValuePair.Trim();
                    if (trimmedKeyValuePair != "" && trimmedKeyValuePair[0] != '#' && trimmedKeyValuePair.Contains("="))
                    {
                        String[] parts = trimmedKeyValuePair.Split('=');
                        String key = parts[0].TrimEnd();
                        String value = parts[1].TrimStart().Trim('"');
                        if (key == "" || value == "")
                        {
                            continue;
                        }
                        if (key == "VERSION")
                            appVersion = value;

                    }
                }
            }
        }

        /// <summary>
        /// Writes the same appVersion field as ReadAppVersionProperties; because the constructor
        /// calls it second, its VERSION replaces one read from app.version.
        /// </summary>
        private void ReadProductVersionProperties()
        {
            String[] keyValuePairs = null;
            try
            {
                keyValuePairs = File.ReadAllLines(productVersionFile);
            }
            catch (Exception e)
            {
            }
            if (keyValuePairs != null)
            {
                foreach (String keyValuePair in keyValuePairs)
                {

                    String trimmedKeyValuePair = keyValuePair.Trim();
                    if (trimmedKeyValuePair != "" && trimmedKeyValuePair[0] != '#' && trimmedKeyValuePair.Contains("="))
                    {
                        String[] parts = trimmedKeyValuePair.Split('=');
                        String key = parts[0].TrimEnd();
                        String value = parts[1].TrimStart().Trim('"');
                        if (key == "" || value == "")
                        {
                            continue;
                        }
                        if (key == "VERSION")
                            appVersion = value;

                    }
                }
            }
        }

        private void ReadServerProperties()
        {
            String[] keyValuePairs = null;
            try
            {
                keyValuePairs = File.ReadAllLines(serverConfFile);
            }
            catch (Exception e)
            {
            }
            if (keyValuePairs != null)
            {
                foreach (String keyValuePair in keyValuePairs)
                {

                    String trimmedKeyValuePair = keyValuePair.Trim();
                    if (trimmedKeyValuePair != "" && trimmedKeyValuePair[0] != '#' && trimmedKeyValuePair.Contains("="))
                    {
                        String[] parts = trimmedKeyValuePair.Split('=');
                        String key = parts[0].TrimEnd();
                        String value = parts[1].TrimStart().Trim('"');
                        if (key == "" || value == "")
                        {
                            continue;
                        }
                        // Boolean.Parse accepts only "true" or "false" in any letter case; other
                        // text throws, and that exception leaves the constructor.
                        if (key == "IS_BUNDLED_DB")
                            isBundledDB = Boolean.Parse(value);
                        // The comparison is exact and case-sensitive, and the flag is only ever
                        // set to true here.
                        if (key == "DATABASE_TYPE" && value == "SQLServer")
                            isSqlServer = true;
                    }
                }
            }
        }

        private void ReadAppServerProperties()
        {
            String[] keyValuePairs = null;
            try
            {
                keyValuePairs = File.ReadAllLines(appServerConfFile);
            }
            catch (Exception e)
            {
            }
            if (keyValuePairs != null)
            {
                foreach (String keyValuePair in keyValuePairs)
                {

                    String trimmedKeyValuePair = keyValuePair.Trim();
                    if (trimmedKeyValuePair != "" && trimmedKeyValuePair[0] != '#' && trimmedKeyValuePair.Contains("="))
                    {
                        String[] parts = trimmedKeyValuePair.Split('=');
                        String key = parts[0].TrimEnd();
                        String value = parts[1].TrimStart().Trim('"');
                        if (key == "" || value == "")
                        {
                            continue;
                        }
                        // A service_type that is not an integer is ignored by this catch, so
                        // serviceType keeps its default of 1.
                        try
                        {
                            if (key == "service_type")
                                serviceType = int.Parse(value);
                        }
                        catch (Exception e)
                        {
                        }
                    }
                }
            }
        }

        private void ReadInstallerProperties()
        {
            String[] keyValuePairs = null;
            try
            {
                keyValuePairs = File.ReadAllLines(installerConfFile);
            }
            catch (Exception e)
            {
            }
            if (keyValuePairs != null)
            {
                foreach (String keyValuePair in keyValuePairs)
                {

                    String trimmedKeyValuePair = keyValuePair.Trim();
                    if (trimmedKeyValuePair != "" && trimmedKeyValuePair[0] != '#' && trimmedKeyValuePair.Contains("="))
                    {
                        String[] parts = trimmedKeyValuePair.Split('=');
                        String key = parts[0].TrimEnd();
                        String value = parts[1].TrimStart().Trim('"');
                        if (key == "" || value == "")
                        {
                            continue;
                        }
                        // SERVICE_NAME becomes the argument passed to isServiceRunning.bat in
                        // CheckIfServerRunning.
                        if (key == "SERVICE_NAME")
                            serviceName = value;
                        else if (key == "APACHE_SERVICE_NAME")
                            apacheServiceName = value;
                    }
                }
            }
        }

        /// <summary>
        /// StartExecutingUpgrade reads exit code 0 from this script as "the service is running" and
        /// stops the upgrade.
        /// </summary>
        public async Task<int> CheckIfServerRunning()
        {
            return await ExecuteScript("isServiceRunning.bat", serviceName, true);
        }

        /// <summary>
        /// Renames the existing python and pam folders to backups named from newPythonVersion and
        /// currentTime, then extracts the matching archive entries in their place.
        /// StartExecutingUpgrade rebuilds the same backup names to revert, so it must pass the same
        /// currentTime it uses later. Any exception gives false, and files that were already
        /// extracted stay where they are.
        /// </summary>
        public async Task<Boolean> CopyPythonDirectory(String filePath, DateTime currentTime, String newPythonVersion)
        {
            Boolean isCopied = true;
            ZipArchive zipFile = ZipFile.OpenRead(filePath);
            try
            {
                if (Directory.Exists(homeFolder + "\\python"))
                {
                    Directory.Move(homeFolder + "\\python", homeFolder + "\\python_old_for_python_upgrade_" + newPythonVersion + "_" + String.Format("{0:dd-MM-yyy-HH-mm-ss}", currentTime));
                    RecordEventInLog("Directory Moved: "+ homeFolder + "\\python_old_for_python_upgrade_" + newPythonVersion);
                }
                if (Directory.Exists(homeFolder + "\\pam"))
                {
                    Directory.Move(homeFolder + "\\pam", homeFolder + "\\pam_old_for_python_upgrade_" + newPythonVersion + "_" + String.Format("{0:dd-MM-yyy-HH-mm-ss}", currentTime));
                    RecordEventInLog("Directory Moved: " + homeFolder + "\\pam_old_for_python_upgrade_" + newPythonVersion);
                }
                RecordEventInLog("New python & pam files to be copied. It might take a while.");
                foreach (ZipArchiveEntry entry in zipFile.Entries)
                {
                    // "python_new/Lib/os.py" goes to home\python\Lib\os.py with its first segment
                    // replaced, while "pam/x.dll" keeps its own path under home.
                    if (entry.FullName.StartsWith("python_new/") || entry.FullName.StartsWith("pam/"))
                    {
                        String destinationBase = homeFolder + "\\";
                        String destinationPath = Path.Combine(destinationBase, entry.FullName);
                        if (entry.FullName.StartsWith("python_new/"))
                        {
                            destinationBase = homeFolder + "\\python\\";
                            destinationPath = Path.Combine(destinationBase, entry.FullName.Substring(entry.FullName.IndexOf("/") + 1));
                        }
                        // Entries whose resolved path leaves the target folder, for example
                        // through "..", throw here, and the catch turns that into a false result.
                        if (!IsPathInsideFolder(destinationBase, destinationPath))
                        {
                            throw new IOException("Entry is outside the target directory: " + entry.FullName);
                        }
                        String destinationFolder = Path.GetDirectoryName(destinationPath);
                        if (!Directory.Exists(destinationFolder))
                        {
                            Directory.CreateDirectory(destinationFolder);
                        }
                        // A directory entry such as "python_new/Lib/" resolves to the folder just
                        // created above, so it is skipped instead of being extracted as a file.
                        if (!Directory.Exists(destinationPath))
                        {
                            entry.ExtractToFile(destinationPath, true);
                        }
                    }
                }
                RecordEventInLog("New python & pam files have been copied successfully.");
            }
            catch (Exception ex)
            {
                isCopied = false;
                RecordEventInLog("Error copying Python directory: " + ex.Message);
            }
            finally
            {
                zipFile.Dispose();
            }
            return isCopied;
        }

        /// <summary>
        /// GetFullPath resolves ".." segments first. The appended separator keeps "...\python2"
        /// from matching the base "...\python", and the comparison ignores case as Windows paths
        /// do.
        /// </summary>
        private static Boolean IsPathInsideFolder(String baseFolder, String path)
        {
            String fullBase = Path.GetFullPath(baseFolder).TrimEnd('\\', '/') + Path.DirectorySeparatorChar;
            String fullPath = Path.GetFullPath(path);
            return fullPath.StartsWith(fullBase, StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Extracts scripts/preUpgradeStart.bat from the package over any copy in the scripts
        /// folder and runs it with the shared upgrade arguments. The result is true only when the
        /// script exits with 0; a package without that entry returns false at once.
        /// </summary>
        public async Task<Boolean> CheckPreUpgrade(String filePath, String cmdArgs)
        {
            ZipArchive zipFile = ZipFile.OpenRead(filePath);
            ZipArchiveEntry zipFileEntry = zipFile.GetEntry("scripts/preUpgradeStart.bat");
            if (zipFileEntry == null)
            {
                ConsoleLog("- Pre Upgrade Checks Failed. Contact support@vendor.example");
                RecordEventInLog("Pre Upgrade Checks Failed");
                zipFile.Dispose();
                return false;
            }
            zipFileEntry.ExtractToFile(scriptFolderPath + "preUpgradeStart.bat", true);
            zipFile.Dispose();
            var exitCode = await ExecuteScript("preUpgradeStart.bat", cmdArgs, true);
            if (exitCode != 0)
                return false;
            return true;
        }

        /// <summary>
        /// For currentTick 35, progress is 0.35 and 0.35 × 50 = 17.5, which truncates to 17 '#'
        /// characters and 33 '-' characters. Padding the text to the window width clears any longer
        /// text left on row 1.
        /// </summary>
        private static void DrawProgressBar(int currentTick)
        {
            if (!IsBatFileExecution)
            {
                double progress = (double)currentTick / totalTicks;
                int progressChars = (int)(progress * barWidth);
                var progressBar = new string('#', progressChars) + new string('-', barWidth - progressChars);
                Console.SetCursorPosition(0, 1);
                Console.Write($"[{progressBar}] {currentTick}%".PadRight(Console.WindowWidth - 1));
            }
        }

        /// <summary>
        /// Writes to row 0 and pads the text so a shorter message fully replaces the previous one.
        /// </summary>
        private static void ShowStatus(string message)
        {
            if (!IsBatFileExecution)
            {
                Console.SetCursorPosition(0, 0);
                Console.Write(message.PadRight(Console.WindowWidth - 1));
            }
        }

        private static void ConsoleLog(string message)
        {
            if (!IsBatFileExecution)
            {
                // logLine increases with each message, so messages stack downward from row 2 and
                // are never overwritten.
                Console.SetCursorPosition(0, logLine++);
                Console.WriteLine(message.PadRight(Console.WindowWidth - 1));
            }
        }

        /// <summary>
        /// Uses the same line rules as the property readers but keeps every key. A key that appears
        /// twice makes Dictionary.Add throw, and a missing file gives an empty dictionary. The
        /// method does no asynchronous work and returns an already completed task.
        /// </summary>
        public Task<Dictionary<string, string>> ReadVersionPropertiesFile(string filePath)
        {
            var keyValuePairs = new Dictionary<string, string>();
            String[] data = null;
            try
            {
                data = File.ReadAllLines(filePath);
            }
            catch (Exception e)
            {
            }
            if (data != null)
            {
                foreach (String keyValuePair in data)
                {

                    String trimmedKeyValuePair = keyValuePair.Trim();
                    if (trimmedKeyValuePair != "" && trimmedKeyValuePair[0] != '#' && trimmedKeyValuePair.Contains("="))
                    {
                        String[] parts = trimmedKeyValuePair.Split('=');
                        String key = parts[0].TrimEnd();
                        String value = parts[1].TrimStart().Trim('"');
                        if (key == "" || value == "")
                        {
                            continue;
                        }
                        keyValuePairs.Add(key, value);
                    }
                }
            }
            return Task.FromResult(keyValuePairs);
        }

        public Task<string> ReadCurrentPythonVersion()
        {
            string version = null;
            String exePath = homeFolder + "\\python\\python.exe";
            try
            {
                // Verifying the product version instead of file version.
                FileVersionInfo versionInfo = FileVersionInfo.GetVersionInfo(exePath);
                // The product version string is compared as-is with PYTHON_VERSION from the
                // package, so both must use the same format to count as equal.
                version = versionInfo.ProductVersion;
                RecordEventInLog("Python Product Version: " + version);
            }
            catch (Exception e)
            {
                // A missing python.exe ends up here, and the method then returns null, which
                // StartExecutingUpgrade treats as a failed version check.
                RecordEventInLog("Error retrieving version: " + e.Message);
            }
            return Task.FromResult(version);
        }

        /// <summary>
        /// Returns 0 on success. It returns 1 when a check fails, or the failing script's exit code
        /// when patchUpdateCheck.bat or the patch updater fails.
        /// </summary>
        public async Task<int> StartExecutingUpgrade(String filePath)
        {
            ShowStatus("Verifying if the service is running ...");
            int exitCode = await CheckIfServerRunning();
            // Inverts the script's result: 0 means the service is running, so the upgrade gets 1,
            // and any other code lets it continue.
            if (exitCode == 0)
            {
                ConsoleLog("Stop the Vallelia Service to Upgrade");
                exitCode = 1;
            }
            else
            {
                exitCode = 0;
            }

            // With the defaults this gives: False "<zip path>" 1. Later calls append one more
            // argument where a script needs it.
            String cmdArgs = isBundledDB.ToString();
            cmdArgs += " \"" + filePath + "\" " + serviceType.ToString();

            if (exitCode == 0)
            {
                DrawProgressBar(5);
                Boolean preUpgradeCheck = await CheckPreUpgrade(filePath, cmdArgs);
                if (!preUpgradeCheck)
                {
                    ConsoleLog("- Pre-Upgrade Checks Failed");
                    exitCode = 1;
                }
            }

            Boolean isPythonUpgradeNeeded = false;
            // The archive is opened even when earlier checks failed, and it is disposed before
            // CopyPythonDirectory opens it again.
            ZipArchive zipFile = ZipFile.OpenRead(filePath);
            ZipArchiveEntry zipFileEntry = zipFile.GetEntry("python/python.version");
            // Captured once so that the backup folder names created in CopyPythonDirectory and the
            // names used for the revert below match exactly.
            DateTime currentTime = DateTime.Now;
            String newPythonVersion = null;
            String currentPythonVersion = null;
            if (exitCode == 0)
            {
                String newPythonVersionFilePath = Path.Combine(homeFolder, "python_upgrade.version");
                // Writes python/python.version from the package to home\python_upgrade.version and
                // then parses that copy.
                zipFileEntry.ExtractToFile(newPythonVersionFilePath, true);
                Dictionary<String, String> pythonVersionProperties = await ReadVersionPropertiesFile(newPythonVersionFilePath);
                currentPythonVersion = await ReadCurrentPythonVersion();
                // The indexer throws KeyNotFoundException when the file has no PYTHON_VERSION
                // entry.
                newPythonVersion = pythonVersionProperties["PYTHON_VERSION"];
                if (currentPythonVersion == null || newPythonVersion == null)
                {
                    RecordEventInLog("Unable to check the python version. Contact support@vendor.example");
                    ConsoleLog("- Python Version Check Failed");
                    exitCode = 1;
                }
                else if (currentPythonVersion != newPythonVersion)
                {

                    RecordEventInLog("Python Upgrade Allowed Old Versions - " + pythonVersionProperties["PREVIOUS_PYTHON_VERSIONS_ALLOWED_FOR_UPGRADE"]);
                    // A value such as "3.9.13,3.10.11" splits into two exact strings, so a space
                    // after a comma would stop an installed version from matching.
                    List<String> oldVersionAllowedForUpgrade = pythonVersionProperties["PREVIOUS_PYTHON_VERSIONS_ALLOWED_FOR_UPGRADE"].Split(',').ToList();
                    if (!oldVersionAllowedForUpgrade.Contains(currentPythonVersion))
                    {
                        RecordEventInLog("Python Upgrade Previous Version Check Failed");
                        ConsoleLog("- The current python version is not allowed for upgrade. Contact support@vendor.example");
                        exitCode = 1;
                    }
                    else
                    {
                        isPythonUpgradeNeeded = true;
                    }
                }
            }
            zipFile.Dispose();
            if (exitCode == 0)
            {
                if (isPythonUpgradeNeeded)
                {
                    // Runs the extraction on a pool thread so the caller stays free during the
                    // long copy.
                    Boolean isCopied = await Task.Run(() => CopyPythonDirectory(filePath, currentTime, newPythonVersion));
                    if (!isCopied)
                    {
                        RecordEventInLog("Extracting Python Files Failed");
                        ConsoleLog("- Extracting Python Files Failed. Contact support@vendor.example");
                        exitCode = 1;
                    }
                }
            }
            if (exitCode == 0)
            {
                ShowStatus("Initializing the database ...");
                await ExecuteScript("initializeDB.bat", "");
                // Only this script's exit code decides whether to continue; it also gets the
                // bat-execution flag as an extra trailing argument.
                exitCode = await ExecuteScript("patchUpdateCheck.bat", cmdArgs + " " + IsBatFileExecution.ToString(), true);
            }

            if (exitCode == 0)
            {
                // If a python upgrade is needed, the specific patch update script handles those changes.
                var patchUpdater = "patchUpdater.bat";
                if (isPythonUpgradeNeeded)
                {
                    patchUpdater = "patchUpdaterPython.bat";
                }
                exitCode = await ExecuteScript(patchUpdater, cmdArgs, true);
                if (exitCode == 0)
                {
                    // The numeric UpgradeStatus value is the last argument, so the post-upgrade
                    // script learns which outcome it is handling.
                    exitCode = await ExecuteScript("postUpgradeStart.bat", cmdArgs + " " + ((int)UpgradeStatus.UPGRADE_SUCCESS).ToString(), true);
                    if (exitCode == 0)
                    {
                        // Fills the bar to 100 percent, which no logged marker can do because 100
                        // is the "no match" value.
                        DrawProgressBar(totalTicks);
                        RecordEventInLog("Upgrade Completed");
                        ConsoleLog("- Upgrade Completed");
                    }
                    else
                    {
                        RecordEventInLog("Post-Upgrade Failed");
                        ConsoleLog("- Upgrade post-call failed. Contact support@vendor.example");
                    }
                }
                else
                {
                    // The patch updater's failing exit code is kept as the return value, and this
                    // script's own result is not used. This branch does not restore the python
                    // backup.
                    await ExecuteScript("postUpgradeStart.bat", cmdArgs + " " + ((int)UpgradeStatus.UPGRADE_ERROR).ToString(), true);
                    RecordEventInLog("Upgrade Failed");
                    ConsoleLog("- Upgrade failed. Contact support@vendor.example");
                }
            }
            else
            {
                // Reached when a check, the python copy or patchUpdateCheck.bat failed. Only a run
                // that had cleared the python check restores its backup folders.
                if (isPythonUpgradeNeeded)
                {
                    // Restore the previous python folder from the backup folder and remove the failed python folder.
                    if (Directory.Exists(homeFolder + "\\python"))
                    {
                        // The failed folder is renamed out of the way first so the backup can take
                        // the name "python"; this relies on CopyPythonDirectory having created the
                        // backup with the same version and currentTime.
                        Directory.Move(homeFolder + "\\python", homeFolder + "\\python_new_for_python_upgrade_" + newPythonVersion + "_" + String.Format("{0:dd-MM-yyy-HH-mm-ss}", currentTime));
                        Directory.Move(homeFolder + "\\python_old_for_python_upgrade_" + newPythonVersion + "_" + String.Format("{0:dd-MM-yyy-HH-mm-ss}", currentTime), homeFolder + "\\python");
                        RecordEventInLog("Directory Move Revert: " + homeFolder + "\\python_old_for_python_upgrade_" + newPythonVersion);
                    }
                    if (Directory.Exists(homeFolder + "\\pam"))
                    {
                        Directory.Move(homeFolder + "\\pam", homeFolder + "\\pam_new_for_python_upgrade_" + newPythonVersion + "_" + String.Format("{0:dd-MM-yyy-HH-mm-ss}", currentTime));
                        Directory.Move(homeFolder + "\\pam_old_for_python_upgrade_" + newPythonVersion + "_" + String.Format("{0:dd-MM-yyy-HH-mm-ss}", currentTime), homeFolder + "\\pam");
                        RecordEventInLog("Directory Move Revert: " + homeFolder + "\\pam_old_for_python_upgrade_" + newPythonVersion);
                    }
                }
                else
                {
                    // Failures without a python swap report UPGRADE_FAILED to the post-upgrade
                    // script, which the python revert path does not call.
                    await ExecuteScript("postUpgradeStart.bat", cmdArgs + " " + ((int)UpgradeStatus.UPGRADE_FAILED).ToString(), true);
                }
                RecordEventInLog("Upgrade Checks Failed");
                ConsoleLog("- Upgrade checks failed. Contact support@vendor.example");
            }

            RecordEventInLog("------------------------------------------------------------------------------");
            // After this the shared writer is closed, so RecordEventInLog cannot be used until
            // InitializeLogFile runs again.
            UninitializeLogFile();
            return exitCode;
        }
    }
}
