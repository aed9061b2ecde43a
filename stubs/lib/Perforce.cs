// Stand-in for the Perforce .NET API, working on the stand-in depot: depot path //a/b is the file
// a/b in the depot folder, and the workspace maps X:/a/b in the working folder to //a/b.
// Changelists are plain text files in the depot folder's .changes folder, one per changelist:
// "Change:", "Status:", "User:", "Client:", "Description:" and a "File: <action> <depot path>
// [<source>]" line for each opened file.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace Perforce.P4
{
    public enum ChangeListStatus { Pending, Submitted }
    public enum ChangesCmdFlags { LongDescription }
    public enum EditFilesCmdFlags { None }
    public enum AddFilesCmdFlags { None }
    public enum RevertFilesCmdFlags { UnchangedOnly }
    public enum IntegrateFilesCmdFlags { Force }

    public class Options
    {
        public Options(Enum flags, int changeList, string fileType)
        {
            Flags = flags;
            ChangeList = changeList;
        }

        public Enum Flags { get; }
        public int ChangeList { get; }
    }

    public class RevertCmdOptions : Options
    {
        public RevertCmdOptions(RevertFilesCmdFlags flags, int changeList) : base(flags, changeList, null)
        {
        }
    }

    public class IntegrateFilesCmdOptions : Options
    {
        /// <summary>
        /// This stub ignores maxFiles, branch, stream and parentStream, while the Perforce .NET API
        /// passes them on to the integrate command.
        /// </summary>
        public IntegrateFilesCmdOptions(IntegrateFilesCmdFlags flags, int changeList, int maxFiles, string branch, string stream, string parentStream)
            : base(flags, changeList, null)
        {
        }
    }

    /// <summary>
    /// This stub takes no arguments, while the API's submit options carry flags, a changelist and a
    /// description.
    /// </summary>
    public class SubmitCmdOptions
    {
    }

    public class ChangesCmdOptions
    {
        public ChangesCmdOptions(ChangesCmdFlags flags, string clientName, int maxItems, ChangeListStatus status, string user)
        {
            ClientName = clientName;
            MaxItems = maxItems;
            Status = status;
            User = user;
        }

        public string ClientName { get; }
        public int MaxItems { get; }
        public ChangeListStatus Status { get; }
        public string User { get; }
    }

    public abstract class PathSpec
    {
        protected PathSpec(string path)
        {
            Path = path;
        }

        public string Path { get; }
    }

    public class DepotPath : PathSpec
    {
        public DepotPath(string path) : base(path) { }
    }

    public class ClientPath : PathSpec
    {
        public ClientPath(string path) : base(path) { }
    }

    public class LocalPath : PathSpec
    {
        public LocalPath(string path) : base(path) { }
    }

    public class VersionSpec
    {
        public static readonly VersionSpec Head = new VersionSpec();
        public static readonly VersionSpec None = new VersionSpec();
    }

    public class FileSpec
    {
        public FileSpec(DepotPath depotPath, ClientPath clientPath, LocalPath localPath, VersionSpec version)
        {
            DepotPath = depotPath;
            ClientPath = clientPath;
            LocalPath = localPath;
        }

        public FileSpec(PathSpec path, VersionSpec version) : this(path as DepotPath, path as ClientPath, path as LocalPath, version)
        {
        }

        public DepotPath DepotPath { get; }
        public ClientPath ClientPath { get; }
        public LocalPath LocalPath { get; }

        internal string Depot => DepotPath?.Path ?? Client.ToDepot((ClientPath ?? (PathSpec)LocalPath).Path);

        public static IList<FileSpec> UnversionedSpecList(IList<FileSpec> specs) =>
            specs.Select(s => new FileSpec(s.DepotPath, s.ClientPath, s.LocalPath, null)).ToList();
    }

    public class File : FileSpec
    {
        internal File(string depotPath) : base(new DepotPath(depotPath), VersionSpec.Head)
        {
        }
    }

    public class Changelist
    {
        public int Id { get; internal set; }
        public string Description { get; set; }
        public string ClientId { get; set; }
        public string OwnerName { get; set; }
        internal ChangeListStatus Status { get; set; }
        internal Repository Repository { get; set; }

        /// <summary>
        /// Each opened file: its action, its depot path and, for an integration, its source.
        /// </summary>
        internal List<string> Files { get; set; } = new List<string>();

        /// <summary>
        /// Writes each opened file from the workspace into the depot. A changelist with no open
        /// files is refused, as the server does.
        /// </summary>
        public void Submit(SubmitCmdOptions options)
        {
            Changelist current = Repository.LoadChangelist(Id);
            if (current.Files.Count == 0)
            {
                throw new InvalidOperationException("Change " + Id + " has no files to submit.");
            }

            foreach (string file in current.Files)
            {
                string depotPath = file.Split(' ')[1];
                Directory.CreateDirectory(System.IO.Path.GetDirectoryName(Repository.DepotFile(depotPath)));
                System.IO.File.Copy(Client.ToLocal(depotPath), Repository.DepotFile(depotPath), true);
            }

            current.Status = ChangeListStatus.Submitted;
            current.Save();
        }

        internal void Save()
        {
            System.IO.File.WriteAllLines(Repository.ChangeFile(Id),
                new[] { "Change: " + Id, "Status: " + Status, "User: " + OwnerName, "Client: " + ClientId, "Description: " + Description }
                .Concat(Files.Select(f => "File: " + f)));
        }

        internal static Changelist Load(Repository repository, string path)
        {
            List<string[]> fields = System.IO.File.ReadAllLines(path).Select(l => l.Split(new[] { ": " }, 2, StringSplitOptions.None)).ToList();
            string Field(string key) => fields.First(f => f[0] == key)[1];
            return new Changelist
            {
                Id = int.Parse(Field("Change")),
                Status = (ChangeListStatus)Enum.Parse(typeof(ChangeListStatus), Field("Status")),
                OwnerName = Field("User"),
                ClientId = Field("Client"),
                Description = Field("Description"),
                Repository = repository,
                Files = fields.Where(f => f[0] == "File").Select(f => f[1]).ToList()
            };
        }
    }

    public class Repository
    {
        private readonly string root;

        internal Repository(string root)
        {
            this.root = root;
            Directory.CreateDirectory(Path.Combine(root, ".changes"));
        }

        internal string DepotFile(string depotPath) => Path.Combine(root, depotPath.Substring(2));
        internal string ChangeFile(int id) => Path.Combine(root, ".changes", id + ".txt");
        internal Changelist LoadChangelist(int id) => Changelist.Load(this, ChangeFile(id));

        public IList<Changelist> GetChangelists(ChangesCmdOptions options) =>
            Directory.GetFiles(Path.Combine(root, ".changes")).Select(f => Changelist.Load(this, f))
                .Where(c => c.Status == options.Status && c.ClientId == options.ClientName && c.OwnerName == options.User)
                .OrderByDescending(c => c.Id).Take(options.MaxItems).ToList();

        public Changelist CreateChangelist(Changelist changelist)
        {
            changelist.Id = Directory.GetFiles(Path.Combine(root, ".changes")).Length + 1;
            changelist.Repository = this;
            changelist.Save();
            return changelist;
        }

        /// <summary>
        /// The given files that the depot holds, by their depot paths.
        /// </summary>
        public IList<FileSpec> GetDepotFiles(IList<FileSpec> specs, Options options) =>
            specs.Where(s => System.IO.File.Exists(DepotFile(s.Depot))).Select(s => new FileSpec(new DepotPath(s.Depot), VersionSpec.Head)).ToList();

        /// <summary>
        /// This stub ignores the options and returns only depot paths, with no revision or file
        /// type, unlike the API's GetFiles, which returns each file's metadata.
        /// </summary>
        public IList<File> GetFiles(Options options, params FileSpec[] specs) =>
            specs.SelectMany(s => Expand(s.Depot)).Select(d => new File(d)).ToList();

        /// <summary>
        /// "//a/b/..." gives every depot file below //a/b; any other path gives the file itself
        /// where the depot holds it.
        /// </summary>
        internal IEnumerable<string> Expand(string depotPath)
        {
            if (!depotPath.EndsWith("/..."))
            {
                return System.IO.File.Exists(DepotFile(depotPath)) ? new[] { depotPath } : new string[0];
            }

            string prefix = depotPath.Substring(0, depotPath.Length - 3);
            string folder = DepotFile(prefix);
            return Directory.Exists(folder)
                ? Directory.GetFiles(folder, "*", SearchOption.AllDirectories).Select(f => prefix + f.Substring(folder.Length).TrimStart('/'))
                : new string[0];
        }
    }

    public class Client
    {
        private readonly Repository repository;

        internal Client(Repository repository)
        {
            this.repository = repository;
        }

        /// <summary>
        /// Maps a workspace path below X: in the working folder to its depot path; a depot path
        /// stays as it is.
        /// </summary>
        internal static string ToDepot(string path)
        {
            if (path.StartsWith("//"))
            {
                return path;
            }

            string drive = Path.GetFullPath("X:") + "/";
            return "//" + Path.GetFullPath(path).Substring(drive.Length);
        }

        internal static string ToLocal(string depotPath) => "X:/" + depotPath.Substring(2);

        /// <summary>
        /// This stub opens any path for edit, even one the depot lacks, and leaves the workspace
        /// file's read-only flag alone; Perforce refuses to edit a file that is not in the depot
        /// and makes edited files writable.
        /// </summary>
        public void EditFiles(Options options, params FileSpec[] files) => Open(options.ChangeList, "edit", files.Select(f => f.Depot));

        /// <summary>
        /// This stub opens a path for add even when the depot already holds it, which Perforce
        /// refuses.
        /// </summary>
        public void AddFiles(Options options, params FileSpec[] files) => Open(options.ChangeList, "add", files.Select(f => f.Depot));

        /// <summary>
        /// With UnchangedOnly, a file is reverted only when the depot holds the same bytes.
        /// </summary>
        public void RevertFiles(RevertCmdOptions options, params FileSpec[] files)
        {
            Changelist changelist = repository.LoadChangelist(options.ChangeList);
            foreach (string depotPath in files.Select(f => f.Depot))
            {
                string depotFile = repository.DepotFile(depotPath);
                bool unchanged = System.IO.File.Exists(depotFile)
                    && System.IO.File.ReadAllBytes(depotFile).SequenceEqual(System.IO.File.ReadAllBytes(ToLocal(depotPath)));
                if (unchanged || !options.Flags.HasFlag(RevertFilesCmdFlags.UnchangedOnly))
                {
                    changelist.Files.RemoveAll(f => f.Split(' ')[1] == depotPath);
                }
            }

            changelist.Save();
        }

        /// <summary>
        /// Copies each depot file of the source into the workspace at the target and opens the
        /// target with its source. "..." on both sides maps every file below the source.
        /// </summary>
        public void IntegrateFiles(FileSpec source, IntegrateFilesCmdOptions options, params FileSpec[] targets)
        {
            string from = source.Depot;
            string to = targets[0].Depot;
            foreach (string file in repository.Expand(from).ToList())
            {
                string target = from.EndsWith("/...") ? to.Substring(0, to.Length - 3) + file.Substring(from.Length - 3) : to;
                Directory.CreateDirectory(Path.GetDirectoryName(ToLocal(target)));
                System.IO.File.Copy(repository.DepotFile(file), ToLocal(target), true);
                Open(options.ChangeList, "integrate", new[] { target + " " + file });
            }
        }

        /// <summary>
        /// A file that is already open has its earlier action replaced here, while Perforce reports
        /// that the file is already opened with that action.
        /// </summary>
        private void Open(int changeList, string action, IEnumerable<string> files)
        {
            Changelist changelist = repository.LoadChangelist(changeList);
            foreach (string file in files)
            {
                changelist.Files.RemoveAll(f => f.Split(' ')[1] == file.Split(' ')[0]);
                changelist.Files.Add(action + " " + file);
            }

            changelist.Save();
        }
    }
}
