namespace ZalraRia.Cairn.Visibility;

using System;
using System.Collections.Generic;

using ZalraRia.Cairn.Config;

/// <summary>One visibility effect with its display name and description.</summary>
public sealed class VisibilityEffectInfo
{
  internal VisibilityEffectInfo(VisibilityEffect effect, string name, string description)
  {
    Effect = effect;
    Name = name;
    Description = description;
  }

  /// <summary>
  /// Of finds this entry at All[(int)Effect], so the entry's position in All must equal this
  /// effect's value.
  /// </summary>
  public VisibilityEffect Effect { get; }
  /// <summary>The effect's display name.</summary>
  public string Name { get; }
  /// <summary>What removing the effect takes away, in plain English.</summary>
  public string Description { get; }

  /// <summary>
  /// Prints as the display name, so a list of entries shows readable names.
  /// </summary>
  public override string ToString() => Name;
}

/// <summary>
/// Display names and descriptions for the visibility effects, looked up by effect.
/// </summary>
public static class VisibilityEffects
{
  /// <summary>
  /// Keeps the table short. The constructor is internal, so entries are only built inside this
  /// assembly.
  /// </summary>
  static VisibilityEffectInfo E(VisibilityEffect effect, string name, string description) =>
    new(effect, name, description);

  /// <summary>Every effect, in declaration order.</summary>
  public static IReadOnlyList<VisibilityEffectInfo> All { get; } = Array.AsReadOnly(
    [
      E(VisibilityEffect.DistanceFog, "Distance Fog", "the distance fog in every biome and weather"),
      E(VisibilityEffect.GroundMist, "Ground Mist", "the ground mist near the player"),
      E(VisibilityEffect.FogClouds, "Fog Clouds", "the low fog clouds"),
      E(VisibilityEffect.MistEmitters, "Mist Emitters", "the weather mist emitters"),
      E(VisibilityEffect.OceanMist, "Ocean Mist", "the mist over the ocean"),
      E(VisibilityEffect.MistlandsMist, "Mistlands Mist", "the Mistlands mist"),
      E(VisibilityEffect.ParticleMist, "Particle Mist", "the volumetric particle mist in mist areas"),
      E(VisibilityEffect.CaveMist, "Cave Mist", "the mist inside troll caves and mountain caves"),
      E(VisibilityEffect.SnowstormFog, "Snowstorm Fog", "the snowstorm and blizzard fog"),
      E(VisibilityEffect.SnowGlint, "Snow Glint", "the blinding glint on snowfields"),
      E(VisibilityEffect.AshlandsMist, "Ashlands Mist", "the smoky Ashlands mist"),
      E(VisibilityEffect.AshlandsFader, "Ashlands Fader", "the Ashlands fader haze"),
      E(VisibilityEffect.DeepNorthMist, "Deep North Mist", "the Deep North mist"),
      E(VisibilityEffect.DeepNorthFader, "Deep North Fader", "the Deep North fader haze"),
      E(VisibilityEffect.AmbientOcclusion, "Ambient Occlusion", "the ambient occlusion haze"),
      E(VisibilityEffect.Smoke, "Smoke", "the smoke of fires"),
    ]);

  /// <summary>
  /// Indexes by the enum's numeric value, so All must list every effect in enum order with values
  /// running from 0 without gaps. An effect added to the enum but not to All throws or returns
  /// another effect's entry.
  /// </summary>
  public static VisibilityEffectInfo Of(VisibilityEffect effect) => All[(int)effect];
}

/// <summary>
/// Every rule about which effects are removed. Pure: the runtime reads <see cref="Removes"/> to know what
/// is gone.
/// </summary>
public static class VisibilityPolicy
{
  /// <summary>The gate-like mists, which stay while the gate holds.</summary>
  public static bool IsGateLike(VisibilityEffect effect) =>
    effect is VisibilityEffect.MistlandsMist or VisibilityEffect.ParticleMist or VisibilityEffect.CaveMist;

  /// <summary>
  /// Whether the effect is actually off: wanted, allowed by the server, and, for a gate-like mist,
  /// not held.
  /// </summary>
  public static bool Removes(VisibilityEffect effect, bool remove, bool serverAllows, bool held) =>
    remove && serverAllows && !(held && IsGateLike(effect));

  /// <summary>
  /// Why a wanted removal is blocked, if it is: the gate's reason for a gate-like mist, the server
  /// otherwise, else none.
  /// </summary>
  public static BlockReason Reason(VisibilityEffect effect, bool remove, bool serverAllows, SessionFacts facts)
    => !remove ? BlockReason.None
     : IsGateLike(effect) && GatePolicy.Holds(facts) ? GatePolicy.HeldReason(facts)
     : !serverAllows ? BlockReason.SetByServer
     : BlockReason.None;

  /// <summary>
  /// What the scene should do with one target: take it away, give it back, or leave it.
  /// </summary>
  /// <param name="removes">The effect is off.</param>
  /// <param name="active">The target is currently shown.</param>
  /// <param name="ownedByCairn">Cairn took it away, so it is its to give back.</param>
  public static TargetAction SceneAction(bool removes, bool active, bool ownedByCairn) =>
    removes
      ? active ? TargetAction.Deactivate : TargetAction.None
      : active || !ownedByCairn ? TargetAction.None : TargetAction.Restore;

  /// <summary>
  /// What a smoke material's alpha should be: scaled by the strength when smoke shows, zero when
  /// the smoke is removed.
  /// </summary>
  /// <param name="alpha">The alpha the game wants.</param>
  /// <param name="removes">The Smoke effect is off.</param>
  /// <param name="strength">How strongly the smoke reads.</param>
  public static float SmokeAlpha(float alpha, bool removes, float strength = 1f) =>
    removes ? 0f : alpha * strength;

  /// <summary>
  /// The strength an effect reads at: full when the server does not allow it, when a gate-like mist
  /// is held, or when the value is not a number; otherwise the value clamped to zero to one.
  /// </summary>
  /// <param name="strength">The requested strength.</param>
  /// <param name="serverAllows">The effect's server setting allows.</param>
  /// <param name="held">The gate holds.</param>
  /// <param name="gateLike">The effect is one a gate keeps.</param>
  public static float Strength(float strength, bool serverAllows, bool held, bool gateLike) =>
    !serverAllows || (held && gateLike) || float.IsNaN(strength) ? 1f
     : strength < 0f ? 0f
     : strength > 1f ? 1f
     : strength;
}
