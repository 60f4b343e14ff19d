using System;
using System.Collections.Generic;

namespace ZalraRia.Cairn.Hud
{
    /// <summary>
    /// The environment-forecast arithmetic, free of Unity and of Valheim.
    ///
    /// Valheim's weather is a pure function of the world seed, the biome and the world time,
    /// and the wind is deterministic noise of the same inputs. So the future weather and the
    /// wind can be computed ahead of time.
    /// </summary>
    public static class WeatherForecast
    {
        /// <summary>
        /// How many future changes a cycle may show at once.
        /// </summary>
        public const int MaxAhead = 3;

        // ---- cycle arithmetic --------------------------------------------------

        /// <summary>
        /// Period seconds, never below one.
        /// </summary>
        public static long Duration(long duration)
        {
            // Clamping to one keeps Period and SecondsUntilChange from dividing by zero, and stops
            // a negative duration from flipping signs.
            return duration < 1 ? 1L : duration;
        }

        /// <summary>
        /// The weather period a world-seconds value falls in.
        /// </summary>
        public static long Period(long worldSeconds, long duration)
        {
            // Negative times count as the start of the world, so a period index is never negative.
            if (worldSeconds < 0) worldSeconds = 0;
            return worldSeconds / Duration(duration);
        }

        /// <summary>
        /// Seconds until the current period ends; a full period at a boundary.
        /// </summary>
        public static long SecondsUntilChange(long worldSeconds, long duration)
        {
            duration = Duration(duration);
            if (worldSeconds < 0) worldSeconds = 0;
            // At 250 seconds with a 100-second period the remainder is 50, so 50 seconds remain.
            // At exactly 200 the remainder is 0, which counts as a full period of 100 rather than
            // zero.
            long remainder = worldSeconds % duration;
            return remainder == 0 ? duration : duration - remainder;
        }

        /// <summary>
        /// Whole minutes, rounded up; 0 at or before the instant.
        /// </summary>
        public static int MinutesUntil(long seconds)
        {
            if (seconds <= 0) return 0;
            // Adding 59 rounds up, so 61 seconds reads as 2 minutes and 60 seconds as 1. The clamp
            // below guards the int cast.
            long minutes = (seconds + 59) / 60;
            return minutes > int.MaxValue ? int.MaxValue : (int)minutes;
        }

        // ---- selection ---------------------------------------------------------

        /// <summary>
        /// The random total the base pass draws against.
        /// </summary>
        public static float WeightSum(IReadOnlyList<ForecastEntry> entries)
        {
            // Override entries never take part in the weighted draw, so their weight is excluded
            // here too.
            float sum = 0f;
            if (entries == null) return 0f;
            for (int i = 0; i < entries.Count; i++)
            {
                ForecastEntry entry = entries[i];
                if (entry.AshlandsOverride || entry.DeepnorthOverride) continue;
                sum += entry.Weight;
            }
            // A NaN, infinite or negative total reads as zero, so a caller scaling a roll by it
            // gets a finite value.
            return float.IsNaN(sum) || float.IsInfinity(sum) || sum < 0f ? 0f : sum;
        }

        /// <summary>
        /// The candidates the player can experience here. When none qualifies, the fallback
        /// stands alone, or every entry is kept when there is no fallback.
        /// </summary>
        public static IReadOnlyList<ForecastEntry> Filtered(
            IReadOnlyList<ForecastEntry> entries,
            Func<string, bool> allows,
            string fallback)
        {
            if (entries == null) entries = Array.Empty<ForecastEntry>();
            // Without a predicate, nothing is filtered out.
            if (allows == null) return entries;

            bool excluded = false;
            List<ForecastEntry> kept = new List<ForecastEntry>();
            for (int i = 0; i < entries.Count; i++)
            {
                ForecastEntry entry = entries[i];
                if (allows(entry.Name ?? "")) kept.Add(entry);
                else excluded = true;
            }
            // When nothing was excluded, the caller's own list comes back rather than a copy.
            if (!excluded) return entries;
            if (kept.Count > 0) return kept;
            // With no fallback, the unfiltered list stands, so a fully excluded biome still
            // forecasts something.
            if (string.IsNullOrEmpty(fallback)) return entries;
            // The fallback gets weight 1 and is not an override, so Select always draws it.
            return new[] { new ForecastEntry(fallback, 1f, false, false) };
        }

        /// <summary>
        /// The weather a period resolves to, or null when there is none. The overrides
        /// replace the drawn weather when their biome applies.
        /// </summary>
        public static string Select(
            IReadOnlyList<ForecastEntry> entries,
            float roll,
            bool ashlands,
            bool deepnorth)
        {
            if (entries == null || entries.Count == 0) return null;
            // A non-finite roll counts as 0, which picks the first base entry whose running sum
            // reaches 0.
            if (float.IsNaN(roll) || float.IsInfinity(roll)) roll = 0f;

            string selected = null;
            float sum = 0f;
            for (int i = 0; i < entries.Count; i++)
            {
                ForecastEntry entry = entries[i];
                if (entry.AshlandsOverride || entry.DeepnorthOverride) continue;
                sum += entry.Weight;
                // The running sum picks the first entry that covers the roll. With weights 2 and
                // 3, a roll of 2.5 passes 2 and then picks the second entry at 5.
                if (sum >= roll)
                {
                    selected = entry.Name;
                    break;
                }
            }
            // If the roll passes the total, the last entry wins, but only when it is not an
            // override.
            if (selected == null)
            {
                ForecastEntry last = entries[entries.Count - 1];
                if (!last.AshlandsOverride && !last.DeepnorthOverride) selected = last.Name;
            }

            // The overrides run after the draw and replace it. When several apply, the last one in
            // list order wins.
            for (int i = 0; i < entries.Count; i++)
            {
                ForecastEntry entry = entries[i];
                if (entry.AshlandsOverride && ashlands) selected = entry.Name;
                if (entry.DeepnorthOverride && deepnorth) selected = entry.Name;
            }
            return string.IsNullOrEmpty(selected) ? null : selected;
        }

        /// <summary>
        /// The changes the current cycle will bring. rollForPeriod maps a period to its roll,
        /// which is what keeps this Unity-free: the caller supplies the game's draw.
        /// Empty when nothing lies ahead.
        /// </summary>
        public static IReadOnlyList<ForecastChange> Upcoming(
            long worldSeconds,
            long duration,
            int count,
            IReadOnlyList<ForecastEntry> entries,
            bool ashlands,
            bool deepnorth,
            Func<long, float> rollForPeriod,
            Func<string, bool> allows,
            string fallback)
        {
            // A count below one, or no roll source, gives no forecast. Counts above MaxAhead are
            // trimmed.
            if (count < 1 || rollForPeriod == null) return Array.Empty<ForecastChange>();
            if (count > MaxAhead) count = MaxAhead;

            IReadOnlyList<ForecastEntry> possible = Filtered(entries, allows, fallback);
            if (possible.Count == 0) return Array.Empty<ForecastChange>();

            long period = Period(worldSeconds, duration);
            long untilCurrent = SecondsUntilChange(worldSeconds, duration);
            long span = Duration(duration);

            List<ForecastChange> changes = new List<ForecastChange>(count);
            // Each step starts one period after the current one. Change i arrives after the rest
            // of the current period plus (i - 1) full periods. With 30 seconds left and 600-second
            // periods, the changes come at 30, 630 and 1230.
            for (int i = 1; i <= count; i++)
            {
                long nextPeriod = period + i;
                string weather = Select(possible, rollForPeriod(nextPeriod), ashlands, deepnorth);
                // Stop at the first period with no weather, so later entries never jump past a
                // gap.
                if (string.IsNullOrEmpty(weather)) break;
                changes.Add(new ForecastChange(nextPeriod, untilCurrent + (i - 1) * span, weather));
            }
            return changes;
        }

        // ---- wind --------------------------------------------------------------

        /// <summary>
        /// The index of the wind period an octave is in at a world time; each octave divides
        /// the wind period by its own number.
        /// </summary>
        public static int WindSeed(long worldSeconds, long windPeriodDuration, int octave)
        {
            if (octave < 1) octave = 1;
            if (worldSeconds < 0) worldSeconds = 0;
            // Octave n splits the wind period into n parts. With a 1000-second period, octave 4
            // changes every 250 seconds, and a period shorter than the octave is clamped to 1
            // second.
            long duration = windPeriodDuration / octave;
            if (duration < 1) duration = 1;
            // This cast truncates when the quotient passes int range.
            return (int)(worldSeconds / duration);
        }

        /// <summary>
        /// The wind angle and its 0.05..1 intensity from eight sampled values, a pair per
        /// octave. Missing values read as zero rather than throwing.
        /// </summary>
        public static (float Angle, float Intensity) Wind(
            float windMin,
            float windMax,
            IReadOnlyList<float> values)
        {
            float angle = 0f;
            float raw = 0.5f;
            // Higher octaves count for less. Each pair is scaled by 1/frequency, so octave 1
            // dominates and octave 8 adds an eighth.
            int[] frequencies = { 1, 2, 4, 8 };
            for (int i = 0; i < frequencies.Length; i++)
            {
                int frequency = frequencies[i];
                float cos = Value(values, i * 2);
                float sin = Value(values, i * 2 + 1);
                angle += cos * (2f * (float)Math.PI / frequency);
                // Each octave subtracts half its own weight, which centres a sine sample of 0.5 on
                // no change. Starting from 0.5 keeps the raw value near the middle of 0..1.
                raw += -0.5f / frequency + sin / frequency;
            }

            if (float.IsNaN(windMin) || float.IsInfinity(windMin)) windMin = 0f;
            // A bad maximum collapses to the minimum, so the range is flat rather than NaN.
            if (float.IsNaN(windMax) || float.IsInfinity(windMax)) windMax = windMin;
            if (raw < 0f) raw = 0f;
            if (raw > 1f) raw = 1f;
            float intensity = windMin + (windMax - windMin) * raw;
            // The floor of 0.05 applies after scaling, so the reported wind is never fully still.
            if (intensity < 0.05f) intensity = 0.05f;
            if (intensity > 1f) intensity = 1f;
            return (angle, intensity);
        }

        /// <summary>
        /// The compass point name for a wind angle.
        /// </summary>
        public static string WindPoint(float angleRadians)
        {
            if (float.IsNaN(angleRadians) || float.IsInfinity(angleRadians))
                return Compass.Point(0f);
            return Compass.Point(angleRadians * (180f / (float)Math.PI));
        }

        /// <summary>
        /// The wind's strength as a whole percentage, 0 .. 100.
        /// </summary>
        public static int WindPercent(float intensity)
        {
            if (float.IsNaN(intensity) || float.IsInfinity(intensity)) return 0;
            // Rounding goes away from zero, so an intensity of 0.125 shows as 13.
            int value = (int)Math.Round(intensity * 100.0, MidpointRounding.AwayFromZero);
            return value < 0 ? 0 : (value > 100 ? 100 : value);
        }

        private static float Value(IReadOnlyList<float> values, int index)
        {
            // Out-of-range and non-finite samples read as zero, so a short or noisy list still
            // gives a finite result.
            if (values == null || index < 0 || index >= values.Count) return 0f;
            float value = values[index];
            return float.IsNaN(value) || float.IsInfinity(value) ? 0f : value;
        }
    }
}
