// Stand-in for the studio's configuration library: the command options and the project
// configuration, read from one plain project.xml, its folders taken from the working folder:
// <project name="" friendlyName="" root="" dlcRoot="">
//   <dlc name="" root="" />
//   <branch name=""><target platform="ps5" enabled="true" /></branch>
// </project>
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Xml.Linq;
namespace RSG.Configuration
{
    using Platform = RSG.Platform.Platform;
    using PlatformUtils = RSG.Platform.PlatformUtils;

    public class CommandOptions
    {
        private readonly IDictionary<string, object> values;

        public CommandOptions(IDictionary<string, object> values, IConfig config)
        {
            this.values = values;
            Config = config;
        }

        public IConfig Config { get; }
        public object this[string name] => values[name];
        public bool ContainsOption(string name) => values.ContainsKey(name);
    }

    public interface IConfig
    {
        IProjectCore Project { get; }
    }

    public interface IProjectCore
    {
        IConfig Config { get; }
        string Name { get; }
        string FriendlyName { get; }
        string RootDirectory { get; }
        string RootDirectoryDLC { get; }
        IEnumerable<IProjectCore> DLCProjects { get; }
        IReadOnlyDictionary<string, IBranch> Branches { get; }
    }

    public interface IBranch
    {
        string Name { get; }
        IProjectCore Project { get; }
        IReadOnlyDictionary<Platform, ITarget> Targets { get; }
    }

    public interface ITarget
    {
        Platform Platform { get; }
        bool Enabled { get; }
    }

    internal class ProjectConfig : IConfig
    {
        public IProjectCore Project { get; private set; }

        public static ProjectConfig Load(string path)
        {
            XElement root = XDocument.Load(path).Root;
            ProjectConfig config = new ProjectConfig();
            ProjectCore project = new ProjectCore
            {
                Config = config,
                Name = (string)root.Attribute("name"),
                FriendlyName = (string)root.Attribute("friendlyName"),
                RootDirectory = FullPath(root, "root"),
                RootDirectoryDLC = FullPath(root, "dlcRoot"),
                DLCProjects = root.Elements("dlc").Select(d => new ProjectCore
                {
                    Config = config, Name = (string)d.Attribute("name"), RootDirectory = FullPath(d, "root")
                }).ToList()
            };
            project.Branches = root.Elements("branch").ToDictionary(b => (string)b.Attribute("name"), b => (IBranch)new Branch
            {
                Name = (string)b.Attribute("name"),
                Project = project,
                Targets = b.Elements("target").Select(t => new Target
                {
                    Platform = PlatformUtils.PlatformFromString((string)t.Attribute("platform")),
                    Enabled = (bool)t.Attribute("enabled")
                }).ToDictionary(t => t.Platform, t => (ITarget)t)
            });
            config.Project = project;
            return config;
        }

        private static string FullPath(XElement element, string name) =>
            element.Attribute(name) == null ? null : Path.GetFullPath((string)element.Attribute(name));

        private class ProjectCore : IProjectCore
        {
            public IConfig Config { get; set; }
            public string Name { get; set; }
            public string FriendlyName { get; set; }
            public string RootDirectory { get; set; }
            public string RootDirectoryDLC { get; set; }
            public IEnumerable<IProjectCore> DLCProjects { get; set; }
            public IReadOnlyDictionary<string, IBranch> Branches { get; set; }
        }

        private class Branch : IBranch
        {
            public string Name { get; set; }
            public IProjectCore Project { get; set; }
            public IReadOnlyDictionary<Platform, ITarget> Targets { get; set; }
        }

        private class Target : ITarget
        {
            public Platform Platform { get; set; }
            public bool Enabled { get; set; }
        }
    }
}
