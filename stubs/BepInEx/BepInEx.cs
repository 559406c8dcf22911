// Stand-in for the BepInEx loader: BaseUnityPlugin with its Logger and Config, the two plug-in
// attributes, in-memory config entries, log sources that print each line like the loader's
// console, and the Chainloader that loads a plug-in by adding its component to a manager object.
using System;
using System.Collections.Generic;
using System.Reflection;
using BepInEx.Configuration;
using BepInEx.Logging;
using UnityEngine;

namespace BepInEx
{
    [AttributeUsage(AttributeTargets.Class)]
    public class BepInPlugin : Attribute
    {
        public string GUID { get; }
        public string Name { get; }
        /// <summary>
        /// BepInEx parses this into a System.Version; in this stub it stays the string that was
        /// passed in.
        /// </summary>
        public string Version { get; }
        public BepInPlugin(string guid, string name, string version) { GUID = guid; Name = name; Version = version; }
    }

    [AttributeUsage(AttributeTargets.Class, AllowMultiple = true)]
    public class BepInDependency : Attribute
    {
        public string DependencyGUID { get; }
        public BepInDependency(string guid) { DependencyGUID = guid; }
    }

    public abstract class BaseUnityPlugin : MonoBehaviour
    {
        protected BaseUnityPlugin()
        {
            var info = GetType().GetCustomAttribute<BepInPlugin>();
            // A plug-in type without BepInPlugin gets a log source named after the type here,
            // where BepInEx throws instead; Config lives only in memory, with no .cfg file behind
            // it.
            Logger = new ManualLogSource(info != null ? info.Name : GetType().Name);
            Config = new ConfigFile();
        }
        public ManualLogSource Logger { get; }
        public ConfigFile Config { get; }
    }
}

namespace BepInEx.Bootstrap
{
    public static class Chainloader
    {
        public static GameObject ManagerObject { get; private set; }
        public static readonly List<BaseUnityPlugin> Plugins = new List<BaseUnityPlugin>();

        /// <summary>Loads the named assemblies in order and starts each plug-in class found in them.</summary>
        public static void Load(params string[] assemblyNames)
        {
            if (ManagerObject == null)
            {
                ManagerObject = new GameObject("BepInEx_Manager");
                UnityEngine.Object.DontDestroyOnLoad(ManagerObject);
            }
            // Plug-ins start in the order their types come back, not sorted or filtered by
            // BepInDependency as the BepInEx chainloader does.
            foreach (string n in assemblyNames)
                foreach (Type t in Assembly.Load(n).GetTypes())
                    if (typeof(BaseUnityPlugin).IsAssignableFrom(t) && t.GetCustomAttribute<BepInPlugin>() != null)
                        Plugins.Add((BaseUnityPlugin)ManagerObject.AddComponent(t));
        }
    }
}

namespace BepInEx.Configuration
{
    public class ConfigEntry<T>
    {
        public string Section { get; }
        public string Key { get; }
        public string Description { get; }
        public T Value { get; set; }
        internal ConfigEntry(string section, string key, T value, string description) { Section = section; Key = key; Value = value; Description = description; }
    }

    public class ConfigFile
    {
        readonly Dictionary<string, object> m_entries = new Dictionary<string, object>();
        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, string description)
        {
            string k = section + "." + key;
            if (!m_entries.TryGetValue(k, out object e)) m_entries[k] = e = new ConfigEntry<T>(section, key, defaultValue, description);
            return (ConfigEntry<T>)e;
        }
    }
}

namespace BepInEx.Logging
{
    public class ManualLogSource
    {
        public string SourceName { get; }
        public ManualLogSource(string name) { SourceName = name; }
        void Log(string level, object data)
        {
            string line = "[" + level.PadRight(7) + ":" + SourceName + "] " + data;
            Logger.Lines.Add(line);
            Console.WriteLine(line);
        }
        public void LogInfo(object data) => Log("Info", data);
        public void LogWarning(object data) => Log("Warning", data);
        public void LogError(object data) => Log("Error", data);
    }

    /// <summary>Every line any log source wrote, as the loader's console shows them.</summary>
    public static class Logger
    {
        public static readonly List<string> Lines = new List<string>();
    }
}
