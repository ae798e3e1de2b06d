/*
 * Tests installing components into the kits folder, driven by the file instructions in a
 * component's Build.abc. They cover each flag's effect, rejected flags, a missing file, Markdown
 * converted into Flare content, and installing through the MSBuild task or through Program.Main
 * run in a component folder. Most tests rewrite CompA's Build.abc from CompAHeader and write the
 * files to install themselves. The last tests check the build info file and how RunProgram
 * captures output and enforces its time-out.
 */
using System;
using System.IO;
using System.Linq;
using System.Threading;
using Garvotia.MelraVia.BuildControl;
using Xunit;

namespace Garvotia.Tests
{
    public class InstallTests
    {
        /// <summary>
        /// These are the component fields that come before the Files: section, with CRLF line ends.
        /// Each test appends its own Files: section.
        /// </summary>
        const string CompAHeader = "FileType: Component\r\nOwner: me\r\nState: Active\r\nGUID: {3F2A6C1E-8B4D-4E2A-9C11-5A7D0E6B1A01}\r\nWorkspace: CompA.sln\r\n";

        /// <summary>
        /// The first folder of the relative path is the product kit an instruction targets, such as
        /// Foo, FooSDK or FooTest.
        /// </summary>
        static string Kit(SampleTree tree, string path) => Path.Combine(tree.Kits, path);

        [Fact]
        public void FileInstructionsInstallByTheirFlags()
        {
            using (var tree = new SampleTree())
            {
                // $TARGET becomes Release, matching the folders written below. The assertions
                // expect these results: "An bin" copies the dll to Foo/bin. "Ano" makes the
                // unwritten pdb only a warning. "St doc" puts the xml under FooSDK/doc/CompA/bin.
                // "T>" copies notes.txt into FooTest under a new name. "A@" installs each file
                // listed in inventory.lst under Foo/extra, with its own target path where one is
                // given.
                tree.Write("Core/Libs/CompA/Build.abc", CompAHeader + "Files:\r\n" +
                    "CompA/bin/$TARGET/CompA.dll An bin\r\n" +
                    "CompA/bin/$TARGET/CompA.pdb Ano bin\r\n" +
                    "CompA/bin/$TARGET/CompA.xml St doc\r\n" +
                    "notes.txt T> docs/renamed.txt\r\n" +
                    "inventory.lst A@ extra\r\n");
                tree.Write("Core/Libs/CompA/CompA/bin/Release/CompA.dll", "dll");
                tree.Write("Core/Libs/CompA/CompA/bin/Release/CompA.xml", "xml");
                tree.Write("Core/Libs/CompA/notes.txt", "notes");
                tree.Write("Core/Libs/CompA/inventory.lst", "Files:\r\nnotes.txt\r\nCompA/bin/$TARGET/CompA.xml A docs/a.xml\r\n");
                var root = tree.Read();
                var compA = root.GetComponents().First();

                Assert.True(compA.ProcessUnit(ProcessCommands.Install, root.ProductPath, "Release", new BuildControlArguments(), tree.Reporter),
                    string.Join("\n", tree.Reporter.Errors));

                Assert.Equal("dll", File.ReadAllText(Kit(tree, "Foo/bin/CompA.dll")));
                Assert.False(File.Exists(Kit(tree, "Foo/bin/CompA.pdb")));
                Assert.Contains(tree.Reporter.Warnings, w => w.StartsWith("Missing optional file") && w.EndsWith("CompA.pdb"));
                Assert.True(File.Exists(Kit(tree, "FooSDK/doc/CompA/bin/CompA.xml")));
                Assert.Equal("notes", File.ReadAllText(Kit(tree, "FooTest/docs/renamed.txt")));
                Assert.True(File.Exists(Kit(tree, "Foo/extra/notes.txt")));
                Assert.True(File.Exists(Kit(tree, "Foo/extra/docs/a.xml")));
            }
        }

        [Fact]
        public void UnknownOrMissingFlagsAreRefused()
        {
            using (var tree = new SampleTree())
            {
                // "AQ" holds the unknown letter Q, and "n" alone selects no target. Each
                // instruction gets its own error and is marked invalid.
                tree.Write("Core/Libs/CompA/Build.abc", CompAHeader + "Files:\r\nCompA.dll AQ bin\r\nCompB.dll n bin\r\n");
                var root = tree.Read();

                Assert.Contains(tree.Reporter.Errors, e => e.Contains("unknown instruction(s) 'Q'"));
                Assert.Contains(tree.Reporter.Errors, e => e.Contains("no target selected for file 'CompB.dll'"));
                Assert.All(root.GetComponents().First().FileInstructions, f => Assert.False(f.IsValid));
            }
        }

        [Fact]
        public void MissingFileFailsTheInstall()
        {
            using (var tree = new SampleTree())
            {
                var root = tree.Read();
                // Unlike the other install tests, this one writes no CompA.dll first. The install
                // must fail and name that file.
                Assert.False(root.GetComponents().First().ProcessUnit(ProcessCommands.Install, root.ProductPath, "Release", new BuildControlArguments(), tree.Reporter));
                Assert.Contains(tree.Reporter.Errors, e => e.Contains("CompA.dll"));
            }
        }

        [Fact]
        public void MarkdownIsTurnedIntoFlareContent()
        {
            using (var tree = new SampleTree())
            {
                tree.Write("Core/Libs/CompA/Build.abc", CompAHeader + "Files:\r\nhelp AO doc\r\n");
                // The help folder installs with AO into doc. The page's first line sets FlarePath
                // to page.htm, the file looked for below in the Flare folder.
                tree.Write("Core/Libs/CompA/help/page.md", "$NM$: FlarePath=\"page.htm\"\n# Title\nSome text.\n");
                // Writing keep.txt creates documentation/OnlineHelp and returns its path. The test
                // relies on root.FlareContentPath naming this folder.
                var flare = Path.GetDirectoryName(tree.Write("documentation/OnlineHelp/keep.txt", ""));
                var root = tree.Read();
                var compA = root.GetComponents().First();
                var args = new BuildControlArguments { UpdateFlareInputFiles = true, FlareContentPath = root.FlareContentPath, IsVerbose = true };

                // The first install writes page.htm as HTML with a checksum marker and keeps the
                // Markdown in the kit under doc/en-US/baseline.
                Assert.True(compA.ProcessUnit(ProcessCommands.Install, root.ProductPath, "Release", args, tree.Reporter), string.Join("\n", tree.Reporter.Errors));
                var page = File.ReadAllText(Path.Combine(flare, "page.htm"));
                Assert.StartsWith("<html>", page);
                Assert.Contains("Some text.", page);
                Assert.Contains("GarvotiaMdChecksumStart", page);
                Assert.True(File.Exists(Kit(tree, "Foo/doc/en-US/baseline/page.md")));

                // A second install with nothing changed must find the page already up to date.
                Assert.True(compA.ProcessUnit(ProcessCommands.Install, root.ProductPath, "Release", args, tree.Reporter));
                Assert.Contains(tree.Reporter.Messages, m => m.Contains("Flare content already up-to-date"));

                // Editing the generated page by hand makes it disagree with its stored checksum.
                // The install still succeeds but warns.
                File.WriteAllText(Path.Combine(flare, "page.htm"), page.Replace("Some text.", "Edited."));
                Assert.True(compA.ProcessUnit(ProcessCommands.Install, root.ProductPath, "Release", args, tree.Reporter));
                Assert.Contains(tree.Reporter.Warnings, w => w.Contains("checksum doesn't match"));
            }
        }

        [Fact]
        public void InstallTaskInstallsTheComponentOfItsFolder()
        {
            using (var tree = new SampleTree())
            {
                tree.Write("Core/Libs/CompA/CompA/bin/Release/CompA.dll", "dll");
                // The project loads InstallComponentTask from the assembly these tests were built
                // against and runs it in the Build target with Configuration Release.
                var project = tree.Write("Core/Libs/CompA/install.proj", "<Project><UsingTask TaskName=\"" + typeof(InstallComponentTask).FullName +
                    "\" AssemblyFile=\"" + typeof(InstallComponentTask).Assembly.Location + "\" />" +
                    "<Target Name=\"Build\"><InstallComponentTask Configuration=\"Release\" /></Target></Project>");
                // Run by MSBuild's own process, as a project file calls the task.
                var msbuild = Path.Combine(Environment.GetEnvironmentVariable("VSINSTALLDIR"), "MSBuild", "Current", "bin", "MSBuild.exe");
                // Run from CompA's component folder, the task must find and install that
                // component.
                var run = CommandLineProgramProcess.RunProgram(msbuild, Path.GetDirectoryName(project), "install.proj", TimeSpan.FromMinutes(2));
                Assert.True(run.ExitCode == 0, run.StandardOutput + run.StandardError);
                Assert.Equal("dll", File.ReadAllText(Kit(tree, "Foo/bin/CompA.dll")));

                // Outside a product's src folder there is no component to install.
                File.Copy(project, Kit(tree, "install.proj"));
                run = CommandLineProgramProcess.RunProgram(msbuild, tree.Kits, "install.proj", TimeSpan.FromMinutes(2));
                // Only the message on standard output is checked here, not the exit code.
                Assert.Contains("Cannot locate the src folder", run.StandardOutput);
            }
        }

        [Fact]
        public void StartInAGeneratedProjectFolderInstallsItsComponent()
        {
            using (var tree = new SampleTree())
            {
                tree.Write("Core/Libs/CompA/CompA/bin/Release/CompA.dll", "dll");
                // The current folder is process-wide, so it is restored in finally to keep it from
                // leaking into other tests.
                var current = Environment.CurrentDirectory;
                try
                {
                    Environment.CurrentDirectory = Path.Combine(tree.Src, "Core", "Libs", "CompA");
                    // An unknown argument makes Main return 2. The valid call, installing target
                    // Release, must return 0 and put CompA.dll into the kit.
                    Assert.Equal(2, Program.Main(new[] { "Bogus" }));
                    Assert.Equal(0, Program.Main(new[] { "-restoreversion", "-i", "-target", "Release" }));
                }
                finally
                {
                    Environment.CurrentDirectory = current;
                }
                Assert.Equal("dll", File.ReadAllText(Kit(tree, "Foo/bin/CompA.dll")));
            }
        }

        [Fact]
        public void BuildInfoIsWrittenIntoTheProductFolder()
        {
            using (var tree = new SampleTree())
            {
                var root = tree.Read();
                Assert.True(root.WriteBuildInfo(new BuildControlArguments { ToolsVersion = 17 }, tree.Reporter));
                // The build info file goes into the Foo product folder under the kits folder. It
                // must hold the product name and the tools version passed in.
                var info = File.ReadAllText(Kit(tree, "Foo/BrineRex-BuildInfo.txt"));
                Assert.Contains("Product: Foo", info);
                Assert.Contains("Tools version: 17", info);
            }
        }

        [Fact]
        public void RunProgramStopsAtItsTimeOut()
        {
            // /bin/sh -c runs both echoes. Each stream is captured separately, and the expected
            // values show trailing newlines are not kept.
            var quick = CommandLineProgramProcess.RunProgram("/bin/sh", ".", "-c \"echo out; echo err >&2\"", TimeSpan.FromSeconds(30));
            Assert.Equal(0, quick.ExitCode);
            Assert.Equal("out", quick.StandardOutput);
            Assert.Equal("err", quick.StandardError);

            // exec replaces the shell with sleep, so the process stopped at the one-second
            // time-out is sleep itself. ExecutionTime must stay below 20, which would fail if the
            // run waited for the full 30-second sleep.
            var slow = CommandLineProgramProcess.RunProgram("/bin/sh", ".", "-c \"exec sleep 30\"", TimeSpan.FromSeconds(1));
            Assert.True(slow.HasTimedOut);
            Assert.True(slow.ExecutionTime < 20);
        }
    }
}
