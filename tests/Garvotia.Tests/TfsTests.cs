using System;
using System.IO;
using System.Linq;
using Garvotia.MelraVia.BuildControl;
using Microsoft.TeamFoundation.Client;
using Microsoft.TeamFoundation.VersionControl.Client;
using Xunit;

namespace Garvotia.Tests
{
    public class TfsTests
    {
        static readonly Uri s_server = new Uri("http://localhost:8080/tfs");

        static ChangeType? Pending(string path)
        {
            var workspace = Workstation.Current.GetLocalWorkspaceInfo(path).GetWorkspace(new TfsTeamProjectCollection(s_server));
            return workspace.GetPendingChanges(path).Select(c => (ChangeType?)c.ChangeType).SingleOrDefault();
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
                Workstation.Current.CreateMapping(tree.Kits, s_server, "$/Foo/Main");

                var args = new BuildControlArguments { Target = "Release", WriteSolutionInTFS = true, GenerateBuildableSolutions = true };
                var root = tree.Read();
                Assert.True(root.WriteSingleSolution(args, tree.Reporter), string.Join("\n", tree.Reporter.Errors));
                Assert.Empty(tree.Reporter.Errors);
                Assert.DoesNotContain(tree.Reporter.Warnings, w => w.StartsWith("Unable to find TFS configuration"));

                var generated = Directory.GetFiles(tree.Src, "*", SearchOption.AllDirectories)
                    .Where(f => new[] { ".install.proj", ".prebuild.proj", ".depcache.xml" }.Any(f.EndsWith) && f != cacheA)
                    .Concat(new[] { root.BuildableSolutionFile }).ToList();
                Assert.Equal(6, generated.Count);
                Assert.All(generated, f => Assert.True(Pending(f) == ChangeType.Add, f));
                Assert.Equal(ChangeType.Edit, Pending(cacheA));
                Assert.False(File.GetAttributes(cacheA).HasFlag(FileAttributes.ReadOnly));

                // Checked in: mapped again with the files now present.
                Workstation.Current.CreateMapping(tree.Kits, s_server, "$/Foo/Main");
                Assert.True(root.RemoveSingleSolution(tree.Reporter));
                Assert.All(generated.Concat(new[] { cacheA }), f => Assert.True(Pending(f) == ChangeType.Delete && !File.Exists(f), f));
            }
        }
    }
}
