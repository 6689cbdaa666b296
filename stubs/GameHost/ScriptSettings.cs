// Stand-in for ScriptHookVDotNet v3's GTA.ScriptSettings: a plain INI file ([SECTION] lines, key=value lines).
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;

namespace GTA
{
    public sealed class ScriptSettings
    {
        private readonly string _path;
        private readonly Dictionary<string, Dictionary<string, string>> _sections =
            new Dictionary<string, Dictionary<string, string>>(StringComparer.OrdinalIgnoreCase);

        private ScriptSettings(string path)
        {
            _path = path;
        }

        public static ScriptSettings Load(string path)
        {
            var settings = new ScriptSettings(path);
            if (!File.Exists(path)) return settings;
            string section = "";
            foreach (string raw in File.ReadAllLines(path))
            {
                string line = raw.Trim();
                if (line.StartsWith("[") && line.EndsWith("]"))
                    section = line.Substring(1, line.Length - 2);
                else if (line.Contains("="))
                {
                    int equals = line.IndexOf('=');
                    settings.Section(section)[line.Substring(0, equals).Trim()] = line.Substring(equals + 1).Trim();
                }
            }
            return settings;
        }

        private Dictionary<string, string> Section(string name)
        {
            if (!_sections.TryGetValue(name, out var section))
                _sections[name] = section = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            return section;
        }

        // A missing key, or a value that isn't a T, gives the default
        public T GetValue<T>(string section, string name, T defaultvalue)
        {
            if (!_sections.TryGetValue(section, out var keys) || !keys.TryGetValue(name, out string value))
                return defaultvalue;
            try
            {
                if (typeof(T).IsEnum) return (T)Enum.Parse(typeof(T), value, true);
                return (T)Convert.ChangeType(value, typeof(T), CultureInfo.InvariantCulture);
            }
            catch (Exception e) when (e is FormatException || e is ArgumentException)
            {
                return defaultvalue;
            }
        }

        public void SetValue<T>(string section, string name, T value)
        {
            Section(section)[name] = Convert.ToString(value, CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// Save here always returns true and lets a write error throw, while ScriptHookVDotNet
        /// catches the error and returns false.
        /// </summary>
        public bool Save()
        {
            using (var writer = new StreamWriter(_path))
            {
                foreach (var section in _sections)
                {
                    writer.WriteLine("[" + section.Key + "]");
                    foreach (var key in section.Value)
                        writer.WriteLine(key.Key + "=" + key.Value);
                    writer.WriteLine();
                }
            }
            return true;
        }
    }
}
