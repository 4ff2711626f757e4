/*
 * Keeps an INI file's lines in memory, read once at construction (an empty list when the file does
 * not exist), and edits that list in place. Every read and write goes through FindKey, which scans
 * for the section header and the key. It returns the key's line, plus the place where a new key of
 * that section belongs. SetValue replaces the key's line, inserts a line after the section's last
 * entry, or appends a new section at the end. Dispose writes the whole list back only when a
 * SetValue has marked it changed.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;

namespace Branoria.RapidScope.Settings
{
    /// <summary>
    /// An INI file: "[section]" lines and "key=value" lines; section and key names ignore case.
    /// Changes are written back when the file is disposed.
    /// </summary>
    public class IniFile : IDisposable
    {
        private readonly string _path;
        private readonly List<string> _lines;
        private bool _modified;

        public IniFile(string path)
        {
            _path = path;
            _lines = File.Exists(path) ? new List<string>(File.ReadAllLines(path)) : new List<string>();
        }

        /// <summary>
        /// The value, or "" when the key is missing.
        /// </summary>
        public string GetValueStringAcceptEmpty(string section, string key)
        {
            return GetValue(section, key) ?? "";
        }

        public int GetValueInt(string section, string key, int defaultValue)
        {
            int value;
            // A missing key gives null here; TryParse then fails, and defaultValue is returned, as
            // it is for non-numeric text.
            return int.TryParse(GetValue(section, key), NumberStyles.Integer, CultureInfo.InvariantCulture, out value) ? value : defaultValue;
        }

        public void SetValue(string section, string key, int value)
        {
            SetValue(section, key, value.ToString(CultureInfo.InvariantCulture));
        }

        public void SetValue(string section, string key, string value)
        {
            var line = key + "=" + value;
            int sectionEnd;
            var index = FindKey(section, key, out sectionEnd);
            // For lines "[A]", "x=1", "", "[B]" and key y in A, FindKey returns -1 with sectionEnd
            // 2, so "y=…" is inserted before the blank line.
            if (0 <= index)
            {
                _lines[index] = line;
            }
            else if (0 <= sectionEnd)
            {
                _lines.Insert(sectionEnd, line);
            }
            else
            {
                _lines.Add("[" + section + "]");
                _lines.Add(line);
            }
            _modified = true;
        }

        private string GetValue(string section, string key)
        {
            int sectionEnd;
            var index = FindKey(section, key, out sectionEnd);
            // Only the first '=' splits the line, so "k = a=b" yields "a=b".
            return 0 <= index ? _lines[index].Substring(_lines[index].IndexOf('=') + 1).Trim() : null;
        }

        /// <summary>
        /// The line of the key in the section, or -1; sectionEnd is where the section's last
        /// entry ends, or -1 when there is no such section.
        /// </summary>
        private int FindKey(string section, string key, out int sectionEnd)
        {
            sectionEnd = -1;
            var inSection = false;
            for (var i = 0; i < _lines.Count; i++)
            {
                var line = _lines[i].Trim();
                if (line.StartsWith("[") && line.EndsWith("]"))
                {
                    // Each header resets inSection, so two sections of the same name are both
                    // searched and the first matching key wins.
                    inSection = string.Equals(line.Substring(1, line.Length - 2).Trim(), section, StringComparison.OrdinalIgnoreCase);
                    if (inSection)
                    {
                        sectionEnd = i + 1;
                    }
                    continue;
                }
                if (!inSection || line.Length == 0 || line.StartsWith(";"))
                {
                    continue;
                }
                // Blank lines and ';' comments do not move sectionEnd, so inserted keys follow the
                // last real entry.
                sectionEnd = i + 1;
                var separator = line.IndexOf('=');
                // separator must be above zero, so a line starting with '=' never matches a key.
                if (0 < separator && string.Equals(line.Substring(0, separator).Trim(), key, StringComparison.OrdinalIgnoreCase))
                {
                    return i;
                }
            }
            return -1;
        }

        public void Dispose()
        {
            if (_modified)
            {
                File.WriteAllLines(_path, _lines);
                // Clearing the flag keeps a second Dispose from writing the file again.
                _modified = false;
            }
        }
    }
}
