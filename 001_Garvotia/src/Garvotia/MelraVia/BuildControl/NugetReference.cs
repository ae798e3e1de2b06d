namespace Garvotia.MelraVia.BuildControl
{
    /// <summary>
    /// A package named in a project's packages.config.
    /// </summary>
    public class NugetReference
    {
        public string PackageName { get; set; }

        public string Version { get; set; }
    }
}
