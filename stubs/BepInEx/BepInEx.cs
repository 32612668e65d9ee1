// Stand-in for BepInEx's plugin base, plugin attribute, plugin info and paths (BepInEx can't be had here).
using System;
using System.IO;
using BepInEx.Bootstrap;
using BepInEx.Logging;
using UnityEngine;

namespace BepInEx
{
    [AttributeUsage(AttributeTargets.Class)]
    public class BepInPlugin : Attribute
    {
        public string GUID { get; }
        public string Name { get; }
        public Version Version { get; }

        public BepInPlugin(string GUID, string Name, string Version)
        {
            this.GUID = GUID;
            this.Name = Name;
            this.Version = System.Version.TryParse(Version, out var v) ? v : null;
        }
    }

    /// <summary>
    /// This stub's PluginInfo holds only the metadata and the instance, while BepInEx's also
    /// carries the location, dependencies and more.
    /// </summary>
    public class PluginInfo
    {
        public BepInPlugin Metadata { get; internal set; }
        public BaseUnityPlugin Instance { get; internal set; }
    }

    public abstract class BaseUnityPlugin : MonoBehaviour
    {
        protected ManualLogSource Logger { get; }
        public PluginInfo Info { get; }

        protected BaseUnityPlugin()
        {
            var metadata = (BepInPlugin)Attribute.GetCustomAttribute(GetType(), typeof(BepInPlugin));
            if (metadata != null && Chainloader.PluginInfos.TryGetValue(metadata.GUID, out var info)) Info = info;
            else Info = new PluginInfo { Metadata = metadata, Instance = this };
            Logger = Logging.Logger.CreateLogSource(metadata?.Name ?? GetType().Name);
        }
    }

    /// <summary>
    /// Unlike BepInEx, which builds this path from its own root and gives it no public setter, this
    /// stub starts from the working directory and lets the host set it.
    /// </summary>
    public static class Paths
    {
        /// <summary>BepInEx/config; the host sets it (--config).</summary>
        public static string ConfigPath { get; set; } = Path.Combine(Directory.GetCurrentDirectory(), "BepInEx", "config");
    }
}
