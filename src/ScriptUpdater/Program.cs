/*
 * Rewrites the C# sources listed in a compiler response file using API updater configurations,
 * then saves the changed files. Main handles two diagnostic modes, `--dump-config` and
 * `--verify-config`, and otherwise needs five positional arguments. The normal path parses the
 * response file and builds a configuration provider from the referenced assemblies whose paths
 * match a regex. It then runs the language updater over the sources with those references plus any
 * missing default Mono assemblies. Finally it writes each converted file and an `updates.txt`
 * mapping into the output folder and prints per-phase timings, returning a ReturnValues exit code.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Diagnostics;
using System.IO;
using System.Text.RegularExpressions;
using APIUpdater.Framework;
using APIUpdater.Framework.Configuration;
using APIUpdater.Framework.Configuration.Validator;
using APIUpdater.Framework.Core;
using APIUpdater.Framework.Log;
using APIUpdater.Framework.Util;
using CSharpUpdater;
using Mono.Cecil;

namespace ScriptUpdater
{
    class Program
    {
        /// <summary>
        /// Positions of the normal-mode arguments; LastValidArgumentIndex (5) is used as the
        /// minimum argument count, not as an index.
        /// </summary>
        const byte LanguageToUpdateArgumentIndex = 0;
        const byte UnityDataPathArgumentIndex = 1;
        const byte OutputPathArgumentIndex = 2;
        const byte ConfigurationSourcesFilterArgumentIndex = 3;
        const byte ResponseFileArgumentIndex = 4;
        const byte LastValidArgumentIndex = 5;

        /// <summary>
        /// Runs the delegate and hands back its result, with the wall-clock time in milliseconds as
        /// an out value; if the delegate throws, the exception propagates and no time is reported.
        /// </summary>
        static T Profile<T>(Func<T> toProfile, out long elapsedTime)
        {
            var sw = Stopwatch.StartNew();
            var toReturn = toProfile();
            sw.Stop();
            elapsedTime = sw.ElapsedMilliseconds;
            return toReturn;
        }

        internal static int Main(string[] args)
        {
            // `--dump-config` is taken only with exactly two arguments; with any other count it
            // falls through and normally fails the argument-count check below.
            if (args.Length == 2 && args[0] == "--dump-config")
            {
                DumpConfiguration(args[1]);
                return ReturnValues.Success;
            }

            // `--verify-config` is accepted with any count; the path check happens inside the
            // validator method.
            if (args.Length > 0 && args[0] == "--verify-config")
                return ValidateConfigurationFromAttributes(args);

            // Fewer than five arguments is rejected; arguments past index 4 are ignored.
            if (args.Length < LastValidArgumentIndex)
            {
                Console.Error.WriteLine("Too few arguments provided to ScriptUpdater. Expected 5 (source extension, unity editor path, output path, configuration sources regex filter and response file path ) got {0} ({1})", args.Length, string.Join(",", args));
                return ReturnValues.InvalidCommandLineArguments;
            }

            // The response file is parsed and timed before the try block, so a missing or
            // unreadable file raises out of Main instead of returning InternalError.
            var responseFile = Profile(() => CompilerResponseFileParser.Parse(new StreamReader(args[ResponseFileArgumentIndex].Unquote())), out var responseFileParseTime);

            var logger = Utils.ConsoleListenerWithLogLevelFromEnvironmentVarFor("Script Updater");
            // The filter argument becomes a compiled regex that is tested against each referenced
            // assembly path to pick configuration sources.
            var configurationProvider = Profile(() =>
                ConfigurationProviderFor(responseFile, new Regex(args[ConfigurationSourcesFilterArgumentIndex].Unquote(), RegexOptions.Compiled), logger),
                out var collectConfigTime);
            // Also outside the try: an unsupported language argument throws from here.
            var updater = ScriptUpdaterFor(args[LanguageToUpdateArgumentIndex], configurationProvider, logger);
            var outputPath = args[OutputPathArgumentIndex].Unquote();
            try
            {
                // Only exceptions from the update and save phase are turned into InternalError
                // (130), with the full exception text written to stderr.
                return UpdateLanguage(updater, responseFile, args[UnityDataPathArgumentIndex].Unquote(), outputPath, responseFileParseTime, collectConfigTime);
            }
            catch (Exception e)
            {
                Console.Error.WriteLine($"{Environment.NewLine}{e}");
                return ReturnValues.InternalError;
            }
        }

        /// <summary>
        /// Loads the configuration entries from the given assembly through the obsolete-attribute
        /// factory and prints each one in yellow, then restores the previous console colour.
        /// </summary>
        private static void DumpConfiguration(string assemblyPath)
        {
            var configFactory = new ObsoleteAttributeBasedConfigurationFactory(assemblyPath, true);

            var colorBefore = Console.ForegroundColor;
            Console.ForegroundColor = ConsoleColor.Yellow;

            foreach (var config in configFactory.Configuration.All)
            {
                Console.WriteLine(config);
            }

            Console.ForegroundColor = colorBefore;
        }

        /// <summary>
        /// Exit code is 0 when valid, otherwise the negated number of invalid entries, e.g. 3
        /// invalid entries return -3, which Main passes straight back.
        /// </summary>
        private static int ValidateConfigurationFromAttributes(string[] args)
        {
            var configPaths = args.Skip(1);
            if (!configPaths.Any())
            {
                Console.Error.WriteLine("Invalid arguments. Usage: ScriptUpdater --verify-config {path of assembly to check}");
                return ReturnValues.InvalidCommandLineArguments;
            }

            // Only the first path after the flag is checked; any further paths are ignored.
            var configPath = configPaths.ElementAt(0);
            var configurationFactory = new ObsoleteAttributeBasedConfigurationFactory(configPath, true);
            var validator = new ConfigurationValidator(configurationFactory.Configuration, new List<AssemblyDefinition>(), new[] { configPath });

            if (validator.IsValid())
            {
                Console.WriteLine("configuration is OK!");
                return ReturnValues.Success;
            }

            Console.WriteLine("{0} invalid configuration found:", validator.InvalidEntries.Count());

            var colorBefore = Console.ForegroundColor;
            Console.ForegroundColor = ConsoleColor.Yellow;

            foreach(var invalidConfig in validator.InvalidEntries)
            {
                Console.WriteLine(invalidConfig);
            }

            Console.ForegroundColor = colorBefore;
            return -validator.InvalidEntries.Count();
        }

        /// <summary>
        /// Exit codes; the byte constants widen to the int that Main returns.
        /// </summary>
        public struct ReturnValues
        {
            public const byte Success = 0;
            public const byte AccessDenied = 2;
            public const byte InvalidCommandLineArguments = 129;
            public const byte InternalError = 130;
            public const byte ErrorSavingScript = 131;
        }

        /// <summary>
        /// Only "cs" is recognised, and unlike the other arguments this one is compared without
        /// Unquote.
        /// </summary>
        static IScriptUpdater ScriptUpdaterFor(string targetLanguage, ConfigurationProvider configProvider, IAPIUpdaterListener logger)
        {
            switch (targetLanguage)
            {
                case "cs":
                    return new CSharpUpdater.CSharpUpdater(configProvider, false, listeners: logger);
                default:
                    throw new Exception("Unsupported language specified to script updater: " + targetLanguage);
            }
        }

        static ConfigurationProvider ConfigurationProviderFor(CompilerResponseFile responseFile, Regex configSourceFilter, IAPIUpdaterListener logger)
        {
            var referencedAssemblyPaths = responseFile.References.Select(r => r.AssemblyPath).ToArray();
            // Deferred LINQ query: it is re-evaluated, running the regex again, each time it is
            // enumerated below.
            var assembliesWithPotentialUpdaterConfigurations = referencedAssemblyPaths.Where(assemblyPath => configSourceFilter.IsMatch(assemblyPath));

            // We don't support evaluating ApiUpdater configurations in assemblies with aliases.
            var assembliesWithPotentialUpdaterConfigurationsWithAliases =
                responseFile.References.Where(@ref =>
                    @ref.Aliases?.Count > 0 && assembliesWithPotentialUpdaterConfigurations.Any(a => @ref.AssemblyPath == a)
                );

            // Only references that both match the filter and carry at least one alias are listed;
            // a null Aliases collection counts as no aliases.
            if (assembliesWithPotentialUpdaterConfigurationsWithAliases.Any())
            {
                // Each listed reference adds a tab-indented line, e.g. aliases {A,B} on path p
                // yield "\tA,B : p".
                var assembliesWarning =
                    assembliesWithPotentialUpdaterConfigurationsWithAliases.Aggregate(Environment.NewLine, (acc, curr) => acc + "\t" + string.Join(",", curr.Aliases) + " : " + curr.AssemblyPath + Environment.NewLine) ?? "";
                logger.Log(LogLevel.Warning, $"ApiUpdater configurations defined in the following assembly(ies) with aliases will not be applied:{assembliesWarning}");
            }

            LogSourcesOfUpdates(logger, referencedAssemblyPaths, assembliesWithPotentialUpdaterConfigurations, configSourceFilter.ToString());

            // The matched assemblies are combined with DefaultConfiguration.Provider and the full
            // reference list to produce the provider.
            return assembliesWithPotentialUpdaterConfigurations.ComputeConfigurationProvider(DefaultConfiguration.Provider, referencedAssemblyPaths);
        }

        private static void LogSourcesOfUpdates(IAPIUpdaterListener logger, IEnumerable<string> allAssemblies, IEnumerable<string> assembliesWithPotentialUpdaterConfigurations, string filter)
        {
            // Returns early so the set difference and message string are only built when debug
            // logging is on.
            if (!logger.WillLog(LogLevel.Debug))
                return;

            var skippedAssemblies = allAssemblies.Except(assembliesWithPotentialUpdaterConfigurations);
            logger.Log(LogLevel.Debug, $"The following assemblies were not considered when looking for ApiUpdater configurations (does not match filter `{filter}`):{Environment.NewLine}\t{string.Join($"{Environment.NewLine}\t", skippedAssemblies)}");
        }


        /// <summary>
        /// The update time measured here covers default-assembly resolution and the update itself;
        /// parse and config times arrive already measured.
        /// </summary>
        private static int UpdateLanguage(IScriptUpdater updater, CompilerResponseFile responseFile, string unityDataPath, string outputPath, long responseFileParseTime, long collectConfigTime)
        {
            var timer = new Stopwatch();
            timer.Start();

            var defaultUnityAssemblyPaths = DefaultUniqueAssemblies(unityDataPath, responseFile.References);
            // Default assemblies are added as extra references after the response file's own ones.
            var allAssemblyReferences = responseFile.References.Concat(defaultUnityAssemblyPaths.Select(AssemblyReference.FromPath));

            var compilerOptions = new Dictionary<string, string>();
            // The response file's unsafe flag is forwarded as compiler option "unsafe" = "+";
            // otherwise no options are passed.
            if (responseFile.Unsafe)
                compilerOptions["unsafe"] = "+";

            // The returned files are what gets saved and counted as converted in the timing line.
            var convertedFiles = updater.Update(responseFile.SourceFiles.Select(SourceFile.For).ToArray(), new UpdaterParameters(responseFile.OutputAssemblyPath, responseFile.Defines, allAssemblyReferences, compilerOptions));

            timer.Stop();

            return SaveUpdatedSourcesAndReportTiming(convertedFiles, outputPath, timer.ElapsedMilliseconds, responseFileParseTime, collectConfigTime, responseFile.SourceFiles.Count());
        }

        /// <summary>
        /// Adds each of the four base assemblies that the response file doesn't already reference
        /// by file name (case-insensitive). For example, if a reference ends in "system.dll", only
        /// mscorlib, System.Core and System.Xml are added, taken from
        /// &lt;unityDataPath&gt;/MonoBleedingEdge/lib/mono/4.5/.
        /// </summary>
        static IEnumerable<string> DefaultUniqueAssemblies(string unityDataPath, IEnumerable<AssemblyReference> referencedAssemblies)
        {
            return new[] { "mscorlib.dll", "System.dll", "System.Core.dll", "System.Xml.dll" }.Where(assemblyName => !referencedAssemblies.Any(@ref => Path.GetFileName(@ref.AssemblyPath).Equals(assemblyName, StringComparison.InvariantCultureIgnoreCase)))
                .Select(assemblyName => Path.Combine(unityDataPath, "MonoBleedingEdge/lib/mono/4.5/" + assemblyName));
        }

        /// <summary>
        /// Timings are logged even when saving failed, and the save result becomes the exit code.
        /// </summary>
        static int SaveUpdatedSourcesAndReportTiming(IEnumerable<SourceFile> files, string outputPath, long timeToUpdate, long responseFileParseTime, long collectConfigTime, int totalFileCount)
        {
            var timer = new Stopwatch();
            timer.Start();

            var saveReturnCode = SaveUpdatedSources(files, outputPath);

            timer.Stop();

            LogTimings(timeToUpdate, timer.ElapsedMilliseconds, responseFileParseTime, collectConfigTime, files, totalFileCount);

            return saveReturnCode;
        }

        /// <summary>
        /// Total is the sum of all four phases; the plural follows the total source count, e.g. 1
        /// converted of 3 prints "Files: 1/3".
        /// </summary>
        private static void LogTimings(long timeToUpdate, long timeToSave, long responseFileParseTime, long collectConfigTime, IEnumerable<SourceFile> output, int totalFileCount)
        {
            var convertedFilesCount = output.Count();
            var plural = totalFileCount > 1 ? "s" : "";
            Console.WriteLine($"[ApiUpdater] Total time: {timeToUpdate + timeToSave + responseFileParseTime + collectConfigTime}ms, Parse response file: {responseFileParseTime}ms, Collect updater configs: {collectConfigTime}ms, Update: {timeToUpdate}ms, Save: {timeToSave}ms File{plural}: {convertedFilesCount}/{totalFileCount}.");
        }

        /// <summary>
        /// With no converted files nothing is written, not even `updates.txt`.
        /// </summary>
        static int SaveUpdatedSources(IEnumerable<SourceFile> output, string outputPath)
        {
            if (!output.Any())
                return ReturnValues.Success;

            var savedFiles = new List<(string converted, string original)>();
            foreach (var convertedFile in output)
            {
                // Prefixing the absolute hash of the original path keeps same-named files from
                // different folders apart, e.g. "Assets/A/Foo.cs" becomes "<hash>_Foo.cs".
                var convertedFileName = $"{Math.Abs(convertedFile.FileName.GetHashCode())}_{Path.GetFileName(convertedFile.FileName)}";
                var fullOutputPath = Path.Combine(outputPath, convertedFileName);
                try
                {
                    convertedFile.WriteToFile(fullOutputPath);
                    savedFiles.Add((fullOutputPath, convertedFile.FileName));
                }
                catch (UnauthorizedAccessException e)
                {
                    Console.Error.WriteLine("Unable to save updated script: {0}", e.Message);
                    return ReturnValues.AccessDenied;
                }
                catch (Exception e)
                {
                    Console.Error.WriteLine("Error saving updated script: {0}", e.Message);
                    return ReturnValues.ErrorSavingScript;
                }
            }

            // `updates.txt` holds one "converted => original" line per saved file, in the order
            // they were written.
            var fullPathOfUpdatesFile = Path.Combine(outputPath, "updates.txt");
            try
            {
                File.WriteAllText(fullPathOfUpdatesFile, string.Join(Environment.NewLine, savedFiles.Select(u => $"{u.converted} => {u.original}")));
            }
            catch (Exception e)
            {
                Console.Error.WriteLine($"Error saving {fullPathOfUpdatesFile}: {e.Message}");
                return ReturnValues.ErrorSavingScript;
            }

            return ReturnValues.Success;
        }

    }
}
