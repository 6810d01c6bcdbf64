/*
 * Copies the builder folder and the InstallPack and x64 SetupExe output from the repository root
 * into a fresh temporary directory. It adds placeholder add-in assemblies and a template there,
 * then runs the builder under mono. The constructor reads the repository root and builder folder
 * from assembly metadata, and xUnit creates a new instance, and so a new copy, for each test;
 * Dispose deletes it. One test checks the produced MSI's tables through msiinfo and the generated
 * version info file. The other deletes the runtime installer and expects the build to fail before
 * any MSI folder appears.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text;
using Xunit;

namespace ElectricitySetupProject.Tests
{
    /// <summary>
    /// The builder, started as the README starts it, from a copy of its output laid out with
    /// inputs made here.
    /// </summary>
    public sealed class BuilderTests : IDisposable
    {
        /// <summary>
        /// The random name keeps runs apart; it contains a space, so every use of _root on a
        /// command line is quoted.
        /// </summary>
        private readonly string _root = Path.Combine(Path.GetTempPath(), "build " + Path.GetRandomFileName());

        private readonly string _builder;

        public BuilderTests()
        {
            // ToDictionary throws on a duplicate key, and the indexers below throw if either key
            // is missing.
            var metadata = typeof(BuilderTests).Assembly.GetCustomAttributes<AssemblyMetadataAttribute>().ToDictionary(a => a.Key, a => a.Value);
            var folder = metadata["BuilderFolder"];
            Directory.CreateDirectory(_root);
            // With --parents, cp keeps each path relative to the repository root, so the builder
            // finds the src/bin folders in the same relative place.
            Run("cp", $"-a --parents {folder} src/bin/InstallPack src/bin/x64/SetupExe \"{_root}\"", metadata["RepositoryRoot"]);
            _builder = Path.Combine(_root, folder);

            var addIn = Directory.CreateDirectory(Path.Combine(_root, "ProjectStudio/Release_VK_Mods/Galmeria.DropshipAddIn")).FullName;
            // Yields ten names for 2016 to 2025 plus Newtonsoft.Json.dll; each file's content is
            // just its own name.
            foreach (var name in Enumerable.Range(2016, 10).Select(y => $"Prisarix.Dropship{y}.dll").Append("Newtonsoft.Json.dll"))
            {
                File.WriteAllText(Path.Combine(addIn, name), name);
            }

            var templates = Directory.CreateDirectory(Path.Combine(_root, "ProjectStudio/Revit/Data/Templates")).FullName;
            File.WriteAllText(Path.Combine(templates, "default.rte"), "template");
        }

        public void Dispose()
        {
            // Runs from "/" so the working directory is not inside the folder being removed.
            Run("rm", $"-rf \"{_root}\"", "/");
        }

        [Fact]
        public void BuildsTheMsiAndTheSetupExe()
        {
            var (exitCode, output) = Run("mono", "ElectricitySetupProject.exe", _builder);

            Assert.True(exitCode == 0, output);
            Assert.DoesNotContain("cannot open", output);
            var msi = Path.Combine(_root, "src/bin/x64/MSI/Engineering BIM Exchanger/1.0.0.0/Engineering BIM Exchanger.msi");
            Assert.True(new FileInfo(Path.ChangeExtension(msi, ".exe")).Length > new FileInfo(msi).Length);
            var files = Table(msi, "File");
            Assert.All(Enumerable.Range(2016, 10), y => Assert.Contains($"Prisarix.Dropship{y}.dll", files));
            Assert.Contains("default.rte", files);
            Assert.Contains("vc2005_redist.x64.exe", files);
            var binaries = Table(msi, "Binary");
            Assert.Contains("Galmeria.SetupCommon.dll", binaries);
            Assert.Contains("RevitAddInUtility.dll", binaries);
            // msiinfo prints tab-separated rows; in the CustomAction table the columns are Action,
            // Type, Source, Target, so r[2] is the source and r[3] the method name.
            var actions = Table(msi, "CustomAction").Split('\n').Select(l => l.Split('\t')).Where(r => r.Length > 3).ToList();
            // The expected names are listed in sorted order to match OrderBy; CreateAddInAction
            // appears twice.
            Assert.Equal(
                new[] { "CreateAddInAction", "CreateAddInAction", "InstallCppRuntimeAction", "RemoveAddInAction" },
                actions.Where(r => r[2] == "ElectricitySetupProject.exe").Select(r => r[3]).OrderBy(e => e));
            Assert.Contains(actions, r => r[0] == "AddRedestributable" && r[3] == "InstallCppRuntimeAction");
            // The trailing tab ends the Condition column, so the row must carry exactly this
            // condition.
            Assert.Contains("CreateAddInAction1\t(Installed) AND (NOT (REMOVE=\"ALL\"))\t", Table(msi, "InstallExecuteSequence"));

            var inf = File.ReadAllLines(Path.Combine(_root, "src/bin/InstallPack/Tools/SetVerInfo.inf"), Encoding.GetEncoding(1251));
            Assert.Contains("VersionMajor = 1", inf);
            Assert.Contains("LegalCopyright = Copyright © 2019 Prisarix Razrabotka", inf);
            // Ten lines, one per placeholder assembly, with Newtonsoft.Json.dll left out.
            Assert.Equal(10, inf.Count(l => l.EndsWith(".dll = Engineering BIM Exchanger binary module")));
            Assert.DoesNotContain(inf, l => l.StartsWith("Newtonsoft"));
        }

        [Fact]
        public void MissingRuntimeInstallerStopsTheBuild()
        {
            var runtime = Path.Combine(_builder, "Redistributable", "vc2005_redist.x64.exe");
            File.Delete(runtime);

            var (exitCode, output) = Run("mono", "ElectricitySetupProject.exe", _builder);

            Assert.NotEqual(0, exitCode);
            // The exception message is the missing installer's full path.
            Assert.Contains("System.Exception: " + runtime, output);
            Assert.False(Directory.Exists(Path.Combine(_root, "src/bin/x64/MSI")));
        }

        private string Table(string msi, string table)
        {
            return Run("msiinfo", $"export \"{msi}\" {table}", _root).Output;
        }

        private static (int ExitCode, string Output) Run(string program, string arguments, string folder)
        {
            var startInfo = new ProcessStartInfo(program, arguments)
            {
                WorkingDirectory = folder,
                UseShellExecute = false,
                RedirectStandardOutput = true,
                RedirectStandardError = true
            };
            startInfo.EnvironmentVariables["MONO_IOMAP"] = "all";
            using (var process = Process.Start(startInfo))
            {
                // Stderr is drained asynchronously while stdout is read, so neither full pipe can
                // block the child; the result is stdout followed by stderr.
                var error = process.StandardError.ReadToEndAsync();
                var output = process.StandardOutput.ReadToEnd() + error.Result;
                process.WaitForExit();
                return (process.ExitCode, output);
            }
        }
    }
}
