/*
 * Produces the Wix fragment for a single special component. The constructor places its
 * AutoBuildCompliant.wxs file in the given folder. GenerateKitFragment asks the kit content for
 * the component, adds it to the fragment when one comes back, then writes the fragment to the Wix
 * file. Failures are sent to the reporter rather than thrown.
 */
using System;
using System.Collections.Generic;
using System.IO;

using Garvotia.MelraVia.BuildControl.Installer;


namespace Garvotia.MelraVia.BuildControl
{
	class AutoBuildCompliantComponentFile : ComponentFile
	{
		public AutoBuildCompliantComponentFile(string wxiPath, Guid id)
		{
			FileName = Path.Combine(wxiPath, "AutoBuildCompliant.wxs");
			Name = "AutoBuildCompliant";
			BasePath = wxiPath;
			Id = id;
		}

		internal override IList<string>
			GenerateKitFragment(BuildControlArguments args, IBuildControlReporter reporter, KitContent kitContent)
		{
			var kitFragment = new KitFragment(this);
			reporter.Report("SepcialComponentFile.GenerateKitFragment");
			try
			{
				KitComponent autoBuildCompliantComponent = kitContent.AddAutoBuildCompliantComponent();
				// A null component is skipped, so the fragment is still written, just without it.
				if (autoBuildCompliantComponent != null)
					kitFragment.AddComponent(autoBuildCompliantComponent);
			}
			catch (Exception e)
			{
				// Only a warning: control falls through, and the Wix file is written anyway.
				reporter.ReportWarning("[{0}] Failed to add special component: {1}", LocalPath, e.Message);
			}
			try
			{
				return kitFragment.WriteWixFile(reporter, args);
			}
			catch (Exception e)
			{
				reporter.ReportError("[{0}] Failed to update Wix file: {1}", LocalPath, e.Message);
				// The write failure is reported as an error, and the caller gets null instead of a
				// list.
				return null;
			}
		}

	}
}
