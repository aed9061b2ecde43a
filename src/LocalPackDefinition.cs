/*
 * Holds a pack's name and file path, fixed at construction, and an output location set afterwards.
 */
namespace DLCCompilerCLI
{
    public class LocalPackDefinition
    {
        public string PackName { get; }
        public string PackFilePath { get; }
        public OutputLocation OutputLocation { get; set; }

        public LocalPackDefinition(string packName, string packFilePath)
        {
            PackName = packName;
            PackFilePath = packFilePath;
        }
    }
}
