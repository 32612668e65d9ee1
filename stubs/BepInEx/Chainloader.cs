// Stand-in for BepInEx.Bootstrap's Chainloader (BepInEx can't be had here): finds the [BepInPlugin] classes in
// the plugin assembly and adds each to the manager GameObject, which outlives every world.
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using UnityEngine;

namespace BepInEx.Bootstrap
{
    public static class Chainloader
    {
        private static readonly HashSet<Assembly> Loaded = new HashSet<Assembly>();

        public static Dictionary<string, PluginInfo> PluginInfos { get; } = new Dictionary<string, PluginInfo>();
        public static GameObject ManagerObject { get; private set; }

        /// <summary>Stand-in only: loads the plugins of an assembly, once.</summary>
        public static void Load(Assembly assembly)
        {
            if (!Loaded.Add(assembly)) return;
            if (ManagerObject == null)
            {
                ManagerObject = new GameObject("BepInEx_Manager");
                Object.DontDestroyOnLoad(ManagerObject);
            }
            foreach (var type in assembly.GetTypes().Where(t => typeof(BaseUnityPlugin).IsAssignableFrom(t) && !t.IsAbstract))
            {
                var metadata = type.GetCustomAttribute<BepInPlugin>();
                if (metadata == null || PluginInfos.ContainsKey(metadata.GUID)) continue;
                var info = new PluginInfo { Metadata = metadata };
                PluginInfos[metadata.GUID] = info;
                info.Instance = (BaseUnityPlugin)ManagerObject.AddComponent(type);
            }
        }
    }
}
