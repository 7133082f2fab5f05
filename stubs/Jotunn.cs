// Replacement for the members of the Jotunn modding library that the plugin calls: its plugin GUID,
// the network compatibility attribute, and the prefab lookup.
using BepInEx;
using UnityEngine;
namespace Jotunn
{
    [BepInPlugin(ModGuid, "Jotunn", "2.0.0")]
    public class Main : BaseUnityPlugin
    {
        public const string ModGuid = "com.jotunn.jotunn";
    }
}
namespace Jotunn.Utils
{
    public enum CompatibilityLevel { NotEnforced, EveryoneMustHaveMod }
    public enum VersionStrictness { None, Major, Minor, Patch }
    [System.AttributeUsage(System.AttributeTargets.Class)]
    public class NetworkCompatibilityAttribute : System.Attribute
    {
        public CompatibilityLevel EnforceModOnClients;
        public VersionStrictness EnforceSameVersion;
        public NetworkCompatibilityAttribute(CompatibilityLevel enforceModOnClients, VersionStrictness enforceSameVersion)
        {
            EnforceModOnClients = enforceModOnClients;
            EnforceSameVersion = enforceSameVersion;
        }
    }
}
namespace Jotunn.Managers
{
    public class PrefabManager
    {
        public static PrefabManager Instance { get; } = new();
        /// <summary>Finds a prefab by name among the game's prefabs, networked or not.</summary>
        public GameObject GetPrefab(string name) => ZNetScene.instance ? ZNetScene.instance.GetPrefab(name) : null;
    }
}
