/*
 * Records what a dependency resolved to, a component file or a project, and how it was matched.
 * GetDependencyGuid prefers the component's install project GUID and otherwise reads Project, so
 * one of the two must be set. ToString names the match kind and uses the base text for kinds it
 * does not list.
 */
using System;
using System.IO;

namespace Garvotia.MelraVia.BuildControl
{
    public class DependencyResolution
    {
        public ComponentFile Component { get; set; }
		public ProjectFile Project { get; set; }
		public DependencyResolutionType Type { get; set; }

		public Guid GetDependencyGuid()
		{
			if(Component != null)
				return Component.InstallProject.Guid;
			else
				return Project.Guid;
		}

		public override string ToString()
		{
			string resolutionDesc;
			switch(Type)
			{
				case DependencyResolutionType.InstallFile:
					resolutionDesc = "installed file";
					break;
				case DependencyResolutionType.Output:
					resolutionDesc = "generated output";
					break;

				case DependencyResolutionType.ProjectId:
				case DependencyResolutionType.ComponentId:
				case DependencyResolutionType.SolutionProjectId:
					resolutionDesc = "guid";
					break;
				default:
					return base.ToString();
			}

			if(Component != null)
				return $"component [{Component.LocalPath}] {resolutionDesc}";
			else
				return $"project [{Path.GetFileName(Project.LocalPath)}] {resolutionDesc}";
		}
	}
}
