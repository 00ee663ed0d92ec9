/*
 * Rewrites C# sources with rename rules. All files are parsed with the given defines and compiled
 * together against the references that exist on disk. In each file, every simple name whose
 * resolved symbol's dotted full name is a rule source is replaced by the rule's target. Only files
 * whose text changed are returned, and none in dry-run mode, though changes are still computed and
 * logged.
 */
using System.IO;
using System.Linq;
using APIUpdater.Framework;
using APIUpdater.Framework.Configuration;
using APIUpdater.Framework.Core;
using APIUpdater.Framework.Log;
using Microsoft.CodeAnalysis;
using Microsoft.CodeAnalysis.CSharp;
using Microsoft.CodeAnalysis.CSharp.Syntax;
using Microsoft.CodeAnalysis.Text;

namespace CSharpUpdater
{
    public class CSharpUpdater(ConfigurationProvider configuration, bool dryRun, params IAPIUpdaterListener[] listeners) : IScriptUpdater
    {
        public SourceFile[] Update(SourceFile[] files, UpdaterParameters parameters)
        {
            // The defines choose which #if branches are parsed as code; inactive branches become
            // trivia and are never visited, so with ON_PC only the "Mouse" branch gets updated.
            var parseOptions = new CSharpParseOptions(preprocessorSymbols: parameters.Defines);
            var trees = files.Select(file => CSharpSyntaxTree.ParseText(file.Text, parseOptions, file.FileName)).ToArray();
            // Unsafe code is allowed only when the "unsafe" option is exactly "+".
            var options = new CSharpCompilationOptions(OutputKind.DynamicallyLinkedLibrary, allowUnsafe: parameters.CompilerOptions.TryGetValue("unsafe", out var value) && value == "+");
            // This is lazy, so Exists runs and logs missing references when Create enumerates
            // them; null Aliases become no aliases.
            var references = parameters.References.Where(Exists).Select(r => MetadataReference.CreateFromFile(r.AssemblyPath, MetadataReferenceProperties.Assembly.WithAliases(r.Aliases ?? Enumerable.Empty<string>())));
            var compilation = CSharpCompilation.Create(Path.GetFileNameWithoutExtension(parameters.OutputAssemblyPath), trees, references, options);

            // The index i lines up with files because trees were built from files in the same
            // order.
            var updated = trees.Select(tree => new SourceFile(tree.FilePath, Update(compilation.GetSemanticModel(tree))))
                .Where((file, i) => file.Text != files[i].Text)
                .ToArray();
            return dryRun ? new SourceFile[0] : updated;
        }

        string Update(SemanticModel model)
        {
            // ChangeFor returns null where no rule applies, and OfType<TextChange> drops those
            // nulls.
            var changes = model.SyntaxTree.GetRoot().DescendantNodes().OfType<SimpleNameSyntax>().Select(name => ChangeFor(model, name)).OfType<TextChange>().ToList();
            // Only changes not strictly inside another change's span are kept, so a rewritten
            // qualified name isn't also rewritten part by part, and WithChanges gets
            // non-overlapping spans.
            var outermost = changes.Where(change => !changes.Any(other => other.Span != change.Span && other.Span.Contains(change.Span)));
            return model.SyntaxTree.GetText().WithChanges(outermost).ToString();
        }

        TextChange? ChangeFor(SemanticModel model, SimpleNameSyntax name)
        {
            var info = model.GetSymbolInfo(name);
            // When the name doesn't bind to a single symbol, the first candidate symbol is used.
            var symbol = info.Symbol ?? info.CandidateSymbols.FirstOrDefault();
            var entry = symbol == null ? null : configuration.For(FullNameOf(symbol));
            if (entry == null)
                return null;

            // A dotless target replaces only the identifier; a dotted one replaces the enclosing
            // qualified name or member access as well, so "Application.CaptureScreenshot" becomes
            // "UnityEngine.ScreenCapture.CaptureScreenshot".
            var replaced = !entry.Target.Contains('.') ? name
                : name.Parent is QualifiedNameSyntax qualified && qualified.Right == name ? qualified
                : name.Parent is MemberAccessExpressionSyntax access && access.Name == name ? access : (SyntaxNode)name;
            // The span ends at the identifier, so generic type arguments after a name are kept.
            var span = TextSpan.FromBounds(replaced.SpanStart, name.Identifier.Span.End);
            Log(LogLevel.Debug, $"{model.SyntaxTree.FilePath}({name.GetLocation().GetLineSpan().StartLinePosition.Line + 1}): {model.SyntaxTree.GetText().ToString(span)} -> {entry.Target}");
            return new TextChange(span, entry.Target);
        }

        /// <summary>
        /// Joins containing symbols with dots and stops at the global namespace, producing the same
        /// shape as the rule sources.
        /// </summary>
        static string FullNameOf(ISymbol symbol) =>
            symbol.ContainingSymbol is null or INamespaceSymbol { IsGlobalNamespace: true } ? symbol.Name : FullNameOf(symbol.ContainingSymbol) + "." + symbol.Name;

        bool Exists(AssemblyReference reference)
        {
            if (File.Exists(reference.AssemblyPath))
                return true;

            Log(LogLevel.Warning, $"Reference {reference.AssemblyPath} not found, left out of the compilation.");
            return false;
        }

        void Log(LogLevel level, string message)
        {
            foreach (var listener in listeners)
                listener.Log(level, message);
        }
    }
}
