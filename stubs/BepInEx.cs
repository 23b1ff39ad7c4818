// Stand-in for BepInEx 6 (IL2CPP): the plug-in attribute, BasePlugin, its log and its config, read
// only, from BepInEx/config/<GUID>.cfg under the working directory.
using System.Globalization;
using System.Reflection;
using BepInEx.Configuration;
using BepInEx.Logging;

namespace BepInEx
{
    public sealed class BepInPlugin : Attribute
    {
        public BepInPlugin(string GUID, string Name, string Version) => (this.GUID, this.Name) = (GUID, Name);
        public string GUID { get; }
        public string Name { get; }
    }
}

namespace BepInEx.Unity.IL2CPP
{
    public abstract class BasePlugin
    {
        protected BasePlugin()
        {
            var info = GetType().GetCustomAttribute<BepInPlugin>()!;
            Log = new ManualLogSource(info.Name);
            Config = new ConfigFile(Path.Combine("BepInEx", "config", info.GUID + ".cfg"));
        }

        public ManualLogSource Log { get; }
        public ConfigFile Config { get; }
        public abstract void Load();
        /// <summary>
        /// This stub adds T to a new object on each call and registers nothing; BepInEx's registers
        /// T in Il2Cpp and adds it to one shared object.
        /// </summary>
        public T AddComponent<T>() where T : UnityEngine.Component => new UnityEngine.GameObject(typeof(T).Name).AddComponent<T>();
    }
}

namespace BepInEx.Configuration
{
    public sealed class ConfigFile
    {
        // "Toggle = F7" under "[Hotkeys]" is kept as Hotkeys.Toggle.
        private readonly Dictionary<string, string> values = new();

        public ConfigFile(string path)
        {
            var section = string.Empty;
            foreach (var line in File.Exists(path) ? File.ReadAllLines(path).Select(line => line.Trim()) : Array.Empty<string>())
                if (line.StartsWith('[') && line.EndsWith(']')) section = line[1..^1].Trim();
                else if (!line.StartsWith('#') && line.IndexOf('=') is > 0 and var at)
                    values[section + "." + line[..at].Trim()] = line[(at + 1)..].Trim();
        }

        /// <summary>
        /// Here Bind only reads; BepInEx's also writes the entry and its description to the file.
        /// </summary>
        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, string description) =>
            new() { Value = !values.TryGetValue(section + "." + key, out var text) ? defaultValue
                : (T)(typeof(T).IsEnum ? Enum.Parse(typeof(T), text) : Convert.ChangeType(text, typeof(T), CultureInfo.InvariantCulture)) };
    }

    public sealed class ConfigEntry<T>
    {
        public T Value { get; set; } = default!;
    }
}

namespace BepInEx.Logging
{
    public sealed class ManualLogSource
    {
        private readonly string source;
        public ManualLogSource(string source) => this.source = source;
        public void LogInfo(object data) => Console.WriteLine($"[Info:{source}] {data}");
        public void LogWarning(object data) => Console.WriteLine($"[Warning:{source}] {data}");
        public void LogError(object data) => Console.WriteLine($"[Error:{source}] {data}");
    }
}
