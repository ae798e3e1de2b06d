/*
 * Checks that building Foo's installation kit packs every file found in the product folder and
 * writes each one into its component's feature fragment. It also checks that shortcuts and
 * registry keys declared in a component's Build.abc reach that fragment, and that a blank or
 * absent kit definition is refused. Each test gets its own SampleTree copy, reads it into a
 * RootFile, builds the kit, and then parses the generated .wxs fragments with LINQ to XML.
 */
using System;
using System.IO;
using System.Linq;
using System.Xml.Linq;
using Garvotia.MelraVia.BuildControl;
using Xunit;

namespace Garvotia.Tests
{
    public class KitTests
    {
        /// <summary>
        /// Every element query on the generated fragments is qualified with this namespace, because
        /// unqualified names would match nothing in the WiX documents.
        /// </summary>
        static readonly XNamespace Wix = "http://schemas.microsoft.com/wix/2006/wi";

        // The WiX stand-ins (stubs/Wix) are found on PATH.
        static KitTests()
        {
            // Resolves to stubs/Wix/bin two folders above the sample tree and puts it before the
            // existing PATH, so the tools found there are started in place of any others on PATH.
            var wix = Path.GetFullPath(Path.Combine(SampleTree.SourceFolder, "..", "..", "stubs", "Wix", "bin"));
            Environment.SetEnvironmentVariable("PATH", wix + Path.PathSeparator + Environment.GetEnvironmentVariable("PATH"));
        }

        /// <summary>
        /// The kit definition of product Foo inside the copied tree; each test passes it to
        /// BuildInstallationKit.
        /// </summary>
        static string Wsx(SampleTree tree) => Path.Combine(tree.Src, "Foo", "Product", "Definition Files", "Foo.wsx");

        /// <summary>
        /// Loads the fragment written for one component, at
        /// Core/Libs/&lt;component&gt;/&lt;component&gt;.wxs.
        /// </summary>
        static XDocument Fragment(SampleTree tree, string component) =>
            XDocument.Load(Path.Combine(tree.Src, "Core", "Libs", component, component + ".wxs"));

        // "file feature" for each File of a component's fragment.
        static string[] FilesWithFeatures(SampleTree tree, string component) =>
            Fragment(tree, component).Descendants(Wix + "File")
                .Select(f => f.Attribute("Source").Value + " " + f.Ancestors(Wix + "ComponentGroup").First().Attribute("Id").Value.Split('_')[0])
                .OrderBy(s => s).ToArray();

        [Fact]
        public void KitHoldsEveryInstalledFileInItsFeature()
        {
            using (var tree = new SampleTree())
            {
                // The sections appended to CompA's Build.abc are expected to appear later in
                // CompA's fragment as one Shortcut named CompA Tool and as RegistryValue entries
                // Installed and Edition.
                var compA = Path.Combine(tree.Src, "Core", "Libs", "CompA", "Build.abc");
                File.AppendAllText(compA, "ShortCuts:\n'CompA Tool' '[ProgramMenuFolder]\\DRAVEVIO' CompA.dll ? ?\n" +
                    "RegistryKeys:\nInstalled 'Software\\DRAVEVIO\\Foo' HKEY_LOCAL_MACHINE 1 integer\nEdition 'Software\\DRAVEVIO\\Foo' HKEY_LOCAL_MACHINE string  \n");
                // What Install puts into the product folder.
                var installed = new[] { "Foo/bin/CompA.dll", "Foo/bin/CompA.pdb", "Foo/bin/CompB.dll" };
                // Each file's text is its own relative path, so the later Contains check on the
                // text of Foo.msi can find every name.
                Directory.CreateDirectory(Path.Combine(tree.Kits, "Foo", "bin"));
                foreach (var file in installed)
                    File.WriteAllText(Path.Combine(tree.Kits, file), file);
                tree.Write(Path.Combine("Core", "Libs", "CompA", "CompA", "bin", "Release", "CompA.pdb"), "built");  // an optional file is packed when built
                // Read only after all edits, so the appended Build.abc sections and the built pdb
                // are taken into account.
                var root = tree.Read();

                Assert.True(root.CanBuildInstallationKit());
                Assert.True(root.BuildInstallationKit(new BuildControlArguments(), tree.Reporter, Wsx(tree)), string.Join("\n", tree.Reporter.Errors));

                var kit = File.ReadAllText(Path.Combine(tree.Kits, "FooSDK", "Distribution", "Foo", "Foo.msi"));
                Assert.All(installed, file => Assert.Contains(file, kit));
                // A ComponentGroup Id such as DebugFeature_x gives the feature DebugFeature, the
                // part before the first underscore; the pairs are sorted, so the order is fixed.
                Assert.Equal(new[] { "Foo/bin/CompA.dll MainFeature", "Foo/bin/CompA.pdb DebugFeature" }, FilesWithFeatures(tree, "CompA"));
                Assert.Equal(new[] { "Foo/bin/CompB.dll MainFeature" }, FilesWithFeatures(tree, "CompB"));
                var fragment = Fragment(tree, "CompA");
                Assert.Equal("CompA Tool", fragment.Descendants(Wix + "Shortcut").Single().Attribute("Name").Value);
                Assert.Contains(fragment.Descendants(Wix + "RegistryValue"), r => r.Attribute("Key").Value == @"Software\DRAVEVIO\Foo" && r.Attribute("Name").Value == "Installed");
                Assert.Contains(fragment.Descendants(Wix + "RegistryValue"), r => r.Attribute("Name").Value == "Edition" && r.Attribute("Type").Value == "string");

                // With one installed file gone from the product folder, building the kit again has
                // to fail.
                File.Delete(Path.Combine(tree.Kits, "Foo", "bin", "CompB.dll"));
                Assert.False(root.BuildInstallationKit(new BuildControlArguments(), tree.Reporter, Wsx(tree)));
            }
        }

        [Fact]
        public void KitDefinitionThatIsNotThereIsRefused()
        {
            using (var tree = new SampleTree())
            {
                var root = tree.Read();
                var missing = Path.Combine(tree.Src, "Foo", "Product", "Definition Files", "Bar.wsx");

                // Whitespace alone is rejected with an exception before any error is reported, so
                // the only error checked below comes from the missing file.
                Assert.Throws<ArgumentNullException>(() => root.BuildInstallationKit(new BuildControlArguments(), tree.Reporter, " "));
                Assert.False(root.BuildInstallationKit(new BuildControlArguments(), tree.Reporter, missing));
                Assert.Equal("Failed to build the installation kit " + missing + ": Could not find the WSX file", tree.Reporter.Errors.Single());
            }
        }
    }
}
