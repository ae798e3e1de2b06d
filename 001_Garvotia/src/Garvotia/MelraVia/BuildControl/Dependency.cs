/*
 * Holds one build dependency value that can be serialized through data contracts. From an optional
 * origin path it works out whether the value came from a NuGet packages folder, and which package
 * directory. ValueDescription and ToString turn the type, value, package and optional Resolution
 * into log text. Resolution has no DataMember attribute, so it is not serialized.
 */
using System.IO;
using System.Runtime.Serialization;

namespace Garvotia.MelraVia.BuildControl
{
    [DataContract]
    public class Dependency
	{
		public Dependency()
		{
		}

		public Dependency(string value, string origin)
		{
			Value = value;
			CheckIsFromNuget(origin);
		}

        /// <summary>
        /// With a null origin, or one outside packages, both NuGet properties keep their defaults.
        /// </summary>
        private void CheckIsFromNuget(string origin)
        {
            if (origin == null)
                return;

			// Convert, for example, 'packages\Example.Library.1.0.0\lib\net48\Example.Library.dll' to
			// 'Example.Library.1.0.0'
	        string pc = origin.TrimStart('.', '\\');
	        if (!pc.StartsWith($@"packages\", System.StringComparison.OrdinalIgnoreCase))
				return;

	        // Example: '..\packages\Foo.2.0\lib\Foo.dll' is trimmed to
	        // 'packages\Foo.2.0\lib\Foo.dll', split into components, and index 1 gives 'Foo.2.0'.
	        string[] pathComponents = pc.Split(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
	        if (pathComponents.Length < 2)
		        return;

	        SourceNugetPackage = pathComponents[1];
	        IsFromNugetPackage = !string.IsNullOrEmpty(SourceNugetPackage);
        }

        [DataMember]
		public DependencyType Type { get; set; }
        [DataMember]
        public string Value { get; set; }
		public DependencyResolution Resolution { get; set; }

        [DataMember]
        public bool IsFromNugetPackage { get; set; }
        [DataMember]
        public string SourceNugetPackage { get; set; }


		public string ValueDescription
		{
			get
			{
				// Install dependencies describe themselves only as 'install', without value or
				// package.
				if(Type == DependencyType.Install)
					return "install";

				return IsFromNugetPackage
					? $"{Type.ToString().ToLower()}: {Value} (from nuget {SourceNugetPackage})"
					: $"{Type.ToString().ToLower()}: {Value}";
			}
		}

		public override string ToString()
		{
			string dependencyResolution;
			if (Resolution == null)
			{
				dependencyResolution = $"unresolved ({ValueDescription})";
			}
			else
			{
				dependencyResolution = $"depends on {Resolution} ({ValueDescription})";
			}
	        return dependencyResolution;
        }
	}
}
