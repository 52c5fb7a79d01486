using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using ZalraRia.Tempest.Config;
using ZalraRia.Tempest.Weather;

namespace ZalraRia.Tempest.Conversion
{
    /// <summary>
    /// One value, prepared for the catalog to write after the dry run.
    /// </summary>
    public readonly struct ImportValue
    {
        public ImportValue(string settingId, object value, string source)
        {
            SettingId = settingId;
            Value = value;
            Source = source;
        }

        public string SettingId { get; }
        public object Value { get; }
        /// <summary>Where it came from, for the preview; never written.</summary>
        public string Source { get; }
    }

    /// <summary>
    /// What the dry run reports; names only, no personal path (it is chat, too).
    /// </summary>
    public sealed class ImportPlan
    {
        internal ImportPlan(IReadOnlyList<ImportValue> values, IReadOnlyList<string> otherDisabled, IReadOnlyList<string> notes)
        {
            Values = values;
            OtherDisabled = otherDisabled;
            Notes = notes;
        }

        public IReadOnlyList<ImportValue> Values { get; }
        /// <summary>The environments the source file switched off that have no switch here.</summary>
        public IReadOnlyList<string> OtherDisabled { get; }
        public IReadOnlyList<string> Notes { get; }

        /// <summary>
        /// The chat form.
        /// </summary>
        public string Report()
        {
            StringBuilder s = new StringBuilder();
            s.Append("Source: NoFogBruh");
            foreach (ImportValue v in Values)
            {
                // Cast to bool: Plan only ever fills Values with true or false.
                s.Append("\nSet " + v.SettingId + " = " + ((bool)v.Value ? "true" : "false") + " (from " + v.Source + ")");
            }
            if (OtherDisabled.Count != 0)
            {
                // Only the names this file adds; MergeOther joins them with the current list.
                s.Append("\nSet " + TempestSettings.Filter.OtherDisabled.Id
                    + " = " + string.Join(", ", OtherDisabled) + " (merged with the current list)");
            }
            foreach (string note in Notes)
            {
                s.Append("\nNote: " + note);
            }
            return s.ToString();
        }
    }

    /// <summary>
    /// One line of a config file, minus the commentary.
    /// </summary>
    public readonly struct SourceEntry
    {
        public SourceEntry(string section, string key, string value)
        {
            Section = section;
            Key = key;
            Value = value;
        }

        public string Section { get; }
        public string Key { get; }
        public string Value { get; }
    }

    public static class SourceConfig
    {
        /// <summary>
        /// BepInEx's own file, past comments and sections: Key = Value, first equals sign wins.
        /// </summary>
        public static IReadOnlyList<SourceEntry> Parse(string text)
        {
            List<SourceEntry> parsed = new List<SourceEntry>();
            string section = "";
            // Splitting on '\n' leaves any '\r', which Trim then strips.
            foreach (string raw in (text ?? "").Split('\n'))
            {
                string line = raw.Trim();
                if (line.Length == 0 || line[0] == '#')
                {
                    continue;
                }
                // A bracketed line changes the section for every following key until the next one.
                if (line[0] == '[' && line[line.Length - 1] == ']')
                {
                    section = line.Substring(1, line.Length - 2).Trim();
                    continue;
                }
                int equals = line.IndexOf('=');
                // No equals sign, or one in first place, means the line has no key and is skipped.
                if (equals <= 0)
                {
                    continue;
                }
                string key = line.Substring(0, equals).Trim();
                if (key.Length != 0)
                {
                    // Everything after the first equals sign is the value, so values may hold '='.
                    parsed.Add(new SourceEntry(section, key, line.Substring(equals + 1).Trim()));
                }
            }
            return parsed;
        }
    }

    /// <summary>
    /// NoFogBruh's own words onto the catalog: named keys up, enable lists down.
    /// </summary>
    public static class SourceImport
    {
        public const string NoFogBruhFile = "vapok.mods.nofogbruh.cfg";
        private const string SectionPrefix = "Weather Events - ";

        /// <summary>
        /// Named toggles become the matching switch; disabled environments with no switch land in the
        /// disabled list; the rest is noted and forgotten. Nothing here writes.
        /// </summary>
        public static ImportPlan Plan(string text)
        {
            List<ImportValue> values = new List<ImportValue>();
            List<string> other = new List<string>();
            List<string> notes = new List<string>();

            // Section and key joined by a newline, which no parsed line can hold, so the two parts
            // cannot blend into a false match.
            Dictionary<string, WeatherSwitch> bySource = WeatherSwitches.All.ToDictionary(s => s.SourceSection + "\n" + s.Key, StringComparer.Ordinal);

            foreach (SourceEntry entry in SourceConfig.Parse(text))
            {
                // Only weather-event sections are read; all other sections are ignored without a
                // note.
                if (!entry.Section.StartsWith(SectionPrefix, StringComparison.Ordinal))
                {
                    continue;
                }
                string where = "[" + entry.Section + "] " + entry.Key;
                // bool.TryParse ignores case, so "True" and "FALSE" both count.
                if (!bool.TryParse(entry.Value, out bool on))
                {
                    notes.Add(where + " = " + entry.Value + ": not true or false, skipped");
                    continue;
                }
                // A named switch wins over the environment pattern even when its key also fits
                // "Enable X Weather".
                if (bySource.TryGetValue(entry.Section + "\n" + entry.Key, out WeatherSwitch named))
                {
                    values.Add(new ImportValue(TempestSettings.Filter.Switches[named].Id, on, where));
                    continue;
                }

                string name = DynamicEnvironment(entry.Key);
                if (name == null)
                {
                    notes.Add(where + ": unknown key, skipped");
                }
                else if (on)
                {
                    notes.Add(where + ": other environment " + name + " stays allowed (nothing to import)");
                }
                else
                {
                    other.Add(name);
                }
            }

            // Each environment name once, the first spelling kept when only case differs.
            return new ImportPlan(values, other.Distinct(StringComparer.OrdinalIgnoreCase).ToList(), notes);
        }

        /// <summary>
        /// The disabled list afterwards: what was there plus the imported names.
        /// </summary>
        public static string MergeOther(string current, IEnumerable<string> imported) => WeatherFilter.NormalizeList(string.Join(",", new[] { current ?? "" }.Concat(imported ?? Enumerable.Empty<string>())));

        private static string DynamicEnvironment(string key)
        {
            // The length check needs at least one character between "Enable " and " Weather".
            if (key.StartsWith("Enable ", StringComparison.Ordinal) && key.EndsWith(" Weather", StringComparison.Ordinal) && key.Length > "Enable ".Length + " Weather".Length)
            {
                string name = key.Substring("Enable ".Length, key.Length - "Enable ".Length - " Weather".Length).Trim();
                // An environment name is one word; a longer one is not taken.
                if (name.Length != 0 && name.IndexOf(' ') < 0)
                {
                    return name;
                }
            }
            return null;
        }
    }
}
