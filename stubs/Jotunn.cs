// Stand-in for Jotunn, the modding library: its plugin entry and the network compatibility attribute.
using System;
using BepInEx;

namespace Jotunn
{
    /// <summary>
    /// Empty in this stub, whereas the real Jotunn plugin sets up the library when it loads.
    /// </summary>
    [BepInPlugin("com.jotunn.jotunn", "Jotunn", "2.30.2")]
    public sealed class Main : BaseUnityPlugin
    {
    }
}

namespace Jotunn.Utils
{
    public enum CompatibilityLevel { NotEnforced, VersionCheckOnly, EveryoneMustHaveMod }
    public enum VersionStrictness { None, Major, Minor, Patch }

    [AttributeUsage(AttributeTargets.Class)]
    public sealed class NetworkCompatibilityAttribute : Attribute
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
