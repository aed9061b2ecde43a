// Stand-in for the studio's platform library: the platforms and their names.
using System;
using System.Linq;

namespace RSG.Platform
{
    /// <summary>
    /// The default value, Unknown, means "not recognised".
    /// </summary>
    public enum Platform { Unknown, Ps4, Ps5, XboxOne, Xbsx, Win64 }

    public static class PlatformUtils
    {
        // For each platform: the name on the command line and for the packing tool, its output
        // folder and its friendly name.
        private static readonly Tuple<Platform, string, string, string>[] names =
        {
            Tuple.Create(Platform.Ps4, "ps4", "ps4", "PlayStation 4"),
            Tuple.Create(Platform.Ps5, "ps5", "ps5", "PlayStation 5"),
            Tuple.Create(Platform.XboxOne, "xboxone", "xboxone", "Xbox One"),
            Tuple.Create(Platform.Xbsx, "xbsx", "xbsx", "Xbox Series X|S"),
            Tuple.Create(Platform.Win64, "win64", "x64", "Windows 64-bit"),
        };

        public static Platform PlatformFromString(string name) =>
            names.FirstOrDefault(n => string.Equals(n.Item2, name, StringComparison.OrdinalIgnoreCase))?.Item1 ?? default(Platform);

        public static string PlatformToRagebuilderPlatform(Platform platform) => names.First(n => n.Item1 == platform).Item2;
        public static string PlatformToOutputDirectory(Platform platform) => names.First(n => n.Item1 == platform).Item3;
        public static string PlatformToFriendlyName(Platform platform) => names.First(n => n.Item1 == platform).Item4;
    }
}
