using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;

namespace ZalraRia.Cairn.Conversion
{
    /// <summary>
    /// A fact about an import that is not itself a setting: the report's audit trail.
    /// </summary>
    public sealed class ImportNote
    {
        internal ImportNote(ImportNoteKind kind, string source, string text)
        {
            Kind = kind;
            Source = source;
            Text = text;
        }

        public ImportNoteKind Kind { get; }
        public string Source { get; }
        public string Text { get; }

        public override string ToString() { return Kind + " " + Source + ": " + Text; }
    }

    public sealed class ImportValue
    {
        internal ImportValue(string settingId, object value, string source)
        {
            SettingId = settingId;
            Value = value;
            Source = source;
        }

        public string SettingId { get; }
        public object Value { get; }
        public string Source { get; }     // what the file called it, for the report
    }

    /// <summary>
    /// What an import will set, produced entirely before anything is touched.
    /// </summary>
    public sealed class ImportPlan
    {
        internal ImportPlan(string source, IReadOnlyList<ImportValue> values, IReadOnlyList<ImportNote> notes)
        {
            Source = source;
            Values = values;
            Notes = notes;
        }

        public string Source { get; }
        public IReadOnlyList<ImportValue> Values { get; }
        public IReadOnlyList<ImportNote> Notes { get; }

        /// <summary>
        /// The source, one line per value it sets, then the notes.
        /// </summary>
        public string Report()
        {
            return string.Join("\n", new[] { "Source: " + Source }
                .Concat(Values.Select(v => "Set " + v.SettingId + " = " + Format(v.Value) +
                                           " (from " + v.Source + ")"))
                .Concat(Notes.Select(n => n.ToString())));
        }

        internal static string Format(object value)
        {
            if (value is float)
                return ((float)value).ToString("R", CultureInfo.InvariantCulture);
            if (value is bool)
                return (bool)value ? "true" : "false";
            // A null value formats as an empty string.
            return System.Convert.ToString(value, CultureInfo.InvariantCulture) ?? "";
        }
    }
}
