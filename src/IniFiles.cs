using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;

namespace GameUpdater {
    /// <summary>
    /// Reads and writes plain [section] / key=value files. Sections and keys are matched
    /// case-insensitively, as Windows' profile functions do.
    /// </summary>
    public static class IniFiles {
        /// <summary>
        /// The updater's own ini file, beside its exe: [L2Updater] Language and FirstRun.
        /// </summary>
        public static string GetUpdaterConfigName() {
            string appExeName = Path.GetFileName(Assembly.GetExecutingAssembly().CodeBase);
            return Path.Combine(AppDomain.CurrentDomain.BaseDirectory, Path.ChangeExtension(appExeName, ".ini"));
        }

        public static string GetValue(string section, string key, string defaultValue, string file) {
            if (!File.Exists(file)) return defaultValue;
            var lines = File.ReadAllLines(file);
            int sectionEnd;
            var i = FindKey(lines, section, key, out sectionEnd);
            if (i < 0) return defaultValue;
            return lines[i].Substring(lines[i].IndexOf('=') + 1).Trim();
        }

        public static bool GetValue(string section, string key, bool defaultValue, string file) {
            bool value;
            return Boolean.TryParse(GetValue(section, key, "", file), out value) ? value : defaultValue;
        }

        /// <summary>
        /// Sets one key and keeps every other line of the file. Creates the file when it is missing.
        /// </summary>
        public static void SetValue(string section, string key, string value, string file) {
            var lines = File.Exists(file) ? new List<string>(File.ReadAllLines(file)) : new List<string>();
            int sectionEnd;
            var i = FindKey(lines, section, key, out sectionEnd);
            if (i >= 0) {
                lines[i] = key + "=" + value;
            } else if (sectionEnd >= 0) {
                lines.Insert(sectionEnd, key + "=" + value);
            } else {
                lines.Add("[" + section + "]");
                lines.Add(key + "=" + value);
            }
            File.WriteAllLines(file, lines);
        }

        public static void SetValue(string section, string key, bool value, string file) {
            SetValue(section, key, value.ToString(), file);
        }

        // Returns the line of the key in the section, or -1. sectionEnd is the index after the
        // section's last line that is not blank, or -1 when there is no such section.
        private static int FindKey(IList<string> lines, string section, string key, out int sectionEnd) {
            sectionEnd = -1;
            var inSection = false;
            for (var i = 0; i < lines.Count; i++) {
                var line = lines[i].Trim();
                if (line.StartsWith("[") && line.EndsWith("]")) {
                    inSection = String.Equals(line.Substring(1, line.Length - 2).Trim(), section, StringComparison.OrdinalIgnoreCase);
                    if (inSection) sectionEnd = i + 1;
                    continue;
                }
                if (!inSection || line == "") continue;
                sectionEnd = i + 1;
                var eq = line.IndexOf('=');
                if (eq > 0 && String.Equals(line.Substring(0, eq).Trim(), key, StringComparison.OrdinalIgnoreCase)) return i;
            }
            return -1;
        }
    }
}
