using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Xml.Linq;
using Garvotia.MelraVia.BuildControl.Installer;

namespace Garvotia.MelraVia.BuildControl
{
    /// <summary>
    /// Builds the installation kit described by one .wsx file: a WiX fragment per component of the
    /// kit, the directory tree include and the kit definition are compiled with candle and linked
    /// with light into the kit's distribution folder.
    /// </summary>
    internal class KitBuilder
    {
        private readonly RootFile m_root;
        private readonly string m_wsxFile;

        /// <summary>
        /// Creates a builder for the kit defined by wsxFile in the product of root.
        /// </summary>
        public KitBuilder(RootFile root, string wsxFile)
        {
            m_root = root;
            m_wsxFile = wsxFile;
        }

        /// <summary>
        /// Builds the kit; errors are reported and give false, cancellation throws
        /// OperationCanceledException.
        /// </summary>
        public bool CreateKit(BuildControlArguments args, IBuildControlReporter reporter, IProgressReporter progressReporter)
        {
            try
            {
                KitPaths paths = KitPaths.Create(m_root, args, reporter, m_wsxFile);
                var definition = new KitDefinition(m_root, paths.SourceWsxPath);
                var content = new KitContent(definition.Directories, definition);

                // The marker component comes last and has its own fragment in the work folder.
                var components = new List<ComponentFile>(definition.Components);
                components.Add(new AutoBuildCompliantComponentFile(paths.DistributionWorkComponentsDirectory, Guid.NewGuid()));

                // One step per component, then the kit definition is compiled and the kit linked.
                progressReporter?.Reset("Building installation kit", components.Count + 2);
                int progress = 0;

                var groups = new List<string>();
                var objects = new List<string>();
                foreach (ComponentFile component in components)
                {
                    args.CancellationToken.ThrowIfCancellationRequested();

                    IList<string> componentGroups = component.GenerateKitFragment(args, reporter, content);
                    if (componentGroups == null)
                        return false;
                    string wixObj = component.CompileWixObj(paths.DefinitionFilesPath, args, reporter);
                    args.CancellationToken.ThrowIfCancellationRequested();
                    if (wixObj == null)
                        return false;

                    groups.AddRange(componentGroups);
                    objects.Add(wixObj);
                    progressReporter?.SetProgress(++progress);
                }

                // The include is written once every component has placed its folders in the tree.
                string includeFile = Path.Combine(paths.DistributionWorkDirectory, WixConstants.IncludeFilenameDirectoryTree + ".wxi");
                WixWriter.Write(includeFile, content.WriteDirectoryTreeFile());

                // Every component group is referenced from the feature it is named after, and the
                // directory tree is included beside the standard directories.
                XNamespace wix = WixConstants.GetWixNamespace();
                XDocument document = XDocument.Load(paths.WsxWorkPath);
                foreach (string feature in new[] { WixConstants.FeatureMain, WixConstants.FeatureSDK, WixConstants.FeatureTest, WixConstants.FeatureDebug })
                {
                    foreach (string group in groups.Where(g => g.StartsWith(feature + "_")))
                    {
                        document.Descendants(wix + "Feature").First(f => f.Attribute("Id").Value == feature)
                            .Add(new XElement(wix + "ComponentGroupRef", new XAttribute("Id", group)));
                    }
                }
                document.Descendants(wix + "Directory").First().Parent
                    .Add(new XProcessingInstruction("include", Path.GetFileName(includeFile)));
                document.Save(paths.WsxWorkPath);

                string kitObj = Path.ChangeExtension(paths.WsxWorkPath, ".wixobj");
                if (!RunWixTool(paths.WixExecutable, WixConstants.GetCandleArguments(paths.WsxWorkPath, kitObj, paths.DefinitionFilesPath), paths, args, reporter))
                    return false;
                objects.Add(kitObj);
                progressReporter?.SetProgress(++progress);

                // light takes the object files from a response file, one quoted path a line.
                string responseFile = Path.ChangeExtension(paths.WsxWorkPath, ".rsp");
                File.WriteAllLines(responseFile, objects.Select(o => "\"" + o + "\""));
                Directory.CreateDirectory(Path.GetDirectoryName(paths.MsiPath));
                if (!RunWixTool(WixConstants.Executables.Light, WixConstants.GetLightArguments(paths.MsiPath, responseFile, paths.ProductBasePath), paths, args, reporter))
                    return false;
                progressReporter?.SetProgress(++progress);

                reporter.Report("Installation kit written to {0}\n", paths.MsiPath);
                return true;
            }
            catch (Exception e) when (!(e is OperationCanceledException))
            {
                reporter.ReportError("Failed to build the installation kit {0}: {1}", m_wsxFile, e.Message);
                return false;
            }
        }

        private static bool RunWixTool(string tool, string toolArgs, KitPaths paths, BuildControlArguments args, IBuildControlReporter reporter)
        {
            if (args.IsVeryVerbose)
                reporter.Report("Calling {0} with args: {1}\n", tool, toolArgs);

            var result = CommandLineProgramProcess.RunProgram(tool, paths.DistributionWorkDirectory, toolArgs, args.CancellationToken);
            args.CancellationToken.ThrowIfCancellationRequested();
            if (result.ExitCode != 0)
            {
                reporter.ReportError("Failed to build the installation kit: {0} returned {1}\n[Standard Output:]\n{2}\n[Standard Error:]\n{3}",
                    tool, result.ExitCode, result.StandardOutput, result.StandardError);
                return false;
            }
            return true;
        }
    }
}
