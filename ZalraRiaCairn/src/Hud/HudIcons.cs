/*
 * Turns weather categories into HUD icons and rasterises each icon, or the player arrow, into a
 * square byte mask of coverage values. Sampled walks every pixel, tests a 4×4 grid of sample
 * points in unit space (0 to 1, y downward) against an inside test, and stores the covered
 * fraction as 0–255. Inside builds each icon from a few primitives (discs, capsule bars, radial
 * rays, a three-lobed cloud and even-odd polygons), joined with or and cut with and-not.
 */
using System;
using System.Linq;

namespace ZalraRia.Cairn.Hud;

/// <summary>
/// Anti-aliased glyph masks for the HUD rows, drawn as shapes rather than letters.
/// </summary>
public static class HudIcons
{
    private const int Samples = 4;

    public static HudIcon Clock(bool night) => night ? HudIcon.Moon : HudIcon.Sun;
    /// <summary>
    /// Only Clear maps to Sun, so only clear weather swaps to the day or night glyph; every other
    /// category keeps its own icon whatever the hour.
    /// </summary>
    public static HudIcon For(WeatherCategory category, bool night) => For(category) != HudIcon.Sun ? For(category) : Clock(night);

    public static HudIcon For(WeatherCategory category)
    {
        switch (category)
        {
            case WeatherCategory.Clear: return HudIcon.Sun;
            case WeatherCategory.Mist: return HudIcon.Mist;
            case WeatherCategory.Rain: return HudIcon.Rain;
            case WeatherCategory.Thunderstorm: return HudIcon.Storm;
            case WeatherCategory.Snow: return HudIcon.Snow;
            case WeatherCategory.Blizzard: return HudIcon.Snow;
            case WeatherCategory.AshRain: return HudIcon.Ash;
            case WeatherCategory.Boss: return HudIcon.Boss;
            case WeatherCategory.Indoors: return HudIcon.Indoors;
            default: return HudIcon.Cloud;
        }
    }

    public static byte[] Mask(HudIcon icon, int size) => Sampled(size, (x, y) => Inside(icon, x, y));

    /// <summary>The player arrow, pointing up.</summary>
    public static byte[] PlayerArrow(int size) => Sampled(size, (x, y) => Polygon(x, y, Arrow));

    private static byte[] Sampled(int size, Func<double, double, bool> inside)
    {
        // A zero or negative size yields an empty mask instead of a negative array length.
        if (size <= 0)
        {
            return Array.Empty<byte>();
        }

        byte[] image = new byte[size * size];
        for (int py = 0; py < size; py++)
        {
            for (int px = 0; px < size; px++)
            {
                int covered = 0;
                for (int sy = 0; sy < Samples; sy++)
                {
                    for (int sx = 0; sx < Samples; sx++)
                    {
                        // Sample points sit at the centres of a 4×4 subgrid, so pixel 0 of a 16
                        // pixel mask samples u from 0.0078 to 0.0547.
                        double u = (px + (sx + 0.5) / Samples) / size;
                        double v = (py + (sy + 0.5) / Samples) / size;
                        if (inside(u, v))
                        {
                            covered++;
                        }
                    }
                }

                // Integer division rounds down: 8 of 16 samples covered gives 127, and all 16 give
                // 255.
                image[py * size + px] = (byte)(covered * 255 / (Samples * Samples));
            }
        }

        return image;
    }

    private static bool Inside(HudIcon icon, double x, double y)
    {
        switch (icon)
        {
            case HudIcon.Sun:
                return Disc(x, y, 0.5, 0.5, 0.2) || Rays(x, y, 0.5, 0.5, 0.31, 0.47, 0.055, 8);
            case HudIcon.Moon:
                // The bite comes out of the upper right, leaving the crescent on the left.
                return Disc(x, y, 0.5, 0.5, 0.38) && !Disc(x, y, 0.64, 0.4, 0.31);
            case HudIcon.Cloud:
                return Cloud(x, y, 0.5, 0.5, 1.0);
            case HudIcon.Rain:
                return Cloud(x, y, 0.5, 0.36, 0.8) || Bar(x, y, 0.3, 0.66, 0.3, 0.86, 0.05)
                    || Bar(x, y, 0.5, 0.7, 0.5, 0.9, 0.05) || Bar(x, y, 0.7, 0.66, 0.7, 0.86, 0.05);
            case HudIcon.Storm:
                return Cloud(x, y, 0.5, 0.34, 0.8) || Polygon(x, y, Bolt);
            case HudIcon.Snow:
                return Rays(x, y, 0.5, 0.5, 0.0, 0.44, 0.05, 6) || Disc(x, y, 0.5, 0.5, 0.08);
            case HudIcon.Mist:
                return Bar(x, y, 0.14, 0.28, 0.86, 0.28, 0.055) || Bar(x, y, 0.14, 0.5, 0.86, 0.5, 0.055)
                    || Bar(x, y, 0.14, 0.72, 0.86, 0.72, 0.055);
            case HudIcon.Ash:
                return Cloud(x, y, 0.5, 0.36, 0.8) || Disc(x, y, 0.3, 0.8, 0.065) || Disc(x, y, 0.5, 0.9, 0.065)
                    || Disc(x, y, 0.7, 0.8, 0.065);
            case HudIcon.Boss:
                return Bar(x, y, 0.5, 0.1, 0.5, 0.6, 0.065) || Disc(x, y, 0.5, 0.82, 0.09);
            case HudIcon.Indoors:
                // The house is the roof triangle or the wall rectangle, minus a door rectangle cut
                // from the bottom middle of the wall.
                return (Polygon(x, y, Roof) || (x >= 0.2 && x <= 0.8 && y >= 0.48 && y <= 0.9))
                    && !(x >= 0.43 && x <= 0.57 && y >= 0.62 && y <= 0.9);
            default:
                return false;
        }
    }

    private static bool Disc(double x, double y, double cx, double cy, double r) =>
        (x - cx) * (x - cx) + (y - cy) * (y - cy) <= r * r;

    private static bool Bar(double x, double y, double ax, double ay, double bx, double by, double halfWidth)
    {
        double dx = bx - ax;
        double dy = by - ay;
        double lengthSquared = dx * dx + dy * dy;
        // t is the projection of the point onto segment ab, clamped to 0..1 so the ends round off
        // into caps; a zero-length segment falls back to a disc at a.
        double t = lengthSquared <= 0 ? 0 : Math.Max(0, Math.Min(1, ((x - ax) * dx + (y - ay) * dy) / lengthSquared));
        double px = ax + t * dx;
        double py = ay + t * dy;
        return (x - px) * (x - px) + (y - py) * (y - py) <= halfWidth * halfWidth;
    }

    private static bool Rays(double x, double y, double cx, double cy, double inner, double outer, double halfWidth, int count)
    {
        double dx = x - cx;
        double dy = y - cy;
        double radius = Math.Sqrt(dx * dx + dy * dy);
        if (radius < inner || radius > outer)
        {
            return false;
        }

        double step = Math.PI * 2.0 / count;
        // Atan2(dx, -dy) measures the angle clockwise from straight up, since y grows downward, so
        // ray 0 points up; rounding to the nearest multiple of the step picks the closest ray.
        double angle = Math.Atan2(dx, -dy);
        double nearest = Math.Round(angle / step) * step;
        // The radius times the sine of the angular gap is the perpendicular distance from the
        // point to that ray's line.
        return radius * Math.Abs(Math.Sin(angle - nearest)) <= halfWidth;
    }

    private static bool Cloud(double x, double y, double cx, double cy, double s)
    {
        // The point is mapped back into the cloud's own unit box, so s = 0.8 draws the cloud at
        // 80% size around (cx, cy).
        double u = 0.5 + (x - cx) / s;
        double v = 0.5 + (y - cy) / s;
        return Disc(u, v, 0.3, 0.6, 0.17) || Disc(u, v, 0.7, 0.6, 0.17) || Disc(u, v, 0.5, 0.46, 0.22)
            || (u >= 0.3 && u <= 0.7 && v >= 0.5 && v <= 0.77);
    }

    private static bool Polygon(double x, double y, double[] points)
    {
        bool inside = false;
        int count = points.Length / 2;
        for (int i = 0, j = count - 1; i < count; j = i++)
        {
            double xi = points[2 * i], yi = points[2 * i + 1];
            double xj = points[2 * j], yj = points[2 * j + 1];
            // Even-odd rule: each edge crossed by a rightward ray from the point flips inside. The
            // first test means yi and yj differ, so the division never divides by zero.
            if ((yi > y) != (yj > y) && x < (xj - xi) * (y - yi) / (yj - yi) + xi)
            {
                inside = !inside;
            }
        }

        return inside;
    }

    // Points in pairs, x then y, all in unit space with y increasing downward.
    private static readonly double[] Arrow = new double[] { 0.5, 0.06, 0.88, 0.9, 0.5, 0.7, 0.12, 0.9 };
    private static readonly double[] Bolt = new double[] { 0.56, 0.58, 0.4, 0.8, 0.5, 0.8, 0.44, 0.98, 0.66, 0.72, 0.54, 0.72, 0.62, 0.58 };
    private static readonly double[] Roof = new double[] { 0.5, 0.1, 0.94, 0.5, 0.06, 0.5 };
}
