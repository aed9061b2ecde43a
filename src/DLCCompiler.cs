/*
 * Turns a DLCCompilationConfig into parallel pack builds and a Perforce changelist. IsConfigValid
 * checks packs and branches once and caches the answer. Compile then filters the packs found on
 * disk, resolves platforms, and makes one build instruction for each pack, branch and platform
 * that has data. Each instruction runs as an unstarted task, and a polling loop starts these up to
 * a processor-based limit while logging progress with a time estimate. Afterwards every output
 * path the builds queued is opened for edit or add in a reused or new changelist, which can then
 * be submitted.
 */
namespace DLCCompilerCLI
{
    using System.Collections.Generic;
    using System.IO;
    using System.Linq;
    using RSG.Configuration;
    using RSG.Base.Logging.Universal;
    using RSG.Base.Logging;
    using System.Collections.Concurrent;
    using RSG.Interop.Perforce;
    using System.Threading.Tasks;
    using System;
    using System.Windows;
    using RSG.Base.Windows.Dialogs;
    using RSG.Platform;
    using System.Diagnostics;
    using Perforce.P4;

    public class DLCCompiler
    {
        private readonly IUniversalLog Log = LogFactory.ApplicationLog;

        private readonly DLCCompilationConfig config;
        private readonly IProjectCore projectConfig;
        /// <summary>
        /// Cache for IsConfigValid: once hasBeenValidated is set, later calls return IsValid
        /// without re-checking, so config changes after the first call are not seen.
        /// </summary>
        private bool hasBeenValidated = false;
        private bool IsValid = false;

        public DLCCompiler(DLCCompilationConfig config, IProjectCore projectConfig)
        {
            this.config = config;
            this.projectConfig = projectConfig;
        }

        /// <summary>
        /// Lists DLC packs as name and root directory pairs. For gta5, names are the folder names
        /// under mpPacks, patchPacks and spPacks of the DLC root, in that order.
        /// Directory.GetDirectories throws if any of the three folders is missing.
        /// </summary>
        public IEnumerable<LocalPackDefinition> CollectLocalPacks()
        {
            // Projects other than gta5 take packs from the configured DLC project list. An error
            // is logged saying the names are unvalidated, but they are still returned.
            if (projectConfig.Name != "gta5")
            {
                Log.Error("No validation has been done on fetching names of DLC packs for " + projectConfig.FriendlyName);
                return this.projectConfig.DLCProjects.Select((dlc) => new LocalPackDefinition(dlc.Name, dlc.RootDirectory));
            }
            else
            {
                List<LocalPackDefinition> dlcPacks = new List<LocalPackDefinition>();
                string packRootDir = projectConfig.RootDirectoryDLC;
                string mpDir = Path.Combine(packRootDir, "mpPacks");
                string spDir = Path.Combine(packRootDir, "spPacks");
                string patchDir = Path.Combine(packRootDir, "patchPacks");

                dlcPacks.AddRange(Directory.GetDirectories(mpDir).Select((d) => new LocalPackDefinition(Path.GetFileName(d), d)));
                dlcPacks.AddRange(Directory.GetDirectories(patchDir).Select((d) => new LocalPackDefinition(Path.GetFileName(d), d)));
                dlcPacks.AddRange(Directory.GetDirectories(spDir).Select((d) => new LocalPackDefinition(Path.GetFileName(d), d)));

                return dlcPacks;
            }
        }

        /// <summary>
        /// Returns the union of platforms whose target is enabled in any of the given branches;
        /// repeated branches or platforms collapse in the set. Compile only calls this after
        /// IsConfigValid has checked every branch name.
        /// </summary>
        public Platform[] CollectLocalPlatforms(IEnumerable<string> branches)
        {
            HashSet<Platform> platforms = new HashSet<Platform>();

            foreach (string targetBranch in branches)
            {
                IBranch branch = projectConfig.Branches[targetBranch];

                foreach (KeyValuePair<Platform, ITarget> kv in branch.Targets)
                {
                    if (kv.Value.Enabled)
                    {
                        platforms.Add(kv.Value.Platform);
                    }
                }
            }

            return platforms.ToArray();
        }

        /// <summary>
        /// Checks that packs are either all targeted or a non-empty list of names that exist
        /// locally (ignoring case), that there is at least one output branch, and that every branch
        /// name is known. Every problem is logged before returning, rather than stopping at the
        /// first.
        /// </summary>
        public bool IsConfigValid()
        {
            if (this.hasBeenValidated)
            {
                return this.IsValid;
            }

            bool valid = true;

            // An explicit but empty pack list is an error; TargetAllPacks with no list means every
            // local pack.
            if (!config.TargetAllPacks && config.Packs.Count == 0)
            {
                Log.Error("No valid packs targeted for build.");
                valid = false;
            }

            if (!config.TargetAllPacks)
            {
                IEnumerable<LocalPackDefinition> dlcs = this.CollectLocalPacks();
                foreach (DLCCompilationBranchConfig pack in config.Packs)
                {
                    if (!dlcs.Any((dlc) => dlc.PackName.Equals(pack.PackName, StringComparison.OrdinalIgnoreCase)))
                    {
                        Log.Error(string.Format("Target Pack \"{0}\" does not exist locally", pack.PackName));
                        valid = false;
                    }
                }
            }

            if (this.config.OutputBranches.Count == 0)
            {
                this.Log.Error("No valid output branches for build.");
                valid = false;
            }

            foreach (string opBranch in config.OutputBranches)
            {
                // For example, "ng_dlc=ngdev" checks both ng_dlc and ngdev. A string with more
                // than one '=' has every part checked.
                string[] branches = opBranch.Split('=');
                foreach (string targetBranch in branches)
                {
                    if (!this.projectConfig.Branches.ContainsKey(targetBranch))
                    {
                        Log.Error("Target Branch \"" + targetBranch + "\" is not valid");
                        valid = false;
                    }
                }
            }

            this.IsValid = valid;
            this.hasBeenValidated = true;
            return this.IsValid;
        }

        /// <summary>
        /// Password callback for the P4 wrapper. It shows a modal login dialog with the username
        /// fixed and connects with the entered password. Cancelling the dialog returns false.
        /// </summary>
        private bool GetPassword(P4 p4)
        {
            String headingText = "Perforce Login";
            String defaultText = "Please enter your Perforce login details below:";

            LoginViewModel vm = new LoginViewModel(null, headingText, defaultText, null);
            vm.Username = p4.Username;
            vm.IsUsernameReadOnly = true;
            LoginWindow window = new LoginWindow(vm);

            if (window.ShowDialog() == true)
            {
                return p4.Connect(vm.Password);
            }

            return false;
        }

        /// <summary>
        /// Searches the latest 300 pending changelists of this client and user for an exact
        /// description match, and creates a changelist when none is found (a null result is handled
        /// the same way). Runs on the same day therefore gather their files in one changelist.
        /// </summary>
        private Changelist GetChangelist(P4 p4)
        {
            // The title embeds today's date as dd/MM/yyyy, so the search below only finds
            // changelists created on the same day.
            string clName = "DLCCompiler Data [" + DateTime.Now.ToString("dd/MM/yyyy") + "] - Automated Submission";
            IList<Changelist> mostRecentCls = p4.Repository.GetChangelists(
                new ChangesCmdOptions(ChangesCmdFlags.LongDescription, p4.ClientName, 300, ChangeListStatus.Pending, p4.Username));
            Changelist cl = mostRecentCls?.FirstOrDefault((r) => r.Description == clName);
            if (cl == null)
            {
                cl = p4.Repository.CreateChangelist(new Changelist { Description = clName, ClientId = p4.ClientName, OwnerName = p4.Username });
            }

            return cl;
        }

        /// <summary>
        /// Wraps an instruction's asynchronous Build in a synchronous Func, so it can back an
        /// unstarted Task&lt;bool&gt; that Compile starts itself. The wrapper polls IsCompleted in
        /// a loop and then returns the result. If the build faulted, reading Result throws and the
        /// outer task ends faulted.
        /// </summary>
        private Func<bool> RunPackBuild(DLCPackBuildInstruction pack, DLCBuildTreeState state)
        {
            return () => {
                Task<bool> call = pack.Build(state);
                while (!call.IsCompleted)
                {
                    Task.Yield();
                }

                if (config.Verbose)
                {
                    Log.Debug("Worker Finishing");
                }

                return call.Result;
            };
        }

        /// <summary>
        /// Builds every pack × branch × platform combination that has data on disk. At most 90% of
        /// the logical processors run at once. Output files are then added to a changelist. Returns
        /// false if the config is invalid, Perforce cannot connect, any build fails or the submit fails.
        /// </summary>
        public async Task<bool> Compile(bool autosubmit = false)
        {
            if (!this.IsConfigValid())
            {
                Log.Error("Build failed due to invalid config.");
                return false;
            }

            // One queue shared by every build state; builds enqueue output paths concurrently, and
            // the changelist step reads them after all tasks finish.
            ConcurrentQueue<string> p4Paths = new ConcurrentQueue<string>();

            List<DLCPackBuildInstruction> buildInstructionRoots = new List<DLCPackBuildInstruction>();

            List<LocalPackDefinition> packs = CollectLocalPacks().ToList();

            // Walks backwards so RemoveAt does not shift indexes still to be visited. Packs not
            // named in the config are dropped, and kept ones take the configured output location.
            // If a name was listed under both pack options, whichever entry FirstOrDefault meets
            // first wins.
            if (!this.config.TargetAllPacks)
            {
                for (int i = packs.Count() - 1; i >= 0; i--)
                {
                    DLCCompilationBranchConfig configPack = this.config.Packs.FirstOrDefault((cp) => string.Equals(cp.PackName, packs[i].PackName, StringComparison.OrdinalIgnoreCase));
                    if (configPack == null)
                    {
                        packs.RemoveAt(i);
                    }
                    else
                    {
                        packs[i].OutputLocation = configPack.OutputLocation;
                    }
                }
            }

            // With no explicit platforms, the platform list comes from the branch names on each
            // side of the output-branch strings, which IsConfigValid has already confirmed are
            // known branches.
            IReadOnlyCollection<Platform> platforms = config.TargetAllPlatforms ? CollectLocalPlatforms(config.OutputBranches.SelectMany((b) => b.Split('='))) : config.Platforms;
            IReadOnlyCollection<string> branches = config.OutputBranches;

            foreach (LocalPackDefinition pack in packs)
            {
                foreach (string branch in branches)
                {
                    //Support for ng_dlc=ngdev type syntax, only the first is built from and the second is used as the output branch.
                    string inputBranch = branch.Contains('=') ? branch.Split('=').First() : branch;
                    // Without '=', the same branch is both input and output. For "a=b=c", the
                    // input is a and the output is c.
                    string outputBranch = branch.Contains('=') ? branch.Split('=').Last() : branch;
                    foreach (Platform platform in platforms)
                    {
                        // Data is expected under <pack>/build/<input branch>/<platform output
                        // dir>. Combinations without that folder get a warning and no instruction,
                        // so they never count as failures.
                        string diskLocation = Path.Combine(pack.PackFilePath, @"build/" + inputBranch + "/" + PlatformUtils.PlatformToOutputDirectory(platform));
                        if (!Directory.Exists(diskLocation))
                        {
                            Log.Warning("For " + pack.PackName + ", branch " + branch + " does not have data for platform " + PlatformUtils.PlatformToFriendlyName(platform) + ", skipping.");
                            continue;
                        }

                        // Both names come from splitting the same string on '=', and IsConfigValid
                        // has already checked every part.
                        IBranch inputBranchData = this.projectConfig.Branches[inputBranch];
                        IBranch outputBranchData = this.projectConfig.Branches[outputBranch];
                        // Each instruction gets one output target, holding the pack's output
                        // location and the output branch.
                        DLCPackBuildInstruction platformInstruction = new DLCPackBuildInstruction(pack, inputBranchData, platform, config.Verbose, config.SuppressItypWarnings);
                        platformInstruction.AddTargetBranch(new OutputBranchBuildInstruction(pack.OutputLocation, outputBranchData));
                        buildInstructionRoots.Add(platformInstruction);
                    }
                }
            }

            // Passes GetPassword as the login callback and a 30-second TimeSpan. If connecting
            // fails, Compile returns false before any build starts.
            P4 p4 = new P4(GetPassword, new P4Config(this.projectConfig.Config.Project.RootDirectory), TimeSpan.FromSeconds(30));
            if (!p4.Connect())
            {
                return false;
            }

            Changelist cl = GetChangelist(p4);

            List<Task<bool>> BuildTasks = new List<Task<bool>>();
            foreach (DLCPackBuildInstruction root in buildInstructionRoots)
            {
                // Tasks are created unstarted so the throttling loop below controls how many run.
                // Each gets its own state object, but all share the project config and the path
                // queue.
                BuildTasks.Add(new Task<bool>(this.RunPackBuild(root, new DLCBuildTreeState { Config = projectConfig, p4PathQueue = p4Paths })));
            }
            // WhenAll completes only after every task has been started and has finished, so the
            // loop below runs until it has started them all.
            Task<bool[]> allAwaiter = Task.WhenAll(BuildTasks);

            // For example, 16 logical processors allow 14 concurrent builds. At least one build
            // runs, even with 1 processor.
            int processCount = Math.Max(1, (int)(Environment.ProcessorCount * 0.9f));
            Stopwatch timer = new Stopwatch();
            timer.Start();

            // Started tasks not yet seen as finished; active tracks its length.
            LinkedList<Task<bool>> activeTasks = new LinkedList<Task<bool>>();

            int active = 0;
            int total = BuildTasks.Count;
            int complete = 0;

            // The first estimate assumes 7.5 s per build, so 40 builds start at 300 s. The first
            // progress report comes after 3 s.
            double estimate = 7.5 * total;
            double nextUpdate = 3000;
            double updateLength = 3000;

            while (!allAwaiter.IsCompleted)
            {
                // Removes finished tasks from the active list to free slots. Next is read before
                // removal so the walk can continue.
                LinkedListNode<Task<bool>> taskEnum = activeTasks.First;
                while (taskEnum != null)
                {
                    if (taskEnum.Value.IsCompleted || taskEnum.Value.IsFaulted)
                    {
                        LinkedListNode<Task<bool>> old = taskEnum;
                        taskEnum = taskEnum.Next;
                        activeTasks.Remove(old.Value);
                        if (config.Verbose)
                        {
                            Log.Debug("Cleaning up Worker");
                        }

                        active--;
                        continue;
                    }

                    taskEnum = taskEnum.Next;
                }

                // Starts unstarted tasks in list order until the limit is reached. The Any and
                // FirstOrDefault calls each rescan the whole task list.
                while (active < processCount && BuildTasks.Any(t => t.Status == TaskStatus.Created))
                {
                    if (config.Verbose)
                    {
                        Log.Debug("Activating New Worker");
                    }

                    Task<bool> nextTask = BuildTasks.FirstOrDefault(t => t.Status == TaskStatus.Created);
                    if (nextTask == null)
                    {
                        break;
                    }
                    nextTask.Start();
                    activeTasks.AddLast(nextTask);

                    active++;
                }

                // Progress report. When the completed count has changed, the estimate is
                // extrapolated from elapsed time and floored at 7.5 s per remaining build. For
                // example, 10 of 40 done after 60 s gives 60 / 0.25 - 60 = 180 s, which is raised
                // to the floor of 7.5 × 30 = 225 s. The next report is then 3 s later.
                if (timer.ElapsedMilliseconds > nextUpdate)
                {
                    int newComplete = BuildTasks.Count(t => t.IsCompleted);
                    int remaining = total - newComplete;
                    float completion = (float)newComplete / total;

                    if (newComplete != complete)
                    {
                        complete = newComplete;
                        estimate = timer.Elapsed.TotalSeconds / completion - timer.Elapsed.TotalSeconds;

                        double minEstimate = 7.5 * remaining;
                        if (estimate < minEstimate)
                        {
                            estimate = minEstimate;
                        }

                        nextUpdate += 3000;
                        updateLength = 3000;
                    }
                    else
                    {
                        // With no new completions, the estimate counts down and each gap between
                        // reports grows by 1 s. After a 3000 ms gap, 3000 / 1100 ≈ 2.7 s is
                        // subtracted (3000 / 2000 = 1.5 s when three or fewer remain), and the
                        // next report comes 4 s later.
                        if (remaining > 3)
                        {
                            estimate -= updateLength / 1100;
                        }
                        else
                        {
                            estimate -= updateLength / 2000;
                        }

                        updateLength += 1000;
                        nextUpdate += updateLength;
                    }


                    // The percentage is completed builds over all builds; remaining counts both
                    // running and unstarted builds.
                    Log.Message(string.Format(@"Building {0} packs - {1} remaining ({2:0.00}%) - Estimated Time Left: {3:0.00}s", total, remaining, 100f * completion, estimate));
                }

                // Yields between polling passes so the loop does not hold the thread while builds
                // run.
                await Task.Yield();
            }

            Log.Message(String.Format("Building P4 Changelist CL{0}", cl.Id));

            // Each queued path is looked up at head revision. If the depot has it, it is opened
            // for edit in the changelist; a null or short result is treated as a new file and
            // marked for add.
            foreach (string path in p4Paths)
            {
                IList<FileSpec> fileSpecs = new List<FileSpec>
                {
                    new FileSpec(null, null, new LocalPath(path), VersionSpec.Head)
                };

                IList<FileSpec> foundFiles = p4.Repository.GetDepotFiles(fileSpecs, null);

                if (foundFiles != null && foundFiles.Count == fileSpecs.Count)
                {
                    p4.Client.EditFiles(new Options(EditFilesCmdFlags.None, cl.Id, null), FileSpec.UnversionedSpecList(foundFiles).ToArray());
                }
                else
                {
                    p4.Client.AddFiles(new Options(AddFilesCmdFlags.None, cl.Id, null), FileSpec.UnversionedSpecList(fileSpecs).ToArray());
                }

                if (autosubmit)
                {
                    // With autosubmit, files whose content did not change are reverted again, so
                    // only real changes are submitted.
                    p4.Client.RevertFiles(new RevertCmdOptions(RevertFilesCmdFlags.UnchangedOnly, cl.Id), fileSpecs[0]);
                }
            }

            if (autosubmit)
            {
                Console.WriteLine("Submitting, this requires uploading changed packs and may take a while.");
                // Submit runs on the thread pool while this thread polls it, printing a status
                // line about once a minute until it finishes.
                Task submitTask = SubmitAsync(cl);
                long startTime = timer.ElapsedMilliseconds;
                while (!submitTask.IsCompleted)
                {
                    long time = timer.ElapsedMilliseconds - startTime;
                    if (time > 60000)
                    {
                        startTime = timer.ElapsedMilliseconds;
                        Console.WriteLine("Submitting in progress, Time: " + DateTime.Now.ToShortTimeString());
                    }
                }

                // A submit that throws leaves the task faulted. Its inner exception message is
                // logged, and Compile returns false even if every build succeeded.
                if (submitTask.IsFaulted)
                {
                    Log.Error("Submit of CL" + cl.Id + " failed: " + submitTask.Exception.InnerException.Message);
                    return false;
                }
            }
            
            timer.Stop();
            // Every task has completed at this point, so reading Result does not block. A build
            // that threw counts as a failure.
            int successes = BuildTasks.Count(t => t.Status == TaskStatus.RanToCompletion && t.Result);
            // Failures include builds that returned false and builds that threw. The changelist
            // step has already run for whatever paths were queued.
            if (successes < BuildTasks.Count)
            {
                Log.Error(string.Format(@"Build completed with errors - Success: {0} | Failures: {1} - Took  {2:0.00}s", successes, BuildTasks.Count - successes, timer.Elapsed.TotalSeconds));
                return false;
            }

            Log.Message(string.Format(@"Build Complete - Took {0:0.00}s", timer.Elapsed.TotalSeconds));
            return true;
        }

        /// <summary>
        /// Runs the changelist's Submit on a thread pool thread so the caller can poll it; options
        /// may be left null.
        /// </summary>
        public static Task SubmitAsync(Changelist cl, SubmitCmdOptions options = null)
        {
            return Task.Run(() => cl.Submit(options));
        }
    }
}
