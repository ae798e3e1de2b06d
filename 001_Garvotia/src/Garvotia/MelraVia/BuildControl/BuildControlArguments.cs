using System.Threading;

namespace Garvotia.MelraVia.BuildControl
{
    /// <summary>
    /// The options of one run of the build control commands.
    /// </summary>
    public class BuildControlArguments
    {
        public bool IsVerbose { get; set; }

        public bool IsVeryVerbose { get; set; }

        /// <summary>
        /// Cancels the running commands; a running MSBuild process is killed.
        /// </summary>
        public CancellationToken CancellationToken { get; set; }

        /// <summary>
        /// The major version of the MSBuild tools (Visual Studio) to use.
        /// </summary>
        public int ToolsVersion { get; set; }

        public bool Isx32 { get; set; }

        public bool WriteSolutionInTFS { get; set; }

        public bool GenerateBuildableSolutions { get; set; }

        /// <summary>
        /// The build configuration; null means Release.
        /// </summary>
        public string Target { get; set; }

        public bool AbortOnError { get; set; }

        public VersionHelper VersionHelper { get; set; }

        public bool ParallelProcessing { get; set; }

        public bool CollectWarningStats { get; set; }

        public bool ForceRebuild { get; set; }

        public string FlareContentPath { get; set; }

        /// <summary>
        /// A program that MSBuild is started through, with its own arguments.
        /// </summary>
        public string BuildWrapper { get; set; }

        public string BuildWrapperArgs { get; set; }

        public bool AllowOutOfOrderBuildDependencies { get; set; }

        public bool UpdateFlareInputFiles { get; set; }

        /// <summary>
        /// The key that delay-signed binaries are re-signed with.
        /// </summary>
        public string SnkPath { get; set; }

        public bool IsUpdateVersionEnabled { get; set; }

        public bool ForceOriginalBuildOrder { get; set; }

        public bool ForceMoveLockedFiles { get; set; }
    }
}
