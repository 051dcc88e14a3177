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
    /// <summary>
    /// Imitates the BepInEx plug-in base, attributes, plug-in registry, settings file and logging.
    /// Config and Logger are made only on first use here, from the class's BepInPlugin attribute,
    /// while BepInEx sets both up when the plug-in object is constructed.
    /// </summary>
    public abstract class BaseUnityPlugin : MonoBehaviour
    {
        private ConfigFile config;
        private ManualLogSource logger;

        private BepInPlugin Metadata => GetType().GetCustomAttribute<BepInPlugin>();

        public ConfigFile Config => config ??= new ConfigFile(Path.Combine(Paths.ConfigPath, Metadata.GUID + ".cfg"), true);

        protected ManualLogSource Logger => logger ??= Logging.Logger.CreateLogSource(Metadata.Name);
    }

    [AttributeUsage(AttributeTargets.Class)]
    public sealed class BepInPlugin(string GUID, string Name, string Version) : Attribute
    {
        public string GUID { get; } = GUID;
        public string Name { get; } = Name;
        /// <summary>
        /// Kept as the raw text in this stub, while BepInEx parses it into a version object.
        /// </summary>
        public string Version { get; } = Version;
    }

    /// <summary>
    /// The GUID argument is dropped in this stub. BepInEx keeps it as DependencyGUID and uses it to
    /// order loading and to skip a plug-in whose hard dependency is absent.
    /// </summary>
    [AttributeUsage(AttributeTargets.Class, AllowMultiple = true)]
    public sealed class BepInDependency(string guid) : Attribute;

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
    public class ConfigDescription(string description, AcceptableValueBase acceptableValues = null)
    {
        public string Description { get; } = description ?? "";
        public AcceptableValueBase AcceptableValues { get; } = acceptableValues;
    }

    public abstract class AcceptableValueBase
    {
        public abstract object Clamp(object value);
    }

    /// <summary>
    /// This stub accepts any pair of bounds, while BepInEx throws when minValue is not lower than
    /// maxValue.
    /// </summary>
    public class AcceptableValueRange<T>(T minValue, T maxValue) : AcceptableValueBase where T : IComparable
    {
        public override object Clamp(object value)
        {
            var v = (T)value;
            return v.CompareTo(minValue) < 0 ? minValue : v.CompareTo(maxValue) > 0 ? maxValue : v;
        }

        public override string ToString() => $"{minValue} to {maxValue}";
    }

    public abstract class ConfigEntryBase(ConfigFile file, string key, ConfigDescription description)
    {
        public string Key { get; } = key;
        public ConfigDescription Description { get; } = description;
        public abstract Type SettingType { get; }
        public abstract object BoxedValue { get; set; }

        public event EventHandler SettingChanged;

        public string GetSerializedValue() => ValueText.Write(BoxedValue);

        /// <summary>Parses the text and assigns it as the Value setter would.</summary>
        public void SetSerializedValue(string text) => BoxedValue = ValueText.Read(text, SettingType);

        protected void OnSettingChanged()
        {
            SettingChanged?.Invoke(this, EventArgs.Empty);
            file.Save();
        }
    }

    public sealed class ConfigEntry<T>(ConfigFile file, string key, T defaultValue, ConfigDescription description)
        : ConfigEntryBase(file, key, description)
    {
        private T value = defaultValue;
        public override Type SettingType => typeof(T);

        /// <summary>Clamped to the description's range; SettingChanged fires only on a real change.</summary>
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
            set => Value = (T)value;
        }

        /// <summary>A value read from the file: clamped, no event.</summary>
        internal void Load(string text) => value = Clamp((T)ValueText.Read(text, typeof(T)));

        private T Clamp(T v) => Description.AcceptableValues is { } range ? (T)range.Clamp(v) : v;
    }

    /// <summary>Text form of setting values, shared by the file and SetSerializedValue.</summary>
    internal static class ValueText
    {
        public static string Write(object value) => value switch
        {
            bool b => b ? "true" : "false",
            IFormattable f and not Enum => f.ToString(null, CultureInfo.InvariantCulture),
            _ => value?.ToString() ?? "",
        };

        public static object Read(string text, Type type)
        {
            text = (text ?? "").Trim();
            if (type == typeof(string)) return text;
            if (type.IsEnum) return Enum.Parse(type, text, true);
            if (type == typeof(KeyboardShortcut)) return KeyboardShortcut.Parse(text);
            return Convert.ChangeType(text, type, CultureInfo.InvariantCulture);
        }
    }

    /// <summary>
    /// Settings kept in a text file of [Section] headers and "Key = value" lines ('#' starts a comment).
    /// Read once on construction; rewritten whenever a setting is bound or changes.
    /// </summary>
    public class ConfigFile
    {
        private static readonly StringComparer Names = StringComparer.OrdinalIgnoreCase;
        private readonly string path;
        private readonly Dictionary<string, Dictionary<string, ConfigEntryBase>> entries = new(Names);
        // Values from the file whose setting has not been bound yet.
        private readonly Dictionary<string, string> unbound = new(Names);

        public ConfigFile(string path, bool saveOnInit)
        {
            this.path = path;
            string section = "";
            foreach (string raw in File.Exists(path) ? File.ReadAllLines(path) : [])
            {
                string line = raw.Trim();
                int eq = line.IndexOf('=');
                if (line.StartsWith('[') && line.EndsWith(']')) section = line[1..^1].Trim();
                else if (!line.StartsWith('#') && eq > 0) unbound[section + "\n" + line[..eq].Trim()] = line[(eq + 1)..].Trim();
            }
        }

        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, string description = null) =>
            Bind(section, key, defaultValue, new ConfigDescription(description));

        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, ConfigDescription configDescription)
        {
            if (!entries.TryGetValue(section, out var keys)) entries[section] = keys = new(Names);
            if (keys.TryGetValue(key, out var existing)) return (ConfigEntry<T>)existing;
            var entry = new ConfigEntry<T>(this, key, defaultValue, configDescription);
            if (unbound.Remove(section + "\n" + key, out string text)) entry.Load(text);
            keys[key] = entry;
            Save();
            return entry;
        }

        /// <summary>The bound setting, by section and key in any case.</summary>
        public ConfigEntryBase this[string section, string key] => entries[section][key];

        /// <summary>
        /// BepInEx also writes a "# Setting type:" line and a "# Default value:" line for each
        /// entry, and puts the description after "## ". This stub leaves those lines out.
        /// </summary>
        public void Save()
        {
            var text = new StringBuilder();
            foreach (var (section, keys) in entries)
            {
                text.Append('[').Append(section).AppendLine("]");
                foreach (ConfigEntryBase entry in keys.Values)
                {
                    if (entry.Description.Description.Length > 0) text.Append("# ").AppendLine(entry.Description.Description);
                    // BepInEx writes this line as "# Acceptable value range: From x to y", while
                    // this stub writes "# Range: x to y".
                    if (entry.Description.AcceptableValues is { } range) text.Append("# Range: ").AppendLine(range.ToString());
                    text.Append(entry.Key).Append(" = ").AppendLine(entry.GetSerializedValue());
                }
                text.AppendLine();
            }
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            File.WriteAllText(path, text.ToString());
        }
    }

    public readonly struct KeyboardShortcut(KeyCode mainKey, params KeyCode[] modifiers)
    {
        private readonly KeyCode[] modifiers = modifiers ?? [];

        public KeyCode MainKey { get; } = mainKey;

        /// <summary>True on the frame the main key goes down while every modifier is held.</summary>
        public bool IsDown() => MainKey != KeyCode.None && Input.GetKeyDown(MainKey) && (modifiers ?? []).All(Input.GetKey);

        /// <summary>"Main + Modifier + ..."; blank means no key.</summary>
        public static KeyboardShortcut Parse(string text)
        {
            KeyCode[] keys = text.Split('+').Select(k => k.Trim()).Where(k => k.Length > 0)
                .Select(k => Enum.Parse<KeyCode>(k, true)).ToArray();
            return keys.Length == 0 ? new KeyboardShortcut(KeyCode.None) : new KeyboardShortcut(keys[0], keys[1..]);
        }

        public override string ToString() => string.Join(" + ", new[] { MainKey }.Concat(modifiers ?? []));
    }
}

namespace BepInEx.Logging
{
    public class ManualLogSource(string sourceName)
    {
        public void LogInfo(object data) => Logger.Write("Info", sourceName, data);
        public void LogWarning(object data) => Logger.Write("Warning", sourceName, data);
        public void LogError(object data) => Logger.Write("Error", sourceName, data);
    }

    public static class Logger
    {
        /// <summary>Raised with every line written, e.g. "[Info:RecipeBrowser] text".</summary>
        public static event Action<string> Logged;

        public static ManualLogSource CreateLogSource(string sourceName) => new(sourceName);

        internal static void Write(string level, string source, object data)
        {
            string line = $"[{level}:{source}] {data}";
            System.Console.WriteLine(line); // qualified: the game has a global Console class
            Logged?.Invoke(line);
        }
    }
}
