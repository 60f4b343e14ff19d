using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;

namespace ZalraRia.Cairn.Hud;

/// <summary>
/// Which compass markers a world shows, kept as plain text, one entry per line
/// after a header:
///
/// cairn-markers 1
/// type:Death
/// pin:-4625,-943,Death
///
/// A "type:" entry shows every pin of that type; a "pin:" entry names one pin
/// by its rounded world coordinates and type. Text without the header reads as
/// the default set.
/// </summary>
public sealed class MarkerChoices
{
    public const string Header = "cairn-markers 1";
    private readonly SortedSet<string> entries;

    private MarkerChoices(IEnumerable<string> entries)
    {
        // Ordinal sorting with no duplicates keeps the serialized text stable, whatever order
        // entries were added in.
        this.entries = new SortedSet<string>(entries, StringComparer.Ordinal);
    }

    /// <summary>The first set: death markers on.</summary>
    public static MarkerChoices Default => new MarkerChoices(new[] { "type:Death" });

    public static MarkerChoices Empty => new MarkerChoices(Array.Empty<string>());

    public IReadOnlyList<string> Entries => entries.ToList();

    public bool Contains(string entry) => entries.Contains(entry);

    /// <summary>
    /// Adding an entry that is already present gives an equal set; the original set is never
    /// changed.
    /// </summary>
    public MarkerChoices With(string entry)
    {
        if (!IsEntry(entry))
        {
            throw new ArgumentException("Not a marker entry: " + entry, nameof(entry));
        }

        return new MarkerChoices(entries.Concat(new[] { entry }));
    }

    /// <summary>
    /// Removing an entry that is absent is not an error.
    /// </summary>
    public MarkerChoices Without(string entry) => new MarkerChoices(entries.Where(e => e != entry));

    /// <summary>The key for this world's choices: numeric, short, and per
    /// world, so one world's choices never ride into another's.</summary>
    public static string DataKey(long worldId)
        => "Cairn.compassMarkers." + worldId.ToString(CultureInfo.InvariantCulture);

    /// <summary>World coordinates rounded to whole units, plus the pin's type.</summary>
    public static string PinKey(float x, float z, string pinType)
        => "pin:" + Math.Round(x, MidpointRounding.AwayFromZero).ToString("0", CultureInfo.InvariantCulture)
            + "," + Math.Round(z, MidpointRounding.AwayFromZero).ToString("0", CultureInfo.InvariantCulture)
            + "," + pinType;

    public static bool IsEntry(string entry)
    {
        if (string.IsNullOrEmpty(entry))
        {
            return false;
        }

        if (entry.StartsWith("type:", StringComparison.Ordinal))
        {
            // A type name is letters, digits or underscores, so it can never contain the pin's
            // comma or a newline.
            return IsName(entry.Substring(5));
        }

        if (!entry.StartsWith("pin:", StringComparison.Ordinal))
        {
            return false;
        }

        // Coordinates must be whole integers with an optional sign; "1.5" or a missing part fails.
        string[] parts = entry.Substring(4).Split(',');
        return parts.Length == 3
            && int.TryParse(parts[0], NumberStyles.AllowLeadingSign, CultureInfo.InvariantCulture, out _)
            && int.TryParse(parts[1], NumberStyles.AllowLeadingSign, CultureInfo.InvariantCulture, out _)
            && IsName(parts[2]);
    }

    public string Serialize()
    {
        // Newline-joined under the header; Parse reads this form back exactly.
        return string.Join("\n", new[] { Header }.Concat(entries));
    }

    public static MarkerChoices Parse(string text)
    {
        // Empty or whitespace text gives the default set, so new worlds start with death markers
        // on.
        if (string.IsNullOrWhiteSpace(text))
        {
            return Default;
        }

        // Carriage returns are dropped and lines trimmed, so line endings and stray blank lines do
        // not matter.
        var lines = text.Replace("\r", "").Split('\n')
            .Select(l => l.Trim()).Where(l => l.Length > 0).ToList();
        if (lines.Count == 0 || lines[0] != Header)
        {
            // No header, no set: a default beats filtering a note we did not write.
            return Default;
        }

        // Malformed lines are dropped one at a time, keeping the valid ones rather than rejecting
        // the whole set.
        return new MarkerChoices(lines.Skip(1).Where(IsEntry));
    }

    private static bool IsName(string name)
        => name.Length > 0 && name.All(c => char.IsLetterOrDigit(c) || c == '_');
}
