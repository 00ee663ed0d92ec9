using System;
using System.IO;
using Xunit;
using static ScriptUpdater.Program.ReturnValues;

namespace ScriptUpdater.Tests
{
    public class ProgramTests
    {
        static readonly string UnityEngine = Path.Combine(AppContext.BaseDirectory, "UnityEngine.dll");

        const string Script = """
            using UnityEngine;

            class Player
            {
                PhysicMaterial material = new UnityEngine.PhysicMaterial(); // this comment stays
            #if ON_PC
                void Aim(Transform transform) => transform.FindChild("Mouse");
            #else
                void Aim(Transform transform) => transform.FindChild("Pad");
            #endif
                void Shoot() => Application.CaptureScreenshot("shot.png");
            }
            """;

        readonly StringWriter output = new StringWriter();

        public ProgramTests() => Console.SetOut(output);

        [Obsolete("(UnityUpgradable) -> Missing")]
        static void Renamed()
        {
        }

        [Fact]
        public void UpdatesScriptsThatUseObsoleteApi()
        {
            var folder = Directory.CreateTempSubdirectory().FullName;
            var script = Path.Combine(folder, "Player.cs");
            var responseFile = Path.Combine(folder, "Player.rsp");
            var updates = Path.Combine(folder, "updates.txt");
            File.WriteAllText(script, Script);
            File.WriteAllText(responseFile, $"-out:Player.dll -d:ON_PC -r:\"{UnityEngine}\" \"{script}\"");

            Assert.Equal(Success, Program.Main(new[] { "cs", folder, folder, "\"UnityEngine\"", $"\"{responseFile}\"" }));
            var update = File.ReadAllText(updates).Split(" => ");
            Assert.Equal(script, update[1]);
            var expected = Script
                .Replace("PhysicMaterial material = new UnityEngine.PhysicMaterial", "UnityEngine.PhysicsMaterial material = new UnityEngine.PhysicsMaterial")
                .Replace("FindChild(\"Mouse", "Find(\"Mouse")
                .Replace("Application.", "UnityEngine.ScreenCapture.");
            Assert.Equal(expected, File.ReadAllText(update[0]));

            File.Delete(updates);
            Assert.Equal(Success, Program.Main(new[] { "cs", folder, folder, "NoMatch", responseFile }));
            Assert.False(File.Exists(updates));
            Assert.Contains("File: 0/1.", output.ToString());
        }

        [Fact]
        public void RefusesTooFewArguments()
        {
            Assert.Equal(InvalidCommandLineArguments, Program.Main(new[] { "cs", "Data", "Output" }));
        }

        [Fact]
        public void DumpsEachRuleOfAnAssembly()
        {
            Assert.Equal(Success, Program.Main(new[] { "--dump-config", UnityEngine }));
            Assert.Equal(new[]
            {
                "UnityEngine.PhysicMaterial -> UnityEngine.PhysicsMaterial",
                "UnityEngine.Transform.FindChild -> Find",
                "UnityEngine.Application.CaptureScreenshot -> UnityEngine.ScreenCapture.CaptureScreenshot"
            }, OutputLines());
        }

        [Fact]
        public void VerifiesThatEachRuleHasItsTarget()
        {
            Assert.Equal(Success, Program.Main(new[] { "--verify-config", UnityEngine }));
            Assert.Equal(-1, Program.Main(new[] { "--verify-config", typeof(ProgramTests).Assembly.Location }));
            Assert.Equal(InvalidCommandLineArguments, Program.Main(new[] { "--verify-config" }));
            Assert.Equal(new[] { "configuration is OK!", "1 invalid configuration found:", "ScriptUpdater.Tests.ProgramTests.Renamed -> Missing" }, OutputLines());
        }

        string[] OutputLines() => output.ToString().Split(Environment.NewLine, StringSplitOptions.RemoveEmptyEntries);
    }
}
