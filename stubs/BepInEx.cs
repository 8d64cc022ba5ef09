/*
 * Stand-in for BepInEx 6 (IL2CPP build): plug-in attributes, paths, the .cfg config file, console
 * logging and the IL2CPP chainloader that finds BasePlugin classes in BepInEx/plugins/**.dll and
 * calls Load() (and Unload() at the end of the run).
 * Log lines look like BepInEx's console: "[Info   :    Armory] text"; Debug lines are hidden.
 */
using System.Reflection;
using System.Text;
using BepInEx.Configuration;
using BepInEx.Logging;
using BepInEx.Unity.IL2CPP;

namespace BepInEx
{
    /// <summary>
    /// Marks a plug-in class: its unique id, display name and version. Named without the Attribute
    /// suffix as in BepInEx (the mod writes BepInDependency.DependencyFlags).
    /// </summary>
    [AttributeUsage(AttributeTargets.Class, AllowMultiple = false)]
    public class BepInPlugin : Attribute
    {
        public BepInPlugin(string GUID, string Name, string Version)
        {
            this.GUID = GUID;
            this.Name = Name;
            this.Version = Version;
        }

        public string GUID { get; }
        public string Name { get; }
        public string Version { get; }
    }

    /// <summary>
    /// Another plug-in that may (soft) be loaded before this one; the stand-in loads its one other
    /// plug-in, VampireCommandFramework, first.
    /// </summary>
    [AttributeUsage(AttributeTargets.Class, AllowMultiple = true)]
    public class BepInDependency : Attribute
    {
        public enum DependencyFlags
        {
            SoftDependency = 2,
        }

        public BepInDependency(string DependencyGUID, DependencyFlags Flags)
        {
        }
    }

    /// <summary>BepInEx's folders; set by the chainloader.</summary>
    public static class Paths
    {
        /// <summary>BepInEx/plugins.</summary>
        public static string PluginPath { get; internal set; }
        /// <summary>BepInEx/config.</summary>
        public static string ConfigPath { get; internal set; }
    }

    /// <summary>A plug-in found by the chainloader.</summary>
    public class PluginInfo
    {
        public BepInPlugin Metadata { get; internal set; }
        /// <summary>The created plug-in, null until it is loaded.</summary>
        public BasePlugin Instance { get; internal set; }

        internal Type Type { get; set; }

        public override string ToString() => $"{Metadata.Name} {Metadata.Version}";
    }
}

namespace BepInEx.Configuration
{
    /// <summary>One plug-in's settings file (BepInEx/config/&lt;guid&gt;.cfg).</summary>
    public class ConfigFile
    {
        private readonly string _path;
        private readonly BepInPlugin _owner;
        private readonly List<IConfigSetting> _entries = new();
        // Values read from the file and not bound yet: kept, and written back on save.
        private readonly Dictionary<(string Section, string Key), string> _orphans = new();

        internal ConfigFile(string path, BepInPlugin owner)
        {
            _path = path;
            _owner = owner;
            if (File.Exists(path)) Read();
        }

        /// <summary>
        /// The setting's entry: its value is the file's when the file has one, else the default.
        /// The file is written again afterwards.
        /// </summary>
        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, string description = null)
        {
            var entry = new ConfigEntry<T>(section, key, defaultValue, description);
            if (_orphans.Remove((section, key), out string text))
            {
                try
                {
                    entry.SetQuiet((T)(object)bool.Parse(text));
                }
                catch (Exception ex)
                {
                    ConfigText.Log.LogWarning($"Config value of setting \"{section}.{key}\" could not be parsed and will be ignored. Reason: {ex.Message}; Value: {text}");
                }
            }
            _entries.Add(entry);
            Save();
            return entry;
        }

        private void Read()
        {
            string section = "";
            foreach (string raw in File.ReadAllLines(_path))
            {
                string line = raw.Trim();
                if (line.Length == 0 || line.StartsWith('#')) continue;
                if (line.StartsWith('[') && line.EndsWith(']'))
                {
                    section = line[1..^1].Trim();
                    continue;
                }
                int equals = line.IndexOf('=');
                if (equals < 0) continue;
                _orphans[(section, line[..equals].Trim())] = line[(equals + 1)..].Trim();
            }
        }

        /// <summary>Writes every setting, sections and keys in alphabetical order.</summary>
        internal void Save()
        {
            var text = new StringBuilder();
            text.Append("## Settings file was created by plugin ").Append(_owner?.Name).Append(" v").Append(_owner?.Version).AppendLine();
            text.Append("## Plugin GUID: ").Append(_owner?.GUID).AppendLine();
            var lines = _entries.Select(e => (e.Section, e.Key, Entry: e, Text: e.Text))
                .Concat(_orphans.Select(o => (o.Key.Section, o.Key.Key, Entry: (IConfigSetting)null, Text: o.Value)))
                .OrderBy(l => l.Section, StringComparer.Ordinal).ThenBy(l => l.Key, StringComparer.Ordinal);
            string section = null;
            foreach (var line in lines)
            {
                if (line.Section != section)
                {
                    section = line.Section;
                    text.AppendLine().Append('[').Append(section).Append(']').AppendLine();
                }
                text.AppendLine();
                if (line.Entry != null)
                {
                    if (!string.IsNullOrEmpty(line.Entry.Description))
                        foreach (string part in line.Entry.Description.Split('\n'))
                            text.Append("## ").Append(part.TrimEnd('\r')).AppendLine();
                    text.Append("# Setting type: ").Append(line.Entry.ValueType.Name).AppendLine();
                    text.Append("# Default value: ").Append(line.Entry.DefaultText).AppendLine();
                }
                text.Append(line.Key).Append(" = ").Append(line.Text).AppendLine();
            }
            Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(_path)));
            File.WriteAllText(_path, text.ToString());
        }
    }

    /// <summary>What the file writer needs from an entry of any value type.</summary>
    internal interface IConfigSetting
    {
        string Section { get; }
        string Key { get; }
        string Description { get; }
        Type ValueType { get; }
        string DefaultText { get; }
        string Text { get; }
    }

    /// <summary>One bound setting.</summary>
    public sealed class ConfigEntry<T> : IConfigSetting
    {
        private readonly string _section;
        private readonly string _key;
        private readonly T _default;
        private readonly string _description;
        private T _value;

        internal ConfigEntry(string section, string key, T defaultValue, string description)
        {
            _section = section;
            _key = key;
            _default = _value = defaultValue;
            _description = description;
        }

        public T Value => _value;

        string IConfigSetting.Section => _section;
        string IConfigSetting.Key => _key;
        string IConfigSetting.Description => _description;
        Type IConfigSetting.ValueType => typeof(T);
        string IConfigSetting.DefaultText => ConfigText.Format(_default);
        string IConfigSetting.Text => ConfigText.Format(_value);

        internal void SetQuiet(T value) => _value = value;
    }

    /// <summary>Setting values as text; the mod's settings are all bool.</summary>
    internal static class ConfigText
    {
        internal static readonly ManualLogSource Log = new("BepInEx");

        internal static string Format(object value) => (bool)value ? "true" : "false";
    }
}

namespace BepInEx.Logging
{
    /// <summary>A named log source; lines go to the console as BepInEx prints them.</summary>
    public class ManualLogSource
    {
        private static readonly object Gate = new();

        private readonly string _source;

        public ManualLogSource(string sourceName) => _source = sourceName;

        public void LogError(object data) => Write("Error", data);
        public void LogWarning(object data) => Write("Warning", data);
        public void LogMessage(object data) => Write("Message", data);
        public void LogInfo(object data) => Write("Info", data);

        /// <summary>Debug lines are hidden, as in BepInEx's default console settings.</summary>
        public void LogDebug(object data) { }

        private void Write(string level, object data)
        {
            string line = $"[{level,-7}:{_source,10}] {data}";
            lock (Gate)
            {
                Console.Out.WriteLine(line);
                Console.Out.Flush();
            }
        }
    }
}

namespace BepInEx.Core.Logging.Interpolation
{
    /// <summary>BepInEx's interpolated LogDebug text. Kept for the namespace the mod imports.</summary>
    public ref struct BepInExDebugLogInterpolatedStringHandler
    {
    }
}

namespace BepInEx.Unity.IL2CPP
{
    /// <summary>Base of an IL2CPP plug-in: the chainloader creates it and calls Load().</summary>
    public abstract class BasePlugin
    {
        protected BasePlugin()
        {
            var metadata = GetType().GetCustomAttribute<BepInPlugin>();
            Log = new ManualLogSource(metadata?.Name ?? GetType().Name);
            Config = new ConfigFile(Path.Combine(Paths.ConfigPath ?? "", (metadata?.GUID ?? GetType().FullName) + ".cfg"), metadata);
        }

        /// <summary>Log source named after the plug-in.</summary>
        public ManualLogSource Log { get; }
        /// <summary>BepInEx/config/&lt;guid&gt;.cfg.</summary>
        public ConfigFile Config { get; }

        public abstract void Load();

        /// <summary>Called at shutdown; true when the plug-in could unload itself.</summary>
        public virtual bool Unload() => false;

        /// <summary>Adds a behaviour on a new object that survives scene loads.</summary>
        public T AddComponent<T>() where T : UnityEngine.MonoBehaviour, new()
        {
            var gameObject = new UnityEngine.GameObject(typeof(T).Name);
            UnityEngine.Object.DontDestroyOnLoad(gameObject);
            return gameObject.AddComponent<T>();
        }
    }

    /// <summary>Finds, orders, loads and unloads the plug-ins.</summary>
    public class IL2CPPChainloader
    {
        private readonly ManualLogSource _log = new("BepInEx");
        private readonly List<PluginInfo> _loaded = new();

        private IL2CPPChainloader()
        {
        }

        public static IL2CPPChainloader Instance { get; } = new();

        /// <summary>Loaded plug-ins by GUID.</summary>
        public Dictionary<string, PluginInfo> Plugins { get; } = new();

        /// <summary>Sets <see cref="Paths"/> from &lt;gameRoot&gt;/BepInEx and makes the plugins folder.</summary>
        internal void Initialize(string gameRoot)
        {
            string bepInEx = Path.Combine(Path.GetFullPath(gameRoot), "BepInEx");
            Paths.PluginPath = Path.Combine(bepInEx, "plugins");
            Paths.ConfigPath = Path.Combine(bepInEx, "config");
            Directory.CreateDirectory(Paths.PluginPath);
        }

        /// <summary>The stand-in VampireCommandFramework first, then every plug-in class in BepInEx/plugins/**/*.dll.</summary>
        internal void LoadPlugins()
        {
            var order = new List<PluginInfo> { Describe(typeof(VampireCommandFramework.VcfPlugin)) };
            foreach (string path in Directory.EnumerateFiles(Paths.PluginPath, "*.dll", SearchOption.AllDirectories).Order(StringComparer.Ordinal))
                order.AddRange(Assembly.LoadFrom(path).GetTypes()
                    .Where(t => t.IsClass && !t.IsAbstract && t.IsSubclassOf(typeof(BasePlugin)) && t.GetCustomAttribute<BepInPlugin>() != null)
                    .Select(Describe));

            _log.LogInfo($"{order.Count} plugin{(order.Count == 1 ? "" : "s")} to load");
            foreach (var info in order)
            {
                _log.LogInfo($"Loading [{info}]");
                try
                {
                    Plugins[info.Metadata.GUID] = info;
                    info.Instance = (BasePlugin)Activator.CreateInstance(info.Type);
                    info.Instance.Load();
                    _loaded.Add(info);
                }
                catch (Exception ex)
                {
                    Plugins.Remove(info.Metadata.GUID);
                    info.Instance = null;
                    var error = ex is TargetInvocationException { InnerException: not null } ? ex.InnerException : ex;
                    _log.LogError($"Error loading [{info}]: {error}");
                }
            }
            _log.LogMessage("Chainloader startup complete");
        }

        /// <summary>Unload() on every loaded plug-in, last loaded first.</summary>
        internal void UnloadPlugins()
        {
            for (int i = _loaded.Count - 1; i >= 0; i--)
            {
                var info = _loaded[i];
                try
                {
                    info.Instance.Unload();
                }
                catch (Exception ex)
                {
                    _log.LogError($"Error unloading [{info}]: {ex}");
                }
            }
            _loaded.Clear();
        }

        private static PluginInfo Describe(Type type) => new()
        {
            Metadata = type.GetCustomAttribute<BepInPlugin>(),
            Type = type,
        };
    }
}
