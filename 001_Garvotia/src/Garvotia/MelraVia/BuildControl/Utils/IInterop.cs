using System;

namespace Garvotia.MelraVia.BuildControl.Utils
{
    /// <summary>
    /// Class of native utilties not supported directly by .net dlls
    /// </summary>
    public interface IInterop
    {
        /// <summary>
        /// Re-signs only when the assembly is delay-signed with this key; ReSignAssembly has no
        /// such precondition.
        /// </summary>
        bool ReSignAssemblyIfDelaySignedWithKey( String strAssemblyPath, String strPrivateKeyPath );
        bool ReSignAssembly( String strAssemblyPath, String strPrivateKeyPath );

        // returns true if given assembly (0) and corresponding private key (1) exist
        // and given information correspond to the assembly
        bool IsSigned( String strAsmFile, String strPrivateKeyPath, out Boolean isDelaySigned, out Boolean isStronglyNamed, out Boolean isSignedWithKey );
    }
}
