// Stand-in for the BepInEx plugin loader (plugin base class, config file, log, keyboard shortcuts) and
// for HarmonyX's UnpatchSelf; Harmony itself is the real Lib.Harmony package.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using BepInEx.Configuration;
using BepInEx.Logging;
using UnityEngine;
using UnityEngine.InputSystem;

namespace BepInEx
{
  [AttributeUsage(AttributeTargets.Class)]
  public sealed class BepInPlugin : Attribute
  {
    public BepInPlugin(string GUID, string Name, string Version) { this.GUID = GUID; this.Name = Name; this.Version = Version; }
    public string GUID { get; }
    public string Name { get; }
    public string Version { get; }
  }

  /// <summary>
  /// The config is read from config/GUID.cfg under the working directory.
  /// </summary>
  public abstract class BaseUnityPlugin : MonoBehaviour
  {
    protected BaseUnityPlugin()
    {
      BepInPlugin info = GetType().GetCustomAttribute<BepInPlugin>();
      Config = new ConfigFile(Path.Combine("config", info.GUID + ".cfg"));
      Logger = new ManualLogSource(info.Name);
    }

    public ConfigFile Config { get; }
    protected ManualLogSource Logger { get; }
  }

  public interface IInputSystem
  {
    bool GetKey(Key key);
    bool GetKeyDown(Key key);
    bool GetKeyUp(Key key);
  }

  internal sealed class InputSystemKeys : IInputSystem
  {
    internal static readonly IInputSystem Current = new InputSystemKeys();
    public bool GetKey(Key key) { return Keyboard.current[key].isPressed; }
    public bool GetKeyDown(Key key) { return Keyboard.current[key].wasPressedThisFrame; }
    public bool GetKeyUp(Key key) { return Keyboard.current[key].wasReleasedThisFrame; }
  }
}

namespace BepInEx.Configuration
{
  public struct KeyboardShortcut
  {
    public KeyboardShortcut(Key mainKey) { MainKey = mainKey; }
    public Key MainKey { get; }
    public bool IsDown() { return InputSystemKeys.Current.GetKeyDown(MainKey); }
    public bool IsPressed() { return InputSystemKeys.Current.GetKey(MainKey); }
    public bool IsUp() { return InputSystemKeys.Current.GetKeyUp(MainKey); }
  }

  /// <summary>
  /// Reads "[Section]" and "Key = Value" lines; it writes no file.
  /// </summary>
  public class ConfigFile
  {
    readonly Dictionary<string, string> values = new Dictionary<string, string>();

    public ConfigFile(string path)
    {
      if (!File.Exists(path)) return;
      string section = "";
      foreach (string raw in File.ReadAllLines(path))
      {
        string line = raw.Trim();
        int equals = line.IndexOf('=');
        if (line.StartsWith("[") && line.EndsWith("]")) section = line.Substring(1, line.Length - 2).Trim();
        else if (!line.StartsWith("#") && equals > 0) values[section + "\n" + line.Substring(0, equals).Trim()] = line.Substring(equals + 1).Trim();
      }
    }

    public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, string description) { return Bind(section, key, defaultValue, new ConfigDescription(description)); }

    /// <summary>
    /// A value that cannot be read as T leaves the default.
    /// </summary>
    public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, ConfigDescription configDescription)
    {
      var entry = new ConfigEntry<T>(configDescription.AcceptableValues) { Value = defaultValue };
      if (values.TryGetValue(section + "\n" + key, out string text))
        try { entry.Value = (T)Parse(typeof(T), text); } catch (Exception e) when (e is FormatException or ArgumentException or OverflowException or IndexOutOfRangeException) { }
      return entry;
    }

    static object Parse(Type type, string text)
    {
      if (type.IsEnum) return Enum.Parse(type, text, true);
      if (type != typeof(Vector3)) return Convert.ChangeType(text, type, CultureInfo.InvariantCulture);
      float[] v = text.Split(',').Select(part => float.Parse(part, CultureInfo.InvariantCulture)).ToArray();
      return new Vector3(v[0], v[1], v[2]);
    }
  }

  public sealed class ConfigEntry<T>
  {
    readonly AcceptableValueBase acceptable;
    T value;
    internal ConfigEntry(AcceptableValueBase acceptable) { this.acceptable = acceptable; }
    public T Value { get { return value; } set { this.value = acceptable == null ? value : (T)acceptable.Clamp(value); } }
  }

  public class ConfigDescription
  {
    public ConfigDescription(string description, AcceptableValueBase acceptableValues = null) { Description = description; AcceptableValues = acceptableValues; }
    public string Description { get; }
    public AcceptableValueBase AcceptableValues { get; }
  }

  public abstract class AcceptableValueBase { public abstract object Clamp(object value); }

  public sealed class AcceptableValueRange<T> : AcceptableValueBase where T : IComparable
  {
    public AcceptableValueRange(T minValue, T maxValue) { MinValue = minValue; MaxValue = maxValue; }
    public T MinValue { get; }
    public T MaxValue { get; }
    public override object Clamp(object value) { return MinValue.CompareTo(value) > 0 ? MinValue : MaxValue.CompareTo(value) < 0 ? MaxValue : value; }
  }
}

namespace BepInEx.Logging
{
  public class ManualLogSource
  {
    public ManualLogSource(string sourceName) { SourceName = sourceName; }
    public string SourceName { get; }
    public void LogInfo(object data) { Log("Info", data); }
    public void LogError(object data) { Log("Error", data); }
    void Log(string level, object data) { Console.WriteLine($"[{level,-7}: {SourceName}] {data}"); }
  }
}

namespace HarmonyLib
{
  /// <summary>
  /// HarmonyX's UnpatchSelf, which BepInEx's Harmony has and Lib.Harmony does not.
  /// </summary>
  public static class HarmonyExtensions
  {
    public static void UnpatchSelf(this Harmony harmony) { harmony.UnpatchAll(harmony.Id); }
  }
}
