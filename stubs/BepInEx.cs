// Stand-in for the BepInEx mod loader: the plugin attributes, a console logger, and loading a plugin
// type as the loader does. Also bridges Harmony.UnpatchSelf, which the loader's own Harmony build has.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using HarmonyLib;
using UnityEngine;
namespace BepInEx
{
    [AttributeUsage(AttributeTargets.Class)]
    public class BepInPlugin : Attribute
    {
        public string GUID, Name;
        public Version Version;
        public BepInPlugin(string GUID, string Name, string Version) { this.GUID = GUID; this.Name = Name; this.Version = new Version(Version); }
    }
    [AttributeUsage(AttributeTargets.Class, AllowMultiple = true)]
    public class BepInDependency : Attribute
    {
        [Flags] public enum DependencyFlags { HardDependency = 1, SoftDependency = 2 }
        public string DependencyGUID;
        public DependencyFlags Flags;
        public BepInDependency(string DependencyGUID, DependencyFlags Flags = DependencyFlags.HardDependency) { this.DependencyGUID = DependencyGUID; this.Flags = Flags; }
    }
    [AttributeUsage(AttributeTargets.Class, AllowMultiple = true)]
    public class BepInIncompatibility : Attribute
    {
        public string IncompatibilityGUID;
        public BepInIncompatibility(string IncompatibilityGUID) => this.IncompatibilityGUID = IncompatibilityGUID;
    }
    public class PluginInfo
    {
        public BepInPlugin Metadata;
        public BaseUnityPlugin Instance;
    }
    public class ManualLogSource
    {
        public string SourceName;
        public ManualLogSource(string sourceName) => SourceName = sourceName;
        void Log(string level, object data) => Console.WriteLine($"[{level,-7}:{SourceName,10}] {data}");
        public void LogInfo(object data) => Log("Info", data);
        public void LogWarning(object data) => Log("Warning", data);
        public void LogError(object data) => Log("Error", data);
    }
    public abstract class BaseUnityPlugin : MonoBehaviour
    {
        protected ManualLogSource Logger { get; }
        protected BaseUnityPlugin() => Logger = new ManualLogSource(GetType().GetCustomAttribute<BepInPlugin>()?.Name);
    }
    public static class HarmonyBridge
    {
        public static void UnpatchSelf(this Harmony harmony) => harmony.UnpatchAll(harmony.Id);
    }
}
namespace BepInEx.Bootstrap
{
    public static class Chainloader
    {
        public static Dictionary<string, PluginInfo> PluginInfos { get; } = new();
        static readonly ManualLogSource log = new("BepInEx");
        static GameObject manager;
        /// <summary>
        /// Loads a plugin type as the loader does: refused while a plugin that it names as incompatible
        /// is loaded or a hard dependency is missing; else listed and put on the manager object, which
        /// runs its Awake.
        /// </summary>
        public static BaseUnityPlugin Load(Type type)
        {
            var metadata = type.GetCustomAttribute<BepInPlugin>();
            // Only plugins already loaded count here, so callers must load dependencies first;
            // BepInEx itself sorts all found plugins by dependency before loading, and its
            // BepInDependency can also demand a minimum version, which this stub has no field for.
            var refusal = type.GetCustomAttributes<BepInIncompatibility>().Where(i => PluginInfos.ContainsKey(i.IncompatibilityGUID))
                .Select(i => "incompatible with " + i.IncompatibilityGUID)
                .Concat(type.GetCustomAttributes<BepInDependency>()
                    .Where(d => d.Flags.HasFlag(BepInDependency.DependencyFlags.HardDependency) && !PluginInfos.ContainsKey(d.DependencyGUID))
                    .Select(d => "missing dependency " + d.DependencyGUID)).FirstOrDefault();
            if (refusal != null)
            {
                log.LogError($"Could not load [{metadata.Name} {metadata.Version}]: {refusal}");
                return null;
            }
            var info = PluginInfos[metadata.GUID] = new PluginInfo { Metadata = metadata };
            if (!manager) manager = new GameObject("BepInEx_Manager");
            return info.Instance = (BaseUnityPlugin)manager.AddComponent(type);
        }
    }
}
