// Stands in for BepInEx, the mod loader: the plug-in attribute, the base class with its settings
// file, log and location, and the config folder that the loader sets.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using BepInEx.Configuration;
using BepInEx.Logging;
using UnityEngine;

namespace BepInEx
{
    [AttributeUsage(AttributeTargets.Class)]
    public class BepInPlugin : Attribute
    {
        /// <summary>
        /// The version argument is dropped here, while BepInEx's attribute keeps it as a Version
        /// property.
        /// </summary>
        public BepInPlugin(string guid, string name, string version)
        {
            GUID = guid;
            Name = name;
        }

        public string GUID { get; }
        public string Name { get; }
    }

    public static class Paths
    {
        /// <summary>
        /// A public setter lets a host choose the folder; in BepInEx the loader sets this path and
        /// other code can only read it.
        /// </summary>
        public static string ConfigPath { get; set; }
    }

    public class PluginInfo
    {
        public string Location { get; set; }
    }

    public abstract class BaseUnityPlugin : MonoBehaviour
    {
        protected BaseUnityPlugin()
        {
            BepInPlugin plugin = (BepInPlugin)Attribute.GetCustomAttribute(GetType(), typeof(BepInPlugin));
            Config = new ConfigFile(Path.Combine(Paths.ConfigPath, plugin.GUID + ".cfg"));
            Logger = new ManualLogSource(plugin.Name);
            Info = new PluginInfo { Location = GetType().Assembly.Location };
        }

        public ConfigFile Config { get; }
        public PluginInfo Info { get; }
        protected ManualLogSource Logger { get; }
    }
}

namespace BepInEx.Logging
{
    public class ManualLogSource
    {
        private readonly string _sourceName;

        public ManualLogSource(string sourceName)
        {
            _sourceName = sourceName;
        }

        public void LogInfo(object data)
        {
            Console.WriteLine("[Info   :" + _sourceName + "] " + data);
        }

        public void LogWarning(object data)
        {
            Console.WriteLine("[Warning:" + _sourceName + "] " + data);
        }
    }
}

namespace BepInEx.Configuration
{
    /// <summary>
    /// A settings file of [Section] headers and "Key = value" lines. Bind reads a value that a
    /// user wrote there and writes every bound key back with its description.
    /// </summary>
    public class ConfigFile
    {
        private readonly string _path;
        private readonly Dictionary<string, string> _saved = new Dictionary<string, string>();
        private readonly List<string> _lines = new List<string>();
        private string _lastSection;

        public ConfigFile(string path)
        {
            _path = path;
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            string section = "";
            foreach (string line in File.Exists(path) ? File.ReadAllLines(path) : new string[0])
            {
                string text = line.Trim();
                if (text.StartsWith("["))
                {
                    section = text.Trim('[', ']');
                }
                else if (!text.StartsWith("#") && text.Contains("="))
                {
                    int equals = text.IndexOf('=');
                    _saved[section + "." + text.Substring(0, equals).Trim()] = text.Substring(equals + 1).Trim();
                }
            }
        }

        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, string description)
        {
            return Bind(section, key, defaultValue, new ConfigDescription(description));
        }

        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, ConfigDescription configDescription)
        {
            T value = defaultValue;
            if (_saved.TryGetValue(section + "." + key, out string text))
            {
                value = (T)Convert.ChangeType(text, typeof(T), CultureInfo.InvariantCulture);
            }

            if (configDescription.AcceptableValues != null)
            {
                value = (T)configDescription.AcceptableValues.Clamp(value);
            }

            if (section != _lastSection)
            {
                _lines.Add("[" + section + "]");
                _lastSection = section;
            }

            _lines.Add("");
            // Only the description is written above a key here; BepInEx also writes the setting's
            // type and default value as comment lines.
            _lines.Add("## " + configDescription.Description);
            _lines.Add(key + " = " + Convert.ToString(value, CultureInfo.InvariantCulture));
            File.WriteAllLines(_path, _lines.ToArray());
            return new ConfigEntry<T>(value);
        }
    }

    public class ConfigEntry<T>
    {
        public ConfigEntry(T value)
        {
            Value = value;
        }

        /// <summary>
        /// Read-only here; in BepInEx Value can also be set, and by default setting it saves the
        /// settings file.
        /// </summary>
        public T Value { get; }
    }

    public class ConfigDescription
    {
        public ConfigDescription(string description, AcceptableValueBase acceptableValues = null)
        {
            Description = description;
            AcceptableValues = acceptableValues;
        }

        public string Description { get; }
        public AcceptableValueBase AcceptableValues { get; }
    }

    public abstract class AcceptableValueBase
    {
        public abstract object Clamp(object value);
    }

    public class AcceptableValueRange<T> : AcceptableValueBase where T : IComparable
    {
        private readonly T _minValue;
        private readonly T _maxValue;

        public AcceptableValueRange(T minValue, T maxValue)
        {
            _minValue = minValue;
            _maxValue = maxValue;
        }

        public override object Clamp(object value)
        {
            T given = (T)value;
            return given.CompareTo(_minValue) < 0 ? _minValue : given.CompareTo(_maxValue) > 0 ? _maxValue : given;
        }
    }
}
