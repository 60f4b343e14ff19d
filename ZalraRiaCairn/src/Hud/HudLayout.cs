/*
 * Lays out the HUD panel from display options. Rows turns the options into an ordered row list;
 * Status, Compass and Heading form the upper plank, and every other row is an extra stacked under
 * it. PlankHeight, Top and Size derive heights, row offsets and the panel size from that list. The
 * remaining helpers place and size the status row's contents, centre the panel, decide visibility
 * and shrink the native status-effect rows beside it.
 */
using System;
using System.Collections.Generic;

namespace ZalraRia.Cairn.Hud;

public readonly struct HudOptions
{
    public HudOptions(
        bool showDay,
        bool showTime,
        bool showWeather,
        bool showCompass,
        bool showHeading,
        bool showRadius,
        bool showRadiusInputs,
        TempestLineKind tempest,
        bool sleep = false,
        bool forecast = false)
    {
        ShowDay = showDay;
        ShowTime = showTime;
        ShowWeather = showWeather;
        ShowCompass = showCompass;
        ShowHeading = showHeading;
        ShowRadius = showRadius;
        ShowRadiusInputs = showRadiusInputs;
        Tempest = tempest;
        Sleep = sleep;
        Forecast = forecast;
    }

    public bool ShowDay { get; }
    public bool ShowTime { get; }
    public bool ShowWeather { get; }
    public bool ShowCompass { get; }
    public bool ShowHeading { get; }
    public bool ShowRadius { get; }
    public bool ShowRadiusInputs { get; }
    public bool Sleep { get; }
    public bool Forecast { get; }
    public TempestLineKind Tempest { get; }
}

public readonly struct HudSize
{
    public HudSize(int width, int height)
    {
        Width = width;
        Height = height;
    }

    public int Width { get; }
    public int Height { get; }
}

public static class HudLayout
{
    public const int StripCap = 22;

    public const float Scale = 1.3333334f;
    public const int TopGap = 14;

    public const int MinWidth = 240;

    public const int MaxWidth = 640;

    public const int StatusHeight = 17;
    public const int CompassRowHeight = 22;
    public const int IconSize = 15;

    public const int PointerTop = 1;
    public const int PointerHeight = 6;
    public const int TickLabelTop = 8;
    public const int TickLabelHeight = 14;
    public const int HeadingHeight = 12;
    public const int HeadingInsetWidth = 64;
    public const int HeadingInsetHeight = 14;
    public const int ExtraRowHeight = 14;
    public const int PlankPad = 5;
    public const float StatusFontSize = 12f;
    public const float StatusMinFontSize = 8f;
    public const float StatusGap = 7f;
    public const float IconGap = 3f;
    public const float StatusEffectMargin = 8f;

    public static IReadOnlyList<HudRow> Rows(HudOptions options)
    {
        var rows = new List<HudRow>();
        // The status row appears when any of its four contents is on, so forecast alone still gets
        // a row.
        if (options.ShowDay || options.ShowTime || options.ShowWeather || options.Forecast)
        {
            rows.Add(HudRow.Status);
        }

        if (options.ShowCompass)
        {
            rows.Add(HudRow.Compass);
        }

        // The heading row only comes with the compass; ShowHeading alone adds nothing.
        if (options.ShowCompass && options.ShowHeading)
        {
            rows.Add(HudRow.Heading);
        }

        if (options.Sleep)
        {
            rows.Add(HudRow.Sleep);
        }

        if (options.Tempest != TempestLineKind.None)
        {
            rows.Add(HudRow.Tempest);
        }

        if (options.ShowRadius)
        {
            rows.Add(HudRow.Radius);
        }

        if (options.ShowRadiusInputs)
        {
            rows.Add(HudRow.RadiusInputs);
        }

        return rows;
    }

    public static int PlankHeight(IReadOnlyList<HudRow> rows)
    {
        int height = 0;
        bool strip = false;
        foreach (HudRow row in rows ?? Array.Empty<HudRow>())
        {
            if (IsExtra(row))
            {
                continue;
            }

            height += RowHeight(row);
            strip |= row == HudRow.Heading;
        }

        // Padding always goes on top, and goes below only when no Heading row closes the plank:
        // Status and Compass give 17 + 22 + 5 + 5 = 49, and adding Heading gives 51 + 5 = 56. A
        // list of only extras gives 0.
        return height == 0 ? 0 : height + PlankPad + (strip ? 0 : PlankPad);
    }

    public static bool IsExtra(HudRow row) => row != HudRow.Status && row != HudRow.Compass && row != HudRow.Heading;

    public static int RowHeight(HudRow row)
    {
        switch (row)
        {
            case HudRow.Status: return StatusHeight;
            case HudRow.Compass: return CompassRowHeight;
            case HudRow.Heading: return HeadingHeight;
            default: return ExtraRowHeight;
        }
    }

    public static int Top(IReadOnlyList<HudRow> rows, HudRow row)
    {
        rows ??= Array.Empty<HudRow>();
        // Plank rows start below the top pad and extras start below the whole plank; the heights
        // of earlier rows in the same group are then added. For Status, Compass, Sleep, Compass
        // sits at 5 + 17 = 22 and Sleep at 49.
        int top = IsExtra(row) ? PlankHeight(rows) : PlankPad;
        foreach (HudRow other in rows)
        {
            if (other == row)
            {
                return top;
            }

            if (IsExtra(other) == IsExtra(row))
            {
                top += RowHeight(other);
            }
        }

        // A row missing from the list gets the offset just past the last row of its group.
        return top;
    }

    public static HudSize Size(IReadOnlyList<HudRow> rows, int compassWidth = MinWidth)
    {
        rows ??= Array.Empty<HudRow>();
        int height = PlankHeight(rows);
        bool strip = false;
        foreach (HudRow row in rows)
        {
            if (IsExtra(row))
            {
                height += RowHeight(row);
            }

            strip |= row == HudRow.Compass;
        }

        // The compass width is used, clamped to 240..640, only when a Compass row exists;
        // otherwise the panel keeps the minimum width.
        return new HudSize(strip ? Math.Min(MaxWidth, Math.Max(MinWidth, compassWidth)) : MinWidth, height);
    }

    /// <summary>
    /// Where the clock glyph, the divider and the weather group start. Both groups go in
    /// the middle together, and a single group sits dead centre.
    /// </summary>
    public static (float Icon, float Divider, float Weather) StatusPlaces(float panelWidth, float clockGroup, float weatherGroup, float gap)
    {
        float c = panelWidth * 0.5f;
        if (clockGroup <= 0f)
        {
            return (c, c, c - weatherGroup * 0.5f);
        }

        if (weatherGroup <= 0f)
        {
            return (c - clockGroup * 0.5f, c, c);
        }

        // Example: width 240, clock 60, weather 80, gap 7 puts the clock at 120 - 77 = 43, the
        // divider at 110 and the weather at 117.
        float start = c - (clockGroup + 2f * gap + weatherGroup) * 0.5f;
        return (start, start + clockGroup + gap, start + clockGroup + 2f * gap);
    }

    public static float StatusRoom(float panelWidth) => panelWidth - 36f;

    /// <summary>Weather text room inside StatusRoom, after the clock group with its gaps and the weather glyph with its gap.</summary>
    public static float WeatherTextRoom(float panelWidth, float clockGroup)
    {
        // The clock group takes a gap on each side of the divider; with no clock, nothing is
        // reserved.
        float clockReserve = clockGroup > 0f ? clockGroup + 2f * StatusGap : 0f;
        return Math.Max(0f, StatusRoom(panelWidth) - clockReserve - IconSize - IconGap);
    }

    /// <summary>
    /// The weather text's size for the room. The base size whenever the room holds it, else
    /// shrunk in steps of a half; below the minimum it stays at the minimum and is reported clipped.
    /// </summary>
    public static (float Size, bool Clipped) FitText(float widthAtBase, float room, float baseSize = StatusFontSize, float minSize = StatusMinFontSize)
    {
        if (widthAtBase <= room)
        {
            return (baseSize, false);
        }

        // Halving steps come from flooring twice the scaled size: text 200 wide in room 150 at
        // size 12 gives 9, not clipped; room 100 gives 6, so it reports 8, clipped. No room at all
        // always ends at the minimum, clipped.
        float shrunk = room <= 0f ? 0f : (float)Math.Floor(baseSize * room / widthAtBase * 2f) / 2f;
        return shrunk >= minSize ? (shrunk, false) : (minSize, true);
    }

    public static (int X, int Y) Home(int parentWidth, int shownWidth)
    {
        // Integer division drops a half pixel when the spare width is odd; a panel wider than its
        // parent gets a negative X.
        return ((parentWidth - shownWidth) / 2, TopGap);
    }

    public static bool Visible(bool enabled, bool allowsUi, bool steppedAside, bool toggledOff, bool blocked)
    {
        return enabled && allowsUi && !steppedAside && !toggledOff && !blocked;
    }

    public static bool OwnsSleep(bool enabled, bool allowsUi, bool steppedAside, bool toggledOff, bool reading)
    {
        // Unlike Visible, this ignores blocked and needs reading instead.
        return enabled && allowsUi && !steppedAside && !toggledOff && reading;
    }

    /// <summary>
    /// How many native status effect icons fit per row beside the plank. The native count
    /// when the plank is hidden or does not overlap the row vertically.
    /// </summary>
    public static int StatusEffectsPerRow(int nativePerRow, float firstCenter, float cell, bool plankShown, float plankRight, float plankTop, float plankBottom, float rowTop, float rowBottom)
    {
        int native = Math.Max(1, nativePerRow);
        // No plank, a non-positive cell, or no vertical overlap between plank and row leaves the
        // native count; a non-positive native count is raised to 1.
        if (!plankShown || cell <= 0f || plankBottom <= rowTop || plankTop >= rowBottom)
        {
            return native;
        }

        float room = firstCenter - cell * 0.5f - (plankRight + StatusEffectMargin);
        // room is the free span from the plank's right edge plus margin to the first icon's left
        // edge. Example: first centre 300, cell 40 and plank right 200 give 300 - 20 - 208 = 72,
        // so 1 + 1 = 2 icons, capped at native; a negative room still keeps 1.
        return room < 0f ? 1 : Math.Max(1, Math.Min(native, 1 + (int)Math.Floor(room / cell)));
    }
}
