namespace ZalraRia.Cairn.Radius
{
    /// <summary>The biomes the exploration radius tells apart.</summary>
    public enum RadiusBiome
    {
        /// <summary>
        /// Other is the default value and covers every biome not named here.
        /// </summary>
        Other,
        Meadows,
        BlackForest,
        Plains,
    }
}
