/*
 * Turns the text of a legacy mod configuration into an ImportPlan: a list of Cairn setting values,
 * each tagged with the legacy entry it came from, plus notes on entries that were skipped,
 * unknown, unreadable, clamped, graded or merged. Plan parses the text with SourceConfig.Parse and
 * routes each entry by source. An entry goes either through a lookup table to a single setting
 * (Simple, then Convert) or through the effect tables for the two fog sources. Within a plan, and
 * again within Combine, the values list holds at most one value per setting id, and each path
 * decides which value survives a clash. Combine folds several plans in the order given, so plan
 * order matters for every setting where the first value is kept.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using ZalraRia.Cairn.Config;
using ZalraRia.Cairn.Visibility;

namespace ZalraRia.Cairn.Conversion;

/// <summary>
/// Legacy settings to Cairn settings, and a plan that says what happened with each.
/// Nothing is written and no file is read here; the console and the tests decide that.
/// </summary>
public static class SourceImport
{
    /// <summary>The file name the game uses for each source.</summary>
    public static string FileName(ImportSource source) => source switch
    {
        ImportSource.PathfinderConfig => "dev.crystal.pathfinder.cfg",
        ImportSource.NoFogBruhConfig => "vapok.mods.nofogbruh.cfg",
        ImportSource.BetterFogConfig => "JevMods.BetterFog.cfg",
        ImportSource.TimeWeatherHudConfig => "lazly.valheim.timeweatherhud.cfg",
        _ => throw new ArgumentException("Unknown source.", nameof(source)),
    };

    /// <summary>The marker list TimeWeatherHUD keeps beside its configuration.</summary>
    public const string MarkersFileName = "lazly.valheim.timeweatherhud.markers.txt";

    /// <summary>Plans one file. Unknown names are reported and left out.</summary>
    public static ImportPlan Plan(ImportSource source, string text, bool serverFile)
    {
        // Both lists are filled in entry order, and that order decides which legacy entry wins
        // whenever two of them map to the same setting.
        var values = new List<ImportValue>();
        var notes = new List<ImportNote>();

        // The source is only checked inside the loop, so text with no entries yields an empty plan
        // even for a source this switch does not know.
        foreach (var entry in SourceConfig.Parse(text))
        {
            // from is the legacy id, section and key joined by a dot. Every lookup table below is
            // keyed in this form and compared ordinally, so case matters.
            var from = entry.Section + "." + entry.Key;
            switch (source)
            {
                case ImportSource.PathfinderConfig:
                    Simple(Pf, from, entry.Value, values, notes);
                    break;
                case ImportSource.TimeWeatherHudConfig:
                    // The whole UI section of TimeWeatherHUD is dropped with one Skipped note per
                    // entry before the table lookup, so these keys never show up as Unknown.
                    if (entry.Section == "UI")
                    {
                        notes.Add(new ImportNote(ImportNoteKind.Skipped, from, "Cairn follows the game language and always uses the game font through the kit"));
                        break;
                    }

                    Simple(Tw, from, entry.Value, values, notes);
                    break;
                case ImportSource.NoFogBruhConfig:
                    // NoFogBruh gets the whole entry and the server flag because it routes by
                    // section and may also write a server setting.
                    NoFogBruh(from, entry, serverFile, values, notes);
                    break;
                case ImportSource.BetterFogConfig:
                    BetterFog(from, entry.Value, values, notes);
                    break;
                default:
                    throw new ArgumentException("Unknown source.", nameof(source));
            }
        }

        // The plan's source label is the enum name, which Combine later joins with " + ".
        return new ImportPlan(source.ToString(), values, notes);
    }

    /// <summary>
    /// Several plans, into one configuration. For removing and allowing visibility effects,
    /// the answer that takes something away wins; for everything else the first value stays.
    /// </summary>
    public static ImportPlan Combine(IEnumerable<ImportPlan> plans)
    {
        // Materializing the plans once lets the notes, the values and the label below all walk the
        // same sequence in the same order.
        var all = (plans ?? throw new ArgumentNullException(nameof(plans))).ToList();
        var notes = all.SelectMany(p => p.Notes).ToList();
        var values = new List<ImportValue>();

        // Values are taken plan by plan in the given order, so the earlier plan's value stays
        // whenever the rule below does not pick the later one.
        foreach (var value in all.SelectMany(p => p.Values))
        {
            var at = values.FindIndex(v => v.SettingId == value.SettingId);
            if (at < 0)
            {
                values.Add(value);
                continue;
            }

            var earlier = values[at];
            // Both branches cast to bool, so they expect every value under those two sections to
            // be a boolean. Example: if plan A stores false for a remove setting and plan B stores
            // true, B replaces A. For an allow setting, A true and B false makes B win, while the
            // reverse keeps A.
            var wins = IsRemove(value.SettingId) ? (bool)value.Value && !(bool)earlier.Value
                       : IsAllow(value.SettingId) && !(bool)value.Value && (bool)earlier.Value;

            // Either way a Merged note records the clash and names the source that was replaced or
            // kept.
            if (wins)
            {
                values[at] = value;
                notes.Add(new ImportNote(ImportNoteKind.Merged, value.Source, value.SettingId + " " + ImportPlan.Format(value.Value) + " wins over " + earlier.Source));
            }
            else
            {
                notes.Add(new ImportNote(ImportNoteKind.Merged, value.Source, value.SettingId + " keeps " + ImportPlan.Format(earlier.Value) + " from " + earlier.Source));
            }
        }

        return new ImportPlan(string.Join(" + ", all.Select(p => p.Source)), values, notes);
    }

    /// <summary>
    /// Setting ids are section, dot, key, so these prefixes select every setting in the two
    /// visibility sections by section name.
    /// </summary>
    private static bool IsRemove(string id) => id.StartsWith("2 - Visibility.", StringComparison.Ordinal);
    private static bool IsAllow(string id) => id.StartsWith("3 - Visibility Server.", StringComparison.Ordinal);

    private static void NoFogBruh(string from, SourceEntry entry, bool serverFile, List<ImportValue> values, List<ImportNote> notes)
    {
        // Weather event sections are matched by prefix, so any section whose name starts this way
        // is skipped.
        if (entry.Section.StartsWith("Weather Events", StringComparison.Ordinal))
        {
            notes.Add(new ImportNote(ImportNoteKind.Skipped, from, "weather events are handed to Tempest's converter (Cairn Q2)"));
            return;
        }

        if (entry.Section is "Local Config" or "Log Output Configuration")
        {
            notes.Add(new ImportNote(ImportNoteKind.Skipped, from, "NoFogBruh's own splash, telemetry and logging; not imported"));
            return;
        }

        // Nf gives the effect, and also whether a server copy of this entry should write the
        // effect's allow setting.
        if (!Nf.TryGetValue(from, out var map))
        {
            notes.Add(new ImportNote(ImportNoteKind.Unknown, from, "not a Cairn setting"));
            return;
        }

        var (effect, warnWhenObscured) = map;
        // An unreadable value writes nothing for the effect, which leaves it to another key for
        // the same effect or to Cairn's default.
        if (!TryBool(entry.Value, out var enabled))
        {
            notes.Add(new ImportNote(ImportNoteKind.Fallback, from, "unreadable \"" + entry.Value + "\"; effect kept"));
            return;
        }

        // NoFogBruh's switches enable an effect while Cairn's remove it, hence the negation.
        // Remove merges several legacy keys onto one effect.
        Remove(effect, !enabled, from, values);

        // Only a server file that keeps a flagged effect enabled sets the matching server allow
        // setting to false, and the first writer wins. A client file, or a flagged effect that is
        // disabled, leaves that setting alone.
        if (serverFile && warnWhenObscured && enabled)
        {
            SetOnce(CairnSettings.VisibilityServer.Allow(effect), false, from, values);
        }
    }

    private static void BetterFog(string from, string text, List<ImportValue> values, List<ImportNote> notes)
    {
        if (!Bf.TryGetValue(from, out var effects))
        {
            notes.Add(new ImportNote(ImportNoteKind.Unknown, from, "not a Cairn setting"));
            return;
        }

        // The invariant culture makes the dot the decimal separator whatever the machine's locale,
        // and NaN or infinities count as unreadable.
        if (!float.TryParse(text, NumberStyles.Float, CultureInfo.InvariantCulture, out var value) || float.IsNaN(value) || float.IsInfinity(value))
        {
            notes.Add(new ImportNote(ImportNoteKind.Fallback, from, "unreadable \"" + text + "\"; effect kept"));
            return;
        }

        // Zero or less removes the effects.
        var removed = value <= 0f;
        // Example: Fog.MistOpacity = 0 writes remove true for both mist effects. A value of 0.4
        // writes remove false for both and goes on below, and 1.5 writes remove false and nothing
        // more.
        foreach (var effect in effects)
        {
            Remove(effect, removed, from, values);
        }

        // Anything between zero and vanilla is kept as a strength.
        if (!removed && value < 1f)
        {
            // BfStrength has the same keys as Bf, so the key found above is present here. Example:
            // 0.4 is stored as the strength, unless that setting was already set, and a Graded
            // note records it.
            var strength = BfStrength[from];
            SetOnce(strength, Math.Min(1f, value), from, values);
            notes.Add(new ImportNote(ImportNoteKind.Graded, from, ImportPlan.Format(value) + " of vanilla imported as " + strength.Key));
        }
    }

    private static void Remove(VisibilityEffect effect, bool remove, string from, List<ImportValue> values)
    {
        // The value is stored under the id of the effect's remove setting, not under the legacy
        // key.
        var id = CairnSettings.Visibility.Remove(effect).Id;
        var at = values.FindIndex(v => v.SettingId == id);
        // Removal is sticky: a stored true is never turned back to false, while a stored false is
        // overwritten by a later true along with its source. Example: Enable Fog Component true,
        // then Enable Distant Fog false, leaves DistanceFog removed and credited to the second
        // key.
        if (at < 0)
        {
            values.Add(new ImportValue(id, remove, from));
        }
        else if (remove && !(bool)values[at].Value)
        {
            values[at] = new ImportValue(id, true, from);
        }
    }

    /// <summary>First writer wins.</summary>
    private static void SetOnce(CairnSetting target, object value, string from, List<ImportValue> values)
    {
        // A later writer is dropped without a note, unlike in Simple.
        if (!values.Any(v => v.SettingId == target.Id))
        {
            values.Add(new ImportValue(target.Id, value, from));
        }
    }

    private static void Simple(Dictionary<string, CairnSetting> map, string from, string text, List<ImportValue> values, List<ImportNote> notes)
    {
        if (!map.TryGetValue(from, out var target))
        {
            notes.Add(new ImportNote(ImportNoteKind.Unknown, from, "not a Cairn setting"));
            return;
        }

        // A setting already set keeps its first value, and the note says so.
        if (values.Any(v => v.SettingId == target.Id))
        {
            notes.Add(new ImportNote(ImportNoteKind.Merged, from, "merged into " + target.Id + " (first value kept)"));
            return;
        }

        // Convert always returns a value: an unparsable one becomes the setting's default, with a
        // Fallback note.
        values.Add(new ImportValue(target.Id, Convert(target, text, from, notes), from));
    }

    private static object Convert(CairnSetting target, string text, string from, List<ImportNote> notes)
    {
        // Fallback returns the boxed default and records why, so each unreadable path still yields
        // a value of the setting's own type.
        object Fallback(string why)
        {
            notes.Add(new ImportNote(ImportNoteKind.Fallback, from, why + "; Cairn default " + ImportPlan.Format(target.DefaultValue)));
            return target.DefaultValue;
        }

        object Checked(object value)
        {
            // NormalizeBoxed applies the setting's own rule, and boxed Equals reveals any change
            // it made, such as a number clamped to its limit or text altered by its normalizer.
            // Example: an Integer from 0 to 100 given 250 stores 100, with a Clamped note.
            var kept = target.NormalizeBoxed(value);
            if (!Equals(kept, value))
            {
                notes.Add(new ImportNote(ImportNoteKind.Clamped, from, ImportPlan.Format(value) + " changed to " + ImportPlan.Format(kept)));
            }

            return kept;
        }

        switch (target)
        {
            case CairnSetting<bool>:
                return TryBool(text, out var flag) ? flag : Fallback("unreadable \"" + text + "\"");

            case CairnSetting<float>:
                return float.TryParse(text, NumberStyles.Float, CultureInfo.InvariantCulture, out var number) && !float.IsNaN(number) && !float.IsInfinity(number)
                    ? Checked(number)
                    : Fallback("unreadable \"" + text + "\"");

            case CairnSetting<int>:
                // Whole numbers are tried first. A decimal such as "2.5" is rounded away from zero
                // to 3 ("-2.5" to -3) before the range rule applies.
                return int.TryParse(text, NumberStyles.Integer, CultureInfo.InvariantCulture, out var whole)
                    ? Checked(whole)
                    : float.TryParse(text, NumberStyles.Float, CultureInfo.InvariantCulture, out var rounded) && !float.IsNaN(rounded) && !float.IsInfinity(rounded)
                        ? Checked((int)Math.Round(rounded, MidpointRounding.AwayFromZero))
                        : Fallback("unreadable \"" + text + "\"");

            case CairnSetting<string>:
                // Text goes through the normalizer that the Text factory requires, so the stored
                // spelling follows the setting's rule.
                return Checked(text);

            default:
                // Enum-typed settings land here. Spaces are removed and the result is matched
                // case-insensitively against the setting's Choices, so "some name" matches a
                // choice named SomeName. A non-enum type or a name with no match gets the default.
                var name = text.Replace(" ", "");
                return target.ValueType.IsEnum && target.Choices.Any(c => string.Equals(c, name, StringComparison.OrdinalIgnoreCase))
                    ? Enum.Parse(target.ValueType, name, true)
                    : Fallback("unknown value \"" + text + "\"");
        }
    }

    /// <summary>Accepts true or false in any case, around any white space.</summary>
    private static bool TryBool(string? text, out bool value)
    {
        // Null is treated as empty and so fails, and anything other than the two words, such as 1
        // or yes, is unreadable.
        var t = (text ?? "").Trim();
        if (string.Equals(t, "true", StringComparison.OrdinalIgnoreCase)) { value = true; return true; }
        if (string.Equals(t, "false", StringComparison.OrdinalIgnoreCase)) { value = false; return true; }
        value = false;
        return false;
    }

    // ------------------------------------------------------------------ maps

    private static readonly Dictionary<string, CairnSetting> Pf = new(StringComparer.Ordinal)
    {
        { "Base.MinimumRadius", CairnSettings.Radius.MinimumRadius },
        { "Base.MaximumRadius", CairnSettings.Radius.MaximumRadius },
        { "Base.LandExploreRadius", CairnSettings.Radius.LandExploreRadius },
        { "Base.SeaExploreRadius", CairnSettings.Radius.SeaExploreRadius },
        { "Multipliers.AltitudeRadiusBonus", CairnSettings.Radius.AltitudeRadiusBonus },
        { "Multipliers.ForestRadiusPenalty", CairnSettings.Radius.ForestRadiusPenalty },
        { "Multipliers.DaylightRadiusScale", CairnSettings.Radius.DaylightRadiusScale },
        { "Multipliers.WeatherRadiusScale", CairnSettings.Radius.WeatherRadiusScale },
        { "Miscellaneous.DisplayCurrentRadiusValue", CairnSettings.Radius.ShowRadius },
        { "Miscellaneous.DisplayVariables", CairnSettings.Radius.ShowRadiusInputs },
    };

    /// <summary>
    /// Several legacy keys share one effect, as the two DistanceFog keys and the two CaveMist keys
    /// do, and Remove merges them. The flag marks entries for which a server file also writes the
    /// effect's allow setting.
    /// </summary>
    private static readonly Dictionary<string, (VisibilityEffect Effect, bool WarnWhenObscured)> Nf = new(StringComparer.Ordinal)
    {
        { "General.Enable Fog Component", (VisibilityEffect.DistanceFog, false) },
        { "General.Enable Distant Fog", (VisibilityEffect.DistanceFog, false) },
        { "General.Enable Ambient Occlusion Component", (VisibilityEffect.AmbientOcclusion, false) },
        { "General.Enable Ground Mist", (VisibilityEffect.GroundMist, false) },
        { "General.Enable Fog Clouds", (VisibilityEffect.FogClouds, false) },
        { "General.Enable Mist Emitters", (VisibilityEffect.MistEmitters, false) },
        { "Ocean.Enable Ocean Mist", (VisibilityEffect.OceanMist, false) },
        { "Black Forest.Enable Troll Cave Mist", (VisibilityEffect.CaveMist, true) },
        { "Mountain.Enable Mountain Cave Mist", (VisibilityEffect.CaveMist, true) },
        { "Mountain.Enable Snow Glint", (VisibilityEffect.SnowGlint, false) },
        { "Mountain.Enable Snowstorm / Blizzard Fog", (VisibilityEffect.SnowstormFog, false) },
        { "Mistlands.Enable Mistlands Global Mist", (VisibilityEffect.MistlandsMist, true) },
        { "Mistlands.Enable Particle Mist", (VisibilityEffect.ParticleMist, true) },
        { "Ashlands.Enable Ashlands Global Mist", (VisibilityEffect.AshlandsMist, false) },
        { "Ashlands.Enable Ashlands FaderFX", (VisibilityEffect.AshlandsFader, false) },
        { "Deep North.Enable Deep North Global Mist", (VisibilityEffect.DeepNorthMist, false) },
        { "Deep North.Enable Deep North FaderFX", (VisibilityEffect.DeepNorthFader, false) },
    };

    /// <summary>
    /// One BetterFog value can drive several effects, as MistOpacity does for both mist effects.
    /// </summary>
    private static readonly Dictionary<string, VisibilityEffect[]> Bf = new(StringComparer.Ordinal)
    {
        { "Fog.Density", new[] { VisibilityEffect.DistanceFog } },
        { "Fog.MistOpacity", new[] { VisibilityEffect.MistlandsMist, VisibilityEffect.ParticleMist } },
        { "Smoke.Opacity", new[] { VisibilityEffect.Smoke } },
    };

    /// <summary>
    /// Keyed like Bf, this gives the strength setting that receives a value between zero and one.
    /// </summary>
    private static readonly Dictionary<string, CairnSetting<float>> BfStrength = new(StringComparer.Ordinal)
    {
        { "Fog.Density", CairnSettings.VisibilityStrength.DistanceFog },
        { "Fog.MistOpacity", CairnSettings.VisibilityStrength.Mist },
        { "Smoke.Opacity", CairnSettings.VisibilityStrength.Smoke },
    };

    /// <summary>
    /// Plan skips the UI section before this table is consulted.
    /// </summary>
    private static readonly Dictionary<string, CairnSetting> Tw = new(StringComparer.Ordinal)
    {
        { "General.Enabled", CairnSettings.Hud.Enabled },
        { "General.ToggleKey", CairnSettings.Hud.ToggleKey },
        { "Display.ShowDay", CairnSettings.Hud.ShowDay },
        { "Display.ShowTime", CairnSettings.Hud.ShowTime },
        { "Display.ShowWeather", CairnSettings.Hud.ShowWeather },
        { "Display.Use24Hour", CairnSettings.Hud.Use24Hour },
        { "Compass.ShowCompass", CairnSettings.Hud.ShowCompass },
        { "Compass.StripDegrees", CairnSettings.Hud.StripDegrees },
        { "Compass.ShowHeading", CairnSettings.Hud.ShowHeading },
        { "Markers.ShowMarkers", CairnSettings.Hud.ShowMarkers },
        { "Markers.MarkerMenuKey", CairnSettings.Hud.SettingsKey },
        { "Markers.MaxMarkers", CairnSettings.Hud.MaxMarkers },
        { "Markers.MaxDistance", CairnSettings.Hud.MaxDistance },
    };
}
