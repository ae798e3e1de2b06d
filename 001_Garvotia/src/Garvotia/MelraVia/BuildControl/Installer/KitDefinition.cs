/*
 * Makes a working copy of a source installer XML definition and reads the build data it holds. The
 * constructor first creates a work folder named after the definition, under a DistributionWork
 * folder beside the root file's base path. It then copies the XML into that folder and loads the
 * copy. From the copy it reads the WiX Feature and Directory elements, the custom FeatureOverride
 * entries, and the one optional include or exclude list that picks which components of the root's
 * subsystems and modules go into the kit. Finally it strips every custom-namespace element, adds a
 * warning comment and saves the copy in place, so only the copy is changed.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Xml.Linq;
using System.IO;
using System.Xml;

namespace Garvotia.MelraVia.BuildControl.Installer
{
    internal class KitDefinition
    {
        public string WsxPath { get; private set; }
        public string WorkDirectory { get; private set; }
        public List<KitFeature> Features { get; private set; }
        /// <summary>
        /// Keyed by the full path of each override's Path attribute, resolved against the process's
        /// current directory; a later override for the same path replaces an earlier one.
        /// </summary>
        public Dictionary<string, KitFeature> FeatureOverrides { get; private set; }
        public List<KitDirectory> Directories { get; private set; }
        /// <summary>
        /// Starts empty, so it is never null before ParseWsx assigns the selected components.
        /// </summary>
        public List<ComponentFile> Components { get; private set; } = new List<ComponentFile>();

        public KitDefinition(RootFile root, string sourceWsxPath)
        {
            // Must run before RelocateWsx, which builds its target path from WorkDirectory and
            // needs the folder to exist.
            WorkDirectory = GetWorkDirectory(root, sourceWsxPath);
            WsxPath = RelocateWsx(sourceWsxPath);

            ParseWsx(root);
        }

        private string GetWorkDirectory(RootFile rootFile, string wsxPath)
        {
            // Example: a base path of C:\src\root.xml and a source of kit\Main.wsx give
            // C:\src\DistributionWork\Main.
            var result = Path.Combine(Path.GetDirectoryName(rootFile.BasePath), "DistributionWork", Path.GetFileNameWithoutExtension(wsxPath));
            if (!Directory.Exists(result))
                Directory.CreateDirectory(result);
            return result;
        }

        private string RelocateWsx(string sourceWsxPath)
        {
            var targetPath = Path.Combine(WorkDirectory, Path.GetFileName(sourceWsxPath));
            // Overwrites a copy left by an earlier run.
            File.Copy(sourceWsxPath, targetPath, true);
            // Clears read-only and other attributes inherited from the source, so the later Save
            // over this file can write to it.
            File.SetAttributes(targetPath, FileAttributes.Normal);

            return targetPath;
        }

        private void ParseWsx(RootFile root)
        {
            var document = XDocument.Load(WsxPath);

            // Features must be read before overrides, because each override is resolved against
            // this list.
            Features = ExtractFeatures(document);
            FeatureOverrides = ExtractFeatureOverrides(document);
            Directories = ExtractDirectories(document);
            Components = GetIncludedComponents(document, root);
            // Runs only after every custom element has been read, since it deletes them from the
            // document.
            RemoveGarvotiaTags(document);

            document.Save(WsxPath);
        }

        private List<KitFeature> ExtractFeatures(XDocument doc)
        {
            // The query is lazy, so Any and ToList each walk the whole document again.
            var allFeatures = doc.Descendants().Where(d => d.Name == WixConstants.GetWixNamespace() + "Feature").Select(d => new KitFeature(d.Attribute("Id").Value));

            // A document with no Feature element is rejected as malformed.
            if (!allFeatures.Any())
                throw new XmlException("Cannot find the feature structure in: " + WsxPath);
            return allFeatures.ToList();
        }

        private Dictionary<string, KitFeature> ExtractFeatureOverrides(XDocument doc)
        {
            var dictionary = new Dictionary<string, KitFeature>();

            var elements = doc.Descendants().Where(d => d.Name == WixConstants.GetGarvotiaNamespace() + "FeatureOverride");
            foreach (var element in elements)
            {
                var featureName = element.Attribute("Feature").Value;
                var xmlPath = element.Attribute("Path").Value;
                // The feature id match is case-sensitive; an unknown name fails the whole parse.
                var feature = Features.FirstOrDefault(f => f.Id == featureName);
                if (feature == null)
                    throw new XmlException("No feature " + featureName + " present in: " + WsxPath);
                dictionary[Path.GetFullPath(xmlPath)] = feature;
            }

            return dictionary;
        }

        private List<KitDirectory> ExtractDirectories(XDocument doc)
        {
            // A Directory with no Name attribute gets an empty name, which WriteNode leaves out;
            // an Id of * is replaced by a generated id in KitDirectory.
            var allDirectories = doc.Descendants().Where(d => d.Name == WixConstants.GetWixNamespace() + "Directory").Select(d => new KitDirectory(d.Attribute("Id").Value, d.Attribute("Name")?.Value ?? ""));

            if (!allDirectories.Any())
                throw new XmlException("Cannot find the directory structure in: " + WsxPath);
            return allDirectories.ToList();
        }

        private List<ComponentFile> GetIncludedComponents(XDocument doc, RootFile root)
        {
            var components = new List<ComponentFile>();
            var nodeList = doc.Descendants().Where(d => (d.Name == (WixConstants.GetGarvotiaNamespace() + "IncludeList")) || (d.Name == (WixConstants.GetGarvotiaNamespace() + "ExcludeList")));
            // At most one selection list may appear anywhere in the document; both kinds together,
            // or two of one kind, are an error.
            if (nodeList.Count() > 1)
                throw new XmlException("Only any one of IncludeList and ExcludeList is allowed in: " + WsxPath);

            // Include mode starts empty and adds components in three passes: by subsystem name, by
            // module name within a named subsystem, then by component id.
            if (nodeList.Count() == 1 && nodeList.FirstOrDefault().Name == (WixConstants.GetGarvotiaNamespace() + "IncludeList"))
            {
                var includes = nodeList.FirstOrDefault().Descendants().Where(descendant => descendant.Name == (WixConstants.GetGarvotiaNamespace() + "Include"));

                // Example: an Include with Type Subsystem and Name core adds every component of
                // every module in a subsystem named Core, since names are compared ignoring case.
                foreach (var component in from subsystem in root.Subsystems
                                          where includes.Any(p => p.Attribute("Type").Value == "Subsystem" && string.Equals(p.Attribute("Name").Value, subsystem.Name, StringComparison.OrdinalIgnoreCase))
                                          from module in subsystem.Modules
                                          from component in module.Components
                                          select component)
                {
                    // Keeps each component once when more than one entry or pass matches it, and
                    // keeps the order in which components were first added.
                    if (!components.Contains(component))
                        components.Add(component);
                }

                // A Module entry must name both the module and its parent subsystem, so modules
                // with the same name in other subsystems are not picked.
                foreach (var component in from a in root.Subsystems.SelectMany(subsystem => subsystem.Modules, (subsystem, module) => new { subsystem, module })
                                          where includes.Any(p => p.Attribute("Type").Value == "Module" && string.Equals(p.Attribute("Name").Value, a.module.Name, StringComparison.OrdinalIgnoreCase) && string.Equals(p.Attribute("Subsystem").Value, a.subsystem.Name, StringComparison.OrdinalIgnoreCase))
                                          from component in a.module.Components
                                          select component)
                {
                    if (!components.Contains(component))
                        components.Add(component);
                }

                foreach (var component in from a in root.Subsystems.SelectMany(subsystem => subsystem.Modules, (subsystem, module) => new { subsystem, module })
                                          from component in a.module.Components
                                          where includes.Any(p => p.Attribute("Type").Value == "Component" && string.Equals(p.Attribute("Id").Value, component.Id.ToString(), StringComparison.InvariantCultureIgnoreCase))
                                          select component)
                {
                    if (!components.Contains(component))
                        components.Add(component);
                }
            }
            else if (nodeList.Count() == 1 && nodeList.FirstOrDefault().Name == (WixConstants.GetGarvotiaNamespace() + "ExcludeList"))
            {
                var excludes = nodeList.FirstOrDefault().Descendants().Where(descendant => descendant.Name == (WixConstants.GetGarvotiaNamespace() + "Exclude"));

                components.AddRange(root.Subsystems.SelectMany(subsystem => subsystem.Modules, (subsystem, module) => new { subsystem, module }).SelectMany(a => a.module.Components, (a, component) => component));

                foreach (var component in from subsystem in root.Subsystems
                                          where excludes.Any(p => p.Attribute("Type").Value == "Subsystem" && string.Equals(p.Attribute("Name").Value, subsystem.Name, StringComparison.OrdinalIgnoreCase))
                                          from module in subsystem.Modules
                                          from component in module.Components
                                          select component)
                {
                    if (components.Contains(component))
                        components.Remove(component);
                }

                foreach (var component in from a in root.Subsystems.SelectMany(subsystem => subsystem.Modules, (subsystem, module) => new { subsystem, module })
                                          where excludes.Any(p => p.Attribute("Type").Value == "Module" && string.Equals(p.Attribute("Name").Value, a.module.Name, StringComparison.OrdinalIgnoreCase) && string.Equals(p.Attribute("Subsystem").Value, a.subsystem.Name, StringComparison.OrdinalIgnoreCase))
                                          from component in a.module.Components
                                          select component)
                {
                    if (components.Contains(component))
                        components.Remove(component);
                }

                foreach (var component in from a in root.Subsystems.SelectMany(subsystem => subsystem.Modules, (subsystem, module) => new { subsystem, module })
                                          from component in a.module.Components
                                          where excludes.Any(p => p.Attribute("Type").Value == "Component" && string.Equals(p.Attribute("Id").Value, component.Id.ToString(), StringComparison.InvariantCultureIgnoreCase))
                                          select component)
                {
                    if (components.Contains(component))
                        components.Remove(component);
                }
            }
            else
            {
                components.AddRange(root.Subsystems.SelectMany(subsystem => subsystem.Modules, (subsystem, module) => new { subsystem, module }).SelectMany(a => a.module.Components, (a, component) => component));
            }
            return components;
        }

        private void RemoveGarvotiaTags(XDocument doc)
        {
            // Each removed element takes its whole subtree with it, so the selection and override
            // markup does not reach the saved copy.
            doc.Descendants().Where(d => d.Name.NamespaceName == WixConstants.GetGarvotiaNamespace()).Remove();
            // AddFirst puts the comment ahead of the root element in the saved file.
            doc.AddFirst(new XComment("THIS DOCUMENT HAS BEEN COPIED FROM THE SOURCE TREE, CHANGING THIS DOCUMENT WILL NOT CHANGE ANYTHING IN THE MSI, INSTEAD CHANGE THE FILE LOCATED IN 'Distribution Files'."));
        }
    }
}
