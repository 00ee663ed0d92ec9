/*
 * Turns the text of a compiler response file into a CompilerResponseFile. The whole text is split
 * into arguments. Each argument without a leading dash is kept as a source file. Dash options for
 * references, defines, the output path and unsafe are recorded, and any other option is dropped.
 * References go through ReferenceFrom, which separates an optional alias list from the path.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;

namespace APIUpdater.Framework
{
    public record AssemblyReference(string AssemblyPath, List<string> Aliases = null)
    {
        public static AssemblyReference FromPath(string path) => new AssemblyReference(path);
    }

    public class CompilerResponseFile
    {
        public List<AssemblyReference> References { get; } = new List<AssemblyReference>();
        public List<string> Defines { get; } = new List<string>();
        public List<string> SourceFiles { get; } = new List<string>();
        public string OutputAssemblyPath { get; set; }
        public bool Unsafe { get; set; }
    }

    public static class CompilerResponseFileParser
    {
        public static CompilerResponseFile Parse(TextReader reader)
        {
            var responseFile = new CompilerResponseFile();
            // The regex matches runs of non-space characters and quoted segments, so a quoted path
            // with spaces stays one argument; every double quote is then removed, turning
            // -out:"Library/Script Assemblies/Game.dll" into -out:Library/Script
            // Assemblies/Game.dll.
            foreach (var argument in Regex.Matches(reader.ReadToEnd(), @"(""[^""]*""|\S)+").Select(m => m.Value.Replace("\"", "")))
            {
                if (!argument.StartsWith("-"))
                {
                    responseFile.SourceFiles.Add(argument);
                    continue;
                }

                // A count of 2 keeps later colons in the value, so -r:C:/x.dll gives "r" and
                // "C:/x.dll"; an option without a colon gets a null value.
                var option = argument.Substring(1).Split(':', 2);
                var value = option.ElementAtOrDefault(1);
                switch (option[0])
                {
                    case "r" or "reference":
                        responseFile.References.Add(ReferenceFrom(value));
                        break;
                    case "d" or "define":
                        // Both ';' and ',' separate symbols and empty pieces are dropped, so
                        // "DEBUG;;TRACE," yields two defines.
                        responseFile.Defines.AddRange(value.Split(new[] { ';', ',' }, StringSplitOptions.RemoveEmptyEntries));
                        break;
                    case "out":
                        responseFile.OutputAssemblyPath = value;
                        break;
                    case "unsafe" or "unsafe+":
                        responseFile.Unsafe = true;
                        break;
                }
            }

            return responseFile;
        }

        static AssemblyReference ReferenceFrom(string value)
        {
            var parts = value.Split('=', 2);
            // Text before the first '=' is a comma-separated alias list: "Legacy,Old=Legacy.dll"
            // gives path Legacy.dll with aliases Legacy and Old, while a value without '=' leaves
            // Aliases null.
            return parts.Length == 1 ? AssemblyReference.FromPath(value) : new AssemblyReference(parts[1], parts[0].Split(',').ToList());
        }
    }
}
