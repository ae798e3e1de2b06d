/*
 * Checks that running Bar's unit tests records the failing MSTest method as a unit test error in
 * the component's error statistics and in its CSV log. It then checks that a second run replaces
 * that entry instead of adding another. The tests run only after a build and install, and a last
 * check shows that a cancelled runner reports no failure.
 */
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using Garvotia.MelraVia.BuildControl;
using Xunit;

namespace Garvotia.Tests
{
    public class UnitTestTests
    {
        [Fact]
        public void FailedTestIsRecordedAndReplacedOnTheNextRun()
        {
            using (var tree = new SampleTree())
            {
                // The sample product Bar: component CompT, an MSTest assembly installed as a unit test ('T' flag).
                var root = new RootFile();
                // Reads product Bar, not Foo, so SampleTree.Read is not used here.
                root.Read(Path.Combine(tree.Kits, "BarSDK", "src"), "Build.abc", tree.Reporter);
                var args = new BuildControlArguments { Target = "Release", ToolsVersion = 17, CollectWarningStats = true };
                // Bar holds exactly one component, so Single fails if any other component is read.
                var compT = root.GetComponents().Single();

                // Build and install must come first, so the test assembly exists when the tests
                // run.
                Assert.True(root.ProcessUnit(ProcessCommands.Build | ProcessCommands.Install, root.ProductPath, "Release", args, tree.Reporter, null), string.Join("\n", tree.Reporter.Errors));
                // Two runs: Single on the second run shows that the earlier failure was replaced,
                // not duplicated.
                for (int run = 0; run < 2; run++)
                {
                    Assert.False(root.ProcessUnit(ProcessCommands.RunUnitTests, root.ProductPath, "Release", args, tree.Reporter, null));

                    var failure = compT.ErrorStatistics.GetWarnings().Single(e => e.Stage == ErrorEntryStage.UnitTest);
                    Assert.Equal(ErrorEntryKind.Error, failure.Kind);
                    Assert.StartsWith("Fails", failure.Message);
                    Assert.Contains("one and one", failure.Message);
                }
                // The log written to disk must also hold exactly one unit test entry.
                var log = ErrorStats.LoadFromFile(new FileInfo(Path.Combine(tree.Kits, "BarSDK", "src", "Checks", "Units", "CompT", "AutoBuildWarningLog.csv")));
                Assert.Single(log.GetWarnings(), e => e.Stage == ErrorEntryStage.UnitTest);
                Assert.DoesNotContain(tree.Reporter.Messages, m => m.Contains("Excluded"));

                // A cancelled run is no failure.
                Assert.True(new UnitTestRunner(args, tree.Reporter).Run(compT.Name, new List<string>(), compT.ErrorStatistics, new CancellationToken(true)));
                Assert.DoesNotContain(compT.ErrorStatistics.GetWarnings(), e => e.Code == "ExecuteError");
            }
        }
    }
}
