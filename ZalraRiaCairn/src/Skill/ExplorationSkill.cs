namespace ZalraRia.Cairn.Skill;

using System;

using ZalraRia.Cairn.Radius;

/// <summary>
/// The exploration skill: experience from revealed map area, discoveries and new biomes, which
/// widens the reveal radius on land, softens the weather and night penalties, and at a high enough
/// level unlocks the vantage, which doubles the radius after standing still high enough.
/// </summary>
public static class ExplorationSkill
{
  /// <summary>The skill's identity.</summary>
  public const string SkillId = "cyribex_exploration";

  /// <summary>The skill's type number.</summary>
  public const int GameType = 1828632269;

  /// <summary>The skill's fallback name.</summary>
  public const string Name = "Exploration";

  /// <summary>The skill's default description.</summary>
  public const string Description =
    "Uncovering the map. Widens your map radius on land and softens the loss to darkness and weather.";

  /// <summary>The key the description line looks up by.</summary>
  public const string TextKey = "skill_exploration";

  /// <summary>The prefab whose icon the skill uses, the cartography table.</summary>
  public const string IconPrefab = "piece_cartographytable";

  /// <summary>The speed (metres per second) at or below which the body counts as still.</summary>
  public const float VantageStillSpeed = 0.2f;

  /// <summary>The still time before the vantage can fire.</summary>
  public const float VantageStillSeconds = 3f;

  /// <summary>The altitude the vantage needs.</summary>
  public const float VantageMinimumAltitude = 30f;

  /// <summary>The share of a 100% bonus at a level (0 to 100), not above 100 for an overshooting level.</summary>
  public static float Share(float at100Percent, float level)
  {
    // A NaN level or a non-finite bonus gives no share. An infinite level is capped by the clamp
    // below.
    if (float.IsNaN(level) || float.IsNaN(at100Percent) || float.IsInfinity(at100Percent))
    {
      return 0f;
    }
    // Example: a bonus of 50 at level 40 gives 0.5 * 0.4 = 0.2; level 150 counts as 100.
    float capped = Math.Min(100f, Math.Max(0f, level));
    return at100Percent / 100f * (capped / 100f);
  }

  /// <summary>
  /// The factors the radius model multiplies by: the sea's factor as given, and, with the skill
  /// enabled, the land bonus and the weather and night reductions at the skill's level.
  /// </summary>
  /// <param name="level">The skill's level.</param>
  /// <param name="values">The skill's settings.</param>
  /// <param name="keelSeaFactor">The sea's factor.</param>
  public static RadiusFactors Factors(float level, SkillValues values, float keelSeaFactor) =>
    !values.Enabled
      ? new RadiusFactors(keelSeaFactor, 1f, 0f, 0f)
      : new RadiusFactors(keelSeaFactor,
          1f + Share(values.LandRadiusAt100, level),
          Share(values.WeatherPenaltyReductionAt100, level),
          Share(values.NightPenaltyReductionAt100, level));

  /// <summary>
  /// The experience one detect event pays: the newly revealed cells times the cell's square metres,
  /// over a million for square kilometres, times the rate.
  /// </summary>
  /// <param name="newTexels">The cells the detect revealed that were unexplored before it ran.</param>
  /// <param name="texelMetres">Metres per cell.</param>
  /// <param name="values">The rate this pays at.</param>
  public static float AreaExperience(int newTexels, float texelMetres, SkillValues values) =>
    !values.Enabled || newTexels <= 0 || !(texelMetres > 0f) || float.IsInfinity(texelMetres)
      ? 0f
      : (float)(newTexels * (double)texelMetres * texelMetres / 1_000_000.0
          * values.ExperiencePerSquareKilometre);

  /// <summary>The one-off a discovered location pays.</summary>
  public static float DiscoveryExperience(SkillValues values) =>
    !values.Enabled ? 0f : values.LocationDiscoveryExperience;

  /// <summary>The one-off a new biome pays.</summary>
  public static float BiomeExperience(SkillValues values) =>
    !values.Enabled ? 0f : values.NewBiomeExperience;

  /// <summary>Whether the player's level qualifies for the vantage.</summary>
  public static bool VantageUnlocked(float level, SkillValues values) =>
    values.Enabled && values.VantageLevel <= 100 && !float.IsNaN(level)
      && level >= values.VantageLevel;

  /// <summary>The vantage doubles whatever the radius is at the moment it fires.</summary>
  public static float VantageRadius(float currentRadius) => currentRadius * 2f;

  /// <summary>Whether the body counts as standing still: grounded at low speed.</summary>
  public static bool StandingStill(float speed, bool onGround) =>
    onGround && !float.IsNaN(speed) && speed <= VantageStillSpeed;

  /// <summary>The still is lost by moving again or stepping indoors.</summary>
  public static bool VantageResets(float speed, bool onGround, bool interior) =>
    interior || !StandingStill(speed, onGround);

  /// <summary>The vantage's base: the mod's computed radius, else the game's own, else zero.</summary>
  public static float VantageBase(float current, float game) =>
    current > 0f && !float.IsInfinity(current) ? current
      : game > 0f && !float.IsInfinity(game) ? game : 0f;
}

/// <summary>
/// The vantage tracker: pure state and one tick per update, firing once the body has been still
/// long enough at enough altitude and the cooldown has passed.
/// </summary>
public sealed class VantageTracker
{
  const float windowSeconds = ExplorationSkill.VantageStillSeconds;

  /// <summary>
  /// Still time in seconds since the last reset or firing; lastFired is null until the first
  /// firing.
  /// </summary>
  float still;
  float? lastFired;

  /// <summary>
  /// One tick: returns whether the vantage fires now. Moving, a stepped-aside radius or an invalid
  /// delta resets the still time.
  /// </summary>
  public bool Tick(float now, float deltaSeconds, bool moving, float altitude, float level,
    SkillValues values, bool radiusSteppedAside = false)
  {
    // A negative or NaN delta resets the still time instead of subtracting. An infinite positive
    // delta fills the window at once.
    if (radiusSteppedAside || moving || float.IsNaN(deltaSeconds) || deltaSeconds < 0f)
    {
      still = 0f;
      return false;
    }
    still += deltaSeconds;
    // Still time keeps growing while unlock, altitude or cooldown blocks, so the vantage fires on
    // the first tick they allow.
    if (still < windowSeconds)
    {
      return false;
    }
    // The negated comparison also rejects a NaN altitude.
    if (!ExplorationSkill.VantageUnlocked(level, values) || !(altitude >= ExplorationSkill.VantageMinimumAltitude))
    {
      return false;
    }
    // With no earlier firing there is no cooldown. After the clock is set back, the negative
    // difference blocks until now passes the last firing plus the cooldown.
    if (lastFired is { } last && now - last < values.VantageCooldown)
    {
      return false;
    }
    // Clearing the still time means a full window is needed again after each firing, on top of the
    // cooldown.
    lastFired = now;
    still = 0f;
    return true;
  }

  /// <summary>
  /// Clears the cooldown as well, so the next qualifying tick can fire at once.
  /// </summary>
  public void Reset()
  {
    still = 0f;
    lastFired = null;
  }
}
