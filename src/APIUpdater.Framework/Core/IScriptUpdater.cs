/*
 * Contract for updaters that take source files plus build parameters and return rewritten files,
 * with the records passed between them.
 */
using System.Collections.Generic;
using System.IO;

namespace APIUpdater.Framework.Core
{
    public interface IScriptUpdater
    {
        SourceFile[] Update(SourceFile[] files, UpdaterParameters parameters);
    }

    public record SourceFile(string FileName, string Text)
    {
        /// <summary>
        /// Reads the whole file text at call time.
        /// </summary>
        public static SourceFile For(string path) => new SourceFile(path, File.ReadAllText(path));

        public void WriteToFile(string path) => File.WriteAllText(path, Text);
    }

    public record UpdaterParameters(string OutputAssemblyPath, IEnumerable<string> Defines, IEnumerable<AssemblyReference> References, IDictionary<string, string> CompilerOptions);
}
