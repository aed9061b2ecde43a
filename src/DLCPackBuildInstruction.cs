/*
 * Builds one DLC pack for one target platform: it gathers the pack's files, chooses a split size,
 * writes a Ragebuilder script that packs the files into one or more rpf archives, runs the tool
 * and relays its log files. PreChildBuildStep does all of this in order. It collects root, common
 * and platform files, sizes the chunks using setup2.xml's subPackCount or the other platforms'
 * sizes, and validates against content.xml. It then writes and runs the script and polls the logs
 * until the tool exits. It passes the temp output path, platform folder and pack name on through
 * the shared state. It reports success only when the tool's exit code is 0.
 */
using System;
using System.IO;
using System.Linq;
using System.Xml;
using System.Collections.Generic;
using System.Diagnostics;
using System.Threading.Tasks;
using System.Runtime.InteropServices;

using RSG.Base.Logging;
using RSG.Configuration;
using RSG.Platform;

namespace DLCCompilerCLI
{
    public enum OutputLocation
    {
        Build, Titleupdate
    }

    /// <summary>
    /// Build tree node for one pack and platform; its children are the output branch instructions
    /// added through AddTargetBranch.
    /// </summary>
    public class DLCPackBuildInstruction : DLCBuildTreeNode
    {
        /// <summary>
        /// Supplies PackFilePath, the root for the project XML and build data, and PackName, used
        /// in output paths and log prefixes.
        /// </summary>
        private LocalPackDefinition pack;
        /// <summary>
        /// Supplies the branch Name used in paths and the XPath query, and the Targets whose sizes
        /// set the split threshold.
        /// </summary>
        private IBranch branch;
        private Platform targetPlatform;
        /// <summary>
        /// When set, the build log is streamed and ordinary tool output is logged at debug level.
        /// </summary>
        private bool verbose;
        /// <summary>
        /// When set, missing rpf files matching .ityp entries are not reported during validation.
        /// </summary>
        private bool suppressItypWarning;

        private List<OutputBranchBuildInstruction> branches = new List<OutputBranchBuildInstruction>();

        /// <summary>
        /// Show-state codes for ShowWindow; SW_MINIMIZE is the one passed once the tool's window
        /// appears.
        /// </summary>
        private const int SW_HIDE = 0;
        private const int SW_MAXIMIZE = 3;
        private const int SW_SHOW = 5;
        private const int SW_MINIMIZE = 6;

        /// <summary>
        /// Win32 call used to minimise the Ragebuilder window while it runs.
        /// </summary>
        [DllImport("user32.dll")]
        static extern bool ShowWindow(IntPtr hWnd, int nCmdShow);

        protected override IEnumerable<BuildTreeNode<DLCBuildTreeState>> children => branches;

        public DLCPackBuildInstruction(LocalPackDefinition pack, IBranch branchData, Platform targetPlatform, bool verbose = false, bool suppressItypWarning = false)
        {
            this.pack = pack;
            this.branch = branchData;
            this.targetPlatform = targetPlatform;
            this.verbose = verbose;
            this.suppressItypWarning = suppressItypWarning;
        }

        public void AddTargetBranch(OutputBranchBuildInstruction branch)
        {
            branches.Add(branch);
        }

        /// <summary>
        /// List.Remove drops the first equal entry and does nothing if the branch is absent.
        /// </summary>
        public void RemoveTargetBranch(OutputBranchBuildInstruction branch)
        {
            branches.Remove(branch);
        }

        /// <summary>
        /// Appends the file paths (not folder paths) under path, including subfolders when recurse
        /// is set. It returns false and leaves the list unchanged if the folder is missing.
        /// Duplicates are not filtered.
        /// </summary>
        private bool FillDirectoryFiles(List<string> pathCollection, string path, bool recurse = false)
        {
            if (!Directory.Exists(path))
            {
                return false;
            }

            var newpaths = Directory.GetFiles(path, "*", recurse ? SearchOption.AllDirectories : SearchOption.TopDirectoryOnly);

            pathCollection.AddRange(newpaths);

            return true;
        }

        /// <summary>
        /// Sizes each platform in branch.Targets as the base files plus that platform's folder. The
        /// largest platform (or one tied with it) gets 4,000,000,000 bytes. Any other platform is
        /// split into as many chunks as the largest needs, plus 250,000,000. Example: largest 9e9
        /// gives ceil(2.25) = 3 chunks; a 6e9 target gets 2e9 + 2.5e8 = 2.25e9.
        /// </summary>
        private long CalculateDivisionThreshold(IEnumerable<string> baseBuildPaths, string dataPath)
        {
            long highestSize = 0;

            long currentPlatformSize = 0;
            foreach (var platform in branch.Targets)
            {
                long runningTotal = 0;
                // A fresh copy per platform, so each platform's files are counted on top of the
                // same base set only.
                var buildPaths = new List<string>(baseBuildPaths);

                var outputDirectory = PlatformUtils.PlatformToOutputDirectory(platform.Key);
                if (!FillDirectoryFiles(buildPaths, Path.Combine(dataPath, outputDirectory), true))
                {
                    Log.Warning($"Platform data folder is missing for platform {outputDirectory} - ensure pack is checked out fully ({dataPath}) - may create wrong sized rpfs");
                }

                foreach (var path in buildPaths)
                {
                    runningTotal += new FileInfo(path).Length;

                }
                if (runningTotal > highestSize)
                {
                    highestSize = runningTotal;
                }
                if (platform.Key == targetPlatform)
                {
                    currentPlatformSize = runningTotal;
                }
            }
            // If the target is not among branch.Targets, its size stays 0. The result is then
            // 250,000,000 when any platform has data, and 4e9 when none does.
            if (currentPlatformSize != highestSize)
            {
                // if this isn't the largest platform, split rpfs to 4gb over the total number of build platforms.
                var divisionThreshold = (decimal)highestSize / 4000000000m;
                var divisionCount = (int)Math.Ceiling(divisionThreshold);

                // Also add 250000000 on for fudge factor.
                return (currentPlatformSize / divisionCount) + 250000000;
            }
            return 4000000000;
        }

        /// <summary>
        /// Splits only the target platform's total into splitCount + 1 parts, plus the same margin.
        /// Example: subPackCount 2 with 6e9 bytes gives 2e9 + 2.5e8. A count of 0 gives the whole
        /// total plus the margin, so a single chunk.
        /// </summary>
        private long CalculateDivisionThresholdForSplitCount(IEnumerable<string> baseBuildPaths, string dataPath, int splitCount)
        {
            long runningTotal = 0;
            var buildPaths = new List<string>(baseBuildPaths);

            var outputDirectory = PlatformUtils.PlatformToOutputDirectory(targetPlatform);
            if (!FillDirectoryFiles(buildPaths, Path.Combine(dataPath, outputDirectory), true))
            {
                this.Log.Warning($"Platform data folder is missing for platform {outputDirectory} - ensure pack is checked out fully ({dataPath}) - may create wrong sized rpfs");
            }

            foreach (var path in buildPaths)
            {
                runningTotal += new FileInfo(path).Length;
            }

            // Also add 250000000 on for fudge factor.
            return (runningTotal / (splitCount + 1)) + 250000000;
        }

        /// <summary>
        /// Returns -1 when setup2.xml is absent and 0 when it has no subPackCount element.
        /// Otherwise it returns the parsed value attribute; a missing attribute or non-integer text
        /// throws.
        /// </summary>
        protected int GetSubPackCount(string dataPath)
        {
            string setupXmlPath = Path.Combine(dataPath, "setup2.xml");
            if (!File.Exists(setupXmlPath))
            {
                return -1;
            }

            var setupDoc = new XmlDocument();
            setupDoc.Load(setupXmlPath);

            var subPack = setupDoc.SelectSingleNode("//SSetupData/subPackCount");
            if (subPack == null)
            {
                return 0;
            }

            return int.Parse(subPack.Attributes["value"].Value);
        }

        protected override async Task<bool> PreChildBuildStep(DLCBuildTreeState state)
        {
            // PS4 is mapped to "ps4" explicitly; other platforms use the standard output folder
            // name.
            var outputDirectory = targetPlatform == Platform.Ps4 ? "ps4" : PlatformUtils.PlatformToOutputDirectory(targetPlatform);
            // The project XML names the x64 Ragebuilder "win64".
            var projXmlPlatform = outputDirectory == "x64" ? "win64" : outputDirectory;

            string dataPath = Path.Combine(pack.PackFilePath, "build", branch.Name);

            string projXmlPath = Path.Combine(pack.PackFilePath, pack.PackName + ".xml");
            var projXml = new XmlDocument();
            projXml.Load(projXmlPath);
            // A missing Ragebuilder entry for this branch and platform leaves the node null, and
            // reading InnerText then throws.
            string rageBuilderPath = projXml.DocumentElement.SelectSingleNode($"//project/branches/branch[@name='{branch.Name}']/Rage/Ragebuilders/Ragebuilder[@platform='{projXmlPlatform}']/Executable").InnerText;
            // $(toolsbin) is replaced with the user-level RS_TOOLSROOT plus /bin, then normalised
            // to an absolute path.
            rageBuilderPath = Path.GetFullPath(rageBuilderPath.Replace("$(toolsbin)", Environment.GetEnvironmentVariable("RS_TOOLSROOT", EnvironmentVariableTarget.User) + "/bin"));

            // The order of this list sets the archive layout: root files, then common, then the
            // target platform's files.
            var buildPaths = new List<string>();

            // get non-platform specific files first.
            if (!FillDirectoryFiles(buildPaths, dataPath, false))
            {
                Log.Error($"Build data path is missing - ensure pack is checked out fully ({dataPath})");

                return false;
            }

            if (!FillDirectoryFiles(buildPaths, Path.Combine(dataPath, "common"), true))
            {
                Log.Warning($"Common data folder is missing - this might be okay but probably should exist. ({dataPath})");
            }

            // A -1 here selects the cross-platform threshold; the build still stops later because
            // ValidateData requires setup2.xml.
            int subPackCount = GetSubPackCount(dataPath);

            long divThreshold;

            if (subPackCount != -1)
            {
                divThreshold = this.CalculateDivisionThresholdForSplitCount(buildPaths, dataPath, subPackCount);
            }
            else
            {
                divThreshold = this.CalculateDivisionThreshold(buildPaths, dataPath);
            }

            // Oversized thresholds are only logged; packing goes ahead with them.
            if (divThreshold > 4000000000)
                Log.Error("DLCCompiler is being asked to produce RPF's larger than 4gb, will comply but this is incorrect.");

            if (divThreshold < 0)
                return false;

            // Platform files are appended only after the threshold is computed, since both
            // calculations add them to their own copies. Here a missing folder is fatal rather
            // than a warning.
            if (!FillDirectoryFiles(buildPaths, Path.Combine(dataPath, outputDirectory), true))
            {
                Log.Error($"Target platform data folder is missing for platform {outputDirectory} - ensure pack is checked out fully ({dataPath})");

                return false;
            }

            // check ityp names are correct
            if (!this.ValidateData(dataPath, buildPaths, outputDirectory))
            {
                Log.Error("Pack couldn't be validated - not building.");
                return false;
            }

            // Output goes under a fixed temp root, split by branch, pack and platform folder.
            var outputPath = Path.Combine("x:/cStarTemp/", branch.Name, pack.PackName, outputDirectory);

            string rbsPath = Path.Combine(outputPath, "script.rbs");
            string rpfPath = Path.Combine(outputPath, "output");

            // Later build steps read the chunk folder, platform folder and pack name from the
            // shared state.
            state.TempPath = rpfPath;
            state.PlatformOutputDir = outputDirectory;
            state.PackName = pack.PackName;

            Directory.CreateDirectory(outputPath);
            Directory.CreateDirectory(rpfPath);


            int currentIndex = 0;
            int currentChunk = 0;

            using (var rbsScriptStream = new StreamWriter(rbsPath))
            {
                rbsScriptStream.WriteLine($"set_platform( \"{PlatformUtils.PlatformToRagebuilderPlatform(targetPlatform)}\" )");

                // Each pass writes one archive: dlc.rpf first, then dlc1.rpf, dlc2.rpf and so on,
                // until every file is placed.
                while (currentIndex < buildPaths.Count)
                {
                    string rpfChunk = Path.Combine(rpfPath, currentChunk > 0 ? $"dlc{currentChunk}.rpf" : "dlc.rpf");
                    Int64 chunkSize = 0;
                    rbsScriptStream.WriteLine("start_pack()");

                    // chunkStart marks the first file of this chunk. currentIndex carries on from
                    // the previous chunk, so every file is written exactly once, in list order:
                    // root files first, then common, then platform files.
                    for (var chunkStart = currentIndex; currentIndex < buildPaths.Count; ++currentIndex)
                    {
                        var file = buildPaths[currentIndex];
                        chunkSize += new FileInfo(file).Length;

                        // A file that pushes the chunk past the threshold closes it and starts the
                        // next chunk. A file that is first in its chunk is kept even when
                        // oversized, so the loop always advances. Example: threshold 2.25e9 with
                        // files of 1e9, 1e9 and 0.5e9 puts the third file into dlc1.rpf.
                        if (chunkSize > divThreshold && currentIndex > chunkStart)
                        {
                            break;
                        }

                        // The second argument is the path relative to dataPath, cut one character
                        // past it to drop the separator, so entries keep their folder layout such
                        // as common/...
                        rbsScriptStream.WriteLine($"add_to_pack(\"{file.Replace("\\", "/")}\", \"{file.Substring(dataPath.Length + 1).Replace("\\", "/")}\", true)");
                    }

                    rbsScriptStream.WriteLine($"save_pack(\"{rpfChunk.Replace("\\", "/")}\")");
                    rbsScriptStream.WriteLine("close_pack()");
                    ++currentChunk;
                }
                rbsScriptStream.Close();
            }

            // The script path is the only argument; output is not redirected, and progress comes
            // from the tool's log files instead.
            Process p = new Process();
            p.StartInfo.FileName = rageBuilderPath;
            p.StartInfo.Arguments = rbsPath;
            p.Start();

            p.PriorityClass = ProcessPriorityClass.Normal;
            p.PriorityBoostEnabled = false;

            bool isMinimised = false;

            // avoid parsing stdout/stderr as the application may pipe output without returning
            // causing system to force kill because it thinks the application has failed making the
            // associated log data inaccurate and unpredictable
            string LogDir = null, buildLogPath = null, errorLogPath = null;
            FileStream buildLog = null, errorLog = null;
            StreamReader buildStream = null, errorStream = null;
            // The log folder and files appear only some time after start-up, so each pass retries
            // whatever is not open yet. Output is read from the log files with FileShare.ReadWrite
            // because the tool keeps writing to them. The pass that first sees the tool exited is
            // the last, so it reads the lines written just before the exit.
            bool hasExited = false;
            while (!hasExited)
            {
                hasExited = p.HasExited;
                // try get log directory as soon as it is available.
                if (LogDir == null && Directory.Exists("X:/gta5/Logs/" + Path.GetFileNameWithoutExtension(rageBuilderPath) + "/"))
                {
                    // Matches a folder whose name ends with the process id and that was created in
                    // the last 60 seconds; if several match, the last one listed wins.
                    foreach (var dir in Directory.GetDirectories("X:/gta5/Logs/" + Path.GetFileNameWithoutExtension(rageBuilderPath) + "/"))
                    {
                        if (dir.EndsWith(p.Id.ToString()) && Directory.GetCreationTime(dir) > DateTime.Now.AddSeconds(-60))
                        {
                            LogDir = dir;
                            buildLogPath = Path.Combine(dir, "buildlog.txt");
                            errorLogPath = Path.Combine(dir, "errorlog.txt");
                            this.Log.Message($"[{pack.PackName} - {PlatformUtils.PlatformToRagebuilderPlatform(targetPlatform)}] - Logs for this build are located at ${LogDir}.");
                        }
                    }
                }
                // as soon as buildlog is available, open stream readers for logs
                if (verbose && buildStream == null && File.Exists(buildLogPath))
                {
                    buildLog = File.Open(buildLogPath, FileMode.Open, FileAccess.Read, FileShare.ReadWrite);
                    buildStream = new StreamReader(buildLog);
                }
                if (errorStream == null && File.Exists(errorLogPath))
                {
                    errorLog = File.Open(errorLogPath, FileMode.Open, FileAccess.Read, FileShare.ReadWrite);
                    errorStream = new StreamReader(errorLog);
                }
                // read lines from buildlog
                while (buildStream != null)
                {
                    string line = buildStream.ReadLine();
                    if (line == null) break;
                    this.processOutputReceived(line);
                }
                // read lines from errorlog
                while (errorStream != null)
                {
                    string line = errorStream.ReadLine();
                    if (line == null) break;
                    this.processOutputReceived(line, true);
                }
                // minimise ragebuilder window
                if (!hasExited && !isMinimised && p.MainWindowHandle != IntPtr.Zero)
                {
                    ShowWindow(p.MainWindowHandle, SW_MINIMIZE);
                    isMinimised = true;
                }
                // Hands control back with no delay, so the loop polls continuously until the tool
                // exits.
                await Task.Yield();
            }

            // Log files are closed only after the final read pass.
            if (buildLog != null)
            {
                buildLog.Close();
            }

            if (errorLog != null)
            {
                errorLog.Close();
            }

            // Disposes the process after reading its exit code.
            using (p)
            {
                return p.ExitCode == 0;
            }
        }

        /// <summary>
        /// Fails only if content.xml or setup2.xml is missing. For each content.xml data file, it
        /// drops the first path segment and substitutes %PLATFORM%, then checks the file exists;
        /// missing files are logged but do not stop the build.
        /// </summary>
        private bool ValidateData(string dataPath, List<String> buildPaths, string platformDir)
        {
            string contentXmlPath = Path.Combine(dataPath, "content.xml");

            if (!File.Exists(contentXmlPath))
            {
                Log.Error($"content.xml missing from pack at {dataPath} - this pack won't be loaded.");
                return false;
            }

            string setup2XmlPath = Path.Combine(dataPath, "setup2.xml");

            if (!File.Exists(setup2XmlPath))
            {
                Log.Error($"setup2.xml missing from pack at {dataPath} - this pack won't be loaded.");
                return false;
            }

            var contentDoc = new XmlDocument();
            contentDoc.Load(contentXmlPath);
            var data = contentDoc.DocumentElement.SelectNodes("//CDataFileMgr__ContentsOfDataFileXml/dataFiles/Item");
            foreach (XmlNode node in data)
            {
                var fileName = node.SelectSingleNode("filename").InnerText;
                // Example: "pack:/%PLATFORM%/a.rpf" becomes "x64/a.rpf" on x64. A name with no '/'
                // leaves no second element and throws.
                fileName = fileName.Split(new char[] { '/' }, 2)[1].Replace("%PLATFORM%", platformDir);
                // Any path containing "audio" is skipped entirely.
                if (fileName.Contains("audio")) continue;

                switch (Path.GetExtension(fileName))
                {
                    case ".ityp":
                        // An .ityp entry is checked by looking for an rpf of the same base name in
                        // the same folder, and only warns.
                        var individualFileName = Path.Combine(Path.GetDirectoryName(fileName), Path.GetFileNameWithoutExtension(fileName) + ".rpf");
                        if (!this.suppressItypWarning && !File.Exists(Path.Combine(dataPath, individualFileName)))
                        {
                            Log.Warning($"{individualFileName} is missing from pack {pack.PackName} - ityp name must match containing rpf name to be validated.");
                        }
                        break;
                    default:
                        if (!File.Exists(Path.Combine(dataPath, fileName)))
                        {
                            Log.Error($"{fileName} is missing from pack {this.pack.PackName} - this may be an issue but build will continue.");
                        }
                        break;
                }
            }

            return true;
        }

        /// <summary>
        /// Strips the 22-character timestamp from lines stamped with today's date; lines stamped
        /// with another day keep it. Error-log lines and lines starting "error executing" are
        /// errors, "Saving logs into" lines are messages, and the rest appear only in verbose mode.
        /// </summary>
        private void processOutputReceived(String data, bool isError = false)
        {
            if (data != null)
            {
                if (data.StartsWith(DateTime.Now.ToString("[yyyy.MM.dd")))
                {
                    data = data.Substring(22);
                }
                if (isError || data.StartsWith("error executing"))
                {
                    Log.Error($"[{pack.PackName} - {PlatformUtils.PlatformToRagebuilderPlatform(targetPlatform)}] - " + data);
                }
                else if (data.StartsWith("Saving logs into"))
                {
                    Log.Message($"[{pack.PackName} - {PlatformUtils.PlatformToRagebuilderPlatform(targetPlatform)}] - Ragebuilder " + data);
                }
                else if (verbose)
                {
                    Log.Debug($"[{pack.PackName} - {PlatformUtils.PlatformToRagebuilderPlatform(targetPlatform)}] - " + data);
                }
            }
        }

        /// <summary>
        /// Nothing is cleaned up after the children run; the temp output is left in place and the
        /// step always succeeds.
        /// </summary>
        protected override Task<bool> PostChildCleanupStep(DLCBuildTreeState state)
        {
            return Task.FromResult(true);
        }
    }
}
