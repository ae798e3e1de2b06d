/*
 * Holds the GUIDs that tie the package, its command set, the tool window's persistence and an
 * output pane to registration data; only the command set is parsed into a Guid.
 */
using System;

namespace Garvotia.MelraVia.AutoBuildExtension
{
    static class GuidList
    {
        public const string guidBrineRexPkgString = "0D759080-8F65-4E1A-B86C-31E51E7CDDD3";
        public const string guidBrineRexCmdSetString = "1CBACEA6-311D-4725-8F28-F6D999EA3EAD";
        public const string guidToolWindowPersistanceString = "5B2B066A-0127-4EB1-9FBE-B2EB17E5A492";

		public static readonly Guid guidBrineRexCmdSet = new Guid(guidBrineRexCmdSetString);

        public static readonly Guid guidOutputPane = new Guid("10EC0601-0A3A-4C2D-89C2-7078C2E6E203");
    };
}
