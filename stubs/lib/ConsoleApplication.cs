// Stand-in for the studio's console application base and its command line options.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using RSG.Base.Logging;
using RSG.Base.Logging.Universal;
using RSG.Base.OS;
using RSG.Configuration;

namespace RSG.Base.OS
{
    public class LongOption
    {
        public enum ArgType { None, Required }

        public string Name { get; }
        public ArgType Type { get; }
        public string Description { get; }

        public LongOption(string name, ArgType type, string description)
        {
            Name = name;
            Type = type;
            Description = description;
        }
    }
}

namespace RSG.Editor.Controls
{
    public abstract class RsConsoleApplication
    {
        private readonly List<LongOption> options = new List<LongOption>();

        protected IUniversalLog Log { get; } = LogFactory.ApplicationLog;
        protected CommandOptions CommandOptions { get; private set; }

        protected void RegisterCommandlineArg(LongOption option)
        {
            options.Add(option);
        }

        protected abstract int ConsoleMain();

        /// <summary>
        /// Reads "-name" for a switch and "-name value" for an option that takes a value, loads
        /// the project configuration and runs ConsoleMain.
        /// </summary>
        public int Run()
        {
            Dictionary<string, object> values = new Dictionary<string, object>();
            string[] args = Environment.GetCommandLineArgs();
            for (int i = 1; i < args.Length; i++)
            {
                LongOption option = options.FirstOrDefault(o => "-" + o.Name == args[i]);
                if (option == null || (option.Type == LongOption.ArgType.Required && i + 1 == args.Length))
                {
                    Log.Error("Unrecognised or incomplete option " + args[i] + ". Options:");
                    foreach (LongOption o in options)
                    {
                        Console.WriteLine($"  -{o.Name}{(o.Type == LongOption.ArgType.Required ? " <value>" : "")}: {o.Description}");
                    }
                    return 1;
                }
                values[option.Name] = option.Type == LongOption.ArgType.Required ? (object)args[++i] : true;
            }

            string toolsRoot = Environment.GetEnvironmentVariable("RS_TOOLSROOT") ?? ".";
            CommandOptions = new CommandOptions(values, ProjectConfig.Load(Path.Combine(toolsRoot, "project.xml")));
            return ConsoleMain();
        }
    }
}
