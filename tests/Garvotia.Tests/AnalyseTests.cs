/*
 * Tests reading and analysing a sample product tree. Each test makes a new SampleTree, reads its
 * root and checks what ProcessUnit, ReadAndAnalyzeDependencies or the loader report through the
 * tree's reporter. The first test runs analysis twice: the second pass must reuse the dependency
 * caches the first wrote, and RemoveSingleSolution must then delete every generated file. The
 * other tests change one build file, or every build file, before reading.
 */
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using Garvotia.MelraVia.BuildControl;
using Xunit;

namespace Garvotia.Tests
{
    public class AnalyseTests
    {
        [Fact]
        public void AnalyseFindsDependencyCachesAndWritesSolutions()
        {
            using (var tree = new SampleTree())
            {
                var args = new BuildControlArguments { Target = "Release", IsVerbose = true };
                var root = tree.Read();
                var commands = ProcessCommands.AnalyseDependencies | ProcessCommands.WriteSingleSolution;
                Assert.True(root.ProcessUnit(commands, root.ProductPath, "Release", args, tree.Reporter, null));
                Assert.Empty(tree.Reporter.Errors);
                // Not finding a TFS configuration only gives a warning; the analysis still
                // succeeds with no errors.
                Assert.Contains(tree.Reporter.Warnings, w => w.StartsWith("Unable to find TFS configuration from base folder"));

                // The test takes GetComponents to list CompA first and CompB last. CompB depends
                // on CompA, and CompA depends on nothing.
                var compA = root.GetComponents().First();
                var compB = root.GetComponents().Last();
                Assert.Empty(compA.Dependencies);
                Assert.Contains(compA, compB.Dependencies);
                // A cache named after its project file plus .depcache.xml is expected beside each
                // project. CompA's project lies one folder deeper than CompB's.
                var caches = new[] { @"Core/Libs/CompA/CompA/CompA.csproj.depcache.xml", @"Core/Libs/CompB/CompB.csproj.depcache.xml" }.Select(f => Path.Combine(tree.Src, f)).ToList();
                Assert.All(caches, f => Assert.True(File.Exists(f), f));
                // The first pass has no caches to read, so it parses every project file.
                Assert.Contains(tree.Reporter.Messages, m => m.StartsWith("Parsing project file"));
                var solution = File.ReadAllText(root.SolutionFile);
                // The solution must list CompA before CompB, which is dependency order. The
                // solution text serves as the failure message.
                Assert.True(solution.IndexOf("CompA.csproj") < solution.IndexOf("CompB.csproj"), solution);

                // Clearing the messages means the checks below see only what the second pass logs.
                tree.Reporter.Messages.Clear();
                // A newly read root runs the second pass. It must read the caches on disk instead
                // of parsing any project again.
                root = tree.Read();
                args.GenerateBuildableSolutions = true;
                Assert.True(root.ProcessUnit(commands, root.ProductPath, "Release", args, tree.Reporter, null));
                Assert.DoesNotContain(tree.Reporter.Messages, m => m.StartsWith("Parsing project file"));
                Assert.Contains(tree.Reporter.Messages, m => m.StartsWith("Reading cached project file"));

                solution = File.ReadAllText(root.BuildableSolutionFile);
                Assert.True(solution.IndexOf("CompA.csproj") < solution.IndexOf("CompB.csproj"), solution);
                // Two generated *.install.proj files are expected, matching the two components,
                // and the buildable solution must name each of them.
                var generated = Directory.GetFiles(tree.Src, "*.install.proj", SearchOption.AllDirectories);
                Assert.Equal(2, generated.Length);
                Assert.All(generated, f => Assert.Contains(Path.GetFileName(f), solution));

                // Removing the single solution must also delete both dependency caches, the
                // generated install projects and both solution files.
                Assert.True(root.RemoveSingleSolution(tree.Reporter));
                Assert.All(caches.Concat(generated).Concat(new[] { root.SolutionFile, root.BuildableSolutionFile }), f => Assert.False(File.Exists(f), f));
            }
        }

        [Theory]
        [InlineData(false)]
        [InlineData(true)]
        public void DependencyOnLaterComponentIsOutOfOrder(bool allow)
        {
            using (var tree = new SampleTree())
            {
                // The replacement swaps the listing order so that CompB comes before CompA while
                // still depending on it. It only works if the file lists the quoted names on
                // consecutive lines separated by '\n'. Otherwise nothing changes and the
                // assertions below fail.
                tree.Write("Core/Libs/Build.abc", File.ReadAllText(Path.Combine(tree.Src, "Core/Libs/Build.abc")).Replace("'CompA'\n'CompB'", "'CompB'\n'CompA'"));
                var root = tree.Read();
                var args = new BuildControlArguments { Target = "Release", AllowOutOfOrderBuildDependencies = allow };

                // The call returns true only when out-of-order dependencies are allowed. The same
                // violation is then reported as a warning rather than an error.
                Assert.True(allow == root.ReadAndAnalyzeDependencies(null, args, tree.Reporter, null), string.Join("\n", tree.Reporter.Errors));
                Assert.Contains(allow ? tree.Reporter.Warnings : tree.Reporter.Errors, m => m.StartsWith("Dependency violates tree order [Core/Libs/CompB]"));
            }
        }

        [Theory]
        [InlineData("Build.abc", "FileType: Root", "FileType: Component", "Expected file type 'Root', got Component")]
        [InlineData("Build.abc", "Project: Core/Libs/CompA/CompA/CompA.csproj\n", "", "Invalid Project entry because")]
        [InlineData("Build.abc", "'Core'", "'Core'\nOwner: me", "Parser did not reach the end of the root file.")]
        [InlineData("Core/Libs/Build.abc", "VersionId: 1.0\n", "", "Invalid VersionId field")]
        [InlineData("Core/Libs/CompA/Build.abc", "Files:", "Owner: me", "No file instructions could be found because: Expected \"Files\"")]
        public void MalformedFileIsRefused(string file, string text, string replacement, string reason)
        {
            using (var tree = new SampleTree())
            {
                // Replace leaves the file unchanged when the search text is absent, so each case's
                // text must match the sample file exactly. Otherwise LoadedCorrectly stays true
                // and the case fails.
                tree.Write(file, File.ReadAllText(Path.Combine(tree.Src, file)).Replace(text, replacement));
                var root = tree.Read();

                Assert.False(root.LoadedCorrectly);
                // The reason can come from ErrorReason or from the reporter's errors, so both are
                // joined before searching.
                Assert.Contains(reason, root.ErrorReason + string.Join("\n", tree.Reporter.Errors));
            }
        }

        [Fact]
        public void WindowsStyleTreeLoads()
        {
            using (var tree = new SampleTree())
            {
                foreach (var file in Directory.GetFiles(tree.Src, "Build.abc", SearchOption.AllDirectories).Concat(Directory.GetFiles(tree.Src, "*.sln", SearchOption.AllDirectories)))
                {
                    // The pattern strips single quotes around a whole line, for example 'CompA'
                    // becomes CompA. This runs before CRLF line ends are written, because with
                    // Multiline '$' matches only before '\n', and a '\r' would stop the match.
                    var text = Regex.Replace(File.ReadAllText(file), "^'(.*)'$", "$1", RegexOptions.Multiline);
                    // Each file is rewritten in Windows form: backslashes, CRLF, a blank line
                    // before FunctionalSubsystems, and an absolute C:\Tools file instruction after
                    // every Files: header.
                    File.WriteAllText(file, text.Replace('/', '\\').Replace("FunctionalSubsystems:", "\nFunctionalSubsystems:").Replace("Files:", "Files:\nC:\\Tools\\tool.dll Ao bin").Replace("\n", "\r\n"));
                }

                var root = tree.Read();

                Assert.True(root.LoadedCorrectly, root.ErrorReason + string.Join("\n", tree.Reporter.Errors));
                Assert.Equal(new[] { "CompA", "CompB" }, root.GetComponents().Select(c => c.Name));
                // The valid counts include the added C:\Tools\tool.dll instruction. CompA should
                // end up with 3 valid instructions and CompB with 2.
                Assert.Equal(new[] { 3, 2 }, root.GetComponents().Select(c => c.FileInstructions.Count(f => f.IsValid)));
            }
        }
    }
}
