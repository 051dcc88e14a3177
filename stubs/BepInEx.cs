// Stand-in for the BepInEx mod loader's API that the plug-in uses: plugin base class, configuration,
// logging, the plugin registry and paths. Not BepInEx itself; written from the plug-in's call sites.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text;
using BepInEx.Configuration;
using BepInEx.Logging;
using UnityEngine;

namespace BepInEx
{
    public abstract class BaseUnityPlugin : MonoBehaviour
    {
        private ConfigFile config;
        private ManualLogSource logger;

        private BepInPlugin Metadata => GetType().GetCustomAttribute<BepInPlugin>()
            ?? throw new InvalidOperationException($"{GetType().Name} has no [BepInPlugin] attribute.");

        public ConfigFile Config => config ??= new ConfigFile(
            Path.Combine(Paths.ConfigPath ?? throw new InvalidOperationException("Paths.ConfigPath is not set."),
                Metadata.GUID + ".cfg"), true);

        protected ManualLogSource Logger => logger ??= Logging.Logger.CreateLogSource(Metadata.Name);
    }

    [AttributeUsage(AttributeTargets.Class)]
    public sealed class BepInPlugin : Attribute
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

    [AttributeUsage(AttributeTargets.Class, AllowMultiple = true)]
    public sealed class BepInDependency : Attribute
    {
        public BepInDependency(string guid) => DependencyGUID = guid;

        public string DependencyGUID { get; }
    }

    /// <summary>Set by the host before plug-ins run.</summary>
    public static class Paths
    {
        public static string ConfigPath { get; set; }
        public static string CachePath { get; set; }
    }

    public class PluginInfo
    {
        public BepInPlugin Metadata { get; set; }
        public string Location { get; set; }
    }
}

namespace BepInEx.Bootstrap
{
    public static class Chainloader
    {
        /// <summary>Loaded plug-ins keyed by GUID; filled in by the host.</summary>
        public static Dictionary<string, PluginInfo> PluginInfos { get; } = new();
    }
}

namespace BepInEx.Configuration
{
    public sealed class ConfigDefinition
    {
        public ConfigDefinition(string section, string key)
        {
            Section = section;
            Key = key;
        }

        public string Section { get; }
        public string Key { get; }

        public override string ToString() => $"{Section}.{Key}";
    }

    public class ConfigDescription
    {
        public ConfigDescription(string description, AcceptableValueBase? acceptableValues = null)
        {
            Description = description ?? "";
            AcceptableValues = acceptableValues;
        }

        public string Description { get; }
        public AcceptableValueBase? AcceptableValues { get; }
    }

    public abstract class AcceptableValueBase
    {
        protected AcceptableValueBase(Type valueType) => ValueType = valueType;

        public Type ValueType { get; }

        public abstract object Clamp(object value);
    }

    public class AcceptableValueRange<T> : AcceptableValueBase where T : IComparable
    {
        public AcceptableValueRange(T minValue, T maxValue) : base(typeof(T))
        {
            if (minValue.CompareTo(maxValue) > 0)
                throw new ArgumentException($"Minimum {minValue} is above maximum {maxValue}.");
            MinValue = minValue;
            MaxValue = maxValue;
        }

        public T MinValue { get; }
        public T MaxValue { get; }

        public override object Clamp(object value)
        {
            var v = (T) value;
            return v.CompareTo(MinValue) < 0 ? MinValue : v.CompareTo(MaxValue) > 0 ? MaxValue : v;
        }

        public override string ToString() => $"{MinValue} to {MaxValue}";
    }

    public abstract class ConfigEntryBase
    {
        protected ConfigEntryBase(ConfigFile file, ConfigDefinition definition, ConfigDescription description)
        {
            ConfigFile = file;
            Definition = definition;
            Description = description;
        }

        public ConfigFile ConfigFile { get; }
        public ConfigDefinition Definition { get; }
        public ConfigDescription Description { get; }
        public abstract Type SettingType { get; }
        public abstract object BoxedValue { get; set; }

        public event EventHandler SettingChanged;

        public string GetSerializedValue() => ValueText.Write(BoxedValue, SettingType);

        /// <summary>Parses <paramref name="text"/> and assigns it like the Value setter would.
        /// Throws FormatException when the text is not a valid value.</summary>
        public void SetSerializedValue(string text) => BoxedValue = ValueText.Read(text, SettingType);

        protected void OnSettingChanged()
        {
            SettingChanged?.Invoke(this, EventArgs.Empty);
            ConfigFile.Save();
        }
    }

    public sealed class ConfigEntry<T> : ConfigEntryBase
    {
        private T value;

        internal ConfigEntry(ConfigFile file, ConfigDefinition definition, T defaultValue, ConfigDescription description)
            : base(file, definition, description)
        {
            var range = description.AcceptableValues;
            if (range != null && range.ValueType != typeof(T))
                throw new ArgumentException($"{definition}: acceptable values of type {range.ValueType.Name} on a {typeof(T).Name} setting.");
            DefaultValue = defaultValue;
            value = Clamp(defaultValue);
        }

        public T DefaultValue { get; }
        public override Type SettingType => typeof(T);

        public T Value
        {
            get => value;
            set
            {
                value = Clamp(value);
                if (EqualityComparer<T>.Default.Equals(this.value, value)) return;
                this.value = value;
                OnSettingChanged();
            }
        }

        public override object BoxedValue
        {
            get => Value;
            set => Value = (T) value;
        }

        /// <summary>Loads a value read from the file: clamped, no event, no save.</summary>
        internal void Load(T loaded) => value = Clamp(loaded);

        private T Clamp(T v) => Description.AcceptableValues is { } range ? (T) range.Clamp(v) : v;
    }

    /// <summary>Text form of setting values, shared by the file and SetSerializedValue.</summary>
    internal static class ValueText
    {
        private static readonly CultureInfo Inv = CultureInfo.InvariantCulture;

        public static bool Supports(Type type) =>
            type.IsEnum || type == typeof(string) || type == typeof(bool) || type == typeof(KeyboardShortcut)
            || typeof(IConvertible).IsAssignableFrom(type);

        public static string Write(object value, Type type) => value switch
        {
            null => "",
            bool b => b ? "true" : "false",
            IFormattable f when !type.IsEnum => f.ToString(null, Inv),
            _ => value.ToString(),
        };

        public static object Read(string text, Type type)
        {
            text = (text ?? "").Trim();
            try
            {
                if (type == typeof(string)) return text;
                if (type.IsEnum) return Enum.Parse(type, text, true);
                if (type == typeof(KeyboardShortcut)) return KeyboardShortcut.Parse(text);
                if (type == typeof(bool)) return bool.Parse(text);
                return Convert.ChangeType(text, type, Inv);
            }
            catch (Exception e) when (e is ArgumentException or FormatException or OverflowException or InvalidCastException)
            {
                throw new FormatException($"'{text}' is not a valid {type.Name}.", e);
            }
        }
    }

    /// <summary>
    /// Settings kept in a text file of [Section] headers and "Key = value" lines ('#' starts a comment).
    /// Read once on construction; rewritten whenever a value changes.
    /// </summary>
    public class ConfigFile
    {
        private readonly object sync = new();
        private readonly Dictionary<(string, string), ConfigEntryBase> entries = new(SectionKeyComparer.Instance);
        // Values from the file whose setting has not been bound yet; written back untouched.
        private readonly Dictionary<(string, string), string> unbound = new(SectionKeyComparer.Instance);
        // Settings in first-seen order, so the file keeps a stable layout.
        private readonly List<(string Section, string Key)> order = new();

        public ConfigFile(string path, bool saveOnInit)
        {
            ConfigFilePath = Path.GetFullPath(path);
            if (File.Exists(ConfigFilePath)) Read();
            else if (saveOnInit) Save();
        }

        public string ConfigFilePath { get; }

        public IReadOnlyList<ConfigEntryBase> Entries
        {
            get { lock (sync) return order.Where(entries.ContainsKey).Select(k => entries[k]).ToList(); }
        }

        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, string? description = null) =>
            Bind(section, key, defaultValue, new ConfigDescription(description ?? ""));

        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, ConfigDescription configDescription)
        {
            if (!ValueText.Supports(typeof(T)))
                throw new NotSupportedException($"Settings of type {typeof(T).Name} are not supported.");
            lock (sync)
            {
                var id = (section, key);
                if (entries.TryGetValue(id, out var existing))
                    return existing as ConfigEntry<T> ?? throw new InvalidOperationException(
                        $"{section}.{key} is already bound as {existing.SettingType.Name}, not {typeof(T).Name}.");

                var entry = new ConfigEntry<T>(this, new ConfigDefinition(section, key), defaultValue,
                    configDescription ?? new ConfigDescription(""));
                if (unbound.Remove(id, out var text))
                {
                    try { entry.Load((T) ValueText.Read(text, typeof(T))); }
                    catch (FormatException e)
                    {
                        Logging.Logger.CreateLogSource("Config").LogWarning($"{ConfigFilePath}: {section}.{key}: {e.Message} Using the default.");
                    }
                }
                else order.Add(id);
                entries[id] = entry;
                Save();
                return entry;
            }
        }

        public bool TryGetEntry(string section, string key, out ConfigEntryBase entry)
        {
            lock (sync) return entries.TryGetValue((section, key), out entry);
        }

        public ConfigEntryBase this[string section, string key] =>
            TryGetEntry(section, key, out var entry) ? entry : throw new KeyNotFoundException($"No setting {section}.{key}.");

        public void Save()
        {
            lock (sync)
            {
                var text = new StringBuilder();
                foreach (var group in order.GroupBy(id => id.Section, StringComparer.OrdinalIgnoreCase))
                {
                    if (text.Length > 0) text.AppendLine();
                    text.Append('[').Append(group.Key).AppendLine("]");
                    foreach (var id in group)
                    {
                        if (entries.TryGetValue(id, out var entry))
                        {
                            text.AppendLine();
                            foreach (var line in entry.Description.Description.Split('\n'))
                                if (line.Trim().Length > 0) text.Append("# ").AppendLine(line.TrimEnd());
                            if (entry.Description.AcceptableValues is { } range)
                                text.Append("# Range: ").AppendLine(range.ToString());
                            text.Append(id.Key).Append(" = ").AppendLine(entry.GetSerializedValue());
                        }
                        else text.Append(id.Key).Append(" = ").AppendLine(unbound[id]);
                    }
                }
                Directory.CreateDirectory(Path.GetDirectoryName(ConfigFilePath));
                File.WriteAllText(ConfigFilePath, text.ToString());
            }
        }

        private void Read()
        {
            string section = "";
            foreach (var raw in File.ReadAllLines(ConfigFilePath))
            {
                var line = raw.Trim();
                if (line.Length == 0 || line.StartsWith('#')) continue;
                if (line.StartsWith('[') && line.EndsWith(']'))
                {
                    section = line[1..^1].Trim();
                    continue;
                }
                int eq = line.IndexOf('=');
                if (eq <= 0) continue;
                var id = (section, line[..eq].Trim());
                if (!unbound.ContainsKey(id)) order.Add(id);
                unbound[id] = line[(eq + 1)..].Trim();
            }
        }

        private sealed class SectionKeyComparer : IEqualityComparer<(string, string)>
        {
            public static readonly SectionKeyComparer Instance = new();
            private static readonly StringComparer Names = StringComparer.OrdinalIgnoreCase;

            public bool Equals((string, string) a, (string, string) b) =>
                Names.Equals(a.Item1, b.Item1) && Names.Equals(a.Item2, b.Item2);

            public int GetHashCode((string, string) id) =>
                HashCode.Combine(Names.GetHashCode(id.Item1 ?? ""), Names.GetHashCode(id.Item2 ?? ""));
        }
    }

    public readonly struct KeyboardShortcut : IEquatable<KeyboardShortcut>
    {
        public static readonly KeyboardShortcut Empty = default;

        private readonly KeyCode[] modifiers;

        public KeyboardShortcut(KeyCode mainKey, params KeyCode[] modifiers)
        {
            MainKey = mainKey;
            // Order and repeats don't change what a shortcut means, so they are normalised away.
            this.modifiers = (modifiers ?? Array.Empty<KeyCode>())
                .Where(k => k != mainKey && !k.Equals(default(KeyCode))).Distinct().OrderBy(k => k).ToArray();
        }

        public KeyCode MainKey { get; }
        public IReadOnlyList<KeyCode> Modifiers => modifiers ?? Array.Empty<KeyCode>();

        /// <summary>True on the frame the main key goes down while every modifier is held.</summary>
        public bool IsDown() =>
            !MainKey.Equals(default(KeyCode)) && Input.GetKeyDown(MainKey) && Modifiers.All(Input.GetKey);

        /// <summary>"Main + Modifier + ..."; blank means <see cref="Empty"/>.</summary>
        public static KeyboardShortcut Parse(string text)
        {
            var keys = (text ?? "").Split('+').Select(k => k.Trim()).Where(k => k.Length > 0)
                .Select(k => (KeyCode) Enum.Parse(typeof(KeyCode), k, true)).ToArray();
            return keys.Length == 0 ? Empty : new KeyboardShortcut(keys[0], keys.Skip(1).ToArray());
        }

        public override string ToString() => string.Join(" + ", new[] { MainKey }.Concat(Modifiers));

        public bool Equals(KeyboardShortcut other) => MainKey.Equals(other.MainKey) && Modifiers.SequenceEqual(other.Modifiers);
        public override bool Equals(object obj) => obj is KeyboardShortcut other && Equals(other);
        public override int GetHashCode() => Modifiers.Aggregate(MainKey.GetHashCode(), (h, k) => h * 31 + k.GetHashCode());
        public static bool operator ==(KeyboardShortcut a, KeyboardShortcut b) => a.Equals(b);
        public static bool operator !=(KeyboardShortcut a, KeyboardShortcut b) => !a.Equals(b);
    }
}

namespace BepInEx.Logging
{
    public class ManualLogSource
    {
        public ManualLogSource(string sourceName) => SourceName = sourceName;

        public string SourceName { get; }

        public void LogDebug(object data) => Logger.Write("Debug", SourceName, data);
        public void LogInfo(object data) => Logger.Write("Info", SourceName, data);
        public void LogMessage(object data) => Logger.Write("Message", SourceName, data);
        public void LogWarning(object data) => Logger.Write("Warning", SourceName, data);
        public void LogError(object data) => Logger.Write("Error", SourceName, data);
    }

    public static class Logger
    {
        private static readonly object Sync = new();

        /// <summary>Raised with every line written, e.g. "[Info:RecipeBrowser] text".</summary>
        public static event Action<string> Logged;

        public static ManualLogSource CreateLogSource(string sourceName) => new(sourceName);

        internal static void Write(string level, string source, object data)
        {
            var line = $"[{level}:{source}] {data}";
            lock (Sync)
            {
                System.Console.WriteLine(line); // qualified: the game has a global Console class
                Logged?.Invoke(line);
            }
        }
    }
}
