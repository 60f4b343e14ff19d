using System;
using System.Collections.Generic;

namespace ZalraRia.Cairn.Conversion
{
    public readonly struct SourceEntry
    {
        public SourceEntry(string section, string key, string value)
        {
            Section = section;
            Key = key;
            Value = value;
        }

        /// <summary>
        /// Raw section text, as the file wrote it. Converters decide what it means; the
        /// parser does not guess.
        /// </summary>
        public string Section { get; }
        public string Key { get; }
        public string Value { get; }
    }

    /// <summary>
    /// Parses a foreign mod's .cfg into entries, in file order. Deliberately shallow: it
    /// reports what the file said and nothing about what that means; each converter decides
    /// what to keep.
    /// </summary>
    public static class SourceConfig
    {
        public static IReadOnlyList<SourceEntry> Parse(string text)
        {
            var entries = new List<SourceEntry>();
            string section = "";
            // Only "\n" is split, but Trim removes a trailing "\r", so CRLF files parse the same
            // way.
            foreach (string raw in (text ?? "").Split('\n'))
            {
                string line = raw.Trim();
                if (line.Length == 0 || line[0] == '#') continue;
                // A section header needs brackets at both ends of the trimmed line. Entries before
                // any header get the empty section.
                if (line[0] == '[' && line[line.Length - 1] == ']')
                {
                    section = line.Substring(1, line.Length - 2).Trim();
                    continue;
                }
                int eq = line.IndexOf('=');
                // A line with no "=", or starting with one, has no key and is skipped without a
                // note.
                if (eq <= 0) continue;
                string key = line.Substring(0, eq).Trim();
                if (key.Length == 0) continue;
                // The value is split at the first "=", so later "=" signs stay in the value.
                // Duplicate keys are all kept in file order.
                entries.Add(new SourceEntry(section, key, line.Substring(eq + 1).Trim()));
            }
            return entries;
        }
    }
}
