using System;
using System.Collections.Generic;

namespace ZalraRia.Cairn.Hud
{
    /// <summary>
    /// The table behind the panel's category line: which environment names
    /// belong to which umbrella category, the seasonal aliases, and the
    /// Tempest event tokens.
    /// </summary>
    public static class WeatherCategories
    {
        /// <summary>
        /// Fog density from which an unknown, dry environment reads "Cloudy"
        /// instead of "Clear".
        /// </summary>
        public const float CloudyFogDensity = 0.02f;

        /// <summary>Exact environment names and their categories.</summary>
        public static IReadOnlyDictionary<string, WeatherCategory> Known => Table;

        /// <summary>
        /// The category the panel shows: Indoors under a roof, else the
        /// category of a known name (directly or through its seasonal base),
        /// else Clear when dry and below the cloudy fog density, else Cloudy.
        /// </summary>
        public static WeatherCategory Of(string environment, float fogDensity, bool rainy,
            bool interior = false)
        {
            if (interior)
            {
                return WeatherCategory.Indoors;
            }

            if (!string.IsNullOrWhiteSpace(environment))
            {
                string name = environment.Trim();
                if (Table.TryGetValue(name, out WeatherCategory category))
                {
                    return category;
                }

                if (Aliases.TryGetValue(name, out string baseName)
                    && Table.TryGetValue(baseName, out category))
                {
                    return category;
                }
            }

            // Written as !(fog >= threshold) so that a NaN fog density counts as below it and
            // reads Clear when dry.
            return !rainy && !(fogDensity >= CloudyFogDensity)
                ? WeatherCategory.Clear
                : WeatherCategory.Cloudy;
        }

        /// <summary>
        /// The seasonal reskin names mapped to their base weather's name, so
        /// they categorise identically.
        /// </summary>
        public static IReadOnlyDictionary<string, string> SeasonalAliases => Aliases;

        /// <summary>
        /// The base weather name of an environment: the seasonal alias's base
        /// when it has one, else the trimmed name; "" for no name.
        /// </summary>
        public static string BaseName(string environment)
        {
            if (string.IsNullOrWhiteSpace(environment))
            {
                return "";
            }

            string name = environment.Trim();
            return Aliases.TryGetValue(name, out string baseName) ? baseName : name;
        }

        /// <summary>
        /// The detail token of an environment's Tempest event, or null when
        /// the environment is no event.
        /// </summary>
        public static string EventToken(string environment)
        {
            // Event names are trimmed and compared without case, like the category table. They do
            // not go through seasonal aliases.
            return environment != null && EventTokens.TryGetValue(environment.Trim(), out var token) ? token : null;
        }

        private static readonly Dictionary<string, WeatherCategory> Table = Build();

        /// <summary>
        /// The exact environment names of each category, case-insensitive.
        /// </summary>
        private static Dictionary<string, WeatherCategory> Build()
        {
            var table = new Dictionary<string, WeatherCategory>(StringComparer.OrdinalIgnoreCase);
            void add(WeatherCategory category, params string[] names)
            {
                foreach (string name in names)
                {
                    // Dictionary.Add throws on a duplicate, so a name listed twice, even in
                    // different case, makes the class initializer fail.
                    table.Add(name, category);
                }
            }

            add(WeatherCategory.Clear, "Clear", "Twilight_Clear", "Heath clear",
                "Mistlands_clear");
            add(WeatherCategory.Cloudy, "Darklands_dark", "Ghosts", "Morkhalla",
                "TheHollow", "JotunInvasion_meadows", "JotunInvasion_blackforest",
                "JotunInvasion_swamp", "JotunInvasion_mountain", "JotunInvasion_plains",
                "JotunInvasion_mistlands");
            add(WeatherCategory.Mist, "Misty", "DeepForest Mist", "Ashlands_misty",
                "Tempest_Fog");
            add(WeatherCategory.Rain, "Rain", "LightRain", "SwampRain", "Mistlands_rain");
            add(WeatherCategory.Thunderstorm, "ThunderStorm", "Mistlands_thunder",
                "nofogts", "Ashlands_storm", "Ashlands_SeaStorm", "Tempest_Storm",
                "Tempest_LightningStorm");
            add(WeatherCategory.Snow, "Snow", "Twilight_Snow");
            add(WeatherCategory.Blizzard, "SnowStorm", "Twilight_SnowStorm", "Tempest_Blizzard",
                "Tempest_Whiteout");
            add(WeatherCategory.AshRain, "Ashrain", "Ashlands_ashrain",
                "Ashlands_CinderRain", "Ashlands_meteorshower", "Tempest_AshStorm",
                "Tempest_MeteorShower");
            add(WeatherCategory.Boss, "Eikthyr", "Eikthyr_no_lightning", "GDKing",
                "Bonemass", "Moder", "GoblinKing", "Queen", "Fader", "DN_Bossroom");
            add(WeatherCategory.Indoors, "Caves", "CavesHildir", "Crypt", "CryptHildir",
                "SunkenCrypt", "InfectedMine");
            return table;
        }

        private static readonly Dictionary<string, string> Aliases = BuildAliases();

        /// <summary>
        /// Seasonal reskin name to base weather name: each reskin is its base
        /// name plus a season suffix.
        /// </summary>
        private static Dictionary<string, string> BuildAliases()
        {
            var aliases = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            void add(string suffix, params string[] names)
            {
                foreach (string name in names)
                {
                    // "SwampRain" appears under all three suffixes, and "Swamp Summer" maps to
                    // "Swamp", which the table does not hold. Such an alias falls back to the fog
                    // and rain rule.
                    aliases.Add(name + suffix, name);
                }
            }

            add(" Summer", "Clear", "Misty", "DeepForest Mist", "Mistlands_clear",
                "Heath clear", "SwampRain", "Swamp");
            add(" Fall", "ThunderStorm", "SwampRain");
            add(" Winter", "Rain", "LightRain", "ThunderStorm", "Clear", "Misty",
                "DeepForest Mist", "SwampRain", "Mistlands_clear", "Mistlands_rain",
                "Mistlands_thunder", "Heath clear", "Snow", "SnowStorm", "Darklands_dark");
            return aliases;
        }

        /// <summary>Event detail token per environment name.</summary>
        private static readonly Dictionary<string, string> EventTokens = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase)
        {
            ["Tempest_Blizzard"] = "blizzard",
            ["Tempest_Whiteout"] = "blizzard",
            ["Tempest_Storm"] = "thunderstorm",
            ["Tempest_LightningStorm"] = "lightning_storm",
            ["Tempest_Fog"] = "dense_fog",
            ["Tempest_AshStorm"] = "ash_storm",
            ["Tempest_MeteorShower"] = "meteor_shower"
        };
    }

    /// <summary>
    /// One named weight from a weather pool, with its Ashlands and Deep North
    /// override flags.
    /// </summary>
    public readonly struct ForecastEntry
    {
        public ForecastEntry(string name, float weight, bool ashlandsOverride,
            bool deepnorthOverride)
        {
            Name = name ?? "";
            Weight = weight;
            AshlandsOverride = ashlandsOverride;
            DeepnorthOverride = deepnorthOverride;
        }

        public string Name { get; }

        public float Weight { get; }

        public bool AshlandsOverride { get; }

        public bool DeepnorthOverride { get; }
    }

    /// <summary>
    /// One forecast change: the period, the game-clock seconds until it, and
    /// the environment coming with it.
    /// </summary>
    public readonly struct ForecastChange
    {
        public ForecastChange(long period, long secondsUntil, string name)
        {
            Period = period;
            SecondsUntil = secondsUntil;
            Name = name ?? "";
        }

        public long Period { get; }

        public long SecondsUntil { get; }

        public string Name { get; }
    }

    /// <summary>
    /// The forecast line state, split from the widget the same way every
    /// other status block is.
    /// </summary>
    public readonly struct ForecastLine
    {
        public ForecastLine(bool visible, string nameKey, int minutes,
            string windPoint, int windPercent, WeatherCategory category)
        {
            Visible = visible;
            NameKey = nameKey ?? "";
            Minutes = minutes;
            WindPoint = windPoint ?? "";
            WindPercent = windPercent;
            Category = category;
        }

        /// <summary>No forecast block.</summary>
        public static ForecastLine None =>
            new ForecastLine(false, "", 0, "", 0, WeatherCategory.Clear);

        public bool Visible { get; }

        /// <summary>Full translation key of the incoming-name line.</summary>
        public string NameKey { get; }

        /// <summary>Minutes until the change.</summary>
        public int Minutes { get; }

        /// <summary>Wind point key, or "".</summary>
        public string WindPoint { get; }

        /// <summary>Wind strength percentage.</summary>
        public int WindPercent { get; }

        /// <summary>The incoming category whose banner the panel swaps in.</summary>
        public WeatherCategory Category { get; }
    }
}
