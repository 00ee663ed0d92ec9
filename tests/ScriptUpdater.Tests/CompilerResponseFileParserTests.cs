/*
 * Parses one multi-line response file with quoted paths, an aliased reference and both define
 * separators, then checks every parsed field.
 */
using System.IO;
using System.Linq;
using APIUpdater.Framework;
using Xunit;

namespace ScriptUpdater.Tests
{
    public class CompilerResponseFileParserTests
    {
        [Fact]
        public void ParsesCscStyleArguments()
        {
            // "-target:library" matches no case and is dropped without effect.
            var responseFile = CompilerResponseFileParser.Parse(new StringReader("""
                -target:library -out:"Library/Script Assemblies/Game.dll" -unsafe
                -r:UnityEngine.dll -reference:"Editor/Engine Core.dll" -r:Legacy,Old=Legacy.dll
                -define:DEBUG;TRACE -d:UNITY_EDITOR,ON_PC
                "Assets/My Scripts/Player.cs" Assets/Enemy.cs
                """));

            Assert.Equal("Library/Script Assemblies/Game.dll", responseFile.OutputAssemblyPath);
            Assert.True(responseFile.Unsafe);
            Assert.Equal(new[] { "UnityEngine.dll", "Editor/Engine Core.dll", "Legacy.dll" }, responseFile.References.Select(r => r.AssemblyPath));
            // A reference without '=' keeps Aliases null instead of an empty list.
            Assert.Null(responseFile.References[0].Aliases);
            Assert.Equal(new[] { "Legacy", "Old" }, responseFile.References[2].Aliases);
            // Defines from -define and -d are appended in order, split on both ';' and ','.
            Assert.Equal(new[] { "DEBUG", "TRACE", "UNITY_EDITOR", "ON_PC" }, responseFile.Defines);
            Assert.Equal(new[] { "Assets/My Scripts/Player.cs", "Assets/Enemy.cs" }, responseFile.SourceFiles);
        }
    }
}
