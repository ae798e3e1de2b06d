/*
 * A data-contract record of one read project: its Guid and type, per configuration and platform
 * its output files and dependencies, and the platforms and configurations it lists.
 */
using System;
using System.Collections.Generic;
using System.Runtime.Serialization;
using Garvotia.MelraVia.BuildControl.Solution;

namespace Garvotia.MelraVia.BuildControl
{
    /// <summary>
    /// What is kept of a read project in its &lt;project&gt;.depcache.xml file.
    /// </summary>
    [DataContract]
    public class ProjectFileCache
    {
        [DataMember]
        public Guid Guid { get; set; }

        [DataMember]
        public string Type { get; set; }

        /// <summary>
        /// Lookups match by value, since ConfigurationPlatform defines equality and hashing over
        /// its two strings.
        /// </summary>
        [DataMember]
        public Dictionary<ConfigurationPlatform, List<string>> OutputFiles { get; set; }

        [DataMember]
        public Dictionary<ConfigurationPlatform, List<Dependency>> Dependencies { get; set; }

        [DataMember]
        public List<string> Platforms { get; set; }

        [DataMember]
        public List<string> Configurations { get; set; }
    }
}
