/*
 * Three enumerations name build targets, kinds of dependency and ways a dependency is resolved.
 * Every member has an explicit integer value starting at zero, so stored or compared numbers stay
 * fixed.
 */
namespace Garvotia.MelraVia.BuildControl
{
    public enum BuildTarget
    {
        None = 0,
        Product = 1,
        SDK = 2,
        Test = 3,
        PDB = 4,
    }

    public enum DependencyType
    {
        File = 0,
        Library = 1,
        Project = 2,
        Assembly = 3,
        ComponentManual = 4,
        SolutionManual = 5,
        Install = 6,
        Program = 7,
        Prebuild = 8,
    };

    public enum DependencyResolutionType
    {
        ProjectId = 0,
        ComponentId = 1,
        SolutionProjectId = 2,
        InstallFile = 3,
        Output = 4,
        Nuget = 5,
    }
}
