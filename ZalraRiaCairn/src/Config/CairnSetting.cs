using System;
using System.Collections.Generic;

namespace ZalraRia.Cairn.Config;

/// <summary>Ways to normalize text settings.</summary>
public static class TextRules
{
    /// <summary>Stored as written; the player's notes keep their spelling.</summary>
    public static string Verbatim(string? value) => value ?? "";

    /// <summary>Stored trimmed.</summary>
    public static string Trimmed(string? value) => (value ?? "").Trim();

    /// <summary>Stored trimmed, falling back where the feature needs a non-blank answer.</summary>
    public static Func<string?, string> Key(string fallback) => value => string.IsNullOrWhiteSpace(value) ? fallback : value!.Trim();
}

/// <summary>One editable setting. Where it is kept is the store's business, not the setting's.</summary>
public abstract class CairnSetting
{
    private protected CairnSetting(string section, string key, SettingScope scope, string description, IReadOnlyList<string>? choices, bool hidden)
    {
        if (string.IsNullOrWhiteSpace(section) || section.Trim() != section) throw new ArgumentException("Expected a trimmed section name.", nameof(section));
        if (string.IsNullOrWhiteSpace(key) || key.Trim() != key) throw new ArgumentException("Expected a trimmed key.", nameof(key));
        if (!Enum.IsDefined(typeof(SettingScope), scope)) throw new ArgumentException("Unknown scope.", nameof(scope));
        if (string.IsNullOrWhiteSpace(description)) throw new ArgumentException("Expected a description.", nameof(description));
        // A hidden setting would not appear in the window, so this keeps every cheat in view.
        if (hidden && scope == SettingScope.Cheat) throw new ArgumentException(section + "." + key + ": a cheat cannot be hidden; cheats stay visible for review.", nameof(hidden));

        Section = section;
        Key = key;
        Scope = scope;
        Description = description;
        Choices = choices ?? NoChoices;
        Hidden = hidden;
    }

    /// <summary>The group the window sorts it under, and the section it is written to.</summary>
    public string Section { get; }

    /// <summary>The setting within that section, as the file and the settings window show it.</summary>
    public string Key { get; }

    /// <summary>Section and key together, which is how the converter names a setting.</summary>
    public string Id => Section + "." + Key;

    /// <summary>The setting's scope.</summary>
    public SettingScope Scope { get; }

    /// <summary>What the player reads in the window.</summary>
    public string Description { get; }

    /// <summary>Choice settings only; empty otherwise.</summary>
    public IReadOnlyList<string> Choices { get; }

    /// <summary>Whether the setting is hidden; never true for a cheat.</summary>
    public bool Hidden { get; }

    /// <summary>The type of this setting's value.</summary>
    public abstract System.Type ValueType { get; }

    /// <summary>The default value, boxed.</summary>
    public abstract object DefaultValue { get; }

    /// <summary>The safe value, boxed (cheat settings only).</summary>
    public abstract object? SafeValue { get; }

    /// <summary>The lower bound, for settings that have one.</summary>
    public abstract object? Minimum { get; }

    /// <summary>The upper bound, for settings that have one.</summary>
    public abstract object? Maximum { get; }

    /// <summary>Normalize a boxed value to this setting's own type; a non-matching value falls back to the default.</summary>
    public abstract object NormalizeBoxed(object? value);

    public override string ToString() => Id + " (" + Scope + (Hidden ? ", hidden" : "") + ")";

    private static readonly IReadOnlyList<string> NoChoices = Array.Empty<string>();

    // ------------------------------------------------------------------ constructors

    /// <summary>A plain switch.</summary>
    public static CairnSetting<bool> Toggle(string section, string key, bool defaultValue, SettingScope scope, string description, bool? safe = null, bool hidden = false) =>
        new(section, key, scope, description, defaultValue, safe, null, v => v, hidden: hidden);

    /// <summary>A whole number with hard limits, enforced when the value is read.</summary>
    public static CairnSetting<int> Integer(string section, string key, int defaultValue, int min, int max, SettingScope scope, string description)
    {
        if (min > max) throw new ArgumentException("Minimum above maximum.", nameof(min));
        return new CairnSetting<int>(section, key, scope, description, defaultValue, null, (min, max), v => Math.Min(max, Math.Max(min, v)));
    }

    /// <summary>A number with hard limits, enforced when the value is read.</summary>
    public static CairnSetting<float> Number(string section, string key, float defaultValue, float min, float max, SettingScope scope, string description)
    {
        // Written as !(min <= max) so that a NaN bound, for which every comparison is false, is
        // also rejected.
        if (!(min <= max) || float.IsInfinity(min) || float.IsInfinity(max)) throw new ArgumentException("Expected a finite range.", nameof(min));
        // NaN and infinity fall back to the default, since Math.Min and Math.Max would let NaN
        // through. Finite values are clamped, so 7 with limits 0 to 5 becomes 5.
        return new CairnSetting<float>(section, key, scope, description, defaultValue, null, (min, max), v => !float.IsNaN(v) && !float.IsInfinity(v) ? Math.Min(max, Math.Max(min, v)) : defaultValue);
    }

    /// <summary>A closed list. Anything else falls back to the default.</summary>
    public static CairnSetting<TEnum> Choice<TEnum>(string section, string key, TEnum defaultValue, SettingScope scope, string description)
        where TEnum : struct, Enum =>
        new(section, key, scope, description, defaultValue, null, null, v => Enum.IsDefined(typeof(TEnum), v) ? v : defaultValue, Enum.GetNames(typeof(TEnum)));

    /// <summary>Text is still normalized, so the converter sees one spelling.</summary>
    public static CairnSetting<string> Text(string section, string key, string defaultValue, SettingScope scope, string description, Func<string?, string> normalize, bool hidden = false) =>
        new(section, key, scope, description, defaultValue, null, null, normalize ?? throw new ArgumentNullException(nameof(normalize)), hidden: hidden);
}

/// <summary>One setting with its own default, safe value and rule.</summary>
public sealed class CairnSetting<T> : CairnSetting
{
    private readonly Func<T, T> normalize;
    private readonly bool hasSafe;
    private readonly (T Min, T Max)? range;

    internal CairnSetting(string section, string key, SettingScope scope, string description,
        T defaultValue, object? safe, (T Min, T Max)? range, Func<T, T> normalize, IReadOnlyList<string>? choices = null, bool hidden = false)
        : base(section, key, scope, description, choices, hidden)
    {
        this.normalize = normalize ?? throw new ArgumentNullException(nameof(normalize));
        this.range = range;

        // The default must already satisfy the setting's rule, so a default outside Integer or
        // Number limits, or a Choice default that is not a defined name, fails at construction and
        // not later at read time.
        if (!EqualityComparer<T>.Default.Equals(normalize(defaultValue), defaultValue))
        {
            throw new ArgumentException(Id + ": the default is outside its own rule.", nameof(defaultValue));
        }

        Default = defaultValue;
        // A cheat must default to its safe value, so a fresh or reset configuration never starts
        // with the cheat turned on.
        if (scope == SettingScope.Cheat)
        {
            if (safe == null) throw new ArgumentException(Id + ": a cheat needs a safe value.", nameof(safe));
            // The cast throws InvalidCastException, not ArgumentException, when the safe value is
            // boxed as another type.
            if (!EqualityComparer<T>.Default.Equals(defaultValue, (T)safe)) throw new ArgumentException(Id + ": a cheat must default to its safe value.", nameof(defaultValue));
            Safe = (T)safe;
            hasSafe = true;
        }
        else
        {
            if (safe != null) throw new ArgumentException(Id + ": only cheats have a safe value.", nameof(safe));
            // A plain setting reports Safe as its default, but SafeValue stays null because
            // hasSafe is false.
            Safe = defaultValue;
        }
    }

    /// <summary>The default value.</summary>
    public T Default { get; }

    /// <summary>The safe value for a cheat setting; equals Default for plain settings.</summary>
    public T Safe { get; }

    /// <summary>Applies this setting's rule.</summary>
    public T Normalize(T value) => normalize(value);

    // ------------------------------------------------------------------ boxed view

    /// <summary>The declared type of this setting's value.</summary>
    public override System.Type ValueType => typeof(T);

    /// <summary>The typed Default, boxed.</summary>
    public override object DefaultValue => Default!;

    /// <summary>The Safe value when this setting has one (cheats), null otherwise.</summary>
    public override object? SafeValue => hasSafe ? Safe : null;

    /// <summary>The lower/upper bound when Integer/Number set one; null for unbounded kinds.</summary>
    public override object? Minimum => range.HasValue ? (object?)range.Value.Min : null;

    /// <summary>See <see cref="Minimum"/>.</summary>
    public override object? Maximum => range.HasValue ? (object?)range.Value.Max : null;

    /// <summary>Normalize the boxed value to this setting's own type via the setting's rule, falling back to Default when the value does not match.</summary>
    public override object NormalizeBoxed(object? value) => value is T typed ? Normalize(typed)! : Default!;
}
