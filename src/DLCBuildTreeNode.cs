/*
 * Declares the abstract base for DLC build tree nodes and the state object they share: project
 * configuration, a concurrent queue of output paths, and per-build directory and pack names.
 */
namespace DLCCompilerCLI
{
    using System.Collections.Concurrent;
    using RSG.Configuration;

    public abstract class DLCBuildTreeNode : BuildTreeNode<DLCBuildTreeState>
    {
        protected DLCBuildTreeNode()
        {

        }
    }

    public class DLCBuildTreeState
    {
        /// <summary>
        /// Local copy of the configuration object.
        /// </summary>
        public IProjectCore Config { get; set; }
        
        /// <summary>
        /// Compile gives every build state the same queue, so concurrent builds enqueue their
        /// output paths into it, and it is read once all builds finish.
        /// </summary>
        public ConcurrentQueue<string> p4PathQueue;

        public string PlatformOutputDir { get; set; }
        public string TempPath { get; set; }
        public string PackName { get; set; }
    }
}
