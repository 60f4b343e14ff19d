namespace ZalraRia.Cairn.Radius;

/// <summary>
/// The current explore radius to report: the computed radius, capped at ten kilometres, when one
/// has been computed and is valid, else -1.
/// </summary>
public static class ExploreCurrentValue
{
  /// <summary>The maximum reported radius, in metres.</summary>
  public const float MaximumRadius = 10000f;

  /// <summary>
  /// -1 marks no usable value. Example: 12000 reports 10000, and 0 reports 0.
  /// </summary>
  public static float Of(bool computed, float radius) =>
    !computed || float.IsNaN(radius) || float.IsInfinity(radius) || radius < 0f
      ? -1f : System.Math.Min(MaximumRadius, radius);
}
