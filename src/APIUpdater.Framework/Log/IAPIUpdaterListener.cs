/*
 * Log levels run from Error (0) to Debug (3). The console listener prints a message only when its
 * level is at or below its threshold.
 */
using System;

namespace APIUpdater.Framework.Log
{
    public enum LogLevel
    {
        Error,
        Warning,
        Info,
        Debug
    }

    public interface IAPIUpdaterListener
    {
        void Log(LogLevel level, string message);
        bool WillLog(LogLevel level);
    }

    public class ConsoleListener(string name, LogLevel threshold) : IAPIUpdaterListener
    {
        /// <summary>
        /// With threshold Warning, Error and Warning print but Info and Debug don't.
        /// </summary>
        public bool WillLog(LogLevel level) => level <= threshold;

        public void Log(LogLevel level, string message)
        {
            if (WillLog(level))
                Console.WriteLine($"[{name}] {level}: {message}");
        }
    }
}
