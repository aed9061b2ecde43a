using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text;
using Xunit;

namespace DLCCompilerCLI.Tests
{
    public class JobTests
    {
        /// <summary>
        /// Reads an archive of the packing tool stand-in: its paths with their text.
        /// </summary>
        private static Dictionary<string, string> Archive(string path)
        {
            using (BinaryReader reader = new BinaryReader(File.OpenRead(path)))
            {
                return Enumerable.Range(0, reader.ReadInt32()).ToDictionary(_ => reader.ReadString(), _ => Encoding.UTF8.GetString(reader.ReadBytes(reader.ReadInt32())));
            }
        }

        [Theory]
        [InlineData("-platforms ps9", "Unrecognised platform provided ps9 to -platforms")]
        [InlineData("-buildpacks noSuchPack", "Target Pack \"noSuchPack\" does not exist locally")]
        [InlineData("-branches noSuchBranch", "Target Branch \"noSuchBranch\" is not valid")]
        [InlineData("-bogus", "Unrecognised or incomplete option -bogus")]
        public void BadOptionsAreReportedAndExitOne(string args, string error)
        {
            using (Scratch scratch = new Scratch())
            {
                var (code, output) = scratch.Run(args);
                Assert.Equal(1, code);
                Assert.Contains("[Error] " + error, output);
            }
        }

        [Fact]
        public void SafeCopyLeavesRpfAndDatFilesBehind()
        {
            using (Scratch scratch = new Scratch())
            {
                scratch.Write("from/a.rpf", "");
                scratch.Write("from/sub/b.dat", "");
                scratch.Write("from/sub/c.meta", "");
                IOUtil.CopyFilesRecursively(scratch.At("from"), scratch.At("to"), true);
                // Only file names are compared, so the test shows that c.meta arrives somewhere
                // below "to" but not that it keeps its "sub" folder.
                Assert.Equal(new[] { "c.meta" }, Directory.GetFiles(scratch.At("to"), "*", SearchOption.AllDirectories).Select(Path.GetFileName));
            }
        }

        [Fact]
        public void BuildsEachPackIntoItsOutputBranchAndOpensTheArchivesForAdd()
        {
            using (Scratch scratch = new Scratch())
            {
                scratch.Pack("mpA");
                scratch.Pack("mpB");
                // The name on the right of "=" is the output branch. mpA goes as a title-update
                // pack into the "titleupdate" folder and mpB into "build", both under
                // dev_gen9_sga_live, for example
                // gta5/titleupdate/dev_gen9_sga_live/ps5/dlcPacks/mpA/dlc.rpf.
                const string args = "-tupacks mpA -buildpacks mpB -branches dev_gen9_sga=dev_gen9_sga_live";
                var (code, output) = scratch.Run(args);
                Assert.Equal(0, code);
                // The run still exits 0 while reporting this missing file, so the message is only
                // a warning.
                Assert.Contains("levels/a.rpf is missing from pack mpA", output);

                // Without -platforms, the platforms enabled on either branch are built.
                List<string> added = new List<string>();
                foreach (var (pack, folder) in new[] { ("mpA", "titleupdate"), ("mpB", "build") })
                {
                    foreach (string platform in new[] { "ps5", "xbsx" })
                    {
                        string archive = $"gta5/{folder}/dev_gen9_sga_live/{platform}/dlcPacks/{pack}/dlc.rpf";
                        Dictionary<string, string> entries = Archive(scratch.At("X:/" + archive));
                        Assert.Equal(new[] { "common/data/c.meta", "content.xml", $"{platform}/levels/b.rpf", "setup2.xml" }.OrderBy(e => e, StringComparer.Ordinal), entries.Keys);
                        // The test expects c.meta to hold its pack's name, so an archive built
                        // from the other pack's sources fails here.
                        Assert.Equal(pack, entries["common/data/c.meta"]);
                        added.Add("File: add //" + archive);
                    }
                }
                Assert.Equal(added.OrderBy(a => a, StringComparer.Ordinal), scratch.Opened(1));

                // An archive that can't be replaced fails the run (chattr: the tests run as root).
                string locked = scratch.At("X:/gta5/titleupdate/dev_gen9_sga_live/ps5/dlcPacks/mpA/dlc.rpf");
                // The archive is made immutable with +i because, running as root, ordinary
                // permissions would not stop the tool from replacing it.
                Process.Start("chattr", $"+i \"{locked}\"").WaitForExit();
                try
                {
                    (code, output) = scratch.Run(args);
                    Assert.Equal(1, code);
                    Assert.Contains("[Error] [mpA] - Don't have permission to access " + locked, output);
                }
                finally
                {
                    // The flag is cleared in finally because an immutable file also can't be
                    // deleted when Scratch is disposed.
                    Process.Start("chattr", $"-i \"{locked}\"").WaitForExit();
                }
            }
        }

        [Fact]
        public void SubmitSendsOnlyTheChangedArchivesIntoTheDepot()
        {
            using (Scratch scratch = new Scratch())
            {
                scratch.Pack("mpA");
                scratch.Pack("mpB");
                const string args = "-buildpacks mpA,mpB -platforms ps5 -submit -suppressitypwarn";
                Assert.Equal(0, scratch.Run(args).Code);
                Assert.Contains("Status: Submitted", File.ReadAllText(scratch.At("depot/.changes/1.txt")));
                Assert.Equal("mpB", Archive(scratch.At("depot/gta5/build/dev_gen9_sga/ps5/dlcPacks/mpB/dlc.rpf"))["common/data/c.meta"]);

                // Only mpA's source changes. The rebuilt mpB archive has the same bytes as the
                // submitted one, because the archive format has sorted entries and no timestamps,
                // so an unchanged-only revert can drop it.
                scratch.Write("X:/gta5_dlc/mpPacks/mpA/build/dev_gen9_sga/common/data/c.meta", "changed");
                var (code, output) = scratch.Run(args);
                Assert.Equal(0, code);
                Assert.DoesNotContain("ityp", output);
                // The archive is opened for edit rather than add because the first run's submit
                // put it into the depot.
                Assert.Equal(new[] { "File: edit //gta5/build/dev_gen9_sga/ps5/dlcPacks/mpA/dlc.rpf" }, scratch.Opened(2));
                Assert.Equal("changed", Archive(scratch.At("depot/gta5/build/dev_gen9_sga/ps5/dlcPacks/mpA/dlc.rpf"))["common/data/c.meta"]);

                // With nothing changed, the server refuses the empty changelist and the run fails.
                (code, output) = scratch.Run(args);
                Assert.Equal(1, code);
                Assert.Contains("[Error] Submit of CL3 failed", output);
            }
        }

        [Fact]
        public void PackWithoutContentXmlFailsTheRun()
        {
            using (Scratch scratch = new Scratch())
            {
                scratch.Pack("mpA");
                // Only content.xml is removed from mpA's source tree, so the failure can come only
                // from that file being missing.
                File.Delete(scratch.At("X:/gta5_dlc/mpPacks/mpA/build/dev_gen9_sga/content.xml"));
                var (code, output) = scratch.Run("-buildpacks mpA -platforms ps5");
                Assert.Equal(1, code);
                Assert.Contains("Pack couldn't be validated", output);
            }
        }

        [Fact]
        public void OneProcessorStillBuilds()
        {
            using (Scratch scratch = new Scratch())
            {
                scratch.Pack("mpA");
                // The second argument goes in front of the tool's command; taskset -c 0 confines
                // the run to the first CPU, and the ps5 archive must still be written.
                Assert.Equal(0, scratch.Run("-buildpacks mpA -platforms ps5", "taskset -c 0 mono").Code);
                Assert.True(File.Exists(scratch.At("X:/gta5/build/dev_gen9_sga/ps5/dlcPacks/mpA/dlc.rpf")));
            }
        }

        [Fact]
        public void OtherProjectBuildsItsDlcProjectsForEveryEnabledPlatform()
        {
            // The first Replace renames the project. The second drops the dlcRoot attribute, so
            // RootDirectoryDLC loads as null, and closes the tag with one dlc child that points at
            // mpA's folder.
            string project = Scratch.Project.Replace("name='gta5'", "name='other'")
                .Replace("dlcRoot='X:/gta5_dlc'>", "><dlc name='mpA' root='X:/gta5_dlc/mpPacks/mpA'/>");
            using (Scratch scratch = new Scratch(project))
            {
                scratch.Pack("mpA");
                // With no options at all, the only platform folders written must be those of the
                // two enabled targets, ps5 and xbsx.
                Assert.Equal(0, scratch.Run("").Code);
                Assert.Equal(new[] { "ps5", "xbsx" }, Directory.GetDirectories(scratch.At("X:/gta5/build/dev_gen9_sga")).Select(Path.GetFileName).OrderBy(p => p));
            }
        }

        [Fact]
        public void DlcPatchIntegratesIntoTodaysChangelist()
        {
            using (Scratch scratch = new Scratch())
            {
                // The dev_ng patch files are written to both the depot and the workspace, so each
                // source exists on both sides.
                foreach (string root in new[] { "depot", "X:" })
                {
                    scratch.Write(root + "/gta5/titleupdate/dev_ng/dlc_patch/patchA/common/x.meta", "x");
                    scratch.Write(root + "/gta5/titleupdate/dev_ng/dlc_patch/patchA/content.xml", "c");
                    scratch.Write(root + "/gta5/titleupdate/dev_ng/dlc_patch/patchB/setup2.xml", "s");
                }
                // These two sources exist only in the depot, and the test pins the exact target
                // path expected for each of them.
                scratch.Write("depot/gta5_dlc/mpPacks/mpBiker_base_mpLowrider/build/dev_gen9_sga/x64/a.rpf", "a");
                scratch.Write("depot/gta5_dlc/mppacks/mpheist3/build/dev_gen9_sga/xbsx/levels/gta5/props/prop_ch_casino_backarea.rpf", "b");

                var (code, output) = scratch.Run("-dlcpatch");
                Assert.Equal(0, code);
                Assert.Contains("DLC Patch Completed", output);
                // Integration copies files into the workspace and creates their folders, so the
                // patchB target folder must now exist.
                Assert.True(Directory.Exists(scratch.At("X:/gta5/titleupdate/dev_gen9_sga/dlc_patch/patchB")));
                const string from = "//gta5/titleupdate/dev_ng/dlc_patch/", to = "//gta5/titleupdate/dev_gen9_sga/dlc_patch/";
                // Each line reads "integrate <target> <source>" because IntegrateFiles passes the
                // target, a space and the source file to Open.
                Assert.Equal(new[]
                {
                    "File: integrate //depot/gta5/titleupdate/dev_gen9_sga/dlc_patch/mpHeist3/xbsx/levels/gta5/props/prop_ch_casino_backarea.rpf //gta5_dlc/mppacks/mpheist3/build/dev_gen9_sga/xbsx/levels/gta5/props/prop_ch_casino_backarea.rpf",
                    $"File: integrate {to}mpLowrider/x64/a.rpf //gta5_dlc/mpPacks/mpBiker_base_mpLowrider/build/dev_gen9_sga/x64/a.rpf",
                    $"File: integrate {to}patchA/common/x.meta {from}patchA/common/x.meta",
                    $"File: integrate {to}patchA/content.xml {from}patchA/content.xml",
                    $"File: integrate {to}patchB/setup2.xml {from}patchB/setup2.xml",
                }, scratch.Opened(1));
            }
        }

        [Fact]
        public void ScanAudioReportsEachPackAndPlatform()
        {
            using (Scratch scratch = new Scratch())
            {
                // The depot holds the dev_ng layouts and the workspace holds dev_gen9_sga. The
                // expected lines pair xbsx with xboxone, ps5 with ps4 and x64 with x64. For
                // example, mpA has audio/config for x64 in dev_ng but only an audio file in gen9,
                // which gives "has no config folder".
                foreach (string file in new[]
                {
                    "depot/gta5_dlc/mpPacks/mpA/build/dev_ng/xboxone/audio/config/a.dat",
                    "depot/gta5_dlc/mpPacks/mpA/build/dev_ng/x64/audio/config/a.dat",
                    "X:/gta5_dlc/mpPacks/mpA/build/dev_gen9_sga/ps5/audio/a.dat",
                    "X:/gta5_dlc/mpPacks/mpA/build/dev_gen9_sga/x64/audio/a.dat",
                    "depot/gta5_dlc/spPacks/spB/build/dev_ng/xboxone/audio/config/a.dat",
                    "X:/gta5_dlc/spPacks/spB/build/dev_gen9_sga/xbsx/audio/config/a.dat",
                    "X:/gta5_dlc/spPacks/spB/build/dev_gen9_sga/xbsx/audio/sfx/a.awc",
                    "depot/gta5_dlc/patchPacks/patchC/build/dev_ng/ps4/audio/config/a.dat",
                    "X:/gta5_dlc/patchPacks/patchC/build/dev_gen9_sga/ps5/audio/config/a.dat",
                })
                {
                    scratch.Write(file, "");
                }

                var (code, output) = scratch.Run("-scanaudio mpA,spB,patchC");
                Assert.Equal(0, code);
                Assert.Equal(new[]
                {
                    "[Error] Pack xbsx mpA has no audio folder.",
                    "[Error] Pack ps5 mpA has audio folder but shouldn't.",
                    "[Error] Pack x64 mpA has no config folder.",
                    "[Error] Pack xbsx spB has sfx folder but shouldn't.",
                    "[Message] Pack ps5 spB seems fine.",
                    "[Message] Pack x64 spB seems fine.",
                    "[Message] Pack xbsx patchC seems fine.",
                    "[Message] Pack ps5 patchC seems fine.",
                    "[Message] Pack x64 patchC seems fine.",
                }, output.Split('\n').Where(l => l.Contains("] Pack ")));
            }
        }
    }
}
