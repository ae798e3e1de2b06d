using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using Microsoft.Build.Utilities;
using Microsoft.Win32;

namespace Garvotia.MelraVia.BuildControl
{
    /// <summary>
    /// Finds Visual Studio, MSBuild, .NET Framework and Windows SDK tool executables on the build
    /// machine. The VSTest path and the Visual Studio MSBuild folder are cached in static fields
    /// and guarded by one shared lock. CheckToolsPath changes the PATH of the whole process.
    /// </summary>
    static class MSDevToolUtils
    {
        /// <summary>
        /// Used as the 32-bit fallback folder when the MSBuild tool location helper does not yield
        /// an existing file.
        /// </summary>
        public const string Folderx32 = @"C:\Windows\Microsoft.NET\Framework\v4.0.30319\";
        public const string Folderx64 = @"C:\Windows\Microsoft.NET\Framework64\v4.0.30319\";
        /// <summary>
        /// Cached result of GetMSBuildFolder, written under s_vsPathLock; once it is non-null, the
        /// Visual Studio lookup is never repeated for the life of the process.
        /// </summary>
        public static string VisualStudioMSBuildFolder = null;

        /// <summary>
        /// Cached path to Vstest.console.exe; it stays null until a lookup finds the file.
        /// </summary>
        private static string s_vstestPath = null;
        private static readonly object s_vsPathLock = new object();

        /// <summary>
        /// Set by CheckToolsPath on its first call, so PATH is extended at most once per process.
        /// </summary>
        public static bool CheckedToolsPath { get; private set; }

        #region Get Exe Methods

        /// <summary>
        /// Returns the cached VSTest path, or finds it under the located Visual Studio
        /// installation. It returns null when no installation or file is found. A failed lookup
        /// leaves the cache null, so later calls search again.
        /// </summary>
        public static string GetVstestExe(BuildControlArguments args)
        {
            // Fast path without locking once a path is cached.
            if (s_vstestPath != null)
                return s_vstestPath;
           
            lock (s_vsPathLock)
            {
                // Checked again inside the lock because another thread may have filled the cache
                // while this one waited.
                if (s_vstestPath != null)
                    return s_vstestPath;
               
                string visualStudioPath = GetVisualStudioPath(args);
                if (visualStudioPath != null)
                {
                    string filePath = Path.Combine(visualStudioPath, "Common7", "IDE", "CommonExtensions", "Microsoft", "TestWindow", "Vstest.console.exe");
                    if (File.Exists(filePath))
                        s_vstestPath = filePath;
                }
            }

            return s_vstestPath;
        }

        /// <summary>
        /// Picks the MSBuild folder by tools version. Versions 12 to 14 use the standalone Program
        /// Files (x86) install, for example 14 gives "MSBuild\14.0\bin". Version 15 and above use
        /// the Visual Studio folder. For version 11 or below the path stays empty, Directory.Exists
        /// fails, and the framework copy is used.
        /// </summary>
        public static string GetMSBuildExe(BuildControlArguments args)
        {
            string msBuildFolderPath = string.Empty;
            if (args.ToolsVersion > 11 && args.ToolsVersion < 15)
            {
                msBuildFolderPath = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ProgramFilesX86), "MSBuild", string.Format("{0}.0", args.ToolsVersion), "bin");
            }

            if (args.ToolsVersion >= 15)
            {
                msBuildFolderPath = GetMSBuildFolder(args);
            }

            if (Directory.Exists(msBuildFolderPath))
            {
                string msBuildExe;
                // A 32-bit build uses MSBuild.exe directly in bin, while a 64-bit build uses the
                // amd64 subfolder.
                if (args.Isx32)
                {
                    msBuildExe = Path.Combine(msBuildFolderPath, "MSBuild.exe");
                }
                else
                {
                    msBuildExe = Path.Combine(msBuildFolderPath, "amd64", "MSBuild.exe");
                }
                
                if (File.Exists(msBuildExe))
                    return msBuildExe;
            }

            // Reached when the folder or the exe is missing, so a framework MSBuild path is
            // returned even if no Visual Studio MSBuild exists.
            return GetFrameworkToolPath("MSBuild.exe", args);
        }
        
        public static string GetRegasmExe(BuildControlArguments args)
        {
            return GetFrameworkToolPath("RegAsm.exe", args);
        }
        public static string GetGacUtilExe(BuildControlArguments args)
        {
            return GetSdkToolPath("GacUtil.exe", args);
        }
        public static string GetStrongNameUtilExe(BuildControlArguments args)
        {
            return GetSdkToolPath("sn.exe", args);
        }
        public static string GetTlbImpExe(BuildControlArguments args)
        {
            return GetSdkToolPath("Tlbimp.exe", args);
        }
        public static string GetAssemblyLinkerExe(BuildControlArguments args)
        {
            return GetSdkToolPath("al.exe", args);
        }
        public static string GetManifestToolExe(BuildControlArguments args)
        {
            return GetSdkToolPath("mt.exe", args);
        }
        public static string GetAximpExe(BuildControlArguments args)
        {
            return GetSdkToolPath("aximp.exe", args);
        }

        /// <summary>
        /// Builds a list of candidate SDK tool folders and returns the first that contains exeName.
        /// Each folder starts as a hard-coded default and is replaced by the registry
        /// InstallationFolder when that key exists. If no candidate holds the file, the bare file
        /// name is returned instead of a full path.
        /// </summary>
        private static string GetSdkToolPath(string exeName, BuildControlArguments args)
        {
            string v8x32 = @"C:\Program Files (x86)\Microsoft SDKs\Windows\v8.0A";
            string v81x32 = @"C:\Program Files (x86)\Microsoft SDKs\Windows\v8.1A";
            string v461x32 = @"C:\Program Files (x86)\Microsoft SDKs\Windows\v10.0A";
            string v462x32 = @"C:\Program Files (x86)\Microsoft SDKs\Windows\v10.0A";
            string v47x32 = @"C:\Program Files (x86)\Microsoft SDKs\Windows\v10.0A";
            string v472x32 = @"C:\Program Files (x86)\Microsoft SDKs\Windows\v10.0A";
            string v48x32 = @"C:\Program Files (x86)\Microsoft SDKs\Windows\v10.0A";
            string vWin10 = @"C:\Program Files (x86)\Windows Kits\10\bin\10.0.17763.0";
            // For 32-bit builds this is empty, so Path.Combine leaves the tools folder unchanged.
            // For 64-bit builds it appends the x64 subfolder.
            string lib = args.Isx32 ? "" : "x64";

            using (RegistryKey newKey = Registry.LocalMachine.OpenSubKey(@"SOFTWARE\Microsoft\Microsoft SDKs\Windows"))
            {
                if (newKey != null)
                {
                    using (RegistryKey newKey80 = newKey.OpenSubKey("v8.0A"))
                    {
                        if (newKey80 != null)
                        {
                            v8x32 = newKey80.GetValue("InstallationFolder", v8x32) as string;
                        }

                        // The tools subfolder is appended even when the SDK key is missing, so the
                        // hard-coded default also gets the full tools path.
                        v8x32 = Path.Combine(v8x32, @"bin\NETFX 4.0 Tools", lib);
                    }

                    using (RegistryKey newKey81 = newKey.OpenSubKey("v8.1A"))
                    {
                        if (newKey81 != null)
                        {
                            v81x32 = newKey81.GetValue("InstallationFolder", v81x32) as string;
                        }

                        v81x32 = Path.Combine(v81x32, @"bin\NETFX 4.5.1 Tools", lib);
                    }
                }
            }

            using (RegistryKey newKey = Registry.LocalMachine.OpenSubKey(@"SOFTWARE\Microsoft\Microsoft SDKs\NETFXSDK"))
            {
                if (newKey != null)
                {
                    using (RegistryKey newKey461 = newKey.OpenSubKey("4.6.1"))
                    {
                        if (newKey461 != null)
                        {
                            v461x32 = newKey461.GetValue("InstallationFolder", v461x32) as string;
                        }

                        v461x32 = Path.Combine(v461x32, @"bin\NETFX 4.6.1 Tools", lib);
                    }
                }
            }
            
            using (RegistryKey newKey = Registry.LocalMachine.OpenSubKey(@"SOFTWARE\Microsoft\Microsoft SDKs\NETFXSDK"))
            {
                if (newKey != null)
                {
                    using (RegistryKey newKey462 = newKey.OpenSubKey("4.6.2"))
                    {
                        if (newKey462 != null)
                        {
                            v462x32 = newKey462.GetValue("InstallationFolder", v462x32) as string;
                        }

                        v462x32 = Path.Combine(v462x32, @"bin\NETFX 4.6.2 Tools", lib);
                    }
                }
            }

            using (RegistryKey newKey = Registry.LocalMachine.OpenSubKey(@"SOFTWARE\Microsoft\Microsoft SDKs\NETFXSDK"))
            {
                if (newKey != null)
                {
                    using (RegistryKey newKey47 = newKey.OpenSubKey("4.7"))
                    {
                        if (newKey47 != null)
                        {
                            v47x32 = newKey47.GetValue("InstallationFolder", v47x32) as string;
                        }

                        v47x32 = Path.Combine(v47x32, @"bin\NETFX 4.7 Tools", lib);
                    }
                    
                    using (RegistryKey newKey472 = newKey.OpenSubKey("4.7.2"))
                    {
                        if (newKey472 != null)
                        {
                            v472x32 = newKey472.GetValue("InstallationFolder", v472x32) as string;
                        }

                        v472x32 = Path.Combine(v472x32, @"bin\NETFX 4.7.2 Tools", lib);
                    }
                }
            }
            
            using (RegistryKey newKey = Registry.LocalMachine.OpenSubKey(@"SOFTWARE\Microsoft\Microsoft SDKs\NETFXSDK"))
            {
                if (newKey != null)
                {
                    using (RegistryKey newKey472 = newKey.OpenSubKey("4.7.2"))
                    {
                        // The tools folder was already added to v472x32 above, so it is added
                        // here only to an InstallationFolder read from the registry.
                        if (newKey472?.GetValue("InstallationFolder") is string installationFolder472)
                        {
                            v472x32 = Path.Combine(installationFolder472, @"bin\NETFX 4.7.2 Tools", lib);
                        }
                    }
                    
                    using (RegistryKey newKey48 = newKey.OpenSubKey("4.8"))
                    {
                        if (newKey48 != null)
                        {
                            v48x32 = newKey48.GetValue("InstallationFolder", v48x32) as string;
                        }

                        v48x32 = Path.Combine(v48x32, @"bin\NETFX 4.8 Tools", lib);
                    }
                }
            }

            // The Windows 10 kit path is replaced only when both InstallationFolder and
            // ProductVersion are present. Otherwise the fixed kit version default is kept, without
            // the x64 suffix.
            using (RegistryKey newKey = Registry.LocalMachine.OpenSubKey(@"SOFTWARE\Microsoft\Microsoft SDKs\Windows\v10.0"))
            {
                if (newKey != null)
                {
                    string installationFolder = newKey.GetValue("InstallationFolder", null) as string;
                    string productVersion = newKey.GetValue("ProductVersion", null) as string;
                    
                    if (installationFolder != null && productVersion != null)
                    {
                        vWin10 = Path.Combine(installationFolder, @"bin", productVersion, lib);
                    }
                }
            }

            // The order sets precedence, newest SDK first. For ToolsVersion 16 the search runs
            // 4.8, 4.7.2, 4.7, 4.6.2, 4.6.1, 8.1, 8.0 and then the Windows 10 kit. For
            // ToolsVersion 12 it runs only 8.1, 8.0 and the Windows 10 kit.
            List<string> paths = new List<string>();

            if (args.ToolsVersion >= 16)
            {
                paths.Add(v48x32);
            }
            
            if (args.ToolsVersion >= 14)
            {
                paths.Add(v472x32);
                paths.Add(v47x32);
                paths.Add(v462x32);
                paths.Add(v461x32);
            }
            
            if (args.ToolsVersion >= 12)
            {
                paths.Add(v81x32);
            }
           
            paths.Add(v8x32);
            paths.Add(vWin10);
            
            foreach (string path in paths)
            {
                string exePath = Path.Combine(path, exeName);
                if (File.Exists(exePath))
                {
                    return exePath;
                }
            }

            return exeName;
        }
        
        /// <summary>
        /// Asks MSBuild's ToolLocationHelper for the .NET Framework 4.6.2 directory of the matching
        /// bitness. If the tool is not there, it returns the path in the fixed v4.0.30319 folder
        /// without checking that it exists.
        /// </summary>
        private static string GetFrameworkToolPath(string exeName, BuildControlArguments args)
        {
            DotNetFrameworkArchitecture dotnetArch = args.Isx32 ? DotNetFrameworkArchitecture.Bitness32 : DotNetFrameworkArchitecture.Bitness64;
            string dotNetFrameworkDir = ToolLocationHelper.GetPathToDotNetFramework(TargetDotNetFrameworkVersion.Version462, dotnetArch);
            string dotnetPath = Path.Combine(dotNetFrameworkDir, exeName);
            if (File.Exists(dotnetPath))
                return dotnetPath;

            return args.Isx32 ? Path.Combine(Folderx32, exeName) : Path.Combine(Folderx64, exeName) ;
        }

        /// <summary>
        /// Resolves the Visual Studio MSBuild bin folder once and caches it. The shared lock keeps
        /// concurrent callers from racing on VisualStudioMSBuildFolder.
        /// </summary>
        private static string GetMSBuildFolder(BuildControlArguments args)
        {
            lock (s_vsPathLock)
            {
                if (VisualStudioMSBuildFolder == null)
                {
                    string visualStudioPath = GetVisualStudioPath(args);
                    // Returns empty without caching, so a later call tries the lookup again.
                    if (string.IsNullOrEmpty(visualStudioPath))
                        return string.Empty;

                    // For example, ToolsVersion 15 tries "MSBuild\15.0\bin" first and then
                    // "MSBuild\Current\bin".
                    string[] folders = { string.Format("{0}.0", args.ToolsVersion) , "Current"};
                    foreach (string folder in folders)
                    {
                        VisualStudioMSBuildFolder = Path.Combine(visualStudioPath, @"MSBuild", folder, "bin");
                        // If neither folder exists, the loop ends with the field still set to the
                        // "Current" path. That value is cached, and GetMSBuildExe's
                        // Directory.Exists check then falls back to the framework tool.
                        if (!Directory.Exists(VisualStudioMSBuildFolder))
                        {
                            continue;
                        }

                        break;
                    }
                }

                return VisualStudioMSBuildFolder;
            }
            
        }

        #endregion

        #region VisualStudio.Setup.Configuration utilities
        
        private static string GetVisualStudioPath(BuildControlArguments args)
        {
            // The instance hosting this process wins; only without one are installed instances
            // matched by version, and without any the developer prompt's VSINSTALLDIR is taken.
            return GetCurrentVisualStudioPath() ?? GetVisualStudioPathForToolVersion(args) ?? Environment.GetEnvironmentVariable("VSINSTALLDIR");
        }
        
        /// <summary>
        /// Asks the Visual Studio setup configuration API for the instance that owns the current
        /// process. It returns null when there is none or when the API throws, for example if the
        /// setup COM component is not registered.
        /// </summary>
        private static string GetCurrentVisualStudioPath()
        {
            try
            {
                var config = new Microsoft.VisualStudio.Setup.Configuration.SetupConfiguration();
                var instance = config.GetInstanceForCurrentProcess();
                return instance != null ? instance.GetInstallationPath() : null;
            }
            catch (Exception)
            {
                return null;
            }
        }

        /// <summary>
        /// Chooses a locally installed Visual Studio instance for the requested tools version. An
        /// exact version match wins first, then the highest instance with the same major version,
        /// then the highest instance of any version. Any exception is caught, and whatever path was
        /// set by then is returned, which is null unless a match was already found.
        /// </summary>
        private static string GetVisualStudioPathForToolVersion(BuildControlArguments args)
        {
            string path = null;
            Version toolsVersion = new Version(args.ToolsVersion, 0);
            try
            {
                var config = new Microsoft.VisualStudio.Setup.Configuration.SetupConfiguration();
                Microsoft.VisualStudio.Setup.Configuration.IEnumSetupInstances enumInstances = config.EnumAllInstances();
                // Only one Next call is made, so at most five instances are read.
                Microsoft.VisualStudio.Setup.Configuration.ISetupInstance[] instances = new Microsoft.VisualStudio.Setup.Configuration.ISetupInstance[5];
                int instancesCount;
                enumInstances.Next(5, instances, out instancesCount);

                if (instancesCount <= 0)
                {
                    return null;
                }

                // Null array slots are dropped, and only instances whose state includes Local are
                // kept.
                var orderedInstances = instances
                    .Where(instance => instance != null)
                    .Select(instance => new { instance, state = ((Microsoft.VisualStudio.Setup.Configuration.ISetupInstance2)instance).GetState() })
                    .Where(a => a.state.HasFlag(Microsoft.VisualStudio.Setup.Configuration.InstanceState.Local))
                    .Select(a => new { a, v = a.instance.GetInstallationVersion() })
                    .Select(a => new { VersionString = a.v, Version = GetVersion(a.v), Path = a.a.instance.GetInstallationPath(), Instance = a.a.instance });
                // Sorting by ascending version means a later major match overwrites
                // lessRelevantPath. For example, with instances 16.4 and 16.11 and ToolsVersion
                // 16, the 16.11 path is chosen.
                orderedInstances = orderedInstances.OrderBy(x => x.Version).ToList();
                
                String lessRelevantPath = null;
                foreach (var i in orderedInstances)
                {
                    Version iVersion = i.Version;
                    if (iVersion == toolsVersion)
                    {
                        path = i.Path;
                        return path;
                    }

                    if (iVersion.Major == toolsVersion.Major)
                    {
                        lessRelevantPath = i.Path;
                    }
                }

                if (lessRelevantPath != null)
                {
                    path = lessRelevantPath;
                    return path;
                }

                // With no major-version match, the newest instance is taken, for example 17.x when
                // 16 was asked for and no 16.x is installed.
                path = orderedInstances.LastOrDefault()?.Path;
            }
            catch (Exception e)
            {
                Debug.Assert(false, e.Message);
            }
            return path;
        }

        /// <summary>
        /// Returns null for text that Version.TryParse rejects.
        /// </summary>
        internal static Version GetVersion(string versionString)
        {
            Version version;
            if (Version.TryParse(versionString, out version))
                return version;

            return null;
        }
        
        #endregion
        
        #region Environment Utilities

        /// <summary>
        /// For ToolsVersion 15 or later, appends the VC++ tools folder and the Visual Studio IDE
        /// and Tools folders to this process's PATH. The flag is set before any work, so a call
        /// that returns early because no installation was found is not retried.
        /// </summary>
        public static void CheckToolsPath(BuildControlArguments args)
        {
            if (!CheckedToolsPath)
            {
                CheckedToolsPath = true;
                if (args.ToolsVersion >= 15)
                {
                    string visualStudioPath = GetVisualStudioPath(args);
                    if (string.IsNullOrEmpty(visualStudioPath))
                        return;

                    string vcToolsPath = GetVCToolsPath(visualStudioPath, args);
                    if (string.IsNullOrEmpty(vcToolsPath))
                    {
                        // Used when the VC tools version file cannot be read.
                        vcToolsPath = Path.Combine(new [] { visualStudioPath, @"SDK", "ScopeCppSDK", "VC", "bin" });
                    }

                    string ideDir = Path.Combine(visualStudioPath, "Common7", "IDE");
                    string toolsDir = Path.Combine(visualStudioPath, "Common7", "Tools");
                    string publicDeps = Path.Combine(visualStudioPath, "Common7", "IDE", @"PublicAssemblies");
                    
                    string oldPath = Environment.GetEnvironmentVariable("PATH");
                    // The new folders go after the existing PATH entries, so existing entries keep
                    // precedence. A trailing separator is also added.
                    string newEnvPath = string.Join(Path.PathSeparator.ToString(), oldPath, vcToolsPath, toolsDir, ideDir, publicDeps) + Path.PathSeparator;
                    Environment.SetEnvironmentVariable("PATH", newEnvPath, EnvironmentVariableTarget.Process);
                }
            }
        }

        /// <summary>
        /// Reads the default VC tools version from the first line of
        /// Microsoft.VCToolsVersion.default.txt. For example, "14.29.30133" on a 64-bit build gives
        /// VC\Tools\MSVC\14.29.30133\bin\Hostx64\x64. It returns null if the file is missing,
        /// unreadable or blank on its first line.
        /// </summary>
        private static string GetVCToolsPath(string vsInstallationPath, BuildControlArguments args)
        {
            if (string.IsNullOrEmpty(vsInstallationPath))
                return null;

            var microsoftVCToolsVersionDefaultFilePath = Path.Combine(new[] { vsInstallationPath, "VC", "Auxiliary", "Build", "Microsoft.VCToolsVersion.default.txt" });
            var vcToolsVersionSuffix = string.Empty;
            
            StreamReader sr = null;
            try
            {
                sr = new StreamReader(microsoftVCToolsVersionDefaultFilePath);
                vcToolsVersionSuffix = sr.ReadLine();
                vcToolsVersionSuffix = vcToolsVersionSuffix?.Trim();

                if (string.IsNullOrEmpty(vcToolsVersionSuffix))
                    return null;
            }
            catch (Exception)
            {
                return null;
            }
            finally
            {
                // The reader is closed in finally so that it is also released on the early returns
                // inside the try block.
                if (sr != null)
                {
                    sr.Close();
                }
            }

            //https://github.com/Microsoft/msbuild/issues/2863 for reference
            var hostArch = args.Isx32 ? "Hostx86" : "Hostx64";
            // Host and target architecture both follow Isx32, so only the x86-on-x86 and
            // x64-on-x64 combinations are produced.
            var targetArch = args.Isx32 ? "x86" : "x64";
            
            // Build VC++ toolset path from VS installation directory
            return Path.Combine(new [] { vsInstallationPath, "VC", "Tools", "MSVC", vcToolsVersionSuffix, "bin", hostArch, targetArch } );
        }
        #endregion
    }
}
