/*
 * ProcessCommands is a bit-flag set of processing steps that can be combined, with BuildAndInstall
 * being Build plus Install. IProgressReporter is reset with a work name and total count, then
 * receives progress values and error messages.
 */
using Microsoft.Win32;
using Garvotia.MelraVia.BuildControl;
using System;
using System.Security.Cryptography;

namespace Garvotia.MelraVia.BuildControl
{
    [Flags]
    public enum ProcessCommands
    {
        None = 0,
        Clean = 0x01,
        Build = 0x02,
        Install = 0x04,
        AnalyseDependencies = 0x08,
        WriteSingleSolution = 0x10,

        RefreshVersion = 0x20,
        DisableVersion = 0x40,
        UpdateVersion = 0x80,
        RestoreVersion = 0x100,

        RunUnitTests = 0x200,

        BuildAndInstall = Build | Install
    }

    public interface IProgressReporter
    {
        void Reset( string workName, int totalCount );
        void AddError( string error );
        void SetProgress( int progress );
    }
}
