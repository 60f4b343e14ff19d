using System;
using System.Collections.Generic;
using System.Linq;
using ZalraRia.Cairn.Hud;

namespace ZalraRia.Cairn.Conversion
{
    /// <summary>
    /// One saved set of marker choices, keyed by the world and the character it was saved
    /// from.
    /// </summary>
    public sealed class MarkerSet
    {
        internal MarkerSet(string world, string character, MarkerChoices choices)
        {
            World = world;
            Character = character;
            Choices = choices;
        }

        public string World { get; }
        public string Character { get; }
        public MarkerChoices Choices { get; }
    }

    /// <summary>
    /// A file of marker choices: one "&lt;world&gt;/&lt;character&gt;|&lt;entry&gt;" line per
    /// entry. This type owns only the format and its semantics.
    /// </summary>
    public sealed class MarkerImport
    {
        private MarkerImport(IReadOnlyList<MarkerSet> sets, IReadOnlyList<ImportNote> notes)
        {
            Sets = sets;
            Notes = notes;
        }

        public IReadOnlyList<MarkerSet> Sets { get; }
        public IReadOnlyList<ImportNote> Notes { get; }

        public MarkerSet For(string world, string character)
        {
            // Matching is ordinal and case-sensitive, so names that differ only in case are
            // separate sets.
            return Sets.FirstOrDefault(s =>
                string.Equals(s.World, world, StringComparison.Ordinal) &&
                string.Equals(s.Character, character, StringComparison.Ordinal));
        }

        public string Serialize()
        {
            // A set with no entries still writes a "world/character|" line, so Parse brings it
            // back as an empty set instead of dropping it.
            return string.Join("\n", Sets.SelectMany(s => s.Choices.Entries.Count == 0
                ? new[] { s.World + "/" + s.Character + "|" }
                : s.Choices.Entries.Select(e => s.World + "/" + s.Character + "|" + e)));
        }

        public string Without(string world, string character)
        {
            // The notes are dropped because only the remaining sets are serialized.
            return new MarkerImport(
                Sets.Where(s =>
                    !string.Equals(s.World, world, StringComparison.Ordinal) ||
                    !string.Equals(s.Character, character, StringComparison.Ordinal)).ToArray(),
                Array.Empty<ImportNote>()).Serialize();
        }

        /// <summary>
        /// Layers incoming over this import: where incoming has a set for a world and
        /// character, it replaces this import's set outright.
        /// </summary>
        public MarkerImport Merge(MarkerImport incoming)
        {
            // Replacement is per world and character, not per entry. Sets only in this import keep
            // their order and come first, and incoming sets follow.
            return new MarkerImport(
                Sets.Where(s => incoming.For(s.World, s.Character) == null).Concat(incoming.Sets).ToArray(),
                Notes.Concat(incoming.Notes).ToArray());
        }

        /// <summary>
        /// Repeated world/character lines join in file order. A line without a world, a
        /// character and a "|" is a note, and so is an entry outside the marker vocabulary.
        /// </summary>
        public static MarkerImport Parse(string text)
        {
            var order = new System.Collections.Generic.List<(string World, string Character)>();
            var joined = new System.Collections.Generic.Dictionary<(string World, string Character), MarkerChoices>();
            var notes = new System.Collections.Generic.List<ImportNote>();
            int number = 0;
            foreach (string rawLine in (text ?? "").Replace("\r", "").Split('\n'))
            {
                number++;
                string line = rawLine.Trim();
                if (line.Length == 0 || line[0] == '#') continue;
                int bar = line.IndexOf('|');
                // The last slash before the bar splits world from character, so a world name may
                // contain slashes but a character name cannot. A slash at index 0 or right before
                // the bar means an empty world or character.
                int slash = bar < 0 ? -1 : line.LastIndexOf('/', bar);
                if (bar < 0 || slash <= 0 || slash == bar - 1)
                {
                    notes.Add(new ImportNote(ImportNoteKind.Fallback, "line " + number,
                        "not \"<world>/<character>|<entry>\": " + line));
                    continue;
                }
                // The key is not trimmed, so spaces around the slash become part of the names.
                var key = (line.Substring(0, slash), line.Substring(slash + 1, bar - slash - 1));
                if (!joined.ContainsKey(key))
                {
                    joined[key] = MarkerChoices.Empty;
                    // The first occurrence fixes the set's position, and later lines for the same
                    // key join its existing set.
                    order.Add(key);
                }
                string entry = line.Substring(bar + 1).Trim();
                // An empty entry still registers the key, which matches how Serialize writes an
                // empty set.
                if (entry.Length == 0) continue;
                if (MarkerChoices.IsEntry(entry))
                {
                    joined[key] = joined[key].With(entry);
                }
                else
                {
                    notes.Add(new ImportNote(ImportNoteKind.Fallback, "line " + number,
                        "unknown marker entry skipped: " + entry));
                }
            }
            return new MarkerImport(
                order.Select(k => new MarkerSet(k.World, k.Character, joined[k])).ToList(),
                notes);
        }
    }
}
