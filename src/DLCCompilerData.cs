/*
 * Static tables mapping console generation numbers to ragebuilder paths: one for generations 7, 8
 * and 9, and an SGA table for generation 9 only.
 */
using RSG.Platform;

namespace DLCCompilerCLI
{
    using System.Collections.Generic;
    public static class DLCCompilerData
    {
        public static IReadOnlyDictionary<int, string> ConsoleGenRagebuilderPaths = new Dictionary<int, string>
        {
            { 7, "" },
            { 8, "" },
            { 9, "" }
        };

        public static IReadOnlyDictionary<int, string> ConsoleGenSGARagebuilderPaths = new Dictionary<int, string>
        {
            {9, "" }
        };
    }
}
