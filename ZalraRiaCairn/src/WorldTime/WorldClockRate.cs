namespace ZalraRia.Cairn.WorldTime;

using System;

/// <summary>
/// Scaling the world's day clock: a rate of one leaves the clock alone. Non-positive or infinite
/// deltas and non-finite rates pass the delta through unchanged, as does a result that would
/// overflow a float.
/// </summary>
public static class WorldClockRate
{
  /// <param name="delta">The unscaled elapsed seconds.</param>
  /// <param name="rate">The multiplier, clamped to 0.1 to 10.</param>
  public static float ScaleDelta(float delta, float rate)
  {
    if (delta <= 0f || float.IsInfinity(delta) || float.IsNaN(rate) || float.IsInfinity(rate))
    {
      return delta;
    }
    // Example: rate 20 becomes 10, so a 0.5 s delta becomes 5 s; rate 0 becomes 0.1.
    rate = Math.Min(10f, Math.Max(0.1f, rate));
    // Multiplied in double so a result past float range is caught below instead of becoming
    // infinity.
    double value = (double)delta * rate;
    return value > float.MaxValue ? delta : (float)value;
  }
}
