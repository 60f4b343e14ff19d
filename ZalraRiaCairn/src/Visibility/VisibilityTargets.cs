/*
 * A fixed table of the scene objects each visibility effect switches off, and where each one
 * lives. A target is an environment child found by a path under EnvironmentRoot, a location child
 * found by a path under a location list, or a component-backed hook with no path. ByEffect groups
 * All by effect so that Of can return one effect's targets without scanning.
 */
namespace ZalraRia.Cairn.Visibility;

using System.Collections.Generic;
using System.Linq;

/// <summary>One thing Cairn switches off or back on for an effect.</summary>
public sealed class VisibilityTarget
{
  /// <summary>
  /// Only the three helpers below build targets, and only the child kinds receive a path.
  /// </summary>
  internal VisibilityTarget(VisibilityEffect effect, TargetKind kind, TargetSource source,
    string? path = null, string? locationListPrefix = null)
  {
    Effect = effect;
    Kind = kind;
    Source = source;
    Path = path;
    LocationListPrefix = locationListPrefix;
  }

  public VisibilityEffect Effect { get; }
  public TargetKind Kind { get; }
  public TargetSource Source { get; }

  /// <summary>
  /// The hierarchy path under its root (<see cref="VisibilityTargets.EnvironmentRoot"/> for
  /// environment children, <see cref="LocationListPrefix"/> for location children). Null for the
  /// component-backed kinds.
  /// </summary>
  public string? Path { get; }

  /// <summary>Set for location children: the location list the path lives under.</summary>
  public string? LocationListPrefix { get; }

  /// <summary>
  /// A location child prints as "CaveMist: LocationChild
  /// _LocationList_MountainCaves:environment/...", while a hook prints only its effect and kind.
  /// </summary>
  public override string ToString() =>
    $"{Effect}: {Kind}{(Path == null ? "" : " " + (LocationListPrefix == null ? "" : LocationListPrefix + ":") + Path)}";
}

/// <summary>
/// Everything Cairn must either take away or leave alone, by where it lives.
/// </summary>
public static class VisibilityTargets
{
  /// <summary>
  /// Paths from Env are relative to this root; Loc paths are relative to their list prefix instead.
  /// </summary>
  public const string EnvironmentRoot = "_GameMain/_Environment";

  /// <summary>The shader property the snow glint target sets.</summary>
  public const string SnowGlintProperty = "_SnowGlintStrength";

  static VisibilityTarget Env(VisibilityEffect effect, string path) =>
    new(effect, TargetKind.EnvironmentChild, TargetSource.NoFogBruh, path: path);

  static VisibilityTarget Loc(VisibilityEffect effect, string locationListPrefix, string path) =>
    new(effect, TargetKind.LocationChild, TargetSource.NoFogBruh,
      path: path, locationListPrefix: locationListPrefix);

  /// <summary>
  /// A hook carries no path; its source is NoFogBruh unless given, and Smoke passes BetterFog.
  /// </summary>
  static VisibilityTarget Hook(VisibilityEffect effect, TargetKind kind,
    TargetSource source = TargetSource.NoFogBruh) =>
    new(effect, kind, source);

  public static IReadOnlyList<VisibilityTarget> Of(VisibilityEffect effect) => ByEffect[(int)effect];

  /// <summary>
  /// One effect may have several targets; DistanceFog has five, mixing hooks and paths. ByEffect
  /// keeps them in this order.
  /// </summary>
  public static IReadOnlyList<VisibilityTarget> All { get; } =
  [
    Hook(VisibilityEffect.DistanceFog, TargetKind.FogDensity),
    Env(VisibilityEffect.DistanceFog, "FollowPlayer/Mist"),
    Hook(VisibilityEffect.DistanceFog, TargetKind.PostProcessingFog),
    Env(VisibilityEffect.DistanceFog, "Distant_fog_planes"),
    Hook(VisibilityEffect.DistanceFog, TargetKind.DistantFogEmitter),

    Env(VisibilityEffect.GroundMist, "FollowPlayer/GroundMist"),
    Env(VisibilityEffect.FogClouds, "FollowPlayer/FogClouds"),
    Hook(VisibilityEffect.MistEmitters, TargetKind.MistEmitter),
    Env(VisibilityEffect.OceanMist, "OceanMist"),

    Loc(VisibilityEffect.MistlandsMist, "_LocationList_Mistlands",
      "environment_effects/FollowPlayer/Mistlands_Globalmist"),
    Hook(VisibilityEffect.ParticleMist, TargetKind.ParticleMist),
    Env(VisibilityEffect.CaveMist, "FollowPlayer/InteriorDust"),
    Loc(VisibilityEffect.CaveMist, "_LocationList_MountainCaves",
      "environment/followplayer/env_mountain_cave/mist"),
    Loc(VisibilityEffect.CaveMist, "_LocationList_MountainCaves",
      "environment/followplayer/env_mountain_cave_hildir/mist"),

    Env(VisibilityEffect.SnowstormFog, "FollowPlayer/SnowStorm"),
    Env(VisibilityEffect.SnowstormFog, "FollowPlayer/Blizzard"),
    Hook(VisibilityEffect.SnowGlint, TargetKind.SnowGlintShader),

    Loc(VisibilityEffect.AshlandsMist, "_LocationList_Ashlands",
      "environment_effects/FollowPlayer/Ashlands_Misty"),
    Loc(VisibilityEffect.AshlandsFader, "_LocationList_Ashlands",
      "environment_effects/FollowPlayer/Ashlands_FaderFX"),

    Loc(VisibilityEffect.DeepNorthMist, "_LocationList_DeepNorth",
      "environment_effects/FollowPlayer/DeepNorth_Misty"),
    Loc(VisibilityEffect.DeepNorthFader, "_LocationList_DeepNorth",
      "environment_effects/FollowPlayer/DeepNorth_FaderFX"),

    Hook(VisibilityEffect.AmbientOcclusion, TargetKind.PostProcessingAmbientOcclusion),
    Hook(VisibilityEffect.Smoke, TargetKind.SmokeAlpha, source: TargetSource.BetterFog),
  ];

  /// <summary>
  /// This must stay declared after All, because static initializers run in textual order and All
  /// would otherwise still be null here. Of indexes this array by the effect's integer value, so
  /// the two line up only while the enum's values run from zero with no gaps. An effect with no
  /// entries gets an empty list.
  /// </summary>
  static readonly IReadOnlyList<VisibilityTarget>[] ByEffect = [.. System.Enum.GetValues(typeof(VisibilityEffect))
    .Cast<VisibilityEffect>()
    .Select(e => (IReadOnlyList<VisibilityTarget>)All.Where(t => t.Effect == e).ToList().AsReadOnly())];
}
