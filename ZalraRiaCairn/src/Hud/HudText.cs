using System;
using System.Globalization;
using ZalraRia.Cairn.Localization;
using ZalraRia.Cairn.Radius;

namespace ZalraRia.Cairn.Hud;

/// <summary>One clock reading, parted into day and time.</summary>
public readonly struct ClockParts
{
    public ClockParts(string day, string time)
    {
        Day = day;
        Time = time;
    }

    public string Day { get; }
    public string Time { get; }
}

/// <summary>A compass reading: the heading in degrees, and the point it falls between as a key.</summary>
public readonly struct HeadingParts
{
    public HeadingParts(string degrees, string pointKey)
    {
        Degrees = degrees;
        PointKey = pointKey;
    }

    public string Degrees { get; }
    public string PointKey { get; }
}

/// <summary>
/// The text of the HUD's rows, free of Unity.
/// </summary>
public static class HudText
{
    /// <summary>
    /// The day and the time of day, each empty when not shown.
    /// </summary>
    public static ClockParts Clock(bool showDay, bool showTime, int day, float dayFraction, bool use24Hour)
    {
        // A negative day shows as 0.
        string d = showDay ? Math.Max(0, day).ToString(CultureInfo.InvariantCulture) : "";
        string t = showTime ? ZalraRia.Cairn.Hud.Clock.Text(dayFraction, use24Hour) : "";
        return new ClockParts(d, t);
    }

    /// <summary>Two parts of a row, two spaces apart; an empty part drops out.</summary>
    public static string Join(string first, string second)
    {
        if (string.IsNullOrEmpty(first))
        {
            return second ?? "";
        }

        if (string.IsNullOrEmpty(second))
        {
            return first;
        }

        return first + "  " + second;
    }

    /// <summary>Two facts sharing a row, joined by a middle dot; an empty part drops out.</summary>
    public static string Dot(string first, string second)
    {
        if (string.IsNullOrEmpty(first))
        {
            return second ?? "";
        }

        if (string.IsNullOrEmpty(second))
        {
            return first;
        }

        return first + " · " + second;
    }

    /// <summary>
    /// Appends the next weather only when the combined text fits; otherwise the next weather
    /// stands alone.
    /// </summary>
    public static string WithForecast(string current, string next, bool combinedFits)
    {
        current ??= "";
        next ??= "";
        if (next.Length == 0)
        {
            return current;
        }

        // With an empty current weather or no room for both, the forecast alone is shown.
        if (current.Length == 0 || !combinedFits)
        {
            return next;
        }

        return Dot(current, next);
    }

    /// <summary>The heading in whole degrees, and the localization key of the compass point it is nearest.</summary>
    public static HeadingParts Heading(float heading)
    {
        return new HeadingParts(
            Compass.Degrees(heading).ToString(CultureInfo.InvariantCulture),
            CairnTextKeys.CompassPoint(Compass.Point(heading)));
    }

    public static string RadiusArgument(RadiusResult result)
        => Whole(result.Radius);

    /// <summary>
    /// The explanation's own numbers, for locale templates: radius then base, each to the whole
    /// unit, the multiplier to two places, then the four additive terms signed.
    /// </summary>
    public static string[] RadiusInputArguments(RadiusResult result) => new[]
    {
        Whole(result.Radius),
        Whole(result.Base),
        result.Multiplier.ToString("0.00", CultureInfo.InvariantCulture),
        Signed(result.LightTerm),
        Signed(result.WeatherTerm),
        Signed(result.AltitudeTerm),
        Signed(result.LocationTerm),
    };

    // Whole units, rounded half away from zero.
    private static string Whole(float value)
        => Math.Round(value, MidpointRounding.AwayFromZero).ToString("0", CultureInfo.InvariantCulture);

    // Signed to two places; zero carries no sign.
    private static string Signed(float value)
        => value.ToString("+0.00;-0.00;0.00", CultureInfo.InvariantCulture);
}
