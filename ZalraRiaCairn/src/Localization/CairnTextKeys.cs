/*
 * Defines every localization key name Cairn uses, as fixed constants for single lines and as
 * helper methods that build keys by joining a prefix to a lowercased enum, setting, compass-point
 * or pin-type name. All then assembles the full key catalogue: the constants and literal keys
 * first, then keys generated from every value of several enums and from the setting list. Some
 * entries pass TextKey a second integer. Because the catalogue and the lookups call the same
 * helpers, a change to any helper's format changes both together.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using ZalraRia.Cairn.Config;
using ZalraRia.Cairn.Hud;
using ZalraRia.Cairn.Integration;
using ZalraRia.Cairn.Visibility;

namespace ZalraRia.Cairn.Localization
{
    /// <summary>The key names Cairn localizes, shared by the catalogue and by
    /// the plugin's own lookups so the two cannot drift apart.</summary>
    public static class CairnTextKeys
    {
        /// <summary>
        /// Each of these eighteen constants also appears as an entry in All, so a new constant
        /// needs its own entry there or it is left out of the catalogue.
        /// </summary>
        public const string HeldNotice = "held_notice";
        public const string SkillName = "skill_exploration";
        public const string SkillDescription = "skill_exploration_description";
        public const string Vantage = "vantage";
        public const string HudDay = "hud_day";
        public const string SquareComfort = "square_comfort";
        public const string SquareRested = "square_rested";
        public const string SquareNotRested = "square_not_rested";
        public const string HudHeading = "hud_heading";
        public const string HudForecast = "hud_forecast";
        public const string HudForecastWind = "hud_forecast_wind";
        public const string RadiusLine = "radius_line";
        public const string RadiusInputs = "radius_inputs";
        public const string ImportDone = "import_done";
        public const string TidyPinsDescription = "tidy_pins_description";
        public const string TempestWarning = "tempest_warning";
        public const string TempestClearing = "tempest_clearing";
        public const string TempestNotice = "tempest_notice";

        public static string TempestEvent(TempestKind kind)
        {
            // The type is fully qualified because inside this class the bare name TempestWarning
            // means the string constant above. When Token returns null, the lowercased enum name
            // is used instead, so a kind with no token, say MeteorShower, would give
            // "tempest_meteorshower".
            return TempestToken(ZalraRia.Cairn.Hud.TempestWarning.Token(kind) ?? kind.ToString().ToLowerInvariant());
        }

        public static string TempestToken(string token) { return "tempest_" + token; }
        public static string Weather(WeatherCategory category) { return "weather_" + category.ToString().ToLowerInvariant(); }

        public static string CompassPoint(string point)
        {
            // A null point throws NullReferenceException. "NE" gives "compass_ne".
            return "compass_" + point.ToLowerInvariant();
        }

        public static string Setting(CairnSetting setting)
        {
            // Only the first character of Section is used, so an empty section throws, and two
            // sections that start with the same character share a prefix. Only spaces become
            // underscores. For example, a section starting with '1' and the key "Show Radius
            // Inputs" give "setting_1_show_radius_inputs".
            return "setting_" + setting.Section[0] + "_" + setting.Key.ToLowerInvariant().Replace(' ', '_');
        }

        public static string Effect(VisibilityEffect effect) { return "effect_" + effect.ToString().ToLowerInvariant(); }

        public static string SettingHelp(CairnSetting setting)
        {
            // Reuses Setting, so a help key is always the matching setting key with "help_" in
            // front, as in "help_setting_1_show_radius_inputs".
            return "help_" + Setting(setting);
        }

        /// <summary>
        /// These are the pin-type names that receive localization keys. They are lowercased by
        /// PinType, so "RandomEvent" becomes "pin_type_randomevent".
        /// </summary>
        public static readonly IReadOnlyList<string> PinTypes = Array.AsReadOnly(new[]
        {
            "Icon0",
            "Icon1",
            "Icon2",
            "Icon3",
            "Icon4",
            "Death",
            "Bed",
            "Shout",
            "None",
            "Boss",
            "Player",
            "RandomEvent",
            "Ping",
            "EventArea",
            "Hildir1",
            "Hildir2",
            "Hildir3",
            "Memorial",
        });

        public static string PinType(string type) { return "pin_type_" + type.ToLowerInvariant(); }

        /// <summary>
        /// The eight compass points, each becoming a key such as "compass_sw" in All.
        /// </summary>
        private static readonly string[] Points = { "N", "NE", "E", "SE", "S", "SW", "W", "NW" };

        /// <summary>
        /// ToArray runs the LINQ chain once during static initialization and fixes the order.
        /// Settings are filtered the same way for names and for help: hidden settings and both
        /// Visibility sections are skipped. Map.TidyPins is dropped only from the help keys. The
        /// step-aside, weather and effect keys cover every enum value, so adding an enum member
        /// adds a key.
        /// </summary>
        public static IReadOnlyList<TextKey> All { get; } = Array.AsReadOnly(
            new[]
            {
                new TextKey(HeldNotice),
                new TextKey(SkillName),
                new TextKey(SkillDescription),
                new TextKey(Vantage),
                new TextKey(HudDay, 1),
                new TextKey(SquareComfort, 1),
                new TextKey(SquareRested, 1),
                new TextKey(SquareNotRested),
                new TextKey(HudHeading, 2),
                new TextKey(HudForecast, 2),
                new TextKey(HudForecastWind, 3),
                new TextKey(RadiusLine, 1),
                new TextKey(RadiusInputs, 7),
                new TextKey(ImportDone, 2),
                new TextKey(TidyPinsDescription),
                new TextKey(TempestWarning, 2),
                new TextKey(TempestClearing, 1),
                new TextKey(TempestNotice, 1),
                new TextKey(TempestEvent(TempestKind.Blizzard)),
                new TextKey(TempestEvent(TempestKind.Thunderstorm)),
                new TextKey(TempestEvent(TempestKind.LightningStorm)),
                new TextKey(TempestEvent(TempestKind.DenseFog)),
                new TextKey(TempestEvent(TempestKind.AshStorm)),
                new TextKey(TempestEvent(TempestKind.MeteorShower)),
                new TextKey("ui_close"),
                new TextKey("ui_on"),
                new TextKey("ui_off"),
                new TextKey("ui_tab_markers"),
                new TextKey("ui_tab_hud"),
                new TextKey("ui_tab_compass"),
                new TextKey("ui_tab_visibility"),
                new TextKey("ui_tab_map"),
                new TextKey("ui_markers_hint"),
                new TextKey("ui_shown_by_type", 1),
                new TextKey("ui_map_cursor"),
                new TextKey("ui_help_close"),
                new TextKey("ui_help_tab_markers"),
                new TextKey("ui_help_tab_hud"),
                new TextKey("ui_help_tab_compass"),
                new TextKey("ui_help_tab_visibility"),
                new TextKey("ui_help_tab_map"),
                new TextKey("ui_help_map_cursor"),
                new TextKey("ui_help_marker_type"),
                new TextKey("ui_help_marker_pin"),
                new TextKey("ui_help_marker_map"),
                new TextKey("ui_help_decrease"),
                new TextKey("ui_help_increase"),
                new TextKey("ui_menu_hud_settings"),
                new TextKey("ui_menu_markers"),
                new TextKey("ui_menu_hud_hide"),
                new TextKey("ui_menu_hud_show"),
                new TextKey("sleep_sleeping", 2),
                new TextKey("sleep_boost", 1),
                new TextKey("sleep_skip", 1),
                new TextKey("setting_remove", 1),
                new TextKey("setting_allow_removing", 1),
                new TextKey("help_remove", 1),
                new TextKey("help_allow_removing", 1),
                new TextKey(Setting(CairnSettings.Radius.ShowRadiusInputs)),
                new TextKey(SettingHelp(CairnSettings.Radius.ShowRadiusInputs)),
            }.Concat(Enum.GetValues(typeof(CairnModule)).Cast<CairnModule>()
                .Select(m => new TextKey(StepAsideNotice.KeyOf(m), 1)))
            .Concat(Enum.GetValues(typeof(WeatherCategory)).Cast<WeatherCategory>()
                .Select(c => new TextKey(Weather(c))))
            .Concat(Points.Select(p => new TextKey(CompassPoint(p))))
            .Concat(PinTypes.Select(t => new TextKey(PinType(t))))
            .Concat(CairnSettings.All
                .Where(s => !s.Hidden && s.Section != "2 - Visibility"
                    && s.Section != "3 - Visibility Server")
                .Select(s => new TextKey(Setting(s))))
            .Concat(CairnSettings.All
                .Where(s => !s.Hidden && s.Section != "2 - Visibility"
                    && s.Section != "3 - Visibility Server" && s != CairnSettings.Map.TidyPins)
                .Select(s => new TextKey(SettingHelp(s))))
            .Concat(Enum.GetValues(typeof(VisibilityEffect)).Cast<VisibilityEffect>()
                .Select(e => new TextKey(Effect(e))))
            .ToArray());
    }
}
