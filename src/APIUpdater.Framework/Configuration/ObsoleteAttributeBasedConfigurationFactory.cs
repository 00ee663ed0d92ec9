/*
 * Reads an assembly with Mono.Cecil and turns Obsolete attributes into ConfigurationEntry rules.
 * It looks at every type in the main module, including nested ones, and at each method, property,
 * field and event of those types. An attribute becomes a rule when its message holds the
 * "(UnityUpgradable) ->" marker. The source is the member's dotted full name and the target is
 * taken from the message.
 */
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using Mono.Cecil;

namespace APIUpdater.Framework.Configuration
{
    public class ObsoleteAttributeBasedConfigurationFactory
    {
        /// <summary>
        /// An optional bracketed part such as "[UnityEngine]" is skipped, and the target takes only
        /// word characters and dots, so "UnityEngine.ScreenCapture.CaptureScreenshot(*)" stops
        /// before "(".
        /// </summary>
        static readonly Regex UpgradableMessage = new Regex(@"\(UnityUpgradable\)\s*->\s*(\[[^\]]*\]\s*)?(?<target>[\w.]+)");

        public ObsoleteAttributeBasedConfigurationFactory(string assemblyPath, bool inMemory)
        {
            // The assembly is disposed at the end of the constructor, which works because the
            // ConfigurationProvider constructor materializes all entries with ToList first.
            using var assembly = AssemblyDefinition.ReadAssembly(assemblyPath, new ReaderParameters { InMemory = inMemory });
            var types = assembly.MainModule.GetTypes().ToList();
            Configuration = new ConfigurationProvider(types.Concat(types.SelectMany(MembersOf)).SelectMany(EntriesFrom));
        }

        public ConfigurationProvider Configuration { get; }

        internal static IEnumerable<IMemberDefinition> MembersOf(TypeDefinition type) =>
            type.Methods.Cast<IMemberDefinition>().Concat(type.Properties).Concat(type.Fields).Concat(type.Events);

        /// <summary>
        /// Cecil writes nested types as Outer/Inner; turning '/' into '.' makes the names match the
        /// dotted form used by rule targets and by the C# updater's symbol names.
        /// </summary>
        internal static string FullNameOf(TypeDefinition type) => type.FullName.Replace('/', '.');

        /// <summary>
        /// Only the first constructor argument, the message, is read; a non-string argument becomes
        /// "" and produces no match.
        /// </summary>
        static IEnumerable<ConfigurationEntry> EntriesFrom(IMemberDefinition member) =>
            member.CustomAttributes
                .Where(attribute => attribute.AttributeType.FullName == "System.ObsoleteAttribute" && attribute.HasConstructorArguments)
                .Select(attribute => UpgradableMessage.Match(attribute.ConstructorArguments[0].Value as string ?? ""))
                .Where(match => match.Success)
                .Select(match => new ConfigurationEntry(member is TypeDefinition type ? FullNameOf(type) : FullNameOf(member.DeclaringType) + "." + member.Name, match.Groups["target"].Value));
    }
}
