using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace Garretor.Dispenser.TackTimes.Extensions
{
    /// <summary>
    /// Plain INI text: a "[Section]" line, then "Key=Value" lines.
    /// </summary>
    public static class IniParser
    {
        public static List<string> ReadSectionNames(string path)
        {
            return File.ReadAllLines(path).Select(SectionName).Where(name => name != null).ToList();
        }

        /// <summary>
        /// The key's value in the section; null when the file, section or key is missing.
        /// </summary>
        public static string ReadItemValue(this string path, string section, string key)
        {
            if (!File.Exists(path)) return null;
            string current = null;
            foreach (var line in File.ReadAllLines(path).Select(l => l.Trim()))
            {
                if (SectionName(line) is string name) current = name;
                else if (current == section && line.StartsWith(key + "=")) return line.Substring(key.Length + 1);
            }
            return null;
        }

        /// <summary>
        /// The name in a "[Section]" line; null for any other line.
        /// </summary>
        private static string SectionName(string line)
        {
            line = line.Trim();
            return line.StartsWith("[") && line.EndsWith("]") ? line.Substring(1, line.Length - 2) : null;
        }

        /// <summary>
        /// Replaces the key's value in place, or adds the key, and the section, when missing; creates the
        /// file and its folder when missing.
        /// </summary>
        public static void WriteValue(this string path, string section, string key, string value)
        {
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            var lines = File.Exists(path) ? File.ReadAllLines(path).ToList() : new List<string>();
            int start = lines.FindIndex(l => l.Trim() == $"[{section}]");
            if (start < 0)
            {
                lines.Add($"[{section}]");
                lines.Add($"{key}={value}");
            }
            else
            {
                int end = lines.FindIndex(start + 1, l => l.Trim().StartsWith("["));
                if (end < 0) end = lines.Count;
                int at = lines.FindIndex(start + 1, end - start - 1, l => l.Trim().StartsWith(key + "="));
                if (at < 0) lines.Insert(end, $"{key}={value}");
                else lines[at] = $"{key}={value}";
            }
            File.WriteAllLines(path, lines);
        }
    }
}
