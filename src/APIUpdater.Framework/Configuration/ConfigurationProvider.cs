/*
 * Holds rename rules that map a source full name to a target. It builds the provider for a set of
 * assemblies by reading each assembly's rules and dropping those whose target cannot be found
 * among the referenced assemblies. The rest are appended after the default provider's rules.
 */
using System.Collections.Generic;
using System.Linq;
using APIUpdater.Framework.Configuration.Validator;
using Mono.Cecil;

namespace APIUpdater.Framework.Configuration
{
    public record ConfigurationEntry(string Source, string Target)
    {
        /// <summary>
        /// A dotless target renames within the source's container: source
        /// "UnityEngine.Transform.FindChild" with target "Find" gives "UnityEngine.Transform.Find";
        /// a dotted target is used whole.
        /// </summary>
        public string FullTarget => Target.Contains('.') ? Target : Source.Substring(0, Source.LastIndexOf('.') + 1) + Target;

        public override string ToString() => $"{Source} -> {Target}";
    }

    public class ConfigurationProvider
    {
        public ConfigurationProvider(IEnumerable<ConfigurationEntry> entries) => All = entries.ToList();

        public IReadOnlyList<ConfigurationEntry> All { get; }

        /// <summary>
        /// The first entry with a matching source wins and null means no rule; because default
        /// entries are concatenated first, they take precedence over assembly rules.
        /// </summary>
        public ConfigurationEntry For(string source) => All.FirstOrDefault(entry => entry.Source == source);
    }

    public static class DefaultConfiguration
    {
        public static ConfigurationProvider Provider { get; } = new ConfigurationProvider(Enumerable.Empty<ConfigurationEntry>());
    }

    public static class ConfigurationProviderExtensions
    {
        public static ConfigurationProvider ComputeConfigurationProvider(this IEnumerable<string> assemblyPaths, ConfigurationProvider defaultProvider, string[] referencedAssemblyPaths)
        {
            var validEntries = assemblyPaths.SelectMany(path =>
            {
                var configuration = new ObsoleteAttributeBasedConfigurationFactory(path, true).Configuration;
                // The validator gets an empty assembly list, so targets are looked up only in
                // referencedAssemblyPaths that exist on disk; Except also collapses value-equal
                // duplicate entries into one.
                return configuration.All.Except(new ConfigurationValidator(configuration, new List<AssemblyDefinition>(), referencedAssemblyPaths).InvalidEntries);
            });
            return new ConfigurationProvider(defaultProvider.All.Concat(validEntries));
        }
    }
}
