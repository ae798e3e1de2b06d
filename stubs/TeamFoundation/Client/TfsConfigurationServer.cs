// Stand-in for TfsConfigurationServer and TfsConfigurationServerFactory of the TFS client
// (Microsoft.TeamFoundation.Client).
using System;

namespace Microsoft.TeamFoundation.Client
{
    /// <summary>
    /// The configuration server of a TFS address; the local stand-in asks nothing of it.
    /// </summary>
    public class TfsConfigurationServer
    {
    }

    public static class TfsConfigurationServerFactory
    {
        /// <summary>
        /// Returns the configuration server at the given address.
        /// </summary>
        public static TfsConfigurationServer GetConfigurationServer(Uri uri)
        {
            return new TfsConfigurationServer();
        }
    }
}
