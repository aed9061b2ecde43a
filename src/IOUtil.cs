/*
 * Copies directory trees and single files over existing ones, clearing any read-only flag on each
 * target first so the overwrite doesn't fail.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace DLCCompilerCLI
{
    public static class IOUtil
    {
        /// <summary>
        /// The target root is created here because the recursive overload only creates
        /// subdirectories.
        /// </summary>
        public static void CopyFilesRecursively(string source, string target, bool safe)
        {
            Directory.CreateDirectory(target);
            CopyFilesRecursively(new DirectoryInfo(source), new DirectoryInfo(target), safe);
        }

        public static void CopyFilesRecursively(DirectoryInfo source, DirectoryInfo target, bool safe)
        {
            string[] disallowedFiles = new[] { ".rpf", ".dat" };

            foreach (DirectoryInfo dir in source.GetDirectories())
                CopyFilesRecursively(dir, target.CreateSubdirectory(dir.Name), safe);
            foreach (FileInfo file in source.GetFiles())
            {
                string destFile = Path.Combine(target.FullName, file.Name);
                // The read-only flag is cleared even when the file is then skipped.
                if (File.Exists(destFile) && File.GetAttributes(destFile).HasFlag(FileAttributes.ReadOnly))
                {
                    File.SetAttributes(destFile, FileAttributes.Normal);
                }
                string ext = file.Extension;
                // With safe set, files whose extension is exactly ".rpf" or ".dat" are skipped.
                // The match is case-sensitive, so ".RPF" is still copied.
                if (!safe || !disallowedFiles.Any(e => e == ext))
                {
                    file.CopyTo(destFile, true);
                }

            }
        }

        /// <summary>
        /// Copies sourceFile into location under the same name, overwriting, and leaves the source
        /// in place. A missing source does nothing.
        /// </summary>
        public static void MoveFileIfExists(string sourceFile, string location)
        {
            string dest = Path.Combine(location, Path.GetFileName(sourceFile));
            if (File.Exists(sourceFile))
            {
                if (File.Exists(dest) && File.GetAttributes(dest).HasFlag(FileAttributes.ReadOnly))
                {
                    File.SetAttributes(dest, FileAttributes.Normal);
                }
                File.Copy(sourceFile, dest, true);
            }
        }
    }
}
