using System;
using System.Collections.Generic;
using System.Linq;
using ZalraRia.Cairn.Visibility;

namespace ZalraRia.Cairn.Config
{
    /// <summary>The setting descriptors for all of Cairn's settings. Each descriptor is declared exactly once.</summary>
    public static class CairnSettings
    {
        /// <summary>The key settings.</summary>
        public static IReadOnlyList<CairnSetting<string>> KeyboardShortcuts { get; } =
            Array.AsReadOnly(new CairnSetting<string>[] { Map.ShowAllNamesKey });

        /// <summary>Every setting, section by section.</summary>
        public static IReadOnlyList<CairnSetting> All { get; } = Array.AsReadOnly(
            Radius.Items
                .Concat(Visibility.Items)
                .Concat(VisibilityServer.Items)
                .Concat(Hud.Items)
                .Concat(Skill.Items)
                .Concat(new CairnSetting[] { Import.ImportedSources, Import.PendingMarkers })
                .Concat(Map.Items)
                .Concat(new CairnSetting[] { WorldClock.Rate })
                .Concat(VisibilityStrength.Items)
                .ToArray());

        /// <summary>Section 1: the map exploration radius.</summary>
        public static class Radius
        {
            /// <summary>
            /// The section name is part of each setting's identity and sorts the sections; renaming
            /// it moves saved values to a new section.
            /// </summary>
            public const string Section = "1 - Exploration Radius";

            /// <summary>
            /// This order is the order inside All; a setting missing here is missing from All.
            /// </summary>
            internal static IEnumerable<CairnSetting> Items => new CairnSetting[]
            {
                Enabled, MinimumRadius, MaximumRadius, LandExploreRadius, SeaExploreRadius, AltitudeRadiusBonus,
                ForestRadiusPenalty, DaylightRadiusScale, WeatherRadiusScale, ShowRadius, ShowRadiusInputs
            };

            /// <summary>Cairn computes the exploration radius; off uses the game's 100 m with Keel's and the
            /// Exploration skill's factors.</summary>
            public static readonly CairnSetting<bool> Enabled = CairnSetting.Toggle(Section,
                "Enabled", true, SettingScope.ServerAuthoritative,
                "Cairn computes the map exploration radius. Off: the game's 100 m radius with Keel's and the " +
                "Exploration skill's factors only.");

            /// <summary>The smallest exploration radius.</summary>
            public static readonly CairnSetting<float> MinimumRadius = CairnSetting.Number(Section, "Minimum Radius",
                20f, 0f, 10000f, SettingScope.ServerAuthoritative,
                "Smallest exploration radius in meters; a lower computed radius is raised to this. Used as at most " +
                "Maximum Radius.");

            /// <summary>The largest exploration radius.</summary>
            public static readonly CairnSetting<float> MaximumRadius = CairnSetting.Number(Section, "Maximum Radius",
                2000f, 0f, 10000f, SettingScope.ServerAuthoritative,
                "Largest exploration radius in meters; a higher computed radius is lowered to this. Large values may cost performance.");

            /// <summary>The land radius near sea level; the game uses 100.</summary>
            public static readonly CairnSetting<float> LandExploreRadius = CairnSetting.Number(Section,
                "Land Explore Radius", 200f, 0f, 2000f, SettingScope.ServerAuthoritative,
                "Radius uncovered while traveling on land near sea level. The game uses 100.");

            /// <summary>The sea radius; a ship steered by you or a player within 21 m counts.</summary>
            public static readonly CairnSetting<float> SeaExploreRadius = CairnSetting.Number(Section,
                "Sea Explore Radius", 300f, 0f, 2000f, SettingScope.ServerAuthoritative,
                "Radius uncovered while you or a player within 21 m is steering a ship. The game uses 100.");

            /// <summary>Share of the land radius added per 100 m above sea level; 0 turns it off.</summary>
            public static readonly CairnSetting<float> AltitudeRadiusBonus = CairnSetting.Number(Section,
                "Altitude Radius Bonus", 0.5f, 0f, 2f, SettingScope.ServerAuthoritative,
                "Each 100 m above sea level adds this share of the land radius. 0 turns it off.");

            /// <summary>Share of the land radius subtracted in forest; 0 turns it off.</summary>
            public static readonly CairnSetting<float> ForestRadiusPenalty = CairnSetting.Number(Section,
                "Forest Radius Penalty", 0.3f, 0f, 1f, SettingScope.ServerAuthoritative,
                "In forest (Black Forest, forested Meadows and Plains) this share of the land radius is subtracted. 0 turns it off.");

            /// <summary>How much daylight widens and darkness narrows the radius; 0 turns it off.</summary>
            public static readonly CairnSetting<float> DaylightRadiusScale = CairnSetting.Number(Section,
                "Daylight Radius Scale", 0.2f, 0f, 1f, SettingScope.ServerAuthoritative,
                "How much daylight widens and darkness narrows the radius. 0 turns it off.");

            /// <summary>How much fog, mist and snowstorms narrow the radius; 0 turns it off.</summary>
            public static readonly CairnSetting<float> WeatherRadiusScale = CairnSetting.Number(Section,
                "Weather Radius Scale", 0.5f, 0f, 1f, SettingScope.ServerAuthoritative,
                "How much fog, mist and snowstorms narrow the radius. 0 turns it off.");

            /// <summary>Shows the current exploration radius on the HUD. Off by default.</summary>
            public static readonly CairnSetting<bool> ShowRadius = CairnSetting.Toggle(Section, "Show Radius", false,
                SettingScope.Local, "Show the current exploration radius on the HUD.");

            /// <summary>Retained ignored preference: the saved value is kept, it shows nothing and enables no
            /// diagnostic logging.</summary>
            public static readonly CairnSetting<bool> ShowRadiusInputs = CairnSetting.Toggle(Section,
                "Show Radius Inputs", false,
                SettingScope.Local,
                "Retained ignored preference. The saved value is preserved for compatibility; it does not show radius inputs or enable diagnostic logging.",
                null,
                hidden: true);
        }

        /// <summary>Section 2: the client's local visibility preferences.</summary>
        public static class Visibility
        {
            /// <summary>
            /// Every Remove toggle is keyed under this section, so renaming it abandons the saved
            /// client preferences.
            /// </summary>
            public const string Section = "2 - Visibility";

            /// <summary>The Remove toggle for a visibility effect, local and false by default.</summary>
            public static CairnSetting<bool> Remove(VisibilityEffect effect)
            {
                // Indexes by the enum value, so VisibilityEffects.All must list one entry per
                // VisibilityEffect in enum order, or this returns the wrong toggle or throws for a
                // value past the end.
                return Toggles[(int)effect];
            }

            /// <summary>
            /// All takes these toggles in VisibilityEffects.All order, not in any separate order.
            /// </summary>
            internal static IEnumerable<CairnSetting> Items => Toggles;

            /// <summary>
            /// Built once in static initialization; Remove and Allow rely on position i holding
            /// effect i.
            /// </summary>
            private static readonly CairnSetting<bool>[] Toggles = VisibilityEffects.All
                .Select(e => CairnSetting.Toggle(
                    Section,
                    "Remove " + e.Name,
                    false,
                    SettingScope.Local,
                    "Remove " + e.Description + ". Off keeps the game's effect."))
                .ToArray();
        }

        /// <summary>Section 3: the server's decision per visibility effect.</summary>
        public static class VisibilityServer
        {
            /// <summary>
            /// The Allow toggles are keyed under this section and are kept apart from the client's
            /// Remove toggles.
            /// </summary>
            public const string Section = "3 - Visibility Server";

            /// <summary>The server's Allow toggle for a visibility effect, default true: on, clients may remove it.</summary>
            public static CairnSetting<bool> Allow(VisibilityEffect effect)
            {
                // Same index rule as Visibility.Remove: the array position is the enum value.
                return Toggles[(int)effect];
            }

            internal static IEnumerable<CairnSetting> Items => Toggles;

            /// <summary>
            /// Defaults to true, so a server that never sets these lets clients remove every
            /// effect.
            /// </summary>
            private static readonly CairnSetting<bool>[] Toggles = VisibilityEffects.All
                .Select(e => CairnSetting.Toggle(
                    Section,
                    "Allow Removing " + e.Name,
                    true,
                    SettingScope.ServerAuthoritative,
                    "Players may remove " + e.Description + ". Off keeps it on for everyone."))
                .ToArray();
        }

        /// <summary>Section 4: the HUD. Every setting is local.</summary>
        public static class Hud
        {
            /// <summary>
            /// Every setting here is Local, so SettingAccess never blocks them.
            /// </summary>
            public const string Section = "4 - HUD";

            /// <summary>
            /// ToggleKey, SettingsKey and the gamepad chords are listed here, but only
            /// ShowAllNamesKey is in KeyboardShortcuts.
            /// </summary>
            internal static IEnumerable<CairnSetting> Items => new CairnSetting[]
            {
                Enabled, ToggleKey, SettingsKey, ShowDay, ShowTime, ShowWeather, ShowForecast, Use24Hour, ShowCompass,
                StripDegrees, CompassWidth, ShowHeading, ShowMarkers, MaxMarkers, MaxDistance, TempestWarnings,
                GamepadToggle, GamepadSettings
            };

            /// <summary>Enables the HUD: the time, weather and compass rows and the sleep row under the minimap.</summary>
            public static readonly CairnSetting<bool> Enabled = CairnSetting.Toggle(Section, "Enabled", true,
                SettingScope.Local, "Show the time, weather and compass HUD, and the sleep row under the minimap " +
                                    "(moon: night, beds usable; count: players in bed out of players online; +N%: faster night; N%: skip to morning).");

            /// <summary>Shows or hides the HUD. Empty is off; the Cyribex menu has the toggle.</summary>
            public static readonly CairnSetting<string> ToggleKey = CairnSetting.Text(Section, "Toggle Key", "",
                SettingScope.Local, "Key that shows or hides the HUD. Empty (default): none; the Cyribex menu (F8, Esc > Cyribex) has the toggle.",
                TextRules.Key(""));

            /// <summary>Opens the compass markers window. Empty is off; the Cyribex menu lists the window.</summary>
            public static readonly CairnSetting<string> SettingsKey = CairnSetting.Text(Section, "Settings Key", "",
                SettingScope.Local, "Key that opens Cairn's compass markers window. Empty (default): none; the Cyribex menu (F8, Esc > Cyribex) lists the window. Cairn's settings are in Almanac.",
                TextRules.Key(""));

            /// <summary>Shows the world's day number at the start of the HUD's time line, "Day 12".</summary>
            public static readonly CairnSetting<bool> ShowDay = CairnSetting.Toggle(Section, "Show Day", true,
                SettingScope.Local,
                "Shows the world's day number (Day 12) at the start of the HUD's time line. Your own display setting. Default: on.");

            /// <summary>Shows the time of day.</summary>
            public static readonly CairnSetting<bool> ShowTime = CairnSetting.Toggle(Section, "Show Time", true,
                SettingScope.Local, "Show the time of day with a sun or moon mark.");

            /// <summary>Shows the current weather's name and icon on the HUD's time line.</summary>
            public static readonly CairnSetting<bool> ShowWeather = CairnSetting.Toggle(Section, "Show Weather", true,
                SettingScope.Local,
                "Shows the current weather's name and icon on the HUD's time line, including Tempest events such as Blizzard or Lightning Storm. Your own display setting. Default: on.");

            /// <summary>Shows the next weather, the minutes until it comes and the wind at that change on the HUD's
            /// time line.</summary>
            public static readonly CairnSetting<bool> ShowForecast = CairnSetting.Toggle(Section, "Show Forecast", true,
                SettingScope.Local,
                "Shows the next weather on the HUD clock line for the biome you are in: its name, the minutes until the shared world clock changes it, and the wind direction and strength at that change. The prediction uses the game's environment schedule, so a client matches the host. When Tempest is installed, environments it has switched off are left out. Hidden while a raid, a forced environment or a Tempest event is controlling the weather. The current weather stays on the line when both fit; the clock is never cut. Seasonal names from Solstice, such as Clear Winter, use the same name and icon as the weather they copy. The prediction reads the current season's list, so a change after the season turns can differ. Your own display setting. Default: on.");

            /// <summary>The HUD clock's style: on (default) shows a 24-hour clock, off a 12-hour clock.</summary>
            public static readonly CairnSetting<bool> Use24Hour = CairnSetting.Toggle(Section, "Use 24 Hour", true,
                SettingScope.Local, "24-hour clock; off shows a 12-hour clock.");

            /// <summary>Shows the compass strip under the time line: the direction you face in the middle, with N/E/S/W marks and the
            /// chosen map pins. Default: on.</summary>
            public static readonly CairnSetting<bool> ShowCompass = CairnSetting.Toggle(Section, "Show Compass", true,
                SettingScope.Local, "Shows the compass strip under the time line: the direction you face in the middle, with N/E/S/W marks and the chosen map pins. Your own display setting. Default: on.");

            /// <summary>Degrees shown across the strip at once.</summary>
            public static readonly CairnSetting<int> StripDegrees = CairnSetting.Integer(Section, "Strip Degrees", 120,
                60, 360, SettingScope.Local, "Degrees the compass shows at once.");

            /// <summary>The compass strip's width in HUD units; 240 is the standard width.</summary>
            public static readonly CairnSetting<int> CompassWidth = CairnSetting.Integer(Section,
                "Compass Strip Width", 240, 240, 640, SettingScope.Local,
                "Width of the compass plank in HUD units; 240 is the standard width (320 pixels at 1080p). The time line, compass marks and pins are placed again at once. Your own display setting.");

            /// <summary>Show the exact heading under the compass.</summary>
            public static readonly CairnSetting<bool> ShowHeading = CairnSetting.Toggle(Section, "Show Heading", true,
                SettingScope.Local, "Show the exact heading under the compass.");

            /// <summary>Show the chosen map pins on the compass.</summary>
            public static readonly CairnSetting<bool> ShowMarkers = CairnSetting.Toggle(Section, "Show Markers", true,
                SettingScope.Local, "Show the chosen map pins on the compass.");

            /// <summary>The most markers shown along the strip at once (nearest first).</summary>
            public static readonly CairnSetting<int> MaxMarkers = CairnSetting.Integer(Section, "Max Markers", 10,
                1, 30, SettingScope.Local, "Markers shown at once, nearest first.");

            /// <summary>Hides markers farther than this many metres; 0 shows all.</summary>
            public static readonly CairnSetting<float> MaxDistance = CairnSetting.Number(Section, "Max Distance", 0f,
                0f, 100000f, SettingScope.Local, "Hide markers farther than this many meters; 0 shows all.");

            /// <summary>Tempest's storm warnings and countdown on the HUD.</summary>
            public static readonly CairnSetting<bool> TempestWarnings = CairnSetting.Toggle(Section,
                "Tempest Warnings", true, SettingScope.Local, "Show Tempest's storm warnings and countdown on the HUD.");

            /// <summary>Gamepad chord that shows or hides the HUD; empty is off.</summary>
            public static readonly CairnSetting<string> GamepadToggle = CairnSetting.Text(Section, "Gamepad Toggle", "",
                SettingScope.Local, "Gamepad chord that shows or hides the HUD; empty is off.",
                TextRules.Trimmed);

            /// <summary>Gamepad chord that opens the compass markers window; empty is off.</summary>
            public static readonly CairnSetting<string> GamepadSettings = CairnSetting.Text(Section, "Gamepad Settings", "",
                SettingScope.Local, "Gamepad chord that opens Cairn's compass markers window; empty is off.",
                TextRules.Trimmed);
        }

        /// <summary>Section 5: the Exploration skill's experience and perks.</summary>
        public static class Skill
        {
            /// <summary>
            /// Every setting in this section is server-authoritative, so a remote client on a Cairn
            /// server needs admin rights to change it.
            /// </summary>
            public const string Section = "5 - Exploration Skill";

            /// <summary>
            /// All takes these settings in this order.
            /// </summary>
            internal static IEnumerable<CairnSetting> Items => new CairnSetting[]
            {
                Enabled, ExperiencePerSquareKilometre, LocationDiscoveryExperience, NewBiomeExperience, LandRadiusAt100,
                WeatherPenaltyReductionAt100, NightPenaltyReductionAt100, VantageLevel, VantageCooldown
            };

            /// <summary>The skill gains experience and applies its perks; levels are kept either way.</summary>
            public static readonly CairnSetting<bool> Enabled = CairnSetting.Toggle(Section, "Exploration Enabled", true,
                SettingScope.ServerAuthoritative,
                "The Exploration skill gains experience and applies its perks. Levels are kept either way.");

            /// <summary>Experience for each square kilometre of newly uncovered map.</summary>
            public static readonly CairnSetting<float> ExperiencePerSquareKilometre = CairnSetting.Number(Section,
                "Experience Per Square Kilometer", 10f, 0f, 1000f, SettingScope.ServerAuthoritative,
                "Experience for each square kilometer of newly uncovered map.");

            /// <summary>Experience for each newly discovered location.</summary>
            public static readonly CairnSetting<float> LocationDiscoveryExperience = CairnSetting.Number(Section,
                "Location Discovery Experience", 5f, 0f, 1000f, SettingScope.ServerAuthoritative,
                "Experience for each newly discovered location on the map.");

            /// <summary>Experience for entering a biome for the first time.</summary>
            public static readonly CairnSetting<float> NewBiomeExperience = CairnSetting.Number(Section,
                "New Biome Experience", 20f, 0f, 1000f, SettingScope.ServerAuthoritative,
                "Experience for entering a biome for the first time.");

            /// <summary>Percent larger land radius at level 100.</summary>
            public static readonly CairnSetting<float> LandRadiusAt100 = CairnSetting.Number(Section,
                "Land Radius At 100", 50f, 0f, 500f, SettingScope.ServerAuthoritative,
                "Percent larger land exploration radius at level 100, growing linearly from level 0.");

            /// <summary>Percent less radius lost to weather at level 100.</summary>
            public static readonly CairnSetting<float> WeatherPenaltyReductionAt100 = CairnSetting.Number(Section,
                "Weather Penalty Reduction At 100", 50f, 0f, 100f, SettingScope.ServerAuthoritative,
                "Percent less radius lost to fog, mist and snow at level 100.");

            /// <summary>Percent less radius lost to darkness at level 100.</summary>
            public static readonly CairnSetting<float> NightPenaltyReductionAt100 = CairnSetting.Number(Section,
                "Night Penalty Reduction At 100", 50f, 0f, 100f, SettingScope.ServerAuthoritative,
                "Percent less radius lost to darkness at level 100.");

            /// <summary>The level that unlocks Vantage; above 100 turns it off.</summary>
            public static readonly CairnSetting<int> VantageLevel = CairnSetting.Integer(Section, "Vantage Level", 50,
                0, 101, SettingScope.ServerAuthoritative,
                "Level that unlocks Vantage (stand still on high ground to uncover twice the radius once). Above 100 turns it off.");

            /// <summary>Seconds between two Vantage uses.</summary>
            public static readonly CairnSetting<float> VantageCooldown = CairnSetting.Number(Section,
                "Vantage Cooldown", 120f, 0f, 3600f, SettingScope.ServerAuthoritative,
                "Seconds between two Vantage uses.");
        }

        /// <summary>Section 6: the values Cairn keeps for imports.</summary>
        public static class Import
        {
            /// <summary>
            /// Import has no Items list; All names its two settings directly, so a new import
            /// setting must be added there too.
            /// </summary>
            public const string Section = "6 - Import";

            /// <summary>The sources already imported, managed by Cairn.</summary>
            public static readonly CairnSetting<string> ImportedSources = CairnSetting.Text(Section,
                "Imported Sources", "", SettingScope.Local, "Managed by Cairn.",
                TextRules.Verbatim, true);

            /// <summary>Imported marker choices waiting for their world and character.</summary>
            public static readonly CairnSetting<string> PendingMarkers = CairnSetting.Text(Section,
                "Pending Markers", "", SettingScope.Local,
                "Imported marker choices waiting for their world and character.",
                TextRules.Verbatim, true);
        }

        /// <summary>Section 7: the game's map.</summary>
        public static class Map
        {
            /// <summary>
            /// ShowAllNamesKey is also listed in KeyboardShortcuts, the only key setting there.
            /// </summary>
            public const string Section = "7 - Map";

            /// <summary>
            /// All takes these settings in this order.
            /// </summary>
            internal static IEnumerable<CairnSetting> Items => new CairnSetting[] { TidyPins, ShowAllNamesKey, HoverScale };

            /// <summary>Shows pin names only under the map cursor, with smaller icons and faded crossed-out pins.
            /// Off restores the game presentation.</summary>
            public static readonly CairnSetting<bool> TidyPins = CairnSetting.Toggle(Section, "Tidy Pins", false,
                SettingScope.Local,
                "Show pin names only under the mouse or gamepad map cursor (or every name while Show All Names Key is held), use smaller icons, grow the hovered pin and fade crossed-out pins. Player, ping and shout pins keep the game's size and opacity. Off restores the game presentation.");

            /// <summary>With Tidy Pins on, holding this key on the large map shows every pin name; None turns it off.</summary>
            public static readonly CairnSetting<string> ShowAllNamesKey = CairnSetting.Text(Section,
                "Show All Names Key", "LeftAlt", SettingScope.Local,
                "With Tidy Pins on, hold this key on the large map to show every pin name. A BepInEx key shortcut such as LeftAlt; None turns it off. Your own key, checked against other CyriBex keys.",
                TextRules.Trimmed);

            /// <summary>With Tidy Pins on, the pin under the map cursor is drawn this many times larger; 1 turns it off.</summary>
            public static readonly CairnSetting<float> HoverScale = CairnSetting.Number(Section, "Hovered Pin Scale",
                1.25f, 1f, 2f, SettingScope.Local,
                "With Tidy Pins on, the pin under the mouse or gamepad map cursor is drawn this many times larger. 1 turns it off. Your own display setting.");
        }

        /// <summary>Section 8: the world clock, the shared world's seconds per real second.</summary>
        public static class WorldClock
        {
            /// <summary>
            /// All lists Rate directly, since the section has no Items list.
            /// </summary>
            public const string Section = "8 - World Clock";

            /// <summary>Ranged 0.1 to 10; 1 is normal.</summary>
            public static readonly CairnSetting<float> Rate = CairnSetting.Number(Section, "World Time Speed",
                1f, 0.1f, 10f, SettingScope.ServerAuthoritative,
                "Day/night cycle speed (shared world seconds per normal second): 1 is normal, a 30-minute day and night; 0.5 makes days and nights twice as long and 2 half as long. Changes the shared clock live on the server, including crops, events and other world-time timers, and multiplies Ember sleep acceleration. Movement and real-time timers are unchanged. Vanilla clients use native time synchronization; changing rate preserves the current time.");
        }

        /// <summary>Section 9: the client's visibility strengths.</summary>
        public static class VisibilityStrength
        {
            /// <summary>
            /// This section is last in All, after the world clock, though its number puts it beside
            /// the visibility sections.
            /// </summary>
            public const string Section = "9 - Visibility Strength";

            /// <summary>
            /// All takes these settings in this order.
            /// </summary>
            internal static IEnumerable<CairnSetting> Items => new CairnSetting[] { DistanceFog, Mist, Smoke };

            /// <summary>1 keeps the game's distance fog density, 0 clears it. Local.</summary>
            public static readonly CairnSetting<float> DistanceFog = CairnSetting.Number(Section,
                "Distance Fog Strength", 1f, 0f, 1f, SettingScope.Local,
                "Distance fog density as a fraction of the game's: 1 keeps the game's fog, 0 clears it. " +
                "Your own display setting, applied at once. Ignored while Remove Distance Fog is on or the " +
                "server does not allow removing distance fog.");

            /// <summary>1 keeps the game's mist and fog particle opacities, 0 hides them. Local, held at 1 on a server
            /// without Cairn.</summary>
            public static readonly CairnSetting<float> Mist = CairnSetting.Number(Section, "Mist Strength",
                1f, 0f, 1f, SettingScope.Local,
                "Opacity of mist and fog particles (Mistlands mist, distant fog banks, weather fog) as a fraction of the game's: 1 keeps them, 0 hides them. Your own display setting, applied at once. Ignored while the server does not allow removing Mistlands or particle mist, and held at 1 on a server without Cairn.");

            /// <summary>1 keeps the game's fire smoke opacity, 0 hides it. Local.</summary>
            public static readonly CairnSetting<float> Smoke = CairnSetting.Number(Section, "Smoke Strength",
                1f, 0f, 1f, SettingScope.Local,
                "Opacity of fire smoke as a fraction of the game's: 1 keeps it, 0 hides it. Your own display setting, applied at once. Ignored while Remove Smoke is on or the server does not allow removing smoke.");
        }
    }
}
