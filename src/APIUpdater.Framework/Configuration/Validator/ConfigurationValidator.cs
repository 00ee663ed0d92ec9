/*
 * Marks as invalid each rule whose FullTarget names neither a type nor a member of a type. The
 * lookup covers the given assemblies plus those at assemblyPaths that exist on disk; missing paths
 * are skipped without notice.
 */
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Mono.Cecil;

namespace APIUpdater.Framework.Configuration.Validator
{
    public class ConfigurationValidator
    {
        public ConfigurationValidator(ConfigurationProvider configuration, List<AssemblyDefinition> assemblies, string[] assemblyPaths)
        {
            var types = assemblies
                .Concat(assemblyPaths.Where(File.Exists).Select(path => AssemblyDefinition.ReadAssembly(path, new ReaderParameters { InMemory = true })))
                .SelectMany(assembly => assembly.MainModule.GetTypes())
                .ToLookup(ObsoleteAttributeBasedConfigurationFactory.FullNameOf);
            // Computed once in the constructor and stored as a list, so InvalidEntries and IsValid
            // don't re-read assemblies.
            InvalidEntries = configuration.All.Where(entry => !Exists(types, entry.FullTarget)).ToList();
        }

        public IEnumerable<ConfigurationEntry> InvalidEntries { get; }

        public bool IsValid() => !InvalidEntries.Any();

        static bool Exists(ILookup<string, TypeDefinition> types, string target)
        {
            var lastDot = target.LastIndexOf('.');
            // Either the whole target is a type, or the part before the last dot is a type with a
            // member named by the rest: "UnityEngine.Transform.Find" finds method Find on
            // UnityEngine.Transform. A missing key yields an empty sequence, and lastDot > 0
            // excludes dotless names.
            return types.Contains(target)
                || lastDot > 0 && types[target.Substring(0, lastDot)].SelectMany(ObsoleteAttributeBasedConfigurationFactory.MembersOf).Any(member => member.Name == target.Substring(lastDot + 1));
        }
    }
}
