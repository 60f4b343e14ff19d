using System.Globalization;

namespace ZalraRia.Cairn.Hud
{
    /// <summary>
    /// Turns the game's day fraction into clock time.
    /// </summary>
    public static class Clock
    {
        public static (int hour, int minute) Parts(float dayFraction)
        {
            // NaN survives a floor and the [0, 24) clamp below (NaN comparisons are false), and the
            // float-to-int cast of NaN hour is undefined; a non-finite fraction means "midnight".
            var fraction = float.IsNaN(dayFraction) || float.IsInfinity(dayFraction) ? 0.0 : dayFraction;
            // Only the fractional part counts, so 1.75 and -0.25 both become 0.75, which is 18.0
            // hours, or 18:00.
            var hours = (fraction - System.Math.Floor(fraction)) * 24.0;
            var hour = (int)System.Math.Floor(hours);
            var minute = (int)System.Math.Floor((hours - hour) * 60.0);
            // The clamps keep the result in 0–23 and 0–59 even when double rounding yields exactly
            // 24.0 hours.
            return (System.Math.Min(23, System.Math.Max(0, hour)), System.Math.Min(59, System.Math.Max(0, minute)));
        }

        public static string Text(float dayFraction, bool use24Hour)
        {
            var (hour, minute) = Parts(dayFraction);
            if (use24Hour)
            {
                return hour.ToString("00", CultureInfo.InvariantCulture)
                    + ":" + minute.ToString("00", CultureInfo.InvariantCulture);
            }

            // Midnight shows as "12:00 AM" and noon as "12:00 PM", e.g. 13 shows as "1:xx PM". The
            // hour is not zero-padded here, unlike in 24-hour text.
            return ((hour % 12 == 0 ? 12 : hour % 12).ToString(CultureInfo.InvariantCulture))
                + ":" + minute.ToString("00", CultureInfo.InvariantCulture)
                + (hour < 12 ? " AM" : " PM");
        }
    }
}
