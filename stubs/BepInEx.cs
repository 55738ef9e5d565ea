// Stand-in for the mod loader: only the members src/ and example/ call. Chainloader.Start loads
// the given plug-in types as the loader does in the game.
using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using BepInEx.Configuration;
using BepInEx.Logging;
using UnityEngine;

namespace BepInEx {
[AttributeUsage(AttributeTargets.Class)]
public sealed class BepInPlugin : Attribute {
 public readonly string GUID, Name, Version;
 public BepInPlugin(string GUID, string Name, string Version) { this.GUID = GUID; this.Name = Name; this.Version = Version; }
}
public sealed class PluginInfo { public BepInPlugin Metadata { get; internal set; } }
/// <summary>
/// Logger and Config come from the plug-in's own BepInPlugin attribute.
/// </summary>
public abstract class BaseUnityPlugin : MonoBehaviour {
 protected ManualLogSource Logger { get; }
 public ConfigFile Config { get; }
 protected BaseUnityPlugin() { BepInPlugin meta = GetType().GetCustomAttribute<BepInPlugin>(); Logger = new ManualLogSource(meta.Name); Config = new ConfigFile(Path.Combine("BepInEx", "config", meta.GUID + ".cfg")); }
}
}

namespace BepInEx.Bootstrap {
public static class Chainloader {
 public static readonly Dictionary<string, PluginInfo> PluginInfos = new Dictionary<string, PluginInfo>();
 /// <summary>
 /// Records each plug-in and adds it to one manager GameObject, which runs its Awake. The frames
 /// then reach the plug-ins through SendMessage("Update") on the returned GameObject.
 /// </summary>
 public static GameObject Start(params Type[] plugins) {
  GameObject manager = new GameObject("BepInEx_Manager");
  foreach (Type type in plugins) { BepInPlugin meta = type.GetCustomAttribute<BepInPlugin>(); PluginInfos[meta.GUID] = new PluginInfo { Metadata = meta }; manager.AddComponent(type); }
  return manager;
 }
}
}

namespace BepInEx.Logging {
/// <summary>
/// One line on standard output per entry, with the level and the source name.
/// </summary>
public sealed class ManualLogSource {
 readonly string source;
 public ManualLogSource(string source) { this.source = source; }
 public void LogInfo(object data) { Log("Info", data); }
 public void LogWarning(object data) { Log("Warning", data); }
 public void LogError(object data) { Log("Error", data); }
 void Log(string level, object data) { Console.WriteLine("[" + level + ": " + source + "] " + data); }
}
}

namespace BepInEx.Configuration {
/// <summary>
/// Reads "Key = value" lines of the file; a missing file or line leaves the default. Values are
/// kept inside the description's acceptable range.
/// </summary>
public sealed class ConfigFile {
 readonly Dictionary<string, string> values = new Dictionary<string, string>();
 public ConfigFile(string path) {
  if (File.Exists(path)) foreach (string line in File.ReadAllLines(path)) { int eq = line.IndexOf('='); if (eq > 0) values[line.Substring(0, eq).Trim()] = line.Substring(eq + 1).Trim(); }
 }
 public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, ConfigDescription description) {
  string text; T value = values.TryGetValue(key, out text) ? (T)Convert.ChangeType(text, typeof(T)) : defaultValue;
  return new ConfigEntry<T> { Value = description.AcceptableValues == null ? value : (T)description.AcceptableValues.Clamp(value) };
 }
}
public sealed class ConfigEntry<T> { public T Value { get; set; } }
public sealed class ConfigDescription {
 internal readonly AcceptableValueBase AcceptableValues;
 public ConfigDescription(string description, AcceptableValueBase acceptableValues) { AcceptableValues = acceptableValues; }
}
public abstract class AcceptableValueBase { internal abstract object Clamp(object value); }
public sealed class AcceptableValueRange<T> : AcceptableValueBase where T : IComparable {
 readonly T min, max;
 public AcceptableValueRange(T min, T max) { this.min = min; this.max = max; }
 internal override object Clamp(object value) { T v = (T)value; return v.CompareTo(min) < 0 ? min : v.CompareTo(max) > 0 ? max : v; }
}
}
