// Stand-in for BepInEx: the plug-in base class and attributes, the config and log folders, log sources, the
// chainloader that loads plug-ins the way BepInEx does (incompatibilities refused, dependencies first, each
// created on its own GameObject), and HarmonyX's UnpatchSelf handed on to Lib.Harmony's UnpatchAll(id).
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using BepInEx.Configuration;
using BepInEx.Logging;
using UnityEngine;

namespace BepInEx
{
    [AttributeUsage(AttributeTargets.Class)]
    public class BepInPlugin : Attribute
    {
        public BepInPlugin(string GUID, string Name, string Version) { this.GUID = GUID; this.Name = Name; this.Version = Version; }
        public string GUID { get; }
        public string Name { get; }
        public string Version { get; }
    }

    [AttributeUsage(AttributeTargets.Class, AllowMultiple = true)]
    public class BepInDependency : Attribute
    {
        [Flags] public enum DependencyFlags { HardDependency = 1, SoftDependency = 2 }
        public BepInDependency(string DependencyGUID, DependencyFlags Flags = DependencyFlags.HardDependency) { this.DependencyGUID = DependencyGUID; this.Flags = Flags; }
        public string DependencyGUID { get; }
        public DependencyFlags Flags { get; }
    }

    [AttributeUsage(AttributeTargets.Class, AllowMultiple = true)]
    public class BepInIncompatibility : Attribute
    {
        public BepInIncompatibility(string IncompatibilityGUID) { this.IncompatibilityGUID = IncompatibilityGUID; }
        public string IncompatibilityGUID { get; }
    }

    public class PluginInfo
    {
        public BepInPlugin Metadata { get; internal set; }
        public BaseUnityPlugin Instance { get; internal set; }
        public Type Type { get; internal set; }
    }

    public static class Paths
    {
        /// <summary>The host sets this before loading plug-ins.</summary>
        public static string ConfigPath { get; set; } = Path.Combine(Directory.GetCurrentDirectory(), "BepInEx", "config");
    }

    public abstract class BaseUnityPlugin : MonoBehaviour
    {
        protected BaseUnityPlugin()
        {
            // A class with no BepInPlugin attribute takes its type name for the log source and
            // config file here, whereas BepInEx throws from this constructor when the attribute is
            // missing.
            BepInPlugin meta = GetType().GetCustomAttribute<BepInPlugin>();
            Logger = new ManualLogSource(meta?.Name ?? GetType().Name);
            Config = new ConfigFile(Path.Combine(Paths.ConfigPath, (meta?.GUID ?? GetType().Name) + ".cfg"), false);
        }

        public ManualLogSource Logger { get; }
        public ConfigFile Config { get; }
    }

    public static class HarmonyXExtensions
    {
        /// <summary>HarmonyX's UnpatchSelf: removes the patches registered under this instance's id.</summary>
        public static void UnpatchSelf(this HarmonyLib.Harmony harmony) => harmony.UnpatchAll(harmony.Id);
    }
}

namespace BepInEx.Bootstrap
{
    public static class Chainloader
    {
        private static readonly ManualLogSource s_log = new ManualLogSource("BepInEx");
        public static Dictionary<string, PluginInfo> PluginInfos { get; } = new Dictionary<string, PluginInfo>();

        /// <summary>Host side: loads the plug-in classes of these assemblies as BepInEx does.</summary>
        public static void Load(params Assembly[] assemblies)
        {
            var found = new Dictionary<string, Type>();
            foreach (Type type in assemblies.SelectMany(a => a.GetTypes()).Where(t => typeof(BaseUnityPlugin).IsAssignableFrom(t) && !t.IsAbstract))
            {
                BepInPlugin meta = type.GetCustomAttribute<BepInPlugin>();
                if (meta != null) found[meta.GUID] = type;
            }
            var loading = new List<string>();
            foreach (var pair in found)
            {
                BepInIncompatibility clash = pair.Value.GetCustomAttributes<BepInIncompatibility>().FirstOrDefault(i => found.ContainsKey(i.IncompatibilityGUID));
                if (clash != null) { s_log.LogError($"Could not load [{pair.Key}] because it is incompatible with: {clash.IncompatibilityGUID}"); continue; }
                string missing = pair.Value.GetCustomAttributes<BepInDependency>()
                    .Where(d => d.Flags.HasFlag(BepInDependency.DependencyFlags.HardDependency) && !found.ContainsKey(d.DependencyGUID))
                    .Select(d => d.DependencyGUID).FirstOrDefault();
                if (missing != null) { s_log.LogError($"Could not load [{pair.Key}] because it is missing the dependency: {missing}"); continue; }
                loading.Add(pair.Key);
            }
            var done = new HashSet<string>();
            void Start(string guid)
            {
                if (!done.Add(guid)) return;
                Type type = found[guid];
                foreach (BepInDependency dep in type.GetCustomAttributes<BepInDependency>())
                    if (loading.Contains(dep.DependencyGUID)) Start(dep.DependencyGUID);
                var info = new PluginInfo { Metadata = type.GetCustomAttribute<BepInPlugin>(), Type = type };
                PluginInfos[guid] = info;
                s_log.LogInfo($"Loading [{info.Metadata.Name} {info.Metadata.Version}]");
                var go = new GameObject(info.Metadata.Name);
                // Each plug-in is added to a GameObject of its own, named after it, whereas
                // BepInEx adds every plug-in as a component of one shared manager object.
                info.Instance = (BaseUnityPlugin)go.AddComponent(type);
            }
            foreach (string guid in loading) Start(guid);
        }
    }
}

namespace BepInEx.Logging
{
    public class ManualLogSource
    {
        /// <summary>Host side: every line written by any source.</summary>
        public static event Action<string> Written;

        public ManualLogSource(string sourceName) { SourceName = sourceName; }
        public string SourceName { get; }

        private void Write(string level, object data) => Written?.Invoke($"[{level,-7}:{SourceName,10}] {data}");
        public void LogInfo(object data) => Write("Info", data);
        public void LogWarning(object data) => Write("Warning", data);
        public void LogError(object data) => Write("Error", data);
        public void LogDebug(object data) => Write("Debug", data);
    }
}
