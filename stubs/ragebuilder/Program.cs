// Stand-in for the studio's packing tool: runs the lines of the script.rbs it is given. Each saved
// archive holds the added files, sorted by their path inside it, in a format of the stand-in's own:
// the file count, then for each file its path, its length and its bytes. Logs go to buildlog.txt
// and, on failure, errorlog.txt in a folder of its own under X:/gta5/Logs/<exe name>/, whose name
// ends with the process id. Exits 1 when a source file is missing or a line is not understood.
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text.RegularExpressions;

static class Program
{
    static int Main(string[] args)
    {
        string exeName = Path.GetFileNameWithoutExtension(Assembly.GetEntryAssembly().Location);
        string logDir = Path.Combine("X:/gta5/Logs", exeName, DateTime.Now.ToString("yyyyMMdd_HHmmss_") + Process.GetCurrentProcess().Id);
        Directory.CreateDirectory(logDir);
        void Log(string file, string text) =>
            File.AppendAllText(Path.Combine(logDir, file), DateTime.Now.ToString("[yyyy.MM.dd HH:mm:ss] ") + text + Environment.NewLine);

        Log("buildlog.txt", "Saving logs into " + logDir);
        SortedDictionary<string, string> pack = new SortedDictionary<string, string>(StringComparer.Ordinal);
        foreach (string line in File.ReadAllLines(args[0]).Where(l => l.Trim().Length > 0))
        {
            Log("buildlog.txt", line);
            string command = line.Split('(')[0].Trim();
            string[] values = Regex.Matches(line, "\"([^\"]*)\"").Cast<Match>().Select(m => m.Groups[1].Value).ToArray();
            if (command == "add_to_pack" && values.Length >= 2 && File.Exists(values[0]))
            {
                pack[values[1]] = values[0];
            }
            else if (command == "save_pack" && values.Length == 1)
            {
                using (BinaryWriter writer = new BinaryWriter(File.Create(values[0])))
                {
                    writer.Write(pack.Count);
                    foreach (KeyValuePair<string, string> entry in pack)
                    {
                        byte[] bytes = File.ReadAllBytes(entry.Value);
                        writer.Write(entry.Key);
                        writer.Write(bytes.Length);
                        writer.Write(bytes);
                    }
                }
            }
            else if (command == "start_pack" || command == "close_pack")
            {
                pack.Clear();
            }
            else if (command != "set_platform")
            {
                Log("buildlog.txt", "error executing " + line);
                Log("errorlog.txt", "error executing " + line + (command == "add_to_pack" ? ": source file missing" : ": not understood"));
                return 1;
            }
        }

        return 0;
    }
}
