/*
 * Holds fixed names, XML namespaces and command-line builders for the WiX tools candle, heat and
 * light, and finds those executables. Each Executables property searches again on every read. It
 * looks first in each PATH directory, then in the Bin subfolder of every 'WiX Toolset*' folder
 * under the Program Files and Common Files roots. If nothing is found, the bare command name comes
 * back, so HasWixInstalled takes a rooted candle path as proof of an install.
 */
using System;
using System.IO;
using System.Xml.Linq;

namespace Garvotia.MelraVia.BuildControl.Installer
{
    internal static class WixConstants
    {
        public const string CompanyName = "DRAVEVIO";

        public const string FeatureDebug = "DebugFeature";
        public const string FeatureTest = "TestFeature";
        public const string FeatureMain = "MainFeature";
        public const string FeatureSDK = "SDKFeature";

        public const string IncludeFilenameDirectoryTree = "DirectoryTree";

        public static XNamespace GetWixNamespace()
        {
            return XNamespace.Get( "http://schemas.microsoft.com/wix/2006/wi" );
        }

        public static XNamespace GetGarvotiaNamespace()
        {
            return XNamespace.Get( "http://www.dravevio.com/Garvotia.Installer" );
        }

        /// <summary>
        /// Compiles one source for x64 and defines the preprocessor variable DefinitionFilesPath;
        /// each path is quoted so a folder with spaces stays one argument.
        /// </summary>
        public static string GetCandleArguments( string sourceFile, string outputFile, string definitionFilesPath )
        {
            return $"-arch x64 -dDefinitionFilesPath=\"{definitionFilesPath}\" -nologo \"{sourceFile}\" -out \"{outputFile}\"";
        }

        /// <summary>
        /// Harvests a single file with heat; -sfrag and -srd suppress fragment grouping and the
        /// root directory element.
        /// </summary>
        public static string GetHeatArguments( string sourceFile, string outputFile )
        {
            return $"file \"{sourceFile}\" -sfrag -srd -o \"{outputFile}\"";
        }

        /// <summary>
        /// Puts the .wxs beside the component's file, named after the component: FileName
        /// C:\src\a\x.xml with Name Foo.cmp gives C:\src\a\Foo.wxs.
        /// </summary>
        public static string GetWixSourceFilename( ComponentFile compFile )
        {
            return Path.Combine(
                Path.GetDirectoryName( compFile.FileName ),
                Path.GetFileNameWithoutExtension( compFile.Name ) + ".wxs"
            );
        }

        /// <summary>
        /// Links with the UI, .NET Framework and utility extensions for the en-us culture; -b sets
        /// the base path for relative sources, and @ makes light read more arguments from the
        /// response file.
        /// </summary>
        public static string GetLightArguments( string outputFile, string responseFile, string basePath )
        {
            return $"-ext WixUIExtension -ext WixNetFxExtension -ext WixUtilExtension -cultures:en-us -nologo -b \"{basePath}\" -out \"{outputFile}\" @\"{responseFile}\"";
        }

        public static bool HasWixInstalled
        {
            get { return Path.IsPathRooted( Executables.Candle ); }
        }

        public static class Executables
        {
            public static string Candle
            {
                get => GetPathToWixCommand( "candle.exe" );
            }

            /// <summary>
            /// The main WiX tool, the compiler candle, whose presence means WiX is installed.
            /// </summary>
            public static string Wix
            {
                get => Candle;
            }

            public static string Heat
            {
                get => GetPathToWixCommand( "heat.exe" );
            }

            public static string Light
            {
                get => GetPathToWixCommand( "light.exe" );
            }


            public static string GetPathToWixCommand( string commandName )
            {
                // A missing PATH becomes an empty string, and its single empty entry, like any
                // empty entry, makes the check look for the bare name in the current directory.
                string path = Environment.GetEnvironmentVariable( "PATH" ) ?? "";
                string[] dirs = path.Split( Path.PathSeparator );

                foreach(string dir in dirs)
                {
                    string fullPath = Path.Combine( dir, commandName );
                    if(File.Exists( fullPath ))
                        return fullPath;
                }

                // The roots are searched in this order, so a toolset under the 32-bit Program
                // Files folder is preferred over the others.
                string[] basePaths = new string[]
                {
                    Environment.GetFolderPath( Environment.SpecialFolder.ProgramFilesX86 ),
                    Environment.GetFolderPath( Environment.SpecialFolder.ProgramFiles ),

                    Environment.GetFolderPath( Environment.SpecialFolder.CommonProgramFiles ),
                    Environment.GetFolderPath( Environment.SpecialFolder.CommonProgramFilesX86 )
                };

                // A base folder that does not exist (an empty path where the system has no such
                // folder) is skipped.
                foreach(string basePath in basePaths)
                {
                    if(!Directory.Exists( basePath ))
                        continue;
                    // Folders come back in file-system order, and the first whose Bin holds the
                    // command is used.
                    string[] toolsets = Directory.GetDirectories( basePath, "WiX Toolset*" );
                    foreach(string toolset in toolsets)
                    {
                        string commandFile = Path.Combine( toolset, "Bin", commandName );
                        if(File.Exists( commandFile ))
                            return commandFile;
                    }
                }

                return commandName;
            }
        }
    }
}
