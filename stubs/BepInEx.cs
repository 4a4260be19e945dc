// Small working replacement for the BepInEx mod loader's plugin base, config file and log: the
// config file under BepInEx/config/ in the current folder is really read and written.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Text;
using BepInEx.Configuration;
using UnityEngine;

namespace BepInEx
{
    [AttributeUsage(AttributeTargets.Class)]
    public class BepInPlugin : Attribute
    {
        public readonly string GUID, Name, Version;

        public BepInPlugin(string GUID, string Name, string Version) { this.GUID = GUID; this.Name = Name; this.Version = Version; }
    }

    public abstract class BaseUnityPlugin : MonoBehaviour
    {
        protected BaseUnityPlugin()
        {
            var info = (BepInPlugin)Attribute.GetCustomAttribute(GetType(), typeof(BepInPlugin));
            Config = new ConfigFile(Path.Combine(Path.Combine("BepInEx", "config"), info.GUID + ".cfg"));
            Logger = new ManualLogSource(info.Name);
        }

        public ConfigFile Config { get; private set; }
        protected ManualLogSource Logger { get; private set; }
    }

    public class ManualLogSource
    {
        private readonly string source;

        public ManualLogSource(string source) { this.source = source; }

        public void LogInfo(object data) { Console.WriteLine("[Info   :" + source + "] " + data); }
    }
}

namespace BepInEx.Configuration
{
    public class ConfigFile
    {
        private readonly string path;
        private readonly List<ConfigEntryBase> entries = new List<ConfigEntryBase>();

        public ConfigFile(string path) { this.path = path; }

        // A value already in the file wins; the file is then written with every bound entry.
        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, string description)
        {
            var entry = new ConfigEntry<T>(this, section, key, defaultValue, description);
            string text = Read(section, key);
            if (text != null) entry.value = (T)Convert.ChangeType(text, typeof(T), CultureInfo.InvariantCulture);
            // Unlike BepInEx, which returns the entry already bound to the same section and key, a
            // repeated Bind here adds a second entry, and it is written out twice.
            entries.Add(entry);
            Save();
            return entry;
        }

        // The text after "key =" under [section], or null.
        private string Read(string section, string key)
        {
            if (!File.Exists(path)) return null;
            string current = null;
            foreach (string raw in File.ReadAllLines(path))
            {
                string line = raw.Trim();
                int eq = line.IndexOf('=');
                if (line.StartsWith("[") && line.EndsWith("]")) current = line.Substring(1, line.Length - 2);
                else if (current == section && !line.StartsWith("#") && eq > 0 && line.Substring(0, eq).Trim() == key)
                    return line.Substring(eq + 1).Trim();
            }
            return null;
        }

        internal void Save()
        {
            var text = new StringBuilder();
            foreach (ConfigEntryBase entry in entries) text.Append(entry.Lines());
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            File.WriteAllText(path, text.ToString());
        }
    }

    public abstract class ConfigEntryBase
    {
        internal abstract string Lines();
    }

    public class ConfigEntry<T> : ConfigEntryBase
    {
        private readonly ConfigFile file;
        private readonly string section, key, description;
        private readonly T defaultValue;
        internal T value;

        internal ConfigEntry(ConfigFile file, string section, string key, T defaultValue, string description)
        {
            this.file = file; this.section = section; this.key = key; this.description = description;
            this.defaultValue = value = defaultValue;
        }

        // Setting the value saves the file.
        public T Value { get { return value; } set { this.value = value; file.Save(); } }

        internal override string Lines()
        {
            // Each entry writes its own [section] header, whereas BepInEx writes one header per
            // section with all of its entries beneath it.
            return "[" + section + "]\n\n## " + description + "\n# Default value: " + Text(defaultValue) + "\n"
                + key + " = " + Text(value) + "\n\n";
        }

        private static string Text(T v) { return Convert.ToString(v, CultureInfo.InvariantCulture); }
    }
}
