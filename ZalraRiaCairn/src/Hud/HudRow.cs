namespace ZalraRia.Cairn.Hud
{
    /// <summary>The HUD rows beyond the clock.</summary>
    public enum HudRow
    {
        /// <summary>
        /// These rows are separate from the clock line.
        /// </summary>
        Status,
        Compass,
        Heading,
        Sleep,
        Tempest,
        /// <summary>
        /// Radius follows the Show Radius setting.
        /// </summary>
        Radius,
        /// <summary>
        /// The Show Radius Inputs setting is retired and shows nothing.
        /// </summary>
        RadiusInputs,
    }

    /// <summary>How a compass marker is shown: hidden, by type or by pin.</summary>
    public enum MarkerShown
    {
        /// <summary>
        /// Hidden is the default value, so a marker with no choice made stays hidden.
        /// </summary>
        Hidden,
        ByType,
        ByPin,
    }

    /// <summary>The compass strip's mark kinds.</summary>
    public enum StripMarkKind
    {
        /// <summary>
        /// Minor is the default value.
        /// </summary>
        Minor,
        Number,
        Point,
    }

    /// <summary>The Tempest warning kinds.</summary>
    public enum TempestKind
    {
        /// <summary>
        /// None, the default, means no Tempest event.
        /// </summary>
        None,
        Blizzard,
        Thunderstorm,
        LightningStorm,
        DenseFog,
        AshStorm,
        MeteorShower,
    }

    /// <summary>The phases of a Tempest event.</summary>
    public enum TempestPhase
    {
        /// <summary>
        /// Idle is the default value, before any warning.
        /// </summary>
        Idle,
        Warning,
        Active,
        Clearing,
    }

    /// <summary>The kinds of Tempest warning line.</summary>
    public enum TempestLineKind
    {
        /// <summary>
        /// None is the default value, no line at all.
        /// </summary>
        None,
        Warning,
        Active,
        Clearing,
    }

    /// <summary>The Tempest glyphs.</summary>
    public enum TempestGlyph
    {
        /// <summary>
        /// None is the default value.
        /// </summary>
        None,
        Snowflake,
        Bolt,
        Cloud,
        Star,
    }

    /// <summary>The clock row's weather icons.</summary>
    public enum HudIcon
    {
        /// <summary>
        /// Sun is the default value.
        /// </summary>
        Sun,
        Moon,
        Cloud,
        Rain,
        Storm,
        Snow,
        Mist,
        Ash,
        Boss,
        Indoors,
    }

    /// <summary>The weather categories of the status row.</summary>
    public enum WeatherCategory
    {
        /// <summary>
        /// Clear is the default value.
        /// </summary>
        Clear,
        Cloudy,
        Mist,
        Rain,
        Thunderstorm,
        Snow,
        Blizzard,
        AshRain,
        Boss,
        Indoors,
    }
}
