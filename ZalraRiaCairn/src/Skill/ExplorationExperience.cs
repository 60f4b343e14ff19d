/*
 * Decides whether an exploration event pays at all and leaves the amount to ExplorationSkill,
 * while SkillValues carries the settings those amounts read. Each method checks its own gate: Area
 * pays only when the reveal ran inside some ExploreScope, which makes the source non-default;
 * Discovery needs a pin that was both added and matched as natural; Biome needs a biome not known
 * before. A disabled skill still yields zero through ExplorationSkill.
 */
namespace ZalraRia.Cairn.Skill;

/// <summary>What one exploration event pays, by what caused it.</summary>
public static class ExplorationExperience
{
  /// <summary>Area experience; a reveal outside every scope pays nothing.</summary>
  public static float Area(ExploreSource source, int newTexels, float texelMetres, SkillValues values) =>
    source != default(ExploreSource) ? ExplorationSkill.AreaExperience(newTexels, texelMetres, values) : 0f;

  /// <summary>Discovery experience, only for a pin that was added through a natural discovery.</summary>
  public static float Discovery(bool pinAdded, bool natural, SkillValues values) =>
    pinAdded && natural ? ExplorationSkill.DiscoveryExperience(values) : 0f;

  /// <summary>Biome experience, only for a biome not known before.</summary>
  public static float Biome(bool knownBefore, SkillValues values) =>
    !knownBefore ? ExplorationSkill.BiomeExperience(values) : 0f;
}

/// <summary>The exploration skill's settings.</summary>
public readonly struct SkillValues
{
  /// <summary>
  /// Values are stored as given, with no clamping; Share, RadiusFactors and AreaExperience deal
  /// with out-of-range or non-finite numbers later.
  /// </summary>
  public SkillValues(bool enabled, float experiencePerSquareKilometre, float locationDiscoveryExperience,
    float newBiomeExperience, float landRadiusAt100, float weatherPenaltyReductionAt100,
    float nightPenaltyReductionAt100, int vantageLevel, float vantageCooldown)
  {
    Enabled = enabled;
    ExperiencePerSquareKilometre = experiencePerSquareKilometre;
    LocationDiscoveryExperience = locationDiscoveryExperience;
    NewBiomeExperience = newBiomeExperience;
    LandRadiusAt100 = landRadiusAt100;
    WeatherPenaltyReductionAt100 = weatherPenaltyReductionAt100;
    NightPenaltyReductionAt100 = nightPenaltyReductionAt100;
    VantageLevel = vantageLevel;
    VantageCooldown = vantageCooldown;
  }

  /// <summary>The shipped defaults.</summary>
  public static SkillValues Defaults =>
    new(Config.CairnSettings.Skill.Enabled.Default,
      Config.CairnSettings.Skill.ExperiencePerSquareKilometre.Default,
      Config.CairnSettings.Skill.LocationDiscoveryExperience.Default,
      Config.CairnSettings.Skill.NewBiomeExperience.Default,
      Config.CairnSettings.Skill.LandRadiusAt100.Default,
      Config.CairnSettings.Skill.WeatherPenaltyReductionAt100.Default,
      Config.CairnSettings.Skill.NightPenaltyReductionAt100.Default,
      Config.CairnSettings.Skill.VantageLevel.Default,
      Config.CairnSettings.Skill.VantageCooldown.Default);

  /// <summary>
  /// When false, every experience method pays zero and Factors keeps land at 1 with no reductions.
  /// </summary>
  public bool Enabled { get; }

  /// <summary>
  /// For example, 10 new cells at 8 m each cover 640 m², which is 0.00064 km², so a rate of 100
  /// pays 0.064.
  /// </summary>
  public float ExperiencePerSquareKilometre { get; }

  public float LocationDiscoveryExperience { get; }

  public float NewBiomeExperience { get; }

  /// <summary>
  /// A percentage at level 100 that scales linearly with level: 20 at level 50 gives Share 0.1, so
  /// a land factor of 1.1.
  /// </summary>
  public float LandRadiusAt100 { get; }

  /// <summary>
  /// Turned into a fraction by Share, then clamped to 0 through 1 by RadiusFactors before it scales
  /// the weather term.
  /// </summary>
  public float WeatherPenaltyReductionAt100 { get; }

  public float NightPenaltyReductionAt100 { get; }

  /// <summary>At or below 100, or the vantage never applies.</summary>
  public int VantageLevel { get; }

  /// <summary>
  /// Seconds that must pass between the last firing and now before VantageTracker fires again.
  /// </summary>
  public float VantageCooldown { get; }

  /// <summary>A changed copy.</summary>
  public SkillValues With(bool? enabled = null, int? vantageLevel = null) =>
    new(enabled ?? Enabled, ExperiencePerSquareKilometre, LocationDiscoveryExperience,
      NewBiomeExperience, LandRadiusAt100, WeatherPenaltyReductionAt100, NightPenaltyReductionAt100,
      vantageLevel ?? VantageLevel, VantageCooldown);
}
