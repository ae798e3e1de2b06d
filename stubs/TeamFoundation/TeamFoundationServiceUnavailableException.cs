// Stand-in for Microsoft.TeamFoundation.TeamFoundationServiceUnavailableException of the TFS client.
using System;

namespace Microsoft.TeamFoundation
{
    /// <summary>
    /// Thrown when the server cannot be reached. The local stand-in has no server, so it never throws it.
    /// </summary>
    public class TeamFoundationServiceUnavailableException : Exception
    {
    }
}
