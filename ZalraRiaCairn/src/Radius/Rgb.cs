namespace ZalraRia.Cairn.Radius;

using System;

/// <summary>One colour channel triple.</summary>
public readonly struct Rgb
{
  /// <summary>
  /// Channels are stored unclamped; white (1, 1, 1) has a magnitude of about 1.73.
  /// </summary>
  public Rgb(float r, float g, float b)
  {
    R = r;
    G = g;
    B = b;
  }

  public float R { get; }

  public float G { get; }

  public float B { get; }

  /// <summary>The vector length, used as the brightness measure.</summary>
  public float Magnitude => (float)Math.Sqrt((R * R) + (G * G) + (B * B));
}
