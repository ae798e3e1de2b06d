/*
 * Checks that the version and names are read from the kit definition into VersionHelper, and that
 * a definition without them yields null. A theory stamps version 3.7 into CompA, builds it and
 * restores the sources. It then checks that AssemblyInfo.cs is back byte for byte and that no
 * backup file is left, whether or not the build compiled.
 */
using System.IO;
using System.Linq;
using System.Reflection;
using Garvotia.MelraVia.BuildControl;
using Xunit;

namespace Garvotia.Tests
{
    public class VersionTests
    {
        [Fact]
        public void VersionIsReadFromTheKitDefinition()
        {
            using (var tree = new SampleTree())
            {
                var root = tree.Read();
                // The call fills the static VersionHelper values that the next three lines check.
                Assert.NotNull(root.TryGetVersionFromWixFile());
                Assert.Equal("3.7.0.0", VersionHelper.AssemblyVersion.ToString());
                Assert.Equal("Foo Company", VersionHelper.CompanyName);
                Assert.Equal("Foo Studio", VersionHelper.ProductName);

                // A Build.wsx holding only an empty Wix root gives no version, and the same holds
                // with no Build.wsx at all.
                tree.Write("Build.wsx", "<?xml version=\"1.0\"?>\n<Wix xmlns=\"http://schemas.microsoft.com/wix/2006/wi\"/>\n");
                Assert.Null(root.TryGetVersionFromWixFile());
                File.Delete(Path.Combine(tree.Src, "Build.wsx"));
                Assert.Null(root.TryGetVersionFromWixFile());
            }
        }

        [Theory]
        [InlineData(true)]
        [InlineData(false)]
        public void BuildCarriesTheStampedVersionAndTheSourcesAreRestored(bool compiles)
        {
            using (var tree = new SampleTree())
            {
                // Assigning a string to an int field does not compile, so the build step fails and
                // ProcessUnit returns false.
                if (!compiles)
                    tree.Write("Core/Libs/CompA/CompA/ClassA.cs", "namespace CompA { public class ClassA { int x = \"x\"; } }");
                var root = tree.Read();
                var compA = root.GetComponents().First();
                var assemblyInfo = Path.Combine(tree.Src, "Core", "Libs", "CompA", "CompA", "Properties", "AssemblyInfo.cs");
                // Kept as raw bytes, so the restore is checked exactly and not just as equal text.
                var original = File.ReadAllBytes(assemblyInfo);
                var args = new BuildControlArguments { ToolsVersion = 17, IsUpdateVersionEnabled = true, VersionHelper = new VersionHelper(3, 7, "Foo Company", "Foo Studio") };

                Assert.Equal(compiles, compA.ProcessUnit(ProcessCommands.UpdateVersion | ProcessCommands.Build | ProcessCommands.RestoreVersion, root.ProductPath, "Release", args, tree.Reporter));

                // Restoring runs even after a failed build: the file is back and no
                // *.VersionBackup is left.
                Assert.Equal(original, File.ReadAllBytes(assemblyInfo));
                Assert.Empty(Directory.GetFiles(tree.Src, "*.VersionBackup", SearchOption.AllDirectories));
                if (compiles)
                    Assert.Equal("3.7.0.0", AssemblyName.GetAssemblyName(Path.Combine(Path.GetDirectoryName(assemblyInfo), "..", "bin", "Release", "CompA.dll")).Version.ToString());
            }
        }
    }
}
