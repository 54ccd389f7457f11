// Stand-in for the BepInEx plugin loader: the plugin attributes, BaseUnityPlugin with its Logger
// and Info, and the chainloader that loads a plugins folder the way the loader does.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using BepInEx.Logging;
using UnityEngine;

namespace BepInEx
{
    [AttributeUsage(AttributeTargets.Class)]
    public class BepInPlugin : Attribute
    {
        public readonly string GUID, Name, Version;
        public BepInPlugin(string GUID, string Name, string Version) { this.GUID = GUID; this.Name = Name; this.Version = Version; }
    }

    [AttributeUsage(AttributeTargets.Class, AllowMultiple = true)]
    public class BepInDependency : Attribute
    {
        /// <summary>
        /// Only HardDependency exists in this enum, while BepInEx also defines SoftDependency. No
        /// minimum version is taken or checked here.
        /// </summary>
        [Flags] public enum DependencyFlags { HardDependency = 1 }
        public readonly string DependencyGUID;
        public readonly DependencyFlags Flags;
        public BepInDependency(string DependencyGUID, DependencyFlags Flags = DependencyFlags.HardDependency) { this.DependencyGUID = DependencyGUID; this.Flags = Flags; }
    }

    public class PluginInfo
    {
        public BepInPlugin Metadata;
        public string Location;
    }

    public abstract class BaseUnityPlugin : MonoBehaviour
    {
        public PluginInfo Info { get; }
        protected ManualLogSource Logger { get; }
        protected BaseUnityPlugin()
        {
            Info = Bootstrap.Chainloader.loading;
            Logger = new ManualLogSource(Info.Metadata.Name);
        }
    }
}

namespace BepInEx.Logging
{
    public class ManualLogSource
    {
        readonly string source;
        public ManualLogSource(string source) => this.source = source;
        public void LogInfo(object data) => Log("Info   ", data);
        public void LogError(object data) => Log("Error  ", data);
        /// <summary>
        /// Messages go straight to the console, whereas BepInEx's ManualLogSource raises a log
        /// event that its registered listeners write out.
        /// </summary>
        void Log(string level, object data) => Console.WriteLine($"[{level}:{source,10}] {data}");
    }
}

namespace BepInEx.Bootstrap
{
    public static class Chainloader
    {
        internal static PluginInfo loading;
        static readonly ManualLogSource log = new ManualLogSource("BepInEx");

        /// <summary>Loads every plugin in the folder's assemblies: a plugin whose hard dependency
        /// is missing is skipped, dependencies load first, each plugin is created on a
        /// GameObject, and one whose Awake throws counts as not loaded. Returns the loaded ones by GUID.</summary>
        public static Dictionary<string, PluginInfo> LoadPlugins(string folder)
        {
            var found = new List<(PluginInfo info, Type type, string[] needs)>();
            foreach (string file in Directory.GetFiles(folder, "*.dll").OrderBy(f => f))
            {
                Assembly assembly = Load(file);
                foreach (Type type in assembly.GetTypes().Where(t => typeof(BaseUnityPlugin).IsAssignableFrom(t) && !t.IsAbstract))
                {
                    var meta = type.GetCustomAttribute<BepInPlugin>();
                    if (meta == null) continue;
                    string[] needs = type.GetCustomAttributes<BepInDependency>()
                        .Where(d => d.Flags.HasFlag(BepInDependency.DependencyFlags.HardDependency)).Select(d => d.DependencyGUID).ToArray();
                    found.Add((new PluginInfo { Metadata = meta, Location = file }, type, needs));
                }
            }
            log.LogInfo($"{found.Count} plugins to load");
            var loaded = new Dictionary<string, PluginInfo>();
            var pending = found.ToList();
            while (pending.Count > 0)
            {
                var next = pending.FirstOrDefault(p => p.needs.All(loaded.ContainsKey));
                if (next.info == null)
                {
                    foreach (var p in pending)
                        log.LogError($"Could not load [{p.info.Metadata.Name} {p.info.Metadata.Version}] because it has missing dependencies: {string.Join(", ", p.needs.Where(n => !loaded.ContainsKey(n)))}");
                    break;
                }
                pending.Remove(next);
                log.LogInfo($"Loading [{next.info.Metadata.Name} {next.info.Metadata.Version}]");
                try
                {
                    loading = next.info;
                    // Each plugin gets its own GameObject here, whereas BepInEx adds every plugin
                    // as a component of one shared manager object.
                    new GameObject(next.info.Metadata.Name).AddComponent(next.type);
                    loaded[next.info.Metadata.GUID] = next.info;
                }
                catch (TargetInvocationException e)
                {
                    log.LogError($"Error loading [{next.info.Metadata.Name} {next.info.Metadata.Version}]: {e.InnerException.Message}");
                }
            }
            log.LogInfo($"{loaded.Count} plugins loaded");
            return loaded;
        }

        /// <summary>An assembly already in the process is used as it is, as the runtime would.</summary>
        static Assembly Load(string file) =>
            AppDomain.CurrentDomain.GetAssemblies().FirstOrDefault(a => a.GetName().Name == Path.GetFileNameWithoutExtension(file))
            ?? Assembly.LoadFrom(file);
    }
}
