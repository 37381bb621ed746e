// Stand-in for the library's network compatibility declaration: which peers must have the mod and
// how closely their versions must match. The stand-in world plays every peer in one process with
// the same mods, so the check always holds.
using System;

namespace Jotunn.Utils
{
    [AttributeUsage(AttributeTargets.Class)]
    public class NetworkCompatibilityAttribute : Attribute
    {
        public NetworkCompatibilityAttribute(CompatibilityLevel enforceModOnClients, VersionStrictness enforceSameVersion)
        {
            EnforceModOnClients = enforceModOnClients;
            EnforceSameVersion = enforceSameVersion;
        }

        public CompatibilityLevel EnforceModOnClients { get; }
        public VersionStrictness EnforceSameVersion { get; }
    }
}
