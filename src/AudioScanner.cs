/*
 * Checks, for each given pack and each of three platforms, that the audio, config and sfx folders
 * exist locally under the dev_gen9_sga build tree exactly when the matching dev_ng depot folder
 * has files. ScanAudio connects to Perforce and fetches or creates a dated pending changelist. It
 * then picks the pack root from the pack name's prefix and calls CompareDirs for each folder level
 * in turn, stopping that platform at the first mismatch. Results are only logged.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Perforce.P4;
using System.IO;
using RSG.Base.Logging;
using File = Perforce.P4.File;

namespace DLCCompilerCLI
{
    static class AudioScanner
    {
        static readonly RSG.Base.Logging.Universal.IUniversalLog Log = LogFactory.ApplicationLog;

        static List<string> branchMapping = new List<string>();

        /// <summary>
        /// Reuses the current user's pending changelist on this client whose description matches
        /// today's date in dd/MM/yyyy form, or creates one, so all runs on one day share a
        /// changelist. Only the up to 300 changelists returned are searched.
        /// </summary>
        static Changelist GetChangelist(RSG.Interop.Perforce.P4 p4)
        {
            string clName = "DLCCompiler Data [" + DateTime.Now.ToString("dd/MM/yyyy") + "] - Automated Submission";
            IList<Changelist> changelists =
                p4.Repository.GetChangelists(new ChangesCmdOptions(ChangesCmdFlags.LongDescription, p4.ClientName,
                        300, ChangeListStatus.Pending, p4.Username));
            Changelist changelist =
                changelists.FirstOrDefault(r => r.Description == clName);
            if (changelist == null)
            {
                changelist = p4.Repository.CreateChangelist(new Changelist()
                {
                    Description = clName,
                    ClientId = p4.ClientName,
                    OwnerName = p4.Username
                });
            }

            return changelist;
        }
        static bool GetPassword(RSG.Interop.Perforce.P4 p4)
        {
            return false;
        }

        static int CompareDirs(RSG.Interop.Perforce.P4 p4, string localDir, string remoteDir)
        {
            // The depot path comes from remoteDir: "X:" becomes a backslash and then every
            // backslash becomes a slash, so "X:/a/b" turns into "//a/b/...", which matches all
            // head files below that folder.
            IList<File> files =
                p4.Repository.GetFiles(null, new[]
                {
            new FileSpec(new DepotPath(remoteDir.Replace("X:", @"\").Replace(@"\", "/") + "/..."),
                VersionSpec.Head)
                });
            // Returns -1 when localDir is missing but the depot has files, and 1 when localDir
            // exists but the depot has none. It returns 0 when both sides exist or both are
            // absent, so a folder missing everywhere still counts as matching.
            if(!Directory.Exists(localDir) && (files != null && files.Count > 0))
            {
                return -1;
            }
            else if (Directory.Exists(localDir) && (files == null || files.Count == 0))
            {
                return 1;
            }
            return 0;
        }


        public static void ScanAudio(string[] packs)
        {
            var p4 = new RSG.Interop.Perforce.P4(GetPassword);
            // A failed connection logs one error and ends the scan before any pack is checked.
            if(!p4.Connect())
            {
                Log.Error("Couldn't complete perforce connection");
                return;
            }

            Changelist changelist = GetChangelist(p4);

            string mpPacksPath = @"X:/gta5_dlc/mpPacks/";
            string spPacksPath = @"X:/gta5_dlc/spPacks/";
            string dlcPatchPacksPath = @"X:/gta5_dlc/patchPacks/";
            string[] platforms = new[] { "xbsx", "ps5", "x64" };
            Dictionary<string, string> outputDirs = new Dictionary<string, string>() { { "xbsx", "xboxone" }, { "ps5", "ps4" }, { "x64", "x64" } };


            foreach (string pack in packs)
            {
                // Packs sit under mpPacks unless the name starts with "sp" or "patch". The checks
                // are case-sensitive, and "sp" is tested first.
                string prefix = mpPacksPath;
                if (pack.StartsWith("sp"))
                    prefix = spPacksPath;
                else if (pack.StartsWith("patch"))
                    prefix = dlcPatchPacksPath;

                foreach (string platform in platforms)
                {
                    // Each platform folder under dev_gen9_sga is paired with its outputDirs folder
                    // under dev_ng, e.g. "ps5" against "ps4" and "x64" against "x64".
                    string audioPack = Path.Combine(prefix, pack, $@"build/dev_gen9_sga/{platform}/audio");
                    string audioDir = Path.Combine(prefix, pack, $@"build/dev_ng/{outputDirs[platform]}/audio");

                    var t = CompareDirs(p4, audioPack, audioDir);
                    // Error - local doesn't exist but remote does
                    if (t == -1)
                    {
                        Log.Error($"Pack {platform} {pack} has no audio folder.");
                        continue;
                    }
                    else // Error - remote doesn't exist but local does
                    if (t == 1)
                    {
                        Log.Error($"Pack {platform} {pack} has audio folder but shouldn't.");
                        continue;
                    }

                    // Config and then sfx are checked only after the level above matched. Any
                    // mismatch logs one error and moves to the next platform, and "seems fine" is
                    // logged only when all three checks return 0.
                    t = CompareDirs(p4, Path.Combine(audioPack, "config"), Path.Combine(audioDir, "config"));
                    // Error - local doesn't exist but remote does
                    if (t == -1)
                    {
                        Log.Error($"Pack {platform} {pack} has no config folder.");
                        continue;
                    }
                    else // Error - remote doesn't exist but local does
                    if (t == 1)
                    {
                        Log.Error($"Pack {platform} {pack} has config folder but shouldn't.");
                        continue;
                    }

                    t = CompareDirs(p4, Path.Combine(audioPack, "sfx"), Path.Combine(audioDir, "sfx"));
                    // Error - local doesn't exist but remote does
                    if (t == -1)
                    {
                        Log.Error($"Pack {platform} {pack} has no sfx folder.");
                        continue;
                    }
                    else // Error - remote doesn't exist but local does
                    if (t == 1)
                    {
                        Log.Error($"Pack {platform} {pack} has sfx folder but shouldn't.");
                        continue;
                    }

                    Log.Message($"Pack {platform} {pack} seems fine.");
                }
            }
        }
    }
}
