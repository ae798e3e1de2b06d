/*
 * Resolves and checks the file locations needed to build an installer package from one .wsx
 * source, creating the output and work directories along the way, and saves XML trees to disk.
 * KitPaths.Create checks, in order, that the Wix executable, the product directory, the Definition
 * Files directory and the .wsx file exist, and throws on the first one missing. It returns every
 * derived path in one object. WixWriter.Write wraps an element in a document and saves it as
 * indented UTF-8.
 */
namespace Garvotia.MelraVia.BuildControl.Installer
{
    using System.IO;
    using System.Text;
    using System.Xml;
    using System.Xml.XPath;
    using System.Xml.Linq;

    /// <summary>
    /// Plain holder for the derived paths; Create fills every property from its own local values.
    /// </summary>
    internal class KitPaths
    {
        public string WixExecutable { get; set; }
        public string ProductBasePath { get; set; }
        public string DistributionDirectory { get; set; }
        public string DistributionWorkDirectory { get; set; }
        public string DistributionWorkComponentsDirectory { get; set; }
        public string DefinitionFilesPath { get; set; }
        public string SourceWsxPath { get; set; }
        public string WsxWorkPath { get; set; }
        public string MsiPath { get; set; }

        /// <summary>
        /// The checks and directory creation are interleaved, so if the Definition Files or .wsx
        /// check throws, the distribution and work directories already created stay on disk.
        /// Example: with BasePath "C:\Kits\Root" and wsxPath "Setup.wsx", the distribution
        /// directory is "C:\Kits\Distribution" and the work directory is
        /// "C:\Kits\DistributionWork\Setup".
        /// </summary>
        public static KitPaths Create(RootFile rootFile, BuildControlArguments args, IBuildControlReporter reporter, string wsxPath)
        {
            if (args.IsVerbose)
                reporter.Report("Determining build paths...");
            
            // Check wix exe exists.
            string wixExePath = WixConstants.Executables.Wix;
            // This check runs before any directory is created, so a missing Wix executable leaves
            // the file system untouched.
            if (!File.Exists(wixExePath))
                throw new FileNotFoundException("Could not find the main Wix executable", wixExePath);
            if (args.IsVeryVerbose)
                reporter.Report("Wix executable: {0}\n", wixExePath);

            // Check products install directory exists.
            string productDirectory = Path.GetDirectoryName(rootFile.ProductPath);
            // The product directory is the parent of ProductPath, so ProductPath itself names an
            // entry inside the directory being checked.
            if (!Directory.Exists(productDirectory))
                throw new DirectoryNotFoundException("Could not find the product installation directory '" + productDirectory + "'");
            if (args.IsVeryVerbose)
                reporter.Report("Product installation path: {0}\n", productDirectory);

            // Create distribution directory.
            string distributionDirPath = Path.Combine(Path.GetDirectoryName(rootFile.BasePath), "Distribution");
            if (args.IsVeryVerbose)
                reporter.Report("Distribution directory: {0}\n", distributionDirPath);

            // Create distribution work directory.
            if (!Directory.Exists(distributionDirPath))
                Directory.CreateDirectory(distributionDirPath);
            // The work directory is named after the .wsx file without its extension, so different
            // .wsx files built from the same root get separate work areas.
            string distributionWorkDirName = Path.Combine(Path.GetDirectoryName(rootFile.BasePath), "DistributionWork", Path.GetFileNameWithoutExtension(wsxPath));
            if (args.IsVeryVerbose)
                reporter.Report("Distribution work directory: {0}\n", distributionWorkDirName);

            // Create distributions components directory.
            if (!Directory.Exists(distributionWorkDirName))
                Directory.CreateDirectory(distributionWorkDirName);
            string distributionWorkComponentDirectory = Path.Combine(distributionWorkDirName, "components");
            if (args.IsVeryVerbose)
                reporter.Report("Distribution work component directory: {0}\n", distributionWorkComponentDirectory);
            // An existing directory is left as it is, so running the build again reuses the same
            // directories.
            if (!Directory.Exists(distributionWorkComponentDirectory))
                Directory.CreateDirectory(distributionWorkComponentDirectory);

            // Check wix source directory exists.
            string definitionFilesPath = Path.Combine(rootFile.BasePath, rootFile.ProductName, "Product", "Definition Files");
            if (!Directory.Exists(definitionFilesPath))
                throw new DirectoryNotFoundException("Could not find the Definition Files directory '" + definitionFilesPath + "'");
            if (args.IsVeryVerbose)
                reporter.Report("Definiton Files directory: {0}\n", definitionFilesPath);

            // Check wsx exists.
            if (!File.Exists(wsxPath))
                throw new FileNotFoundException("Could not find the WSX file", wsxPath);
            if (args.IsVeryVerbose)
                reporter.Report("Source .wsx file: {0}\n", wsxPath);

            // Determine the .wsx work path.
            string wsxWorkPath = Path.Combine(distributionWorkDirName, Path.GetFileName(wsxPath));
            if (args.IsVeryVerbose)
                reporter.Report(".wsx work path: {0}\n", wsxWorkPath);

            // Determine the output .msi path.
            string msiPath = Path.Combine(distributionDirPath, Path.GetFileNameWithoutExtension(wsxPath), Path.GetFileNameWithoutExtension(wsxPath) + ".msi");
            if (args.IsVeryVerbose)
                reporter.Report(".msi output path: {0}\n", msiPath);

            // WsxWorkPath and MsiPath are only computed here; no file is copied or written to
            // them.
            return new KitPaths
            {
                WixExecutable = wixExePath,
                SourceWsxPath = wsxPath,
                ProductBasePath = productDirectory,
                DistributionDirectory = distributionDirPath,
                DistributionWorkDirectory = distributionWorkDirName,
                DistributionWorkComponentsDirectory = distributionWorkComponentDirectory,
                DefinitionFilesPath = definitionFilesPath,
                WsxWorkPath = wsxWorkPath,
                MsiPath = msiPath
            };
        }
    }

    /// <summary>
    /// Handles writing elements to a Wix files, including formatting.
    /// </summary>
    public static class WixWriter
    {
        /// <summary>
        /// Writes the specified element to the specified file, with formatting.
        /// </summary>
        /// <param name="path">The file to write.</param>
        /// <param name="root">The root element to write.</param>
        public static void Write(string path, XElement root)
        {
            XDocument document = new XDocument(root);

            // Save with formatting and UTF-8 encoding.
            using (var writer = new XmlTextWriter(path, Encoding.UTF8))
            {
                // XmlTextWriter opened on a path creates or overwrites the file, and Encoding.UTF8
                // writes a byte order mark before the XML.
                writer.Formatting = Formatting.Indented;
                // The using block disposes the writer, which flushes and closes the file even if
                // Save throws.
                document.Save(writer);
            }
        }
    }    

}
