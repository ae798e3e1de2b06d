// Stand-in for TfsTeamProjectCollection and TfsTeamProjectCollectionFactory of the TFS client
// (Microsoft.TeamFoundation.Client).
using System;
using Microsoft.TeamFoundation.VersionControl.Client;

namespace Microsoft.TeamFoundation.Client
{
    /// <summary>
    /// The project collection at a server address; it serves the VersionControlServer of that address.
    /// </summary>
    public class TfsTeamProjectCollection
    {
        readonly Uri m_uri;

        public TfsTeamProjectCollection(Uri uri)
        {
            m_uri = uri;
        }

        /// <summary>
        /// Returns the VersionControlServer when asked for it, null for any other service.
        /// </summary>
        public object GetService(Type serviceType)
        {
            return serviceType == typeof(VersionControlServer) ? new VersionControlServer(m_uri) : null;
        }
    }

    public static class TfsTeamProjectCollectionFactory
    {
        /// <summary>
        /// Returns the project collection at the given address.
        /// </summary>
        public static TfsTeamProjectCollection GetTeamProjectCollection(Uri uri)
        {
            return new TfsTeamProjectCollection(uri);
        }
    }
}
