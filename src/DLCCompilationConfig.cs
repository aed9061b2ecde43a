/*
 * Holds the build options parsed from the command line: logging flags, the set of target
 * platforms, the set of target packs with each pack's output location, and the output branch
 * strings. Adding or removing a platform or pack clears the matching "all" flag. An explicit list
 * therefore replaces the default of targeting everything, even when removals leave it empty.
 */
namespace DLCCompilerCLI
{
    using System.Collections.Generic;
    using RSG.Platform;

    public class DLCCompilationBranchConfig 
    {
        public string PackName { get; set; }
        public OutputLocation OutputLocation { get; set; }
    }

    public class DLCCompilationConfig
    {
        #region Properties and Fields
        public bool AutoSubmit { get; set; } = false;
        public bool Verbose { get; set; } = false;
        public bool SuppressItypWarnings { get; set; } = false;

        public bool TargetAllPlatforms { get; set; } = true;
        private HashSet<Platform> platforms = new HashSet<Platform>();
        public IReadOnlyCollection<Platform> Platforms => this.platforms;
        public void AddTargetPlatform(Platform targetPlatform)
        {
            this.TargetAllPlatforms = false;
            this.platforms.Add(targetPlatform);
        }
        /// <summary>
        /// Removing also clears TargetAllPlatforms, so removing from an empty set leaves an empty
        /// explicit list.
        /// </summary>
        public void RemoveTargetPlatform(Platform targetPlatform)
        {
            this.TargetAllPlatforms = false;
            this.platforms.Remove(targetPlatform);
        }

        public bool TargetAllPacks { get; set; } = true;
        /// <summary>
        /// DLCCompilationBranchConfig uses default reference equality, so adding the same pack name
        /// twice keeps two entries. RemoveTargetPack removes every entry with that name.
        /// </summary>
        private HashSet<DLCCompilationBranchConfig> packs = new HashSet<DLCCompilationBranchConfig>();
        public IReadOnlyCollection<DLCCompilationBranchConfig> Packs => this.packs;
        public void AddTargetPack(string targetPack, OutputLocation location)
        {
            this.TargetAllPacks = false;
            this.packs.Add(new DLCCompilationBranchConfig()
            {
                PackName = targetPack, OutputLocation = location
            });
        }
        public void RemoveTargetPack(string targetPack)
        {
            this.TargetAllPacks = false;
            // This name match is case-sensitive, while DLCCompiler matches pack names ignoring
            // case.
            this.packs.RemoveWhere((p) => p.PackName == targetPack);
        }

        /// <summary>
        /// Each entry is either a single branch name or "input=output"; DLCCompiler splits entries
        /// on '='.
        /// </summary>
        private HashSet<string> outputBranches = new HashSet<string>();
        public IReadOnlyCollection<string> OutputBranches => this.outputBranches;
        public void AddOutputBranch(string targetBranch)
        {
            this.outputBranches.Add(targetBranch);
        }
        public void RemoveOutputBranch(string targetBranch)
        {
            this.outputBranches.Remove(targetBranch);
        }
        #endregion
    }
}
