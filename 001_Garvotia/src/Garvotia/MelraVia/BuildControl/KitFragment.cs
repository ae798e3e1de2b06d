/*
 * Collects installer components and setup commands for one component file and writes them as a
 * single WiX fragment document. Components are grouped by build target into component groups whose
 * ids join the target's feature group with the component file's id. Setup commands write into the
 * same fragment and into one install execute sequence. The returned group ids let callers
 * reference the groups.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Xml;
using System.Xml.Linq;
using Garvotia.MelraVia.BuildControl.Installer;

namespace Garvotia.MelraVia.BuildControl
{
    class KitFragment
    {
        private readonly ComponentFile m_comp;
        private readonly List<KitComponent> m_components = new List<KitComponent>();
        private readonly List<KitSetupCommand> m_commands = new List<KitSetupCommand>();

        public KitFragment(ComponentFile comp)
        {
            m_comp = comp;
        }

        public void AddComponent(KitComponent comp)
        {
            m_components.Add(comp);
        }

		public void AddSetupCommand(string target, string sequence, string condition)
		{
			m_commands.Add(new KitSetupCommand(target, sequence, condition));
		}

		public IList<string> WriteWixFile(IBuildControlReporter reporter, BuildControlArguments args)
        {
	        XNamespace wix = WixConstants.GetWixNamespace();

			XElement rootnode = new XElement(wix + "Wix");
			XDocument destinationdoc = new XDocument(rootnode);

	        List<string> refgroups = new List<string>();

	        XElement fragmentnode = new XElement(wix + "Fragment");

			foreach (BuildTarget target in Enum.GetValues(typeof(BuildTarget)))
			{
				IEnumerable<KitComponent> complist = m_components.Where(c => c.Target == target);
				// Targets with no components are skipped, so no empty group is written and no id
				// for it is returned.
				if (complist.Count() < 1) continue;

				string id = $"{KitComponent.GetFeatureGroup(target)}_{m_comp.Id:N}";
				var node = new XElement(wix + "ComponentGroup", new XAttribute("Id", id));
				foreach (KitComponent c in complist)
					c.WriteNode(wix, node, args, reporter, m_comp.ProductName);
				fragmentnode.Add(node);
				refgroups.Add(id);
			}

	        if (m_commands.Count > 0)
	        {
				// The sequence element is created only when commands exist, so the output has no
				// empty sequence.
				XElement installexecnode = new XElement(wix + "InstallExecuteSequence");
		        foreach (KitSetupCommand c in m_commands)
		        {
			        c.WriteNode(wix, fragmentnode, installexecnode);
		        }
				fragmentnode.Add(installexecnode);
			}


			rootnode.Add(fragmentnode);

			// Creates or overwrites the file at the path derived from the component file, as
			// indented UTF-8.
			using (XmlTextWriter writer = new XmlTextWriter(DestinationFilename, System.Text.Encoding.UTF8))
			{
				writer.Formatting = Formatting.Indented;
				destinationdoc.Save(writer);
			}
	        // Ids follow the order of the target enum's values, not the order in which components
	        // were added.
	        return refgroups;
        }


        private string DestinationFilename => WixConstants.GetWixSourceFilename(m_comp);
    }
}
