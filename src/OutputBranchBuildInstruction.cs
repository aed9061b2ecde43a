using System;
using System.Collections.Generic;
using System.IO;
using System.Threading.Tasks;
using RSG.Configuration;

namespace DLCCompilerCLI
{
    public class OutputBranchBuildInstruction : DLCBuildTreeNode
    {
        protected override IEnumerable<BuildTreeNode<DLCBuildTreeState>> children { get; } = new DLCBuildTreeNode[0];
        public IReadOnlyList<IBranch> OutputBranches { get; private set; }
        public OutputLocation BranchLocation { get; private set; }

        public OutputBranchBuildInstruction(OutputLocation outputLocation, params IBranch[] outputBranches)
        {
            BranchLocation = outputLocation;
            OutputBranches = outputBranches;
        }
        /// <summary>
        /// Sends every file in the temp folder to each output branch. The last branch gets a move,
        /// so the temp copy is gone after that, and every earlier branch gets a copy. Each output
        /// path is queued for the depot once it is written; the first file that can't be written
        /// fails the step.
        /// </summary>
        protected override async Task<bool> PreChildBuildStep(DLCBuildTreeState state)
        {
            string[] fileList = Directory.GetFiles(state.TempPath);

            foreach (string file in fileList)
            {
      
                for (int i = 0; i < OutputBranches.Count; i++)
                {
                    var outputBranch = OutputBranches[i];
                    // The output folder is root/(titleupdate or
                    // build)/branch/platform/dlcPacks/pack.
                    string outputDir = Path.Combine(outputBranch.Project.RootDirectory, BranchLocation==OutputLocation.Titleupdate?"titleupdate":"build", outputBranch.Name, state.PlatformOutputDir, "dlcPacks", state.PackName);
                    Directory.CreateDirectory(outputDir);
                    string fileOutputPath = Path.Combine(outputDir, Path.GetFileName(file));

                    // The loop index is captured inside the lambda, but each task is awaited
                    // before the next step, so it sees the current value.
                    bool result = await Task.Run(() =>
                    {
                        try
                        {
                            // Any existing file is deleted first because File.Copy here does not
                            // overwrite. A failed delete returns false.
                            if (File.Exists(fileOutputPath))
                            {
                                if (File.GetAttributes(fileOutputPath).HasFlag(FileAttributes.ReadOnly))
                                {
                                    File.SetAttributes(fileOutputPath, FileAttributes.Normal);
                                }
                                File.Delete(fileOutputPath);
                            }
                        }
                        catch (UnauthorizedAccessException)
                        {
                            Log.Error("[" + state.PackName + "] - Don't have permission to access " + fileOutputPath);
                            return false;
                        }
                        catch (IOException)
                        {
                            Log.Error("[" + state.PackName + "] - Couldn't delete existing rpf at " + fileOutputPath + " - is it open?");
                            return false;
                        }

                        if (i == OutputBranches.Count - 1)
                        {
                            File.Move(file, fileOutputPath);
                        }
                        else
                        {
                            File.Copy(file, fileOutputPath);
                        }
                        return true;
                    });
                    if (!result) return false;
                    state.p4PathQueue.Enqueue(fileOutputPath);
                }
            }
            return true;
        }

        protected override Task<bool> PostChildCleanupStep(DLCBuildTreeState state)
        {
            return Task.FromResult(true);
        }
    }
}
