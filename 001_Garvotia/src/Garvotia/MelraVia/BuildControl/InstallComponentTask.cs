/*
 * An MSBuild task that installs a component from inside an SDK source tree. Execute walks up from
 * the current directory to a "src" folder whose parent's name ends in "SDK", and reads the
 * component file using the start directory's path relative to that folder. It then derives the
 * install target from the parent path by dropping its "SDK" suffix and asks the component to run
 * the Install command for Configuration. The task is also the reporter passed to ComponentFile, so
 * that class's messages, warnings and errors go to the MSBuild log.
 */
using System;
using System.IO;
using Microsoft.Build.Framework;
using Microsoft.Build.Utilities;
using Garvotia.MelraVia.BuildControl;

namespace Garvotia.MelraVia.BuildControl
{
    public class InstallComponentTask : Task, IBuildControlReporter
    {
        /// <summary>
        /// Passed unchanged to ProcessUnit as the build configuration to install.
        /// </summary>
        [Required]
        public string Configuration
        {
            get;
            set;
        }

        public override bool Execute()
        {
            string startDir = Environment.CurrentDirectory;
            string srcpath = BaseSrcPath(startDir);
            if (srcpath == null)
            {
                Log.LogError("Error: Cannot locate the src folder of a product SDK folder");
                return false;
            }
            string targetdir = null;
            ComponentFile cf = new ComponentFile();
            BuildControlArguments args = new BuildControlArguments();

            // LocalPath is empty when the build starts in src itself.
            if (!cf.Read(srcpath, LocalPath(srcpath, startDir), this))
            {
                base.Log.LogError("Failed to read component");
                return false;
            }

            // GetTargetDir walks the same path again from startDir to find the src folder.
            if (targetdir == null && 
                ((targetdir = GetTargetDir(startDir)) == null))
            {
                Log.LogError("Error: Cannot locate tareget directory");
                return false;
            }
            if (!cf.ProcessUnit(ProcessCommands.Install, targetdir,
                Configuration, args, this))
            {
                Log.LogError("Failed to install component");
                return false;
            }
            return true;
        }

        void IBuildControlReporter.FailedToLoadFile(string fileName)
        {
            Log.LogError("Unable to read file {0}", fileName);
        }

        void IBuildControlReporter.FailedToLoadFile(string fileName, string reason)
        {
            Log.LogError("Unable to read file {0}: {1}", fileName, reason);
        }

        void IBuildControlReporter.Report(string format, params object[] args)
        {
            Log.LogMessage(format, args);
        }

        void IBuildControlReporter.ReportWarning(string format, params object[] args)
        {
            Log.LogWarning(format, args);
        }

        void IBuildControlReporter.ReportError(string format, params object[] args)
        {
            Log.LogError(format, args);
        }

        /// <summary>
        /// Drops basePath plus one separator character, so "C:\ASDK\src" and "C:\ASDK\src\lib" give
        /// "lib"; it does not check that path really begins with basePath.
        /// </summary>
        private static string LocalPath(string basePath, string path)
        {
            if (path.Length < basePath.Length + 1)
                return String.Empty;
            return path.Substring(basePath.Length + 1);
        }

        /// <summary>
        /// Two nulls count as equal; otherwise a null never matches, and other strings compare
        /// case-insensitively.
        /// </summary>
        private static bool StrEq(string s1, string s2)
        {
            if (s1 == s2)
                return true;
            if (s1 == null || s2 == null)
                return false;
            return String.Compare(s1, s2,
                StringComparison.OrdinalIgnoreCase) == 0;
        }

        private static string BaseSrcPath(string startDir)
        {
            // The default path is the base src path
            // Walk the path backwards until we get a match
            string curdir = startDir;
            bool lastWasSrc = StrEq(Path.GetFileName(startDir), "src");
            while (true)
            {
                // Succeeds only one step above a "src" folder whose parent name ends in "SDK", in
                // any case: from "C:\ASDK\src\lib", "lib" fails, "src" sets the flag, then
                // "C:\ASDK" returns "C:\ASDK\src".
                if (lastWasSrc && curdir.Length > 3 &&
                    StrEq(curdir.Substring(curdir.Length - 3), "SDK"))
                    return Path.Combine(curdir, "src");

                lastWasSrc = StrEq(Path.GetFileName(curdir), "src");
                curdir = Path.GetDirectoryName(curdir);
                // Reaching the root means no SDK tree encloses startDir.
                if (curdir == null)
                    return null;
            }
        }

        private static string GetTargetDir(string startDir)
        {
            // The default path is the target path
            string basesrc = BaseSrcPath(startDir);
            string target;
            if (basesrc == null)
                return null;
            target = Path.GetDirectoryName(basesrc);
            if (target == null || target.Length < 4)
                return null;
            // With "C:\ASDK" this returns "C:\A"; a directory named exactly "SDK" yields its
            // parent path with a trailing separator.
            if (!StrEq(target.Substring(target.Length - 3), "SDK"))
                return null;
            return target.Substring(0, target.Length - 3);
        }
    }
}
