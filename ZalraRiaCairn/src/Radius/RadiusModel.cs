namespace ZalraRia.Cairn.Radius;

using System;
using System.Collections.Generic;

/// <summary>Every value the radius computation reads from the game.</summary>
public sealed class RadiusInputs
{
  /// <summary>The biome the player is standing in.</summary>
  public RadiusBiome Biome { get; set; }

  /// <summary>The player is in an interior.</summary>
  public bool Interior { get; set; }

  /// <summary>A ship is near enough that the sea radius applies.</summary>
  public bool ShipNearby { get; set; }

  /// <summary>The forest factor at the position.</summary>
  public float ForestFactor { get; set; } = 1f;

  /// <summary>The player is in a forest.</summary>
  public bool InForest { get; set; }

  /// <summary>The directional light's colour.</summary>
  public Rgb DirectionalLight { get; set; }

  /// <summary>The ambient light's colour.</summary>
  public Rgb AmbientLight { get; set; }

  /// <summary>The active environment's fog density (0 when none).</summary>
  public float FogDensity { get; set; }

  /// <summary>Metres above the sea surface.</summary>
  public float Altitude { get; set; }

  /// <summary>The names of the active particle systems (Mist and SnowStorm count).</summary>
  public IReadOnlyList<string> ParticleSystems { get; set; } = [];
}

/// <summary>The settings the computation reads.</summary>
public readonly struct RadiusValues
{
  public RadiusValues(float minimum, float maximum, float land, float sea, float altitudeBonus,
    float forestPenalty, float daylightScale, float weatherScale)
  {
    Minimum = minimum;
    Maximum = maximum;
    Land = land;
    Sea = sea;
    AltitudeBonus = altitudeBonus;
    ForestPenalty = forestPenalty;
    DaylightScale = daylightScale;
    WeatherScale = weatherScale;
  }

  /// <summary>Every value at its shipped default.</summary>
  public static RadiusValues Defaults =>
    new(Config.CairnSettings.Radius.MinimumRadius.Default,
      Config.CairnSettings.Radius.MaximumRadius.Default,
      Config.CairnSettings.Radius.LandExploreRadius.Default,
      Config.CairnSettings.Radius.SeaExploreRadius.Default,
      Config.CairnSettings.Radius.AltitudeRadiusBonus.Default,
      Config.CairnSettings.Radius.ForestRadiusPenalty.Default,
      Config.CairnSettings.Radius.DaylightRadiusScale.Default,
      Config.CairnSettings.Radius.WeatherRadiusScale.Default);

  /// <summary>Minimum and maximum in metres, land and sea as the base radii.</summary>
  public float Minimum { get; }

  /// <summary>
  /// Compute clamps this to 0 to 10000 and lowers Minimum to it; Land and Sea are clamped to 0 to
  /// 2000.
  /// </summary>
  public float Maximum { get; }

  public float Land { get; }

  public float Sea { get; }

  /// <summary>
  /// Compute clamps this to 0 to 2; ForestPenalty, DaylightScale and WeatherScale are clamped to 0
  /// to 1.
  /// </summary>
  public float AltitudeBonus { get; }

  public float ForestPenalty { get; }

  public float DaylightScale { get; }

  public float WeatherScale { get; }

  /// <summary>A copy with the given settings changed.</summary>
  public RadiusValues With(float? minimum = null, float? maximum = null, float? land = null, float? sea = null) =>
    new(minimum ?? Minimum, maximum ?? Maximum, land ?? Land, sea ?? Sea, AltitudeBonus, ForestPenalty,
      DaylightScale, WeatherScale);

  /// <summary>The held copy: maximum capped at 2000 m, land at 200 m and sea at 300 m.</summary>
  public RadiusValues Held() =>
    With(maximum: Math.Min(Maximum, Config.GatePolicy.HeldMaximumRadius), land: Math.Min(Land, Config.GatePolicy.HeldLandRadius),
      sea: Math.Min(Sea, Config.GatePolicy.HeldSeaRadius));
}

/// <summary>The skill's factors: sea and land multipliers, and weather and night reductions from 0 to 1.</summary>
public readonly struct RadiusFactors
{
  public RadiusFactors(float sea, float land, float weatherReduction, float nightReduction)
  {
    // A non-finite multiplier falls back to 1, and a negative one becomes 0.
    Sea = Finite(sea, 1f, 0f, float.MaxValue);
    Land = Finite(land, 1f, 0f, float.MaxValue);
    // Reductions stay within 0 to 1, so a reduction never turns a penalty into a bonus.
    WeatherReduction = Finite(weatherReduction, 0f, 0f, 1f);
    NightReduction = Finite(nightReduction, 0f, 0f, 1f);
  }

  /// <summary>No skill at all: neutral multipliers, no reduction.</summary>
  public static RadiusFactors None => new(1f, 1f, 0f, 0f);

  public float Sea { get; }

  public float Land { get; }

  public float WeatherReduction { get; }

  public float NightReduction { get; }

  /// <summary>A non-finite value takes the fallback; a finite one is clamped to the range.</summary>
  internal static float Finite(float value, float fallback, float min, float max)
  {
    return float.IsNaN(value) || float.IsInfinity(value) ? fallback : Math.Min(max, Math.Max(min, value));
  }
}

/// <summary>One computation's result, with each term.</summary>
public readonly struct RadiusResult
{
  public RadiusResult(float radius, float baseRadius, float multiplier, float light, float weather,
    float altitude, float location, float factor)
  {
    this.Radius = radius;
    Base = baseRadius;
    Multiplier = multiplier;
    LightTerm = light;
    WeatherTerm = weather;
    AltitudeTerm = altitude;
    LocationTerm = location;
    Factor = factor;
  }

  /// <summary>The computed radius in metres.</summary>
  public float Radius { get; }

  /// <summary>The base radius the multiplier scaled: land or sea.</summary>
  public float Base { get; }

  /// <summary>The clamped multiplier the terms added up to (0.2 to 5).</summary>
  public float Multiplier { get; }

  /// <summary>The daylight term.</summary>
  public float LightTerm { get; }

  /// <summary>The weather term.</summary>
  public float WeatherTerm { get; }

  /// <summary>The altitude bonus term.</summary>
  public float AltitudeTerm { get; }

  /// <summary>The location term.</summary>
  public float LocationTerm { get; }

  /// <summary>The applied factor (land or sea).</summary>
  public float Factor { get; }
}

/// <summary>The radius computation.</summary>
public static class RadiusModel
{
  /// <summary>The range, in metres, within which a ship counts as nearby.</summary>
  public const float ShipShareRange = 21f;

  /// <summary>One computation from the given inputs, settings and factors.</summary>
  public static RadiusResult Compute(RadiusInputs inputs, RadiusValues values, RadiusFactors factors)
  {
    if (inputs == null)
    {
      throw new ArgumentNullException(nameof(inputs));
    }

    // Settings are clamped here rather than trusted. A non-finite setting takes the range's
    // minimum, so a NaN maximum makes every radius 0.
    float max = Clamp(values.Maximum, 0f, 10000f);
    // Minimum is lowered to maximum, so the final clamp never sees min above max.
    float min = Math.Min(Clamp(values.Minimum, 0f, 10000f), max);
    float land = Clamp(values.Land, 0f, 2000f);
    float sea = Clamp(values.Sea, 0f, 2000f);
    float altitudeScale = Clamp(values.AltitudeBonus, 0f, 2f);
    float forestScale = Clamp(values.ForestPenalty, 0f, 1f);
    float daylight = Clamp(values.DaylightScale, 0f, 1f);
    float weather = Clamp(values.WeatherScale, 0f, 1f);

    // Interiors skip light, weather, altitude, factors and the min/max clamp. Example: land 200
    // gives 40; land 30 gives 10.
    if (inputs.Interior)
    {
      // Interiors get a fifth of the land radius, at least ten metres.
      return new RadiusResult(Math.Max(land * 0.2f, 10f), land, 1f, 0f, 0f, 0f, 0f, 1f);
    }

    float @base = inputs.ShipNearby ? sea : land;
    float multiplier = 1f;

    // Light: the brighter of the directional and ambient magnitudes, scaled, reduced at night when darker.
    float brightness = Math.Max(inputs.DirectionalLight.Magnitude, inputs.AmbientLight.Magnitude);
    // A non-finite magnitude counts as 1, which makes the light term zero.
    if (!IsFinite(brightness))
    {
      brightness = 1f;
    }

    // Only magnitudes below 1 are softened by the night reduction. Example: magnitude 0.4 at
    // daylight 0.5 gives -0.3, and a 0.5 reduction makes it -0.15.
    float lightTerm = (brightness - 1f) * daylight;
    if (lightTerm < 0f)
    {
      lightTerm *= 1f - factors.NightReduction;
    }

    multiplier += lightTerm;

    // Weather: the mist systems add to the fog before the scale, so a fogged sky with mist systems
    // penalises harder than either alone.
    float mistBonus = 0f;
    // A null list is treated as empty.
    for (int index = 0; index < (inputs.ParticleSystems ?? Array.Empty<string>()).Count; index++)
    {
      string system = inputs.ParticleSystems[index];
      // Matching ignores case, and each matching entry adds again, so two Mist entries add 1.0.
      if (string.Equals(system, "Mist", StringComparison.OrdinalIgnoreCase))
      {
        mistBonus += 0.5f;
      }
      if (string.Equals(system, "SnowStorm", StringComparison.OrdinalIgnoreCase))
      {
        // SnowStorm scales with the light magnitude, so it weighs more in bright light than in
        // dark.
        mistBonus += 0.7f * brightness;
      }
    }

    float fog = IsFinite(inputs.FogDensity) ? inputs.FogDensity : 0f;
    // Example: fog 0.05 and one Mist give 0.5 + 0.5 = 1.0. At weather 1 with a 0.2 reduction the
    // term is -0.8, and the sum before scaling is capped at 1.5.
    float weatherTerm = -Clamp((fog * 10f) + mistBonus, 0f, 1.5f) * weather * (1f - factors.WeatherReduction);
    multiplier += weatherTerm;

    // Altitude: only the height above the sea surface, reduced as mist gathers around the player.
    float height = Clamp(IsFinite(inputs.Altitude) ? inputs.Altitude : 0f, 0f, 400f) / 100f * Math.Max(0.05f, 1f - mistBonus);
    // Height is hundreds of metres, capped at 400 m, times the mist factor. Example: 200 m with
    // one Mist gives 2 * 0.5 = 1; heavy mist floors the factor at 0.05.
    float altitudeTerm = height * altitudeScale;
    multiplier += altitudeTerm;

    // Location receives the mist-reduced height, not the raw altitude.
    float location = Location(inputs, height, altitudeScale, forestScale, daylight);

    multiplier += location;

    // Clamped after every term, so the base is never scaled below a fifth or past five times.
    if (multiplier > 5f)
    {
      multiplier = 5f;
    }
    if (multiplier < 0.2f)
    {
      multiplier = 0.2f;
    }

    // The land result is replaced at sea, so only one of the two factors ever applies.
    float radius = Clamp(@base * multiplier * factors.Land, min, max);
    if (inputs.ShipNearby)
    {
      radius = Clamp(@base * multiplier * factors.Sea, min, max);
    }

    return new RadiusResult(radius, @base, multiplier, lightTerm, weatherTerm, altitudeTerm, location,
      inputs.ShipNearby ? factors.Sea : factors.Land);
  }

  /// <summary>The answer while the mod is disabled: the game's radius (zero when not positive or not
  /// finite) scaled by the land or sea factor.</summary>
  public static float Disabled(float gameRadius, bool shipNearby, RadiusFactors factors) =>
    (IsFinite(gameRadius) && gameRadius > 0f ? gameRadius : 0f) * (shipNearby ? factors.Sea : factors.Land);

  // Location: the forest penalty, growing with altitude, in the Black Forest and in Meadows forests,
  // plus a fixed daylight cut in the Black Forest; the Plains pay the penalty only where the forest
  // factor is low and get a small daylight bonus.
  static float Location(RadiusInputs inputs, float altitude, float altitudeBonus, float forestPenalty, float daylightScale)
  {
    // The penalty grows with height. Example: penalty 0.3 at height 2 and altitude scale 1 gives
    // 0.3 + 0.6 = 0.9.
    float reducePenalty = forestPenalty + (altitude * altitudeBonus * forestPenalty);
    switch (inputs.Biome)
    {
      case RadiusBiome.BlackForest:
        // The Black Forest pays whether or not InForest is set.
        return -reducePenalty - (0.25f * daylightScale);
      case RadiusBiome.Meadows:
        return inputs.InForest ? -reducePenalty : 0f;
      case RadiusBiome.Plains:
        // With the default forest factor of 1 the Plains pay no penalty; the daylight bonus always
        // applies.
        return (inputs.ForestFactor < 0.8f ? -reducePenalty : 0f) + (0.1f * daylightScale);
      default:
        return 0f;
    }
  }

  static bool IsFinite(float value) => !float.IsNaN(value) && !float.IsInfinity(value);

  /// <summary>
  /// A non-finite value takes the minimum rather than passing through.
  /// </summary>
  static float Clamp(float value, float min, float max) =>
    IsFinite(value) ? Math.Min(max, Math.Max(min, value)) : min;
}
