/*
 * Command-line entry point. It registers the long options, then either runs the DLC patch build,
 * runs the audio scan over a list of packs, or turns the options into a DLCCompilationConfig and
 * runs DLCCompiler.Compile, blocking until it finishes. The exit code is 1 when config parsing or
 * the build fails and 0 otherwise. The two override modes reach 0 whenever they return normally.
 * Unless -nopause is given, the process waits for a key press before exiting.
 */
namespace DLCCompilerCLI
{
    using RSG.Base.Logging.Universal;
    using RSG.Editor.Controls;
    using System;
    using System.Diagnostics;
    using System.Linq;
    using System.Threading.Tasks;
    using RSG.Configuration;
    using RSG.Platform;
    using RSG.Base.OS;

    class DLCCompilerCLIApp : RsConsoleApplication
    {
        #region Command Options
        /// <summary>
        /// Each entry is registered in the constructor. InternalMain checks the dlcpatch option
        /// first and the scanaudio option second, so either one overrides all build options.
        /// </summary>
        private readonly static LongOption[] OPTIONS = new LongOption[]
        {
            new LongOption(OPT_TUPACKS, LongOption.ArgType.Required, 
                "Comma separated list of packs to be stored in the titleupdate folder i.e. mpSum,patchday23NG,mpHeist4."),
            new LongOption(OPT_BUILDPACKS, LongOption.ArgType.Required,
                "Comma separated list of packs to be stored in the build folder i.e. mpBeach,mpBusiness,mpBusiness2."),
            new LongOption(OPT_BRANCHES, LongOption.ArgType.Required,
                "Comma separated list of branches where the output should be copied, i.e. dev_ng,dev_ng_live. " +
                "To specify a different input branch, use [INPUT BRANCH]=[OUTPUT BRANCH], i.e. dev_gen9_sga=dev_gen9_sga_live. Defaults to dev_gen9_sga."),
            new LongOption(OPT_PLATFORMS, LongOption.ArgType.Required,
                "Comma separated list of platform to be built i.e. ps4,ps5,xboxone,xbsx,win64. If not specified all are built."),
            new LongOption(OPT_DLCPATCH, LongOption.ArgType.None,
                "Overrides other options and just builds dlc_patch for dev_gen9_sga (WIP)."),
            new LongOption(OPT_SUBMIT, LongOption.ArgType.None,
                "Automatically submit the created CL once done, -platforms and either -tupacks or -buildpacks are required or this will be ignored."),
            new LongOption(OPT_VERBOSE, LongOption.ArgType.None,
                "Print all logs from ragebuilder, not just identified errors."),
            new LongOption(OPT_SUPPRESSITYP, LongOption.ArgType.None,
                "Suppresses the relatively common missing .ityp warning so errors can be more easily seen."),
            new LongOption(OPT_NOPAUSE, LongOption.ArgType.None,
                "Exits once done instead of waiting for a key press."),
            new LongOption(OPT_SCANAUDIO, LongOption.ArgType.Required,
                "Comma separated list of packs whose dev_gen9_sga audio folders are checked against dev_ng, i.e. mpBeach,spAssault. Overrides other options.")
        };

        /// <summary>
        /// Keys used both to register the options and to look them up in CommandOptions.
        /// </summary>
        private const string OPT_TUPACKS = "tupacks";
        private const string OPT_BUILDPACKS = "buildpacks";
        private const string OPT_BRANCHES = "branches";
        private const string OPT_PLATFORMS = "platforms";
        private const string OPT_DLCPATCH = "dlcpatch";
        private const string OPT_SCANAUDIO = "scanaudio";
        private const string OPT_SUBMIT = "submit";
        private const string OPT_NOPAUSE = "nopause";
        private const string OPT_VERBOSE = "verbose";
        private const string OPT_SUPPRESSITYP = "suppressitypwarn";
        #endregion Command Options

        /// <summary>
        /// A single-threaded apartment is needed for the modal login window that DLCCompiler shows
        /// when Perforce asks for a password.
        /// </summary>
        [STAThread]
        private static int Main(string[] args)
        {
            DLCCompilerCLIApp app = new DLCCompilerCLIApp();
            return app.Run();
        }

        private DLCCompilerCLIApp()
        {
            foreach (LongOption opt in OPTIONS)
            {
                RegisterCommandlineArg(opt);
            }
        }

        /// <summary>
        /// Runs the chosen mode and logs the finish message. Unless -nopause is given, it then
        /// blocks until a key is read on a pool thread. The exit code comes from InternalMain
        /// either way.
        /// </summary>
        protected override int ConsoleMain()
        {
            int result = InternalMain();

            Log.Message("Process finished - press any key when ready...");
            if (!CommandOptions.ContainsOption(OPT_NOPAUSE)) 
            {
                Task pauseTask = Pause();
                // Polls the pause task in a busy loop until a key arrives.
                while (!pauseTask.IsCompleted)
                {
                    Task.Yield();
                }
            }

            return result;
        }

        private async Task Pause()
        {
            await Task.Run(() => Console.ReadKey(true));
        }

        /// <summary>
        /// Chooses one mode: -dlcpatch wins over -scanaudio, which wins over a normal build. The
        /// override modes ignore all other options.
        /// </summary>
        private int InternalMain()
        {
            if (CommandOptions.ContainsOption(OPT_DLCPATCH))
            {
                Log.Message("DLC Patch override detected");
                DLCPatchBuilder.CreateDLCPatch();
                Log.Message("DLC Patch Completed");
            }
            else if (CommandOptions.ContainsOption(OPT_SCANAUDIO))
            {
                // Pack names are passed exactly as split from the comma list, without trimming, so
                // "a, b" yields "a" and " b".
                AudioScanner.ScanAudio(((string)CommandOptions[OPT_SCANAUDIO]).Split(','));
            }
            else if (!CreateConfig(CommandOptions, out DLCCompilationConfig config))
            {
                Log.Error("Build failed due to errors parsing config.");
                return 1;
            }
            else
            {
                // AutoSubmit is true only when -submit was given with explicit packs and platforms.
                DLCCompiler compiler = new DLCCompiler(config, CommandOptions.Config.Project);
                // Compile is waited on by polling IsCompleted in a busy loop. Result is then read
                // without blocking, and an exception thrown inside Compile surfaces here.
                Task<bool> compilerAwaiter = compiler.Compile(config.AutoSubmit);
                while (!compilerAwaiter.IsCompleted)
                {
                    Task.Yield();
                }

                if (!compilerAwaiter.Result)
                {
                    return 1;
                }
            }

            return 0;
        }

        /// <summary>
        /// Builds the config from the parsed options. Only an unrecognised platform makes it return
        /// false; pack and branch names are checked later by IsConfigValid.
        /// </summary>
        private bool CreateConfig(RSG.Configuration.CommandOptions cmd, out DLCCompilationConfig result)
        {
            result = new DLCCompilationConfig();
            if (cmd.ContainsOption(OPT_VERBOSE))
            {
                result.Verbose = true;
            }

            if (cmd.ContainsOption(OPT_SUPPRESSITYP))
            {
                result.SuppressItypWarnings = true;
            }

            if (cmd.ContainsOption(OPT_PLATFORMS))
            {
                string platformStr = (string)cmd[OPT_PLATFORMS];
                string[] platforms = platformStr.Split(',');
                result.TargetAllPlatforms = false;
                foreach (string platform in platforms)
                {
                    Platform parsedPlatform = PlatformUtils.PlatformFromString(platform);
                    // The enum's default value is treated as a failed parse, so any string that
                    // maps to it is rejected.
                    if (parsedPlatform == default(Platform))
                    {
                        Log.Error("Unrecognised platform provided " + platform + " to -platforms");
                        return false;
                    }
                    result.AddTargetPlatform(parsedPlatform);
                } 
            }

            // Packs from -tupacks go to the titleupdate location and those from -buildpacks to the
            // build location. Both options may be given together.
            if (cmd.ContainsOption(OPT_TUPACKS))
            {
                result.TargetAllPacks = false;
                string packsStr = (string)cmd[OPT_TUPACKS];
                string[] packs = packsStr.Split(',');
                foreach (string pack in packs)
                {
                    result.AddTargetPack(pack, OutputLocation.Titleupdate);
                }
            }

            if (cmd.ContainsOption(OPT_BUILDPACKS))
            {
                result.TargetAllPacks = false;
                string packsStr = (string)cmd[OPT_BUILDPACKS];
                string[] packs = packsStr.Split(',');
                foreach (string pack in packs)
                {
                    result.AddTargetPack(pack, OutputLocation.Build);
                }
            }

            if (cmd.ContainsOption(OPT_BRANCHES))
            {
                string branchesStr = (string)cmd[OPT_BRANCHES];
                string[] branches = branchesStr.Split(',');
                foreach (string branch in branches)
                {
                    result.AddOutputBranch(branch);
                }
            }
            else
            {
                // Without -branches, dev_gen9_sga is both the input and the output branch.
                result.AddOutputBranch("dev_gen9_sga");
            }

            // Submit takes effect only when packs and platforms were both listed explicitly.
            // Otherwise a warning goes to standard error, and the build still runs without
            // submitting.
            if (cmd.ContainsOption(OPT_SUBMIT))
            {
                bool submit = true;
                if (result.TargetAllPacks)
                {
                    Console.Error.WriteLine("-submit was specified but requires packs to be set explicitly for safety, result will not be submitted automatically.");
                    submit = false;
                }
                else if (result.TargetAllPlatforms)
                {
                    Console.Error.WriteLine("-submit was specified but requires platforms to be set explicitly for safety, result will not be submitted automatically.");
                    submit = false;
                }

                result.AutoSubmit = submit;
            }

            return true;
        }
    }
}
