namespace ZalraRia.Cairn.Radius;

/// <summary>
/// Which source answers the factor the radius multiplies by at sea: a keel's provider when it gives
/// a valid factor above one, else the grindstone's while aboard, else one.
/// </summary>
public static class SeaFactorSource
{
  /// <summary>The largest keel factor accepted.</summary>
  public const float MaximumFactor = 16f;

  /// <summary>
  /// Only a keel factor strictly above one outranks the grindstone. A grindstone factor that is not
  /// finite or is negative counts as one.
  /// </summary>
  public static float Pick(bool keelProvides, float keelFactor,
    bool grindstoneAvailable, bool aboard, float grindstoneFactor)
  {
    // A keel factor of exactly 1, below it, or above 16 defers to the grindstone.
    if (keelProvides && Valid(keelFactor) && keelFactor > 1f)
    {
      return keelFactor;
    }

    if (!grindstoneAvailable || !aboard)
    {
      return 1f;
    }

    // Unlike a keel factor, a grindstone factor of zero is kept, and there is no upper cap.
    return float.IsNaN(grindstoneFactor) || float.IsInfinity(grindstoneFactor) || grindstoneFactor < 0f
      ? 1f : grindstoneFactor;
  }

  static bool Valid(float factor) =>
    !float.IsNaN(factor) && !float.IsInfinity(factor) && factor > 0f && factor <= MaximumFactor;
}
