using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;

namespace ZalraRia.Cairn.Hud;

public readonly struct MarkerPin
{
    public MarkerPin(string id, float x, float z)
    {
        Id = id;
        X = x;
        Z = z;
    }

    public string Id { get; }
    public float X { get; }
    public float Z { get; }
}

public readonly struct StripPosition
{
    public StripPosition(float offset, bool parked)
    {
        Offset = offset;
        Parked = parked;
    }

    public float Offset { get; }
    public bool Parked { get; }
}

public readonly struct StripTick
{
    public StripTick(int degrees, string label, float offset)
    {
        Degrees = degrees;
        Label = label;
        Offset = offset;
    }

    public int Degrees { get; }
    public string Label { get; }
    public float Offset { get; }
    public bool North => Degrees == 0;

    // Major ticks are the cardinal and intercardinal points.
    public bool Major => Degrees % 45 == 0;
}

public readonly struct StripMark
{
    public StripMark(int degrees, StripMarkKind kind, float offset)
    {
        Degrees = degrees;
        Kind = kind;
        Offset = offset;
    }

    public int Degrees { get; }
    public StripMarkKind Kind { get; }
    public float Offset { get; }
}

public static class Compass
{
    public const int MarkStep = 5;
    public const int TickStep = 15;

    // How faint a sign at the rim gets.
    public const float MinFade = 0.25f;

    // A parked marker reads as distance and direction, not as a target.
    public const float ParkedAlpha = 0.55f;

    /// <summary>
    /// The fade for an on-strip sign, by how close to the edge its centre sits.
    /// Constant through the middle, falling from the seventy percent mark to the .25 floor at the edge.
    /// </summary>
    public static float EdgeFade(float offset, int width)
    {
        // A width of zero or less counts as 1 so the division never yields infinity or NaN.
        float halfWidth = Math.Max(1, width) / 2f;
        float reach = Math.Min(1f, Math.Abs(offset) / halfWidth);
        // Linear between 70 percent and the rim: at reach 0.85 the fade is 1 - 0.5 * 0.75 = 0.625,
        // and at reach 1 it is exactly MinFade.
        return reach <= 0.7f ? 1f : 1f - (reach - 0.7f) / 0.3f * (1f - MinFade);
    }

    public static float MarkerAlpha(bool parked, float offset, int width) =>
        parked ? ParkedAlpha : EdgeFade(offset, width);

    // Cairn uses one clockwise compass bearing in degrees: N=0, E=90, S=180, W=270.
    public static float Heading(float x, float z)
    {
        // A zero vector has no direction; north is returned rather than whatever Atan2(0, 0)
        // gives.
        if (x == 0f && z == 0f)
        {
            return 0f;
        }

        // Atan2(x, z) measures clockwise from +z, so +z is 0 and +x is 90, matching the bearing
        // convention above.
        return Wrap360((float)(Math.Atan2(x, z) * 180.0 / Math.PI));
    }

    /// <summary>Heading from one point to another in flat horizontal space.</summary>
    public static float Bearing(float fromX, float fromZ, float toX, float toZ) => Heading(toX - fromX, toZ - fromZ);

    /// <summary>The horizontal ground span between two points. Span Y is deliberately omitted.</summary>
    public static float Distance(float fromX, float fromZ, float toX, float toZ)
    {
        float dx = toX - fromX;
        float dz = toZ - fromZ;
        return (float)Math.Sqrt(dx * dx + dz * dz);
    }

    /// <summary>
    /// The modulo folds a value that rounds up to 360, such as 359.6, back to 0.
    /// </summary>
    public static int Degrees(float heading) => (int)Math.Round(Wrap360(heading), MidpointRounding.AwayFromZero) % 360;

    /// <summary>
    /// Each point covers 45 degrees centred on it: 22.4 rounds to N, 22.5 rounds away from zero to
    /// NE, and 350 wraps from index 8 to N.
    /// </summary>
    public static string Point(float heading) => Points[(int)Math.Round(Wrap360(heading) / 45f, MidpointRounding.AwayFromZero) % 8];

    /// <summary>Metres below 1000, kilometres to one decimal from there: "870 m", "2.0 km".</summary>
    public static string DistanceText(float metres)
    {
        // The negated comparison also rejects NaN, which fails every comparison.
        if (!(metres >= 0f) || float.IsInfinity(metres))
            return "";
        if (metres < 1000f)
            return Math.Round(metres, MidpointRounding.AwayFromZero).ToString("0", CultureInfo.InvariantCulture) + " m";
        return (metres / 1000f).ToString("0.0", CultureInfo.InvariantCulture) + " km";
    }

    /// <summary>
    /// The same linear scale: signed angle divided by strip degrees times width.
    /// Parked when the bearing is out of span, clamped to the strip's edge.
    /// </summary>
    public static StripPosition OnStrip(float bearing, float heading, int stripDegrees, int width)
    {
        int span = Math.Max(1, stripDegrees);
        float half = span / 2f;
        float d = Delta(bearing, heading);
        // The offset is clamped to the rim, so a parked marker still has a place at the edge of
        // the strip.
        bool parked = Math.Abs(d) > half;
        // Example: span 90, width 240, delta 30 gives 30 / 90 * 240 = 80 pixels right of centre.
        return new StripPosition(Math.Max(-half, Math.Min(half, d)) / span * width, parked);
    }

    // Labels are made only for the 15 degree ticks in view.
    public static IEnumerable<StripTick> Ticks(float heading, int stripDegrees, int width = 0)
    {
        int span = Math.Max(1, stripDegrees);
        float half = span / 2f;
        // The first reading is the lowest multiple of the step at or after the left edge; it may
        // be negative, and the wrap below turns it into a compass degree.
        int first = (int)Math.Ceiling((heading - half) / TickStep) * TickStep;
        // The small tolerance keeps a tick that sits exactly on the right edge despite float
        // error.
        for (int reading = first; reading <= heading + half + 0.0001f; reading += TickStep)
        {
            // Adding 360 before the second modulo keeps negative readings positive: -15 becomes
            // 345.
            int degrees = ((reading % 360) + 360) % 360;
            string label = degrees % 45 == 0 ? Points[degrees / 45] : degrees.ToString(CultureInfo.InvariantCulture);
            // The offset uses the unwrapped reading so it stays continuous across north.
            yield return new StripTick(degrees, label, (reading - heading) / span * width);
        }
    }

    /// <summary>
    /// Every 5 degree mark in view, its kind set by what the reading is divisible by. The
    /// cardinal and intercardinal points are a Point, the other 15 degree ticks a Number,
    /// everything else a Minor.
    /// </summary>
    public static IEnumerable<StripMark> Marks(float heading, int stripDegrees, int width)
    {
        int span = Math.Max(1, stripDegrees);
        float half = span / 2f;
        int first = (int)Math.Ceiling((heading - half) / MarkStep) * MarkStep;
        for (int reading = first; reading <= heading + half + 0.0001f; reading += MarkStep)
        {
            int degrees = ((reading % 360) + 360) % 360;
            StripMarkKind kind = degrees % 45 != 0
                ? (degrees % TickStep != 0 ? StripMarkKind.Minor : StripMarkKind.Number)
                : StripMarkKind.Point;
            yield return new StripMark(degrees, kind, (reading - heading) / span * width);
        }
    }

    public static IReadOnlyList<MarkerPin> Nearest(
        IEnumerable<MarkerPin> pins, float x, float z, int max, float maxDistance) =>
        (pins ?? Enumerable.Empty<MarkerPin>())
            .Select(p => (p, d: Distance(x, z, p.X, p.Z)))
            .Where(p => maxDistance <= 0f || p.d <= maxDistance)
            // Id breaks exact ties so the ones shown do not depend on save order.
            .OrderBy(p => p.d).ThenBy(p => p.p.Id, StringComparer.Ordinal)
            .Take(Math.Max(0, max)).Select(p => p.p).ToList();

    private static float Delta(float bearing, float heading)
    {
        float d = Wrap360(bearing - heading);
        // Maps the wrapped difference into [-180, 180): a bearing 10 degrees left of the heading
        // gives -10, not 350.
        return d >= 180f ? d - 360f : d;
    }

    private static float Wrap360(float degrees)
    {
        // NaN and infinities collapse to 0 so one bad input cannot spread into indices or offsets.
        if (float.IsNaN(degrees) || float.IsInfinity(degrees))
        {
            return 0f;
        }

        float result = degrees % 360f;
        return result < 0f ? result + 360f : result;
    }

    /// <summary>
    /// Order must stay clockwise from N in 45 degree steps; both Point and Ticks index it by
    /// degrees / 45.
    /// </summary>
    private static readonly string[] Points = new string[] { "N", "NE", "E", "SE", "S", "SW", "W", "NW" };
}
