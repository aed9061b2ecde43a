using System;
using System.Diagnostics;
using System.IO;
using System.Linq;

namespace DLCCompilerCLI.Tests
{
    /// <summary>
    /// A scratch working folder for runs of the program: the X: drive with the DLC pack roots and
    /// the packing tool's log folder, project.xml and the stand-in depot.
    /// </summary>
    public sealed class Scratch : IDisposable
    {
        public const string Project = @"<project name='gta5' friendlyName='GTA' root='X:/gta5' dlcRoot='X:/gta5_dlc'>
  <branch name='dev_gen9_sga'><target platform='ps5' enabled='true'/><target platform='xbsx' enabled='true'/><target platform='ps4' enabled='false'/></branch>
  <branch name='dev_gen9_sga_live'><target platform='ps5' enabled='true'/></branch>
</project>";

        private static readonly string Bin = AppDomain.CurrentDomain.BaseDirectory;
        private readonly string root = Path.Combine(Path.GetTempPath(), "dlc-" + Guid.NewGuid().ToString("N"));

        public Scratch(string project = Project)
        {
            foreach (string dir in new[] { "depot", "X:/gta5/Logs/ragebuilder", "X:/gta5_dlc/mpPacks", "X:/gta5_dlc/spPacks", "X:/gta5_dlc/patchPacks" })
            {
                Directory.CreateDirectory(At(dir));
            }
            Write("project.xml", project);
        }

        public string At(string path) => Path.Combine(root, path);

        public void Write(string path, string text)
        {
            Directory.CreateDirectory(Path.GetDirectoryName(At(path)));
            File.WriteAllText(At(path), text);
        }

        /// <summary>
        /// The "File:" lines of a changelist in the depot, sorted.
        /// </summary>
        public string[] Opened(int changelist) =>
            File.ReadAllLines(At($"depot/.changes/{changelist}.txt")).Where(l => l.StartsWith("File: ")).OrderBy(l => l, StringComparer.Ordinal).ToArray();

        /// <summary>
        /// An mp pack for dev_gen9_sga: content.xml naming an ityp without its rpf, setup2.xml, a
        /// common file and a file for each of ps5 and xbsx.
        /// </summary>
        public void Pack(string name)
        {
            string data = $"X:/gta5_dlc/mpPacks/{name}/build/dev_gen9_sga/";
            string builders = string.Concat(new[] { "ps5", "xbsx" }.Select(p => $"<Ragebuilder platform='{p}'><Executable>{Path.Combine(Bin, "ragebuilder.exe")}</Executable></Ragebuilder>"));
            Write($"X:/gta5_dlc/mpPacks/{name}/{name}.xml", $"<project><branches><branch name='dev_gen9_sga'><Rage><Ragebuilders>{builders}</Ragebuilders></Rage></branch></branches></project>");
            Write(data + "content.xml", $"<CDataFileMgr__ContentsOfDataFileXml><dataFiles><Item><filename>dlc_{name}:/%PLATFORM%/levels/a.ityp</filename></Item></dataFiles></CDataFileMgr__ContentsOfDataFileXml>");
            Write(data + "setup2.xml", "<SSetupData/>");
            Write(data + "common/data/c.meta", name);
            Write(data + "ps5/levels/b.rpf", name + " ps5");
            Write(data + "xbsx/levels/b.rpf", name + " xbsx");
        }

        /// <summary>
        /// Runs the program with -nopause in this folder; a run that has not ended after two
        /// minutes is killed and gives -1.
        /// </summary>
        public (int Code, string Output) Run(string args, string launcher = "mono")
        {
            string[] command = launcher.Split(new[] { ' ' }, 2);
            ProcessStartInfo start = new ProcessStartInfo(command[0], $"{(command.Length > 1 ? command[1] + " " : "")}\"{Path.Combine(Bin, "DLCCompilerCLI.exe")}\" -nopause {args}")
            {
                WorkingDirectory = root,
                UseShellExecute = false,
                RedirectStandardOutput = true,
            };
            start.EnvironmentVariables["RS_TOOLSROOT"] = root;
            start.EnvironmentVariables["P4PORT"] = At("depot");
            start.EnvironmentVariables["P4USER"] = "tester";
            start.EnvironmentVariables["P4CLIENT"] = "scratch";
            using (Process process = Process.Start(start))
            {
                var output = process.StandardOutput.ReadToEndAsync();
                if (!process.WaitForExit(120000))
                {
                    process.Kill();
                    return (-1, "timed out");
                }
                return (process.ExitCode, output.Result);
            }
        }

        public void Dispose() => Directory.Delete(root, true);
    }
}
