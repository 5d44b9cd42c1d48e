// Stands in for BepInEx 5's configuration (BepInEx.Configuration): a .cfg file of [sections] with
// "key = value" lines; entries read from the file wait as orphans until something binds them.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;

namespace BepInEx.Configuration;

public sealed class ConfigDefinition : IEquatable<ConfigDefinition>
{
    public string Section { get; }
    public string Key { get; }
    /// <summary>
    /// Takes section and key as given, whereas BepInEx's ConfigDefinition throws ArgumentException
    /// for characters such as '=', '[' or ']'.
    /// </summary>
    public ConfigDefinition(string section, string key) { Section = section; Key = key; }
    public bool Equals(ConfigDefinition other) => other != null && other.Section == Section && other.Key == Key;
    public override bool Equals(object obj) => Equals(obj as ConfigDefinition);
    public override int GetHashCode() => HashCode.Combine(Section, Key);
}

public abstract class AcceptableValueBase
{
    public abstract object Clamp(object value);
}

public class AcceptableValueRange<T> : AcceptableValueBase where T : IComparable
{
    public T MinValue { get; }
    public T MaxValue { get; }
    public AcceptableValueRange(T minValue, T maxValue) { MinValue = minValue; MaxValue = maxValue; }
    public override object Clamp(object value) =>
        MinValue.CompareTo(value) > 0 ? MinValue : MaxValue.CompareTo(value) < 0 ? MaxValue : value;
}

public class ConfigDescription
{
    public string Description { get; }
    public AcceptableValueBase AcceptableValues { get; }
    public ConfigDescription(string description, AcceptableValueBase acceptableValues = null)
    {
        Description = description;
        AcceptableValues = acceptableValues;
    }
}

public sealed class SettingChangedEventArgs : EventArgs
{
    public ConfigEntryBase ChangedSetting { get; }
    public SettingChangedEventArgs(ConfigEntryBase changedSetting) { ChangedSetting = changedSetting; }
}

public abstract class ConfigEntryBase
{
    public ConfigFile ConfigFile { get; internal set; }
    public ConfigDefinition Definition { get; internal set; }
    public ConfigDescription Description { get; internal set; }
    public abstract object BoxedValue { get; set; }
    public object DefaultValue { get; internal set; }

    internal string Text => Convert.ToString(BoxedValue, CultureInfo.InvariantCulture);

    internal void SetText(string text)
    {
        Type t = DefaultValue.GetType();
        // Only FormatException is swallowed, silently, and Convert.ChangeType handles no enums, so
        // an enum entry throws InvalidCastException here; BepInEx converts enums and logs a
        // warning for any unparsable value.
        try { BoxedValue = t == typeof(string) ? text : Convert.ChangeType(text, t, CultureInfo.InvariantCulture); }
        catch (FormatException) { }
    }
}

public sealed class ConfigEntry<T> : ConfigEntryBase
{
    T value;

    public T Value
    {
        get => value;
        set
        {
            T clamped = Description?.AcceptableValues != null ? (T)Description.AcceptableValues.Clamp(value) : value;
            if (Equals(this.value, clamped)) return;
            this.value = clamped;
            ConfigFile?.OnSettingChanged(this);
        }
    }

    public override object BoxedValue { get => Value; set => Value = (T)value; }
}

public class ConfigFile
{
    readonly Dictionary<ConfigDefinition, ConfigEntryBase> entries = new();
    bool binding;

    public string ConfigFilePath { get; }
    public bool SaveOnConfigSet { get; set; } = true;
    /// <summary>Values read from the file for which nothing is bound yet.</summary>
    protected Dictionary<ConfigDefinition, string> OrphanedEntries { get; } = new();

    public event EventHandler<SettingChangedEventArgs> SettingChanged;
    public event EventHandler ConfigReloaded;

    public ConfigFile(string configPath, bool saveOnInit)
    {
        ConfigFilePath = configPath;
        if (File.Exists(configPath)) Reload();
        else if (saveOnInit) Save();
    }

    public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, string description) =>
        Bind(section, key, defaultValue, new ConfigDescription(description));

    public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, ConfigDescription configDescription)
    {
        var def = new ConfigDefinition(section, key);
        if (entries.TryGetValue(def, out ConfigEntryBase old)) return (ConfigEntry<T>)old;
        var entry = new ConfigEntry<T> { Definition = def, Description = configDescription, DefaultValue = defaultValue };
        entry.Value = defaultValue;
        if (OrphanedEntries.Remove(def, out string text)) entry.SetText(text);
        entry.ConfigFile = this;
        entries[def] = entry;
        // Binding never writes the file here, whereas BepInEx's Bind saves after adding the entry
        // when SaveOnConfigSet is on.
        return entry;
    }

    /// <summary>Reads the file again: bound entries take its values, the rest wait as orphans.</summary>
    public void Reload()
    {
        string section = "";
        foreach (string raw in File.ReadAllLines(ConfigFilePath))
        {
            string line = raw.Trim();
            if (line.StartsWith("[") && line.EndsWith("]")) section = line[1..^1];
            else if (line.Length > 0 && !line.StartsWith("#") && line.IndexOf('=') is int eq and > 0)
            {
                var def = new ConfigDefinition(section, line[..eq].Trim());
                string value = line[(eq + 1)..].Trim();
                binding = true;
                if (entries.TryGetValue(def, out ConfigEntryBase entry)) entry.SetText(value);
                else OrphanedEntries[def] = value;
                binding = false;
            }
        }
        ConfigReloaded?.Invoke(this, EventArgs.Empty);
    }

    public void Save()
    {
        var text = new StringBuilder();
        var all = entries.Values.Select(e => (e.Definition, e.Description?.Description, e.Text))
            .Concat(OrphanedEntries.Select(o => (o.Key, (string)null, o.Value)));
        foreach (var group in all.GroupBy(e => e.Item1.Section).OrderBy(g => g.Key, StringComparer.Ordinal))
        {
            text.Append('[').Append(group.Key).AppendLine("]").AppendLine();
            foreach (var (def, desc, value) in group)
            {
                // Only the description goes above each key; BepInEx also writes the type, default
                // value and acceptable range as # comments.
                if (!string.IsNullOrEmpty(desc)) text.Append("## ").AppendLine(desc);
                text.Append(def.Key).Append(" = ").AppendLine(value).AppendLine();
            }
        }
        Directory.CreateDirectory(Path.GetDirectoryName(ConfigFilePath));
        File.WriteAllText(ConfigFilePath, text.ToString());
    }

    internal void OnSettingChanged(ConfigEntryBase entry)
    {
        if (binding) return;
        SettingChanged?.Invoke(this, new SettingChangedEventArgs(entry));
        if (SaveOnConfigSet) Save();
    }
}
