/*
 * A configuration and platform pair with value equality, so it can serve as a dictionary key and
 * print as text.
 */
using System;
using System.Runtime.Serialization;

namespace Garvotia.MelraVia.BuildControl.Solution
{
    /// <summary>
    /// A configuration and platform pair, e.g. Release|Any CPU; equal when both parts are equal.
    /// </summary>
    [DataContract]
    public class ConfigurationPlatform : IEquatable<ConfigurationPlatform>
    {
        [DataMember]
        public string Configuration { get; set; }

        [DataMember]
        public string Platform { get; set; }

        public bool Equals(ConfigurationPlatform other)
        {
            return other != null && Configuration == other.Configuration && Platform == other.Platform;
        }

        public override bool Equals(object obj)
        {
            // Any object that is not a ConfigurationPlatform becomes null here and compares
            // unequal.
            return Equals(obj as ConfigurationPlatform);
        }

        public override int GetHashCode()
        {
            // Null parts hash as empty strings; multiplying by 397 before the XOR makes a swapped
            // pair, e.g. Debug|x64 against x64|Debug, usually hash differently.
            return ((Configuration ?? "").GetHashCode() * 397) ^ (Platform ?? "").GetHashCode();
        }

        public override string ToString()
        {
            // A null part gives an empty side, e.g. "Release|".
            return Configuration + "|" + Platform;
        }
    }
}
