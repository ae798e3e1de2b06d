/*
 * Tests building, installing, cleaning and cancelling the sample product through ProcessUnit, with
 * Release settings from Args. One test builds and installs both sequentially and in parallel, then
 * cleans. One plants a compile error and checks the recorded error statistics. One cancels the
 * build after a short delay.
 */
using System;
using System.IO;
using System.Linq;
using System.Threading;
using Garvotia.MelraVia.BuildControl;
using Xunit;

namespace Garvotia.Tests
{
    public class BuildTests
    {
        /// <summary>
        /// Every test uses these settings. CollectWarningStats produces the error statistics that
        /// the compile-error test inspects.
        /// </summary>
        static BuildControlArguments Args() => new BuildControlArguments { Target = "Release", ToolsVersion = 17, CollectWarningStats = true };

        [Theory]
        [InlineData(false)]
        [InlineData(true)]
        public void ProductIsBuiltAndInstalledInDependencyOrder(bool parallel)
        {
            using (var tree = new SampleTree())
            {
                var root = tree.Read();
                var args = Args();
                // Both assemblies must reach the kit whether components are processed one at a
                // time or in parallel.
                args.ParallelProcessing = parallel;

                Assert.True(root.ProcessUnit(ProcessCommands.BuildAndInstall, root.ProductPath, "Release", args, tree.Reporter, null), string.Join("\n", tree.Reporter.Errors));
                Assert.True(File.Exists(Path.Combine(tree.Kits, "Foo", "bin", "CompA.dll")));
                Assert.True(File.Exists(Path.Combine(tree.Kits, "Foo", "bin", "CompB.dll")));

                var output = Path.Combine(tree.Src, "Core", "Libs", "CompA", "CompA", "bin", "Release", "CompA.dll");
                Assert.True(File.Exists(output));
                // Clean must remove the CompA.dll that the build just wrote under bin/Release.
                Assert.True(root.ProcessUnit(ProcessCommands.Clean, root.ProductPath, "Release", args, tree.Reporter, null));
                Assert.False(File.Exists(output));
            }
        }

        [Fact]
        public void CompileErrorIsRecordedAndStopsTheBuild()
        {
            using (var tree = new SampleTree())
            {
                tree.Write("Core/Libs/CompA/CompA/ClassA.cs",
                    "namespace CompA\n{\n    public class ClassA\n    {\n        public static string Hello() { int unused; return \"A\"; }\n        public static int Broken() { return \"x\"; }\n    }\n}\n");
                var root = tree.Read();
                var args = Args();
                // AbortOnError makes the first failing component end the run. CompA fails, so the
                // build returns false.
                args.AbortOnError = true;

                Assert.False(root.ProcessUnit(ProcessCommands.Build, root.ProductPath, "Release", args, tree.Reporter, null));

                var entries = root.GetComponents().First().ErrorStatistics.GetWarnings().ToList();
                var error = entries.Single(e => e.Kind == ErrorEntryKind.Error);
                Assert.Equal(ErrorEntryStage.Build, error.Stage);
                Assert.Equal("CS0029", error.Code);
                Assert.EndsWith("ClassA.cs", error.Filename);
                Assert.Equal(6, error.Line);
                Assert.Contains(entries, e => e.Kind == ErrorEntryKind.Warning && e.Code == "CS0168" && e.Line == 5);
                // The same error is written to AutoBuildWarningLog.csv in CompA's component
                // folder, and LoadFromFile reads it back.
                Assert.Single(ErrorStats.LoadFromFile(new FileInfo(Path.Combine(tree.Src, "Core", "Libs", "CompA", "AutoBuildWarningLog.csv"))).GetWarnings(), e => e.Code == "CS0029");
                // CompB follows CompA, so under AbortOnError it never starts building and gets no
                // obj folder.
                Assert.False(Directory.Exists(Path.Combine(tree.Src, "Core", "Libs", "CompB", "obj")));
            }
        }

        [Fact]
        public void CancelStopsTheBuild()
        {
            using (var tree = new SampleTree())
            using (var cancellation = new CancellationTokenSource(TimeSpan.FromMilliseconds(300)))
            {
                var root = tree.Read();
                var args = Args();
                // The token cancels 300 ms after it is created. The build must throw
                // OperationCanceledException or a subtype rather than return, and CompB.dll must
                // not reach the kit. The test relies on a full build taking longer than 300 ms.
                args.CancellationToken = cancellation.Token;

                Assert.ThrowsAny<OperationCanceledException>(() => root.ProcessUnit(ProcessCommands.BuildAndInstall, root.ProductPath, "Release", args, tree.Reporter, null));
                Assert.False(File.Exists(Path.Combine(tree.Kits, "Foo", "bin", "CompB.dll")));
            }
        }
    }
}
