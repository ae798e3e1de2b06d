/*
 * Describes one WiX installer component that sits in a directory and belongs to a feature, and
 * gathers its files, shortcuts, registry keys and system variables. WriteNode writes the component
 * as a Component element under a given root and picks one kind of content: an empty folder, system
 * variables, or files together with shortcuts and registry keys. Before their nodes are written,
 * .dll and .exe files are re-signed through StrongNameUtil. Target and GetFeatureGroup map feature
 * ids and build targets in opposite directions.
 */
using Garvotia.MelraVia.BuildControl.Utils;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Xml.Linq;

namespace Garvotia.MelraVia.BuildControl.Installer
{
    [DebuggerDisplay("[{Feature.Id}] {Id}")]
    class KitComponent
    {
        public List<KitFile> Files { get; } = new List<KitFile>();

        public List<KitShortcut> Shortcuts { get; } = new List<KitShortcut>();

        public List<KitRegistryKey> RegistryKeys { get; } = new List<KitRegistryKey>();

        public List<KitSystemVariable> SystemVariables { get; } = new List<KitSystemVariable>();

        public KitComponent(KitFeature feature, KitDirectory parent)
        {
            DirectoryId = parent.Id;
            Feature = feature;
            // The id is "comp_" plus 32 hex digits with no hyphens, and each instance gets a new
            // one, so ids differ from build to build.
            Id = $"comp_{Guid.NewGuid():N}";
        }

        public KitFeature Feature { get; }

        /// <summary>
        /// The build target whose feature this component belongs to; None for any other feature.
        /// </summary>
        public BuildTarget Target
        {
            get
            {
                // For the four known features this is the inverse of GetFeatureGroup; any other
                // feature id yields None, which GetFeatureGroup rejects.
                switch (Feature.Id)
                {
                    case WixConstants.FeatureMain:
                        return BuildTarget.Product;
                    case WixConstants.FeatureSDK:
                        return BuildTarget.SDK;
                    case WixConstants.FeatureTest:
                        return BuildTarget.Test;
                    case WixConstants.FeatureDebug:
                        return BuildTarget.PDB;
                    default:
                        return BuildTarget.None;
                }
            }
        }

        public string Id { get; }

        public string DirectoryId { get; }

        /// <summary>
        /// When set, WriteNode ignores all four lists and writes only a folder-creation component.
        /// </summary>
        public bool IsEmptyFolder { get; set; }

        public void WriteNode(XNamespace ns, XElement root, BuildControlArguments args, IBuildControlReporter reporter, string productName)
        {
            XElement compNode = new XElement(ns + "Component", new XAttribute("Id", Id), new XAttribute("Directory", DirectoryId));
            // The branches are exclusive and checked in this order. Any system variable hides
            // files, shortcuts and registry keys, and a component with nothing to write is still
            // added with only Id and Directory and no Guid.
            if (IsEmptyFolder)
            {
                compNode.Add(new XAttribute("Guid", Guid.NewGuid()));
                compNode.Add(new XElement(ns + "CreateFolder"));
            }
            else if (SystemVariables.Count > 0)
            {
                foreach (var v in SystemVariables)
                    v.WriteNode(ns, compNode);

                compNode.Add(new XAttribute("Guid", Guid.NewGuid()));
            }
            else if (Files.Count > 0 || Shortcuts.Count > 0 || RegistryKeys.Count > 0)
            {
                foreach (var f in Files)
                {
                    if (f.Filename.EndsWith(".dll") || f.Filename.EndsWith(".exe"))
                    {
                        var signUtil = new Utils.StrongNameUtil();
                        // Re-signs the source file in place before it is packaged. An empty
                        // SnkPath makes StrongNameUtil fall back to a key path built from the
                        // registry. True comes only from an actual re-sign, and it only triggers
                        // the report.
                        if (signUtil.ReSignAssemblyIfDelaySignedWithKey(f.AbsoluteSource, args.SnkPath))
                        {
                            reporter.Report("Strong-named assembly {0}\n", f.AbsoluteSource);
                        }
                    }
                    f.WriteNode(ns, compNode, args, reporter);
                }
                    
                foreach (var s in Shortcuts)
                    s.WriteNode(ns, compNode, productName);

                foreach (var r in RegistryKeys)
                    r.WriteNode(ns, compNode);

            }

            root.Add(compNode);
        }

        /// <summary>
        /// Throws for None or any other target without a feature group, so callers must pass one of
        /// the four installable targets.
        /// </summary>
        public static string GetFeatureGroup(BuildTarget target)
        {
            switch (target)
            {
                case BuildTarget.Product:
                    return WixConstants.FeatureMain;
                case BuildTarget.SDK:
                    return WixConstants.FeatureSDK;
                case BuildTarget.Test:
                    return WixConstants.FeatureTest;
                case BuildTarget.PDB:
                    return WixConstants.FeatureDebug;
                default:
                    throw new ArgumentException($"Cannot get feature group for {target}");
            }
        }
    }
}
