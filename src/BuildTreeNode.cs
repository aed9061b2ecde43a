using System.Collections.Generic;
using System.Threading.Tasks;
using RSG.Base.Logging;
using RSG.Base.Logging.Universal;

namespace DLCCompilerCLI
{
    /// <summary>
    /// Represents a single node in the build tree
    /// </summary>
    /// <typeparam name="T"></typeparam>
    public abstract class BuildTreeNode<T>
    {
        protected readonly IUniversalLog Log = LogFactory.ApplicationLog;

        protected abstract IEnumerable<BuildTreeNode<T>> children { get; }

        /// <summary>
        /// The step that will be run before the children of this node are run
        /// </summary>
        /// <param name="state">The DLC state</param>
        /// <returns>True if the build succeeds, False otherwise</returns>
        protected abstract Task<bool> PreChildBuildStep(T state);

        /// <summary>
        /// The step that will be ran after the children of this node are run
        /// </summary>
        /// <param name="state">The DLC state</param>
        /// <returns>True if the build succeeds, False otherwise</returns>
        protected abstract Task<bool> PostChildCleanupStep(T state);

        /// <summary>
        /// Build this node and all its children
        /// </summary>
        /// <param name="state">The DLC state</param>
        /// <returns>True if the build succeeds, False otherwise</returns>
        public async Task<bool> Build(T state)
        {
            var result = await PreChildBuildStep(state);
            if (!result) return result;

            foreach (BuildTreeNode<T> child in children)
            {
                if (!await child.Build(state)) return false;
            }
            result = await PostChildCleanupStep(state);
            return result;
        }
    }
}
