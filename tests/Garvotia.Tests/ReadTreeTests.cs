/*
 * Checks how reading the sample tree reports a subsystem folder that is absent and a component
 * Guid that is used twice, both through the RootFile state and through the errors collected by the
 * reporter.
 */
using System.IO;
using System.Linq;
using Xunit;

namespace Garvotia.Tests
{
    public class ReadTreeTests
    {
        [Fact]
        public void MissingSubsystemFolderIsReported()
        {
            using (var tree = new SampleTree())
            {
                // Removing the whole Core folder leaves the root file naming a subsystem whose
                // directory is gone.
                Directory.Delete(Path.Combine(tree.Src, "Core"), true);

                var root = tree.Read();

                Assert.False(root.LoadedCorrectly);
                Assert.Equal("Directory for subsystem [Core] doesn't exist", root.ErrorReason);
                Assert.Contains("Subsystem [Core] does not exist", tree.Reporter.Errors);
            }
        }

        [Fact]
        public void RepeatedComponentGuidIsReported()
        {
            using (var tree = new SampleTree())
            {
                var b = Path.Combine(tree.Src, "Core", "Libs", "CompB", "Build.abc");
                // After this text replacement the last component read is expected to report a Guid
                // that is not unique.
                File.WriteAllText(b, File.ReadAllText(b).Replace("5A7D0E6B1A02", "5A7D0E6B1A01"));

                var root = tree.Read();

                Assert.StartsWith("Guid is not unique", root.GetComponents().Last().ErrorReason);
            }
        }
    }
}
