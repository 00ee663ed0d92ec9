/*
 * Helpers to build a console listener whose threshold comes from an environment variable, and to
 * strip one pair of quotes.
 */
using System;
using APIUpdater.Framework.Log;

namespace APIUpdater.Framework.Util
{
    public static class Utils
    {
        public static IAPIUpdaterListener ConsoleListenerWithLogLevelFromEnvironmentVarFor(string name)
        {
            // Parsing ignores case; IsDefined rejects numeric strings such as "7" that TryParse
            // accepts, and unset or invalid values fall back to Warning.
            var threshold = Enum.TryParse<LogLevel>(Environment.GetEnvironmentVariable("UNITY_APIUPDATER_LOG_THRESHOLD"), true, out var level) && Enum.IsDefined(level) ? level : LogLevel.Warning;
            return new ConsoleListener(name, threshold);
        }

        /// <summary>
        /// Removes one surrounding pair only; a lone '"' stays unchanged because of the length
        /// check.
        /// </summary>
        public static string Unquote(this string value) => value.Length > 1 && value.StartsWith("\"") && value.EndsWith("\"") ? value.Substring(1, value.Length - 2) : value;
    }
}
