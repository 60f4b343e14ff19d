/*
 * Formats the comfort square's text: the level floored at zero and, when rested time remains, a
 * second line with that time as minutes and two-digit seconds.
 */
using System;
using System.Globalization;

namespace ZalraRia.Cairn.Hud;

public static class ColumnSquares
{
    public const int ComfortRank = 500;
    public const string ComfortId = "cairn_comfort";

    public static string Comfort(int level, float restedSeconds)
    {
        string rested = Rested(restedSeconds);
        string comfort = Math.Max(0, level).ToString(CultureInfo.InvariantCulture);
        return rested.Length == 0 ? comfort : comfort + "\n" + rested;
    }

    public static string Rested(float seconds)
    {
        if (float.IsNaN(seconds) || float.IsInfinity(seconds) || seconds <= 0f)
        {
            return "";
        }

        // Rounding up keeps a fraction showing: 0.2 s reads 0:01, and 125.3 s becomes 126, shown
        // as 2:06.
        int whole = (int)Math.Ceiling(seconds);
        return (whole / 60).ToString(CultureInfo.InvariantCulture)
            + ":"
            + (whole % 60).ToString("00", CultureInfo.InvariantCulture);
    }
}
