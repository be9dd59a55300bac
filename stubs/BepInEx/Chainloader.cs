// Stand-in for BepInEx's Chainloader: what BepInEx does at game start. It scans BepInEx/plugins for
// assemblies, finds each BaseUnityPlugin type with [BepInPlugin], orders them so that a plug-in loads
// after the ones it depends on, and adds each to one kept GameObject, so that its Awake runs.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using UnityEngine;

namespace BepInEx.Bootstrap
{
    public static class Chainloader
    {
        public static Dictionary<string, PluginInfo> PluginInfos { get; } = new Dictionary<string, PluginInfo>();
        public static GameObject ManagerObject { get; private set; }

        public static void Initialize(string gameRoot)
        {
            Paths.SetRoot(gameRoot);
            Logging.Logger.LogFilePath = Path.Combine(Paths.BepInExRootPath, "LogOutput.log");
            File.WriteAllText(Logging.Logger.LogFilePath, "");
            PluginInfos.Clear();
        }

        public static void Start()
        {
            var found = new List<PluginInfo>();
            foreach (var path in Directory.GetFiles(Paths.PluginPath, "*.dll", SearchOption.AllDirectories).OrderBy(p => p, StringComparer.Ordinal))
            {
                Assembly assembly;
                try { assembly = Load(path); }
                catch (Exception e) { Debug.LogWarning($"Could not load {path}: {e.Message}"); continue; }
                foreach (var type in LoadableTypes(assembly))
                {
                    if (type.IsAbstract || !typeof(BaseUnityPlugin).IsAssignableFrom(type)) continue;
                    var metadata = (BepInPlugin)Attribute.GetCustomAttribute(type, typeof(BepInPlugin));
                    if (metadata == null) continue;
                    found.Add(new PluginInfo
                    {
                        Metadata = metadata,
                        Dependencies = (BepInDependency[])Attribute.GetCustomAttributes(type, typeof(BepInDependency)),
                        Location = path,
                        Type = type,
                    });
                }
            }

            // When two plug-ins share a GUID, this stub keeps the first one in ordinal path order
            // and says nothing. BepInEx instead keeps the highest version and logs a warning for
            // the skipped one.
            var byGuid = found.GroupBy(p => p.Metadata.GUID).ToDictionary(g => g.Key, g => g.First());
            var ordered = new List<PluginInfo>();
            var visiting = new HashSet<string>();
            void Visit(PluginInfo info)
            {
                if (ordered.Contains(info) || !visiting.Add(info.Metadata.GUID)) return;
                foreach (var dependency in info.Dependencies)
                    if (byGuid.TryGetValue(dependency.DependencyGUID, out var other)) Visit(other);
                ordered.Add(info);
            }
            foreach (var info in byGuid.Values) Visit(info);

            if (ManagerObject == null)
            {
                ManagerObject = new GameObject("BepInEx_Manager");
                UnityEngine.Object.DontDestroyOnLoad(ManagerObject);
            }
            foreach (var info in ordered)
            {
                // Only missing hard dependencies are checked, so a plug-in whose dependency failed
                // in AddComponent is still added. BepInEx also skips plug-ins that depend on one
                // that was not loaded.
                var missing = info.Dependencies.FirstOrDefault(d => (d.Flags & BepInDependency.DependencyFlags.HardDependency) != 0 && !byGuid.ContainsKey(d.DependencyGUID));
                if (missing != null)
                {
                    Debug.LogError($"Could not load [{info}] because it has a missing dependency: {missing.DependencyGUID}");
                    continue;
                }
                PluginInfos[info.Metadata.GUID] = info;
                try
                {
                    info.Instance = (BaseUnityPlugin)ManagerObject.AddComponent(info.Type);
                }
                catch (Exception e)
                {
                    PluginInfos.Remove(info.Metadata.GUID);
                    Debug.LogError($"Error loading [{info}]: {e}");
                }
            }
        }

        // An assembly whose name the running program already resolves (the host or a test built with it)
        // is that one; any other is loaded from the plugins folder.
        private static Assembly Load(string path)
        {
            var name = AssemblyName.GetAssemblyName(path);
            try { return Assembly.Load(name); }
            catch (FileNotFoundException) { return Assembly.LoadFrom(path); }
        }

        private static IEnumerable<Type> LoadableTypes(Assembly assembly)
        {
            try { return assembly.GetTypes(); }
            catch (ReflectionTypeLoadException e) { return e.Types.Where(t => t != null); }
        }
    }
}
