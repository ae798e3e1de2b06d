/*
 * Reads the extension's own identity and version from the extension.vsixmanifest file found beside
 * the executing assembly.
 */
using System;
using System.Linq;
using System.Xml;
using System.IO;
using System.Reflection;

namespace Garvotia.MelraVia.AutoBuildExtension.Library
{
   public class VsixManifest
   {
      public string Id { set; get; }
      public string Version { set; get; }

      public VsixManifest()
      {
      }

      public VsixManifest(string manifestPath)
      {
         XmlDocument doc = new XmlDocument();
         doc.Load(manifestPath);
         // A missing or differently named root leaves Id and Version null instead of throwing.
         if ((doc.DocumentElement == null) || (doc.DocumentElement.Name != "PackageManifest")) return;
         // First throws if no Metadata child exists, as does the Identity lookup below.
         XmlElement xMetadata = doc.DocumentElement.ChildNodes.Cast<XmlElement>().First(x => x.Name == "Metadata");
         XmlElement xIdentity = xMetadata.ChildNodes.Cast<XmlElement>().First(x => x.Name == "Identity");
         Id = xIdentity.GetAttribute("Id");
         Version = xIdentity.GetAttribute("Version");
      }

      public static VsixManifest GetManifest()
      {
         Assembly thisAssem = Assembly.GetExecutingAssembly();
         var uri = new UriBuilder(thisAssem.CodeBase);
         // CodeBase is a file URI; unescaping turns encodings such as %20 back into spaces.
         string path = Uri.UnescapeDataString(uri.Path);
         string dir = Path.GetDirectoryName(path);
         string manifest = Path.Combine(dir, "extension.vsixmanifest");
         return new VsixManifest(manifest);
      }
   }
}
