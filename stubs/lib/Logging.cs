// Stand-in for the studio's logging library: every level writes one tagged line to the console.
using System;
using RSG.Base.Logging.Universal;

namespace RSG.Base.Logging.Universal
{
    public interface IUniversalLog
    {
        void Message(string message);
        void Warning(string message);
        void Error(string message);
        void Debug(string message);
    }
}

namespace RSG.Base.Logging
{
    public static class LogFactory
    {
        public static IUniversalLog ApplicationLog { get; } = new ConsoleLog();

        private class ConsoleLog : IUniversalLog
        {
            public void Message(string message) => Console.WriteLine("[Message] " + message);
            public void Warning(string message) => Console.WriteLine("[Warning] " + message);
            public void Error(string message) => Console.WriteLine("[Error] " + message);
            public void Debug(string message) => Console.WriteLine("[Debug] " + message);
        }
    }
}
