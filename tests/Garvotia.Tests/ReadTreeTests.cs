using System.IO;
using System.Linq;
using Xunit;

namespace Garvotia.Tests
{
    public class ReadTreeTests
    {
        [Fact]
        public void SampleTreeLoads()
        {
            using (var tree = new SampleTree())
            {
                var root = tree.Read();

                Assert.True(root.LoadedCorrectly, root.ErrorReason + string.Join("\n", tree.Reporter.Errors));
                Assert.Equal("Foo", root.Name);
                Assert.Equal("Foo", root.ProductName);
                Assert.Equal(new[] { "Core" }, root.Subsystems.Select(s => s.Name));
                Assert.Equal(new[] { "Libs" }, root.Subsystems[0].Modules.Select(m => m.Name));
                Assert.Equal(new[] { "CompA", "CompB" }, root.GetComponents().Select(c => c.Name));
            }
        }

        [Fact]
        public void MissingSubsystemFolderIsReported()
        {
            using (var tree = new SampleTree())
            {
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
                File.WriteAllText(b, File.ReadAllText(b).Replace("5A7D0E6B1A02", "5A7D0E6B1A01"));

                var root = tree.Read();

                Assert.StartsWith("Guid is not unique", root.GetComponents().Last().ErrorReason);
            }
        }
    }
}
