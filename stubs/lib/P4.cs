// Stand-in for the studio's Perforce connection wrapper. The server is a stand-in depot: P4PORT
// names a local folder that is the depot, P4USER and P4CLIENT the user and the workspace.
using System;
using System.IO;
using Perforce.P4;
using RSG.Base.Logging;

namespace RSG.Interop.Perforce
{
    public class P4Config
    {
        /// <summary>
        /// The settings come from the environment; the directory is where the studio's config
        /// file would be looked for.
        /// </summary>
        public P4Config(string directory)
        {
        }

        public string Port { get; } = Environment.GetEnvironmentVariable("P4PORT");
        public string User { get; } = Environment.GetEnvironmentVariable("P4USER");
        public string Client { get; } = Environment.GetEnvironmentVariable("P4CLIENT");
    }

    public class P4
    {
        private readonly P4Config config;

        /// <summary>
        /// The stand-in depot has no sign-in, so the login callback is never asked.
        /// </summary>
        public P4(Func<P4, bool> login, P4Config config = null, TimeSpan? timeout = null)
        {
            this.config = config ?? new P4Config(Directory.GetCurrentDirectory());
        }

        public string Username => config.User;
        public string ClientName => config.Client;
        public Repository Repository { get; private set; }
        public Client Client { get; private set; }

        public bool Connect()
        {
            if (!Directory.Exists(config.Port))
            {
                LogFactory.ApplicationLog.Error("Perforce: no depot at P4PORT " + config.Port);
                return false;
            }

            Repository = new Repository(config.Port);
            Client = new Client(Repository);
            return true;
        }

        public bool Connect(string password) => Connect();
    }
}
