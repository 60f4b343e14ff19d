namespace ZalraRia.Cairn.Visibility
{
    /// <summary>The effects the visibility toggles control. The value is the toggle's index.</summary>
    public enum VisibilityEffect
    {
        /// <summary>
        /// The order here is the Remove and Allow toggles' index; inserting or moving an entry
        /// shifts which saved toggle an effect reads.
        /// </summary>
        DistanceFog,
        GroundMist,
        FogClouds,
        MistEmitters,
        OceanMist,
        MistlandsMist,
        ParticleMist,
        CaveMist,
        SnowstormFog,
        SnowGlint,
        AshlandsMist,
        AshlandsFader,
        DeepNorthMist,
        DeepNorthFader,
        AmbientOcclusion,
        Smoke,
    }
}
