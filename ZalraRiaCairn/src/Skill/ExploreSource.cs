namespace ZalraRia.Cairn.Skill
{
    /// <summary>Where an exploration came from.</summary>
    public enum ExploreSource
    {
        /// <summary>
        /// Other is the default value.
        /// </summary>
        Other,
        Natural,
        Vantage,
    }
}
