using System;
using System.IO;
using System.Linq;
using Garvotia.MelraVia.BuildControl;
using Xunit;

namespace Garvotia.Tests
{
    public class TfsTests
    {
        /// <summary>
        /// Maps the folder as the README does: the stand-in's mapping file with every file now in it as an item.
        /// </summary>
        static void Map(string folder)
        {
            var items = Directory.GetFiles(folder, "*", SearchOption.AllDirectories).Where(f => Path.GetFileName(f) != ".tfworkspace")
                .Select(f => "item " + f.Substring(folder.Length + 1));
            File.WriteAllLines(Path.Combine(folder, ".tfworkspace"), new[] { "server http://localhost:8080/tfs", "path $/Foo/Main" }.Concat(items));
        }

        /// <summary>
        /// The pending change of the file, as the mapping file records it ("add", "edit", "delete"), or null.
        /// </summary>
        static string Pending(SampleTree tree, string path)
        {
            var item = " " + path.Substring(tree.Kits.Length + 1);
            return File.ReadAllLines(Path.Combine(tree.Kits, ".tfworkspace")).Where(l => l.EndsWith(item) && !l.StartsWith("item "))
                .Select(l => l.Substring(0, l.Length - item.Length)).SingleOrDefault();
        }

        [Fact]
        public void GeneratedFilesArePendedInWorkspace()
        {
            using (var tree = new SampleTree())
            {
                // A stale read-only cache, mapped with the sources, must be checked out to be rewritten.
                var cacheA = tree.Write("Core/Libs/CompA/CompA/CompA.csproj.depcache.xml", "");
                File.SetLastWriteTime(cacheA, new DateTime(2000, 1, 1));
                File.SetAttributes(cacheA, FileAttributes.ReadOnly);
                Map(tree.Kits);

                var args = new BuildControlArguments { Target = "Release", WriteSolutionInTFS = true, GenerateBuildableSolutions = true };
                var root = tree.Read();
                Assert.True(root.WriteSingleSolution(args, tree.Reporter), string.Join("\n", tree.Reporter.Errors));
                Assert.Empty(tree.Reporter.Errors);
                Assert.DoesNotContain(tree.Reporter.Warnings, w => w.StartsWith("Unable to find TFS configuration"));

                var generated = Directory.GetFiles(tree.Src, "*", SearchOption.AllDirectories)
                    .Where(f => new[] { ".install.proj", ".prebuild.proj", ".depcache.xml" }.Any(f.EndsWith) && f != cacheA)
                    .Concat(new[] { root.BuildableSolutionFile }).ToList();
                Assert.Equal(6, generated.Count);
                Assert.All(generated, f => Assert.True(Pending(tree, f) == "add", f));
                Assert.Equal("edit", Pending(tree, cacheA));
                Assert.False(File.GetAttributes(cacheA).HasFlag(FileAttributes.ReadOnly));

                // Checked in: mapped again with the files now present.
                Map(tree.Kits);
                Assert.True(root.RemoveSingleSolution(tree.Reporter));
                Assert.All(generated.Concat(new[] { cacheA }), f => Assert.True(Pending(tree, f) == "delete" && !File.Exists(f), f));
            }
        }

        [Fact]
        public void SolutionThatCannotBeCheckedOutFailsTheParallelRun()
        {
            using (var tree = new SampleTree())
            {
                Map(tree.Kits);
                var root = tree.Read();
                // A read-only solution that is not in the workspace: checking it out fails.
                File.Copy(Path.Combine(tree.Src, "Core", "Libs", "CompA", "CompA.sln"), root.SolutionFile);
                File.SetAttributes(root.SolutionFile, FileAttributes.ReadOnly);
                var args = new BuildControlArguments { Target = "Release", WriteSolutionInTFS = true, ParallelProcessing = true };

                Assert.False(root.ProcessUnit(ProcessCommands.WriteSingleSolution, root.ProductPath, "Release", args, tree.Reporter, null));
                Assert.Contains(tree.Reporter.Errors, e => e.StartsWith("Unable to modify solution"));
            }
        }
    }
}
