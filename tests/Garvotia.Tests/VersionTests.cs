using System.IO;
using System.Linq;
using Garvotia.MelraVia.BuildControl;
using Xunit;

namespace Garvotia.Tests
{
    public class VersionTests
    {
        const string Wsx = "<?xml version=\"1.0\"?>\n<Wix xmlns=\"http://schemas.microsoft.com/wix/2006/wi\">\n" +
            "<?define VERSION=\"3.7.1\"?>\n<?define COMPANY=\"Foo Company\"?>\n<?define PRODUCT=\"Foo Studio\"?>\n</Wix>\n";

        [Fact]
        public void VersionIsReadFromTheKitDefinition()
        {
            using (var tree = new SampleTree())
            {
                var root = tree.Read();
                Assert.Null(root.TryGetVersionFromWixFile());

                tree.Write("Build.wsx", "<?xml version=\"1.0\"?>\n<Wix xmlns=\"http://schemas.microsoft.com/wix/2006/wi\"/>\n");
                Assert.Null(root.TryGetVersionFromWixFile());

                tree.Write("Build.wsx", Wsx);
                Assert.NotNull(root.TryGetVersionFromWixFile());
                Assert.Equal("3.7.0.0", VersionHelper.AssemblyVersion.ToString());
                Assert.Equal("Foo Company", VersionHelper.CompanyName);
                Assert.Equal("Foo Studio", VersionHelper.ProductName);
            }
        }

        [Fact]
        public void UpdateThenRestoreVersionPutsTheSourcesBack()
        {
            using (var tree = new SampleTree())
            {
                var root = tree.Read();
                var assemblyInfo = Path.Combine(tree.Src, "Core", "Libs", "CompA", "CompA", "Properties", "AssemblyInfo.cs");
                var original = File.ReadAllBytes(assemblyInfo);
                var args = new BuildControlArguments { VersionHelper = new VersionHelper(3, 7, "Foo Company", "Foo Studio") };
                var compA = root.GetComponents().First();

                Assert.True(compA.ProcessUnit(ProcessCommands.UpdateVersion, root.ProductPath, "Release", args, tree.Reporter));
                Assert.Contains("AssemblyVersion(\"3.7.0.0\")", File.ReadAllText(assemblyInfo));

                Assert.True(compA.ProcessUnit(ProcessCommands.RestoreVersion, root.ProductPath, "Release", args, tree.Reporter));
                Assert.Equal(original, File.ReadAllBytes(assemblyInfo));
                Assert.Empty(tree.Reporter.Errors);
            }
        }
    }
}
