/*
 * Branches DLC patch content into the dev_gen9_sga tree through Perforce, with every integration
 * going into one dated pending changelist. CreateDLCPatch first mirrors each pack folder found
 * locally under the dev_ng dlc_patch folder. It then integrates the per-platform build output of a
 * fixed list of packs into the pack named after their "_base_" suffix, and finally three single
 * files. Integrate and IntegrateIfExists append a source/target line to branchMapping for each
 * pair, and the joined lines end up on the clipboard.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Perforce.P4;
using System.IO;
using System.Windows.Forms;
using RSG.Base.Logging;
using File = System.IO.File;

namespace DLCCompilerCLI
{
    static class DLCPatchBuilder
    {
        static readonly RSG.Base.Logging.Universal.IUniversalLog Log = LogFactory.ApplicationLog;

        /// <summary>
        /// Filled by the integrate helpers and never cleared, so a second CreateDLCPatch call in
        /// one process would put the earlier lines on the clipboard again.
        /// </summary>
        static List<string> branchMapping = new List<string>();

        /// <summary>
        /// Finds the current user's pending changelist on this client named with today's date
        /// (dd/MM/yyyy) among up to 300 returned, creating it if absent, so runs on one day add to
        /// the same changelist.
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

        /// <summary>
        /// Force-integrates the head revision of src into dst within changelist cl. It then records
        /// "src dst" with the leading "X:" of each replaced by "\\depot"; paths without "X:", such
        /// as the three depot paths at the end of CreateDLCPatch, are recorded unchanged.
        /// </summary>
        static void Integrate(RSG.Interop.Perforce.P4 p4, Changelist cl, string src, string dst)
        {
            FileSpec srcSpec = new FileSpec(new ClientPath(src), VersionSpec.Head);
            FileSpec dstSpec = new FileSpec(new ClientPath(dst), VersionSpec.None);
            p4.Client.IntegrateFiles(srcSpec, new IntegrateFilesCmdOptions(IntegrateFilesCmdFlags.Force, cl.Id, 0, null, null, null), new []{dstSpec});
            branchMapping.Add(src.Replace("X:", @"\\depot") + " " + dst.Replace("X:", @"\\depot"));
        }
        /// <summary>
        /// Same as Integrate, but only when src exists as a local file, so an unsynced file is
        /// skipped and leaves no mapping line.
        /// </summary>
        static void IntegrateIfExists(RSG.Interop.Perforce.P4 p4, Changelist cl, string src, string dst)
        {
            if (File.Exists(src))
            {
                FileSpec srcSpec = new FileSpec(new ClientPath(src), VersionSpec.Head);
                FileSpec dstSpec = new FileSpec(new ClientPath(dst), VersionSpec.None);
                p4.Client.IntegrateFiles(srcSpec, new IntegrateFilesCmdOptions(IntegrateFilesCmdFlags.Force, cl.Id, 0, null, null, null), new[] { dstSpec });
                branchMapping.Add(src.Replace("X:", @"\\depot") + " " + dst.Replace("X:", @"\\depot"));
            }
        }

        public static void CreateDLCPatch()
        {
            var p4 = new RSG.Interop.Perforce.P4(GetPassword);
            if (!p4.Connect())
            {
                Log.Error("Couldn't complete perforce connection");
                return;
            }

            Changelist changelist = GetChangelist(p4);

            string dlcPackPath = @"X:/gta5/titleupdate/dev_ng/dlc_patch";
            string shadersPath = @"X:/gta5/titleupdate/dev_gen9_sga/dlc_patch";

            // GetDirectories returns full paths; GetFileName gives the bare folder name, which
            // becomes the pack folder in the target tree and is created if missing.
            foreach (string pack in Directory.GetDirectories(dlcPackPath))
            {
                string packName = Path.GetFileName(pack);
                string shaderPack = Path.Combine(shadersPath, packName);
                Directory.CreateDirectory(shaderPack);

                Log.Message($"Checking {packName}");
                // The common tree is integrated only when it exists locally, and content.xml and
                // setup2.xml are each checked on their own.
                if (Directory.Exists(Path.Combine(pack, "common")))
                {
                    Log.Message($"Populating {packName}");
                    Integrate(p4, changelist, Path.Combine(pack, @"common/..."), Path.Combine(shaderPack, @"common/..."));
                }
                IntegrateIfExists(p4, changelist, Path.Combine(pack, "content.xml"), Path.Combine(shaderPack, "content.xml"));
                IntegrateIfExists(p4, changelist, Path.Combine(pack, "setup2.xml"), Path.Combine(shaderPack, "setup2.xml"));
            }

            string[] dlcPacks = new[]
            {
                "mpExecutive_base_mpHeist",
                "mpBiker_base_mpHeist",
                "mpImportExport_base_mpHeist",
                "mpSmuggler_base_mpHeist",
                "mpVinewood_base_mpHeist",
                "mpBiker_base_mpLowrider",
                "mpBattle_base_mpChristmas2017",
            };
            foreach(string pack in dlcPacks)
            {
                string dlcPackOutput = @"X:/gta5_dlc/mpPacks/" + pack + @"/build/dev_gen9_sga";
                // The target pack is the text after "_base_", e.g. "mpBiker_base_mpLowrider" gives
                // "mpLowrider". A name without "_base_" would make index 1 throw.
                string shaderPackName = pack.Split(new[] { "_base_" }, StringSplitOptions.RemoveEmptyEntries)[1];

                Log.Message($"Applying patch {pack} to {shaderPackName}");

                string shaderPack = Path.Combine(shadersPath, shaderPackName);
                // The three platform folders are integrated with no local existence check.
                Integrate(p4, changelist, Path.Combine(dlcPackOutput, @"ps5/..."), Path.Combine(shaderPack, @"ps5/..."));
                Integrate(p4, changelist, Path.Combine(dlcPackOutput, @"x64/..."), Path.Combine(shaderPack, @"x64/..."));
                Integrate(p4, changelist, Path.Combine(dlcPackOutput, @"xbsx/..."), Path.Combine(shaderPack, @"xbsx/..."));
            }

            //Casino backarea shaders for mpHeist3
            Integrate(p4, changelist, @"//gta5_dlc/mppacks/mpheist3/build/dev_gen9_sga/ps5/levels/gta5/props/prop_ch_casino_backarea.rpf", @"//depot/gta5/titleupdate/dev_gen9_sga/dlc_patch/mpHeist3/ps5/levels/gta5/props/prop_ch_casino_backarea.rpf");
            Integrate(p4, changelist, @"//gta5_dlc/mppacks/mpheist3/build/dev_gen9_sga/xbsx/levels/gta5/props/prop_ch_casino_backarea.rpf", @"//depot/gta5/titleupdate/dev_gen9_sga/dlc_patch/mpHeist3/xbsx/levels/gta5/props/prop_ch_casino_backarea.rpf");
            Integrate(p4, changelist, @"//gta5_dlc/mppacks/mpheist3/build/dev_gen9_sga/x64/levels/gta5/props/prop_ch_casino_backarea.rpf", @"//depot/gta5/titleupdate/dev_gen9_sga/dlc_patch/mpHeist3/x64/levels/gta5/props/prop_ch_casino_backarea.rpf");

            // Joins the mapping lines with the platform newline and puts them on the clipboard,
            // which Windows Forms allows only from an STA thread.
            Clipboard.SetText(String.Join(Environment.NewLine, branchMapping.ToArray()));
        }
    }
}
