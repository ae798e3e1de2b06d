/*
 * Option values for opening an installer package: zero for none, one to ignore machine state.
 */
using System;


namespace WindowsInstaller
{
    enum MsiOpenPackage : UInt32
    {
        None = 0,

        IgnoreMachineState = 1,
    }
}
