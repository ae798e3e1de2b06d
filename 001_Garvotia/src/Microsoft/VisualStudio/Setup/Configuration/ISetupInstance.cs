using System.Runtime.InteropServices;

namespace Microsoft.VisualStudio.Setup.Configuration
{
    /// <summary>
    /// Exposes an installed product instance.
    /// </summary>
    [ComImport]
    [Guid( "B41463C3-8866-43B5-BC33-2B0676F7F42E" )]
    [InterfaceType( ComInterfaceType.InterfaceIsIUnknown )]
    [TypeIdentifier]
    public interface ISetupInstance
    {
        /// <summary>
        /// Gets the root installation path.
        /// </summary>
        [return: MarshalAs( UnmanagedType.BStr )]
        string GetInstallationPath();

        /// <summary>
        /// Gets the version using the 4-part dotted notation.
        /// </summary>
        [return: MarshalAs( UnmanagedType.BStr )]
        string GetInstallationVersion();
    }

    /// <summary>
    /// Extends ISetupInstance; declaration order must match the COM vtable, so members cannot be
    /// reordered or added.
    /// </summary>
    [ComImport]
    [Guid( "89143C9A-05AF-49B0-B717-72E218A2185C" )]
    [InterfaceType( ComInterfaceType.InterfaceIsIUnknown )]
    [TypeIdentifier]
    public interface ISetupInstance2
        : ISetupInstance
    {
        /// <summary>
        /// Gets the instance state.
        /// </summary>
        /// <returns>
        /// Flags indicating the state of the instance.
        /// </returns>
        [return: MarshalAs( UnmanagedType.U4 )]
        InstanceState GetState();
    }
}
