namespace ZalraRia.Cairn.Skill;

using System;

/// <summary>
/// The string hash used for a skill's type: two interleaved djb2-style runs seeded with 5381, one
/// over the even characters and one over the odd ones, stopping at the end or at a null character,
/// combined with the multiplier 1566083941. 32-bit arithmetic wraps.
/// </summary>
public static class SkillHash
{
  public static int Of(string text)
  {
    if (text == null)
    {
      throw new ArgumentNullException(nameof(text));
    }

    int low = 5381;
    int high = low;
    // Steps two characters per pass: even indices feed low, odd ones feed high. A null character
    // ends the hash as the string's end would.
    for (int i = 0; i < text.Length && text[i] != 0; i += 2)
    {
      low = ((low << 5) + low) ^ text[i];
      // An odd-length string stops after its last even character, leaving high as it was.
      if (i == text.Length - 1 || text[i + 1] == 0)
      {
        break;
      }

      high = ((high << 5) + high) ^ text[i + 1];
    }

    // The combination wraps even in a checked build.
    return unchecked(low + (high * 1566083941));
  }

  /// <summary>The skill type for an identity: its hash with the sign bit cleared.</summary>
  public static int CustomType(string identity) => Of(identity) & int.MaxValue;
}
