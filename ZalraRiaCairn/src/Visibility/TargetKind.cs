namespace ZalraRia.Cairn.Visibility
{
    /// <summary>The kinds of target a visibility effect acts on.</summary>
    public enum TargetKind
    {
        /// <summary>
        /// Whether a target belongs to a parent or sets a property is shown only by the name.
        /// </summary>
        EnvironmentChild,
        LocationChild,
        FogDensity,
        PostProcessingFog,
        PostProcessingAmbientOcclusion,
        MistEmitter,
        DistantFogEmitter,
        ParticleMist,
        SnowGlintShader,
        SmokeAlpha,
    }

    /// <summary>The mod a target's mechanism comes from.</summary>
    public enum TargetSource
    {
        /// <summary>
        /// The two mods whose mechanisms the targets follow.
        /// </summary>
        NoFogBruh,
        BetterFog,
    }

    /// <summary>What is done to a target.</summary>
    public enum TargetAction
    {
        /// <summary>
        /// None is the default value of the enum.
        /// </summary>
        None,
        Deactivate,
        Restore,
    }
}
