namespace ZalraRia.Cairn.Conversion
{
    /// <summary>What happened to an imported value.</summary>
    public enum ImportNoteKind
    {
        /// <summary>
        /// The kinds of note for one imported value; they are only listed here.
        /// </summary>
        Skipped,
        Unknown,
        Clamped,
        Fallback,
        Graded,
        Merged,
    }

    /// <summary>Where an imported setting came from.</summary>
    public enum ImportSource
    {
        /// <summary>
        /// One entry per import source.
        /// </summary>
        PathfinderConfig,
        NoFogBruhConfig,
        BetterFogConfig,
        TimeWeatherHudConfig,
    }
}
