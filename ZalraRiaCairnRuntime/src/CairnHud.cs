/*
 * Draws a HUD panel each frame with a status row for day, time, weather and forecast, a compass
 * strip with heading and map-pin markers, and extra text rows for radius, tempest and sleep
 * readings. Tick is the single entry point. It checks readiness and blocking windows, handles the
 * toggle key or pad chord, and builds the panel under the game Hud root when needed. It then works
 * out the rows and size and calls each Draw method in a fixed order. Each Draw method compares a
 * tuple of its inputs with the one it last drew and returns early when they match, so text and
 * layout are rewritten only on change. Redraw clears those tuples, DisposePanel drops the widgets,
 * and Reset also drops the cached icon sprites and per-player state.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using BepInEx.Configuration;
using ZalraRia.Cairn.Config;
using ZalraRia.Cairn.Hud;
using ZalraRia.Cairn.Integration;
using ZalraRia.Cairn.Localization;
using ZalraRia.Cairn.Radius;
using ZalraRia.Cyribex.Crucible;
using ZalraRia.Cyribex.Crucible.UI;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace ZalraRia.Cairn.Runtime;

/// <summary>
/// Display-only HUD. Nothing here changes sleep, weather or spawning.
/// </summary>
public static class CairnHud
{
    private const int IconSize = HudLayout.IconSize;
    private static readonly Color Cream = new(1f, 0.9f, 0.68f, 1f);
    private static readonly Color Gold = new(0.86f, 0.7f, 0.4f, 1f);
    private static readonly Color MoonTint = new(0.8f, 0.84f, 0.92f, 1f);
    private static readonly Color Bronze = new(0.72f, 0.5f, 0.26f, 0.9f);
    /// <summary>
    /// One label per HudRow except Status and Compass, created in Build; plates holds the
    /// background images that SetPlate creates lazily per row.
    /// </summary>
    private static readonly Dictionary<HudRow, TMP_Text> labels = new();
    private static readonly Dictionary<HudRow, Image> plates = new();
    /// <summary>
    /// Left and right rivets on the compass plank, index 0 on the left; they are shown only when
    /// the plank is tall enough.
    /// </summary>
    private static readonly Image[] capRivets = new Image[2];
    /// <summary>
    /// Pools for tick labels, strip marks and pin markers. They grow on demand in DrawCompass, are
    /// reused every redraw with unused entries hidden, and are only emptied by DisposePanel.
    /// </summary>
    private static readonly List<TMP_Text> ticks = new();
    private static readonly List<Image> marks = new();
    private static readonly List<(Image Icon, TMP_Text Distance)> markers = new();
    /// <summary>
    /// Sprites built from icon masks in SetIcon. They outlive DisposePanel, and only Reset destroys
    /// them together with their textures.
    /// </summary>
    private static readonly Dictionary<HudIcon, Sprite> icons = new();
    /// <summary>
    /// Pins chosen for the compass. The list object is replaced only when its contents change,
    /// because compassDrawn holds it and a value tuple compares a list by reference.
    /// </summary>
    private static List<Minimap.PinData> selected = new();
    private static readonly List<HudRow> extraRows = new();
    /// <summary>
    /// Snapshot of the selected pins' position, icon and type at the last compass redraw, used by
    /// SamePins to catch pins changed in place.
    /// </summary>
    private static readonly List<(float X, float Z, Sprite Icon, bool HadIcon, Minimap.PinType Type)> drawnPins = new();
    /// <summary>
    /// Strip offsets of the markers drawn in the current pass; tick labels that fall too close to
    /// one of them are hidden.
    /// </summary>
    private static readonly List<float> pinOffsets = new();
    private static readonly Tuple<bool, float, float, float, float> NotShown =
        Tuple.Create(false, 0f, 0f, 0f, 0f);
    private static KitHudPanel panel;
    /// <summary>
    /// The Hud root the panel was built under. When Tick sees a different root, the panel is
    /// disposed and rebuilt there.
    /// </summary>
    private static Transform owner;
    private const int CapRivetMinHeight = 34;
    private static TMP_Text clockText;
    private static TMP_Text weatherText;
    private static Image clockIcon;
    private static Image weatherIcon;
    private static Image eventIcon;
    private static Image divider;
    private static Image pointer;
    /// <summary>
    /// Both flags are cleared at the start of every Tick, so an early return leaves them false.
    /// </summary>
    private static bool ownsSleep;
    private static bool showingSleep;
    /// <summary>
    /// Screen and panel size the panel was last positioned for. It is null after DisposePanel, so a
    /// new panel is always placed once.
    /// </summary>
    private static (int ScreenWidth, int ScreenHeight, int Width, int Height)? placement;
    /// <summary>
    /// Unscaled time before which the pin selection is not rescanned.
    /// </summary>
    private static float nextMarkers;
    /// <summary>
    /// Last player and world seen; a change to either resets the toggle, the marker timer and the
    /// selection.
    /// </summary>
    private static Player character;
    private static long world;
    /// <summary>
    /// Cached result of HudLayout.Rows and HudLayout.Size, recomputed only when the options or the
    /// compass width differ.
    /// </summary>
    private static HudOptions drawnOptions;
    private static IReadOnlyList<HudRow> drawnRows;
    private static HudSize drawnSize;
    private static int drawnCompassWidth;
    /// <summary>
    /// The toggle key text last parsed, and whether it parsed as a KeyCode.
    /// </summary>
    private static string toggleKeyText;
    private static bool toggleKeyValid;

    /// <summary>
    /// Measures the panel against the Hud root through KitHudOccupancy. NotShown, false with four
    /// zeros, is returned when there is no live panel or the root is not a RectTransform.
    /// </summary>
    public static Tuple<bool, float, float, float, float> Occupied()
    {
        var bar = owner as RectTransform;
        return panel?.Root != null && bar != null
            ? KitHudOccupancy.Measure(bar, panel.Root)
            : NotShown;
    }

    /// <summary>
    /// True only when the last Tick marked the tempest row as drawn and the panel is still active
    /// in the hierarchy.
    /// </summary>
    public static bool ShowingWeather()
        => TempestNotice.HudRowDrawn && panel?.Root != null
            && panel.Root.gameObject.activeInHierarchy;

    public static bool ShowingSleep() => showingSleep;

    /// <summary>
    /// Must run once per frame. The sleep effect is handled before the panel, so it still works
    /// when the panel is hidden, and the tempest flag is set last from the panel's final state.
    /// </summary>
    public static void Tick()
    {
        TempestNotice.HudRowDrawn = false;
        ownsSleep = showingSleep = false;

        CairnConfig settings = Plugin.Settings;
        Player player = Player.m_localPlayer;
        var parent = global::Hud.instance != null ? global::Hud.instance.m_rootObject?.transform : null;
        // Any missing prerequisite hides both the panel and the sleep effect.
        if (!Plugin.Ready || !Plugin.AllowsUi || settings == null
            || player == null
            || parent == null
            || !CrucibleUiPlugin.Active
            || KitCanvas.Font == null)
        {
            Hide();
            return;
        }

        // Without a ZNet instance the world id is 0, which also counts as a world for the change
        // check.
        long worldId = ZNet.instance != null ? ZNet.instance.GetWorldUID() : 0L;
        // A new player or world turns the toggle back on, makes the next compass pass rescan pins
        // at once, and drops pins from the previous world.
        if (character != player || world != worldId)
        {
            character = player;
            world = worldId;
            ToggledOff = false;
            nextMarkers = 0f;
            selected.Clear();
        }
        // The toggle input is ignored while the HUD module has stepped aside or the input context
        // does not allow the HUD.
        bool stepped = CairnModules.StepAside.SteppedAside(CairnModule.Hud);
        if (!stepped && CyribexInput.Allows(InputContext.Hud)
            && TogglePressed(settings))
        {
            ToggledOff = !ToggledOff;
        }

        // Sleep ownership depends only on settings, the toggle and the sleep reading, not on open
        // windows.
        ownsSleep = HudLayout.OwnsSleep(
            settings.Get(CairnSettings.Hud.Enabled), Plugin.AllowsUi, stepped, ToggledOff,
            CairnSleep.Reading);
        bool hudBlocked = KitWindows.HudBlocked;
        // The sleep effect is blocked by store and text-input windows but not by the user hiding
        // the Hud. The panel check below is the reverse, so the two can differ in the same frame.
        bool blocked = hudBlocked
            || Minimap.IsOpen() || InventoryGui.IsVisible() || Menu.IsVisible()
            || StoreGui.IsVisible() || TextInput.IsVisible()
            || CairnSettingsWindow.IsOpen;
        if (ownsSleep && !blocked)
        {
            // Draw reports whether the sleep effect is actually on screen, and that becomes
            // ShowingSleep.
            showingSleep = CairnMinimapEffects.Draw(parent);
        }
        else
        {
            CairnMinimapEffects.Hide();
            showingSleep = false;
        }

        bool panelBlocked = hudBlocked
            || global::Hud.IsUserHidden()
            || Minimap.IsOpen() || InventoryGui.IsVisible() || Menu.IsVisible()
            || CairnSettingsWindow.IsOpen;
        if (!HudLayout.Visible(settings.Get(CairnSettings.Hud.Enabled), Plugin.AllowsUi, stepped,
                ToggledOff, panelBlocked))
        {
            HideHud();
            return;
        }

        // A destroyed root or a replaced Hud root disposes the panel, and the following Build
        // recreates it under the current parent.
        if (panel != null && (panel.Root == null || owner != parent))
        {
            DisposePanel();
        }
        if (panel == null)
        {
            Build(parent);
        }
        // KitHudPanel.Create can return null; this frame is then skipped and Build is tried again
        // on the next Tick.
        if (panel == null)
        {
            return;
        }

        EnvMan env = EnvMan.instance;
        // The last argument is true only when there is no tempest line, so the forecast reading
        // depends on that state.
        ForecastLine forecast = CairnForecast.Read(env,
            settings.Get(CairnSettings.Hud.ShowForecast),
            CairnTempest.Line.Kind == TempestLineKind.None);

        var options = new HudOptions(
            settings.Get(CairnSettings.Hud.ShowDay),
            settings.Get(CairnSettings.Hud.ShowTime),
            settings.Get(CairnSettings.Hud.ShowWeather),
            settings.Get(CairnSettings.Hud.ShowCompass),
            settings.Get(CairnSettings.Hud.ShowHeading),
            settings.Get(CairnSettings.Radius.ShowRadius),
            false,
            CairnTempest.Line.Kind,
            false,
            forecast.Visible);
        int compassWidth = settings.Get(CairnSettings.Hud.CompassWidth);
        // HudOptions is compared field by field in SameOptions. Row lists and sizes are rebuilt
        // only on an option or compass-width change, which also keeps the same drawnRows object
        // for the Draw caches.
        if (drawnRows == null || !SameOptions(options, drawnOptions)
            || compassWidth != drawnCompassWidth)
        {
            drawnOptions = options;
            drawnCompassWidth = compassWidth;
            drawnRows = HudLayout.Rows(options);
            drawnSize = HudLayout.Size(drawnRows, compassWidth);
        }
        IReadOnlyList<HudRow> rows = drawnRows;
        // Options that produce no rows hide the panel but keep it built.
        if (rows.Count == 0)
        {
            HideHud();
            return;
        }

        HudSize size = drawnSize;
        // When the radius-inputs row is on, the panel is widened to at least HudLayout.MaxWidth.
        int width = options.ShowRadiusInputs ? Math.Max(size.Width, HudLayout.MaxWidth) : size.Width;
        panel.Root.sizeDelta = new Vector2(width, size.Height);

        var screen = parent as RectTransform;
        // The screen size comes from the Hud root's rect when it is a RectTransform, and from
        // Screen otherwise.
        int screenW = Mathf.RoundToInt(screen != null ? screen.rect.width : Screen.width);
        int screenH = Mathf.RoundToInt(screen != null ? screen.rect.height : Screen.height);
        // The home position is computed from the scaled width. HudLayout.Scale is the same scale passed
        // to panel.Update, so a 240-wide panel takes 320 screen units.
        var home = HudLayout.Home(screenW, Mathf.CeilToInt(width * HudLayout.Scale));
        var place = (screenW, screenH, width, size.Height);
        // The panel is sent to its home position only when the screen size or panel size changes.
        // For example, turning on the heading row changes the height and moves it home, while
        // frames with the same sizes leave its position alone.
        if (placement != place)
        {
            panel.SetPosition(new Vector2(home.Item1, home.Item2));
            placement = place;
        }

        // The heading follows the camera when there is one, and the player's facing otherwise.
        Vector3 gaze = GameCamera.instance != null
            ? GameCamera.instance.transform.forward : player.transform.forward;
        float heading = Compass.Heading(gaze.x, gaze.z);
        string language = CairnText.Language;
        long revision = CairnText.Revision;
        // The strip plate is drawn before the heading and extra rows. SetPlate keeps the compass
        // plate behind plates created later.
        DrawStatus(rows, options, width, env, player, settings, language, revision);
        DrawStrip(rows, options, heading, width);
        DrawHeading(rows, heading, width, language, revision);
        DrawExtras(rows, width, language, revision);
        DrawCompass(
            options.ShowCompass, rows, heading, width - 2 * HudLayout.StripCap, width, player, settings,
            language, revision);

        // The panel is shown at HudLayout.Scale; the second argument is true only while the cursor
        // is unlocked and visible.
        panel.Update(true, ZCursor.LockState != CursorLockMode.Locked && ZCursor.IsVisible,
            HudLayout.Scale, 0f);
        // Recomputed after Update, from whether the panel really ended up active and whether
        // tempest warnings are enabled.
        TempestNotice.HudRowDrawn = WeatherDisplayCapability.Showing(
            panel.Root.gameObject.activeInHierarchy,
            settings.Get(CairnSettings.Hud.TempestWarnings), CairnTempest.Line.Kind);
    }

    /// <summary>
    /// Field-by-field equality over all ten HudOptions flags used by the layout cache.
    /// </summary>
    private static bool SameOptions(HudOptions a, HudOptions b)
        => a.ShowDay == b.ShowDay && a.ShowTime == b.ShowTime
        && a.ShowWeather == b.ShowWeather && a.ShowCompass == b.ShowCompass
        && a.ShowHeading == b.ShowHeading && a.ShowRadius == b.ShowRadius
        && a.ShowRadiusInputs == b.ShowRadiusInputs && a.Tempest == b.Tempest
        && a.Sleep == b.Sleep && a.Forecast == b.Forecast;

    /// <summary>
    /// True once SetPlate has created a live plate for the row. It is part of several cache keys,
    /// so the first frame a plate exists forces that section to lay out again.
    /// </summary>
    private static bool PlateReady(HudRow row)
        => plates.TryGetValue(row, out Image image) && image != null;

    /// <summary>
    /// Forces every Draw method to redo its work on the next Tick. It is hooked to
    /// KitAppearance.Changed so theme colours are reapplied, and it clears drawnPins so SamePins
    /// fails once.
    /// </summary>
    private static void Redraw()
    {
        statusDrawn = default;
        stripDrawn = default;
        headingDrawn = default;
        extrasDrawn = default;
        compassDrawn = default;
        radiusDrawn = inputsDrawn = null;
        tempestDrawn = null;
        sleepDrawn = null;
        drawnPins.Clear();
    }

    /// <summary>
    /// Holds hour and minute rather than the day fraction, so the status row is rewritten at most
    /// once per in-game minute unless weather, forecast, language or layout change.
    /// </summary>
    private static (IReadOnlyList<HudRow> Rows, int PanelWidth, int Day, int Hour,
        int Minute, bool Time24, bool Night, WeatherCategory Category, string Language,
        long Revision, string Event, bool Forecast, string ForecastName, int ForecastMinutes,
        string WindPoint, int WindPercent, WeatherCategory ForecastCategory) statusDrawn;
    private static (IReadOnlyList<HudRow> Rows, int PanelWidth,
        bool PlateReady) stripDrawn;
    private static (IReadOnlyList<HudRow> Rows, int PanelWidth, int Degrees,
        string Point, string Language, long Revision, bool HudPlate) headingDrawn;
    private static (IReadOnlyList<HudRow> Rows, int PanelWidth, int ReadyMask) extrasDrawn;
    /// <summary>
    /// Pins is the selected list itself, compared by reference; in-place pin changes are caught
    /// separately by SamePins.
    /// </summary>
    private static (bool Show, IReadOnlyList<HudRow> Rows, int Width, int Strip, float Heading,
        string Language, long Revision, bool Markers, List<Minimap.PinData> Pins,
        float FromX, float FromZ, int Marks, float Radius) compassDrawn;
    /// <summary>
    /// Nullable, so a freshly cleared cache never equals a reading and the first pass always writes
    /// the text.
    /// </summary>
    private static (bool Radius, float RadiusM, float BaseM, float Multiplier, float Light,
        float Weather, float Altitude, float Location, string Language, long Revision)? radiusDrawn,
        inputsDrawn;
    private static (TempestLineKind Kind, string TextKey, string EventKey, string Countdown,
        string Language, long Revision, IReadOnlyList<HudRow> Rows, int PanelWidth)? tempestDrawn;
    private static (bool Visible, string Sleeping, string Players, string SkipPercent,
        string BoostPercent, string Language, long Revision)? sleepDrawn;

    /// <summary>
    /// Builds clock and weather strings, sizes the two blocks to their text, asks HudLayout for
    /// their x positions, then places icons, text and the divider. All widgets start hidden and are
    /// turned back on only when they have content.
    /// </summary>
    private static void DrawStatus(
        IReadOnlyList<HudRow> rows, HudOptions options, int panelWidth,
        EnvMan env, Player player, CairnConfig settings, string language, long revision)
    {
        // Without an EnvMan the day and fraction fall back to 0.
        int day = env != null ? env.GetCurrentDay() : 0;
        float fraction = env != null ? env.GetDayFraction() : 0f;
        (int hour, int minute) = Clock.Parts(fraction);
        bool time24 = settings.Get(CairnSettings.Hud.Use24Hour);
        bool night = EnvMan.IsNight();
        EnvSetup entry = env != null ? env.GetCurrentEnvironment() : null;
        // Fog density comes from the night or day value of the current environment, and 0 without
        // one.
        float fog = entry == null ? 0f : night ? entry.m_fogDensityNight : entry.m_fogDensityDay;
        WeatherCategory category = WeatherCategories.Of(
            entry?.m_name, fog, entry?.m_isWet == true, player.InInterior());
        (string EventKey, TempestGlyph Glyph)? eventGlyph = TempestWarning.StatusEvent(
            category, entry?.m_name, CairnTempest.Line);
        string eventKey = eventGlyph?.EventKey;
        ForecastLine line = CairnForecast.Current;
        var drawn = (rows, panelWidth, day, hour, minute, time24, night, category,
            language, revision, eventKey, line.Visible, line.NameKey, line.Minutes,
            line.WindPoint, line.WindPercent, line.Category);
        if (statusDrawn == drawn) return;
        statusDrawn = drawn;
        bool show = rows.Contains(HudRow.Status);
        clockText.gameObject.SetActive(show);
        weatherText.gameObject.SetActive(show);
        // Icons and the divider are hidden on every redraw, and only the parts that have content
        // are shown again below.
        clockIcon.gameObject.SetActive(false);
        weatherIcon.gameObject.SetActive(false);
        divider.gameObject.SetActive(false);
        if (!show)
        {
            return;
        }

        ClockParts parts = HudText.Clock(options.ShowDay,
            options.ShowTime, day, fraction, time24);
        // The day part is formatted through "hud_day" only when HudText gave a non-empty day; Dot
        // joins it with the time.
        string clock = HudText.Dot(
            parts.Day.Length == 0 ? "" : CairnText.Format("hud_day", parts.Day), parts.Time);
        // A tempest event key takes the place of the normal weather category text.
        string weather = options.ShowWeather ? CairnText.Text(
            eventKey ?? CairnTextKeys.Weather(category)) : "";
        string forecast = line.Visible ? CairnForecast.Text(line) : "";
        bool hasClock = clock.Length > 0;
        const float ClockIconWidth = IconSize + HudLayout.IconGap;
        int statusTop = HudLayout.Top(rows, HudRow.Status);
        float iconY = statusTop + 1f;

        clockText.text = clock;
        bool drawClockIcon = hasClock && options.ShowTime;
        float timeIcon = drawClockIcon ? ClockIconWidth : 0f;
        // The clock text may take the status room minus the clock icon's width, and its width is
        // clamped to that room.
        float timeRoom = HudLayout.StatusRoom(panelWidth) - timeIcon;
        float timeWidth = hasClock ? Mathf.Min(
            clockText.GetPreferredValues(clock).x, timeRoom) : 0f;
        float clockBlock = timeIcon + timeWidth;

        const float WeatherSize = HudLayout.StatusFontSize, WeatherFloor = HudLayout.StatusMinFontSize;
        weatherText.fontSize = WeatherSize;
        // The weather room shrinks by the clock block when there is a clock.
        float weatherRoom = HudLayout.WeatherTextRoom(panelWidth, hasClock ? clockBlock : 0f);
        string combined = forecast.Length > 0 && weather.Length > 0
            ? HudText.Dot(weather, forecast) : "";
        // False when weather plus forecast does not fit the room even at the floor font size.
        // HudText.WithForecast is then told to use only the forecast tail.
        bool combinedFits = combined.Length > 0
            && !HudLayout.FitText(weatherText.GetPreferredValues(combined).x,
                weatherRoom, WeatherSize, WeatherFloor).Item2;
        string wxText = HudText.WithForecast(weather, forecast, combinedFits);
        weatherText.text = wxText;
        bool drawReading = wxText.Length > 0;
        float weatherIconWidth = ClockIconWidth;
        float weatherWidth = 0f;
        if (drawReading)
        {
            (float fit, bool clipped) = HudLayout.FitText(
                weatherText.GetPreferredValues(wxText).x, weatherRoom, WeatherSize, WeatherFloor);
            weatherText.fontSize = fit;
            weatherText.overflowMode = clipped
                ? TextOverflowModes.Ellipsis : TextOverflowModes.Truncate;
            weatherWidth = Mathf.Min(weatherText.GetPreferredValues(wxText).x, weatherRoom);
        }
        float weatherBlock = drawReading ? weatherIconWidth + weatherWidth : 0f;

        (float clockX, float dividerX, float weatherX) = HudLayout.StatusPlaces(
            panelWidth, hasClock ? clockBlock : 0f, weatherBlock, HudLayout.StatusGap);

        // The divider is drawn only when both a clock and a weather reading are shown.
        if (hasClock && drawReading)
        {
            divider.gameObject.SetActive(true);
            // The 1-wide divider is moved left half a unit so it is centred on dividerX.
            Place(divider.rectTransform, dividerX - 0.5f, statusTop + 3, 1, 11);
        }

        if (hasClock)
        {
            float clockContentX = clockX;
            if (drawClockIcon)
            {
                SetIcon(clockIcon, HudIcons.Clock(night),
                    night ? MoonTint : Gold);
                Place(clockIcon.rectTransform, clockX, iconY, IconSize, IconSize);
                clockContentX = clockX + ClockIconWidth;
            }
            clockText.alignment = TextAlignmentOptions.Left;
            Place(clockText.rectTransform, clockContentX, statusTop,
                timeWidth + 2f, HudLayout.StatusHeight);
        }
        else
        {
            clockText.gameObject.SetActive(false);
        }

        if (drawReading)
        {
            // When only the forecast text survived fitting, the icon follows the forecast category
            // and any tempest event glyph is dropped.
            bool forecastOnly = forecast.Length > 0 && wxText == forecast;
            (string EventKey, TempestGlyph Glyph)? statusEvent = forecastOnly ? null : eventGlyph;
            WeatherCategory displayed = forecastOnly ? line.Category : category;
            Sprite glyph = statusEvent.HasValue ? EventGlyph(statusEvent.Value.Glyph) : null;
            // An event glyph takes the theme text colour through SetGlyph; otherwise the category
            // icon is used, and a moon icon gets MoonTint.
            if (glyph != null)
            {
                SetGlyph(weatherIcon, glyph);
            }
            else
            {
                HudIcon icon = HudIcons.For(displayed, night);
                SetIcon(weatherIcon, icon,
                    icon == HudIcon.Moon ? MoonTint : WeatherTint(displayed));
            }
            Place(weatherIcon.rectTransform, weatherX, iconY, IconSize, IconSize);
            weatherText.alignment = TextAlignmentOptions.Left;
            Place(weatherText.rectTransform, weatherX + weatherIconWidth,
                statusTop, weatherWidth + 2f, HudLayout.StatusHeight);
        }
        else
        {
            weatherText.gameObject.SetActive(false);
        }
    }

    /// <summary>
    /// Tint for category icons; any category not listed gets a pale grey. The moon case is handled
    /// by the caller.
    /// </summary>
    private static Color WeatherTint(WeatherCategory category) => category switch
    {
        WeatherCategory.Clear => Gold,
        WeatherCategory.Rain or WeatherCategory.Thunderstorm => new Color(0.62f, 0.78f, 1f, 1f),
        WeatherCategory.Mist => new Color(0.88f, 0.95f, 1f, 1f),
        WeatherCategory.AshRain => new Color(0.85f, 0.62f, 0.5f, 1f),
        WeatherCategory.Boss => new Color(1f, 0.45f, 0.35f, 1f),
        _ => new Color(0.86f, 0.88f, 0.92f, 1f)
    };

    /// <summary>
    /// Only rows, width and whether the compass plate exists are in the key, so heading changes
    /// never redraw the plank.
    /// </summary>
    private static void DrawStrip(
        IReadOnlyList<HudRow> rows, HudOptions options, float heading, int panelWidth)
    {
        var drawn = (rows, panelWidth, PlateReady(HudRow.Compass));
        if (stripDrawn == drawn) return;
        stripDrawn = drawn;
        int height = HudLayout.PlankHeight(rows);
        // The plank is shown only when the rows give it a height; its source height scales with
        // that height.
        SetPlate(HudRow.Compass, height > 0, 0f, 0, panelWidth, height,
            KitHudArt.CompassPlank, height * 4f);
        // Rivets need a live compass plate and a plank at least CapRivetMinHeight tall.
        bool rivets = PlateReady(HudRow.Compass) && height >= CapRivetMinHeight;
        for (int i = 0; i < capRivets.Length; i++)
        {
            if (rivets)
            {
                // Rivet centres sit 11 units in from each end, less half the 6.5 size. For a panel
                // 240 wide the left edge is 7.75 and the right 225.75; the y value centres the
                // rivet on the plank height.
                float x = (i == 0 ? 11f : panelWidth - 11f) - 3.25f;
                // Plate is called on every redraw with the same name for each side, and the result
                // replaces the stored rivet.
                capRivets[i] = KitHudArt.Plate(panel.Content,
                    "Cairn_CapRivet" + i, KitHudArt.IronRivet,
                    32f,
                    new Vector2(x, -(height - 6.5f) * 0.5f),
                    new Vector2(6.5f, 6.5f));
            }
            // A rivet that was never created stays null; existing ones are shown or hidden with
            // the rivets flag.
            if (capRivets[i] != null)
            {
                capRivets[i].gameObject.SetActive(rivets);
            }
        }
    }

    /// <summary>
    /// The key holds the rounded degrees and compass point, not the raw heading, so the label
    /// changes only when its displayed value does.
    /// </summary>
    private static void DrawHeading(
        IReadOnlyList<HudRow> rows, float heading, int panelWidth, string language, long revision)
    {
        var drawn = (rows, panelWidth, Compass.Degrees(heading), Compass.Point(heading),
            language, revision, PlateReady(HudRow.Heading));
        if (headingDrawn == drawn) return;
        headingDrawn = drawn;
        bool show = rows.Contains(HudRow.Heading);
        // The inset sits at the bottom of the heading row. When the row is hidden the value is
        // unused because the plate and label are turned off.
        int headingTop = (show ? HudLayout.Top(rows, HudRow.Heading) : 0)
            + HudLayout.HeadingHeight - HudLayout.HeadingInsetHeight;
        // The inset plate is centred across the panel width.
        SetPlate(HudRow.Heading, show, (panelWidth - HudLayout.HeadingInsetWidth) * 0.5f,
            headingTop, HudLayout.HeadingInsetWidth, HudLayout.HeadingInsetHeight,
            KitHudArt.CompassInset, 56f);
        TMP_Text label = labels[HudRow.Heading];
        label.gameObject.SetActive(show);
        if (!show)
        {
            return;
        }
        HeadingParts parts = HudText.Heading(heading);
        label.text = CairnText.Format("hud_heading", parts.Degrees, CairnText.Text(parts.PointKey));
        // The label starts 6 units inside the centred inset, 52 by 13.
        Place(label.rectTransform, (panelWidth - HudLayout.HeadingInsetWidth) * 0.5f + 6f,
            headingTop + 1f, 52, 13);
    }

    /// <summary>
    /// Layout of the extra rows is cached on rows, width and which plates exist. The radius,
    /// tempest and sleep texts each have their own cache, so they update without redoing the
    /// layout.
    /// </summary>
    private static void DrawExtras(
        IReadOnlyList<HudRow> rows, int panelWidth, string language, long revision)
    {
        // Bit i is set when extraRows[i] has a live plate. A plate appearing changes the mask and
        // forces the layout pass once.
        int ready = 0;
        for (int i = 0; i < extraRows.Count; i++)
        {
            if (PlateReady(extraRows[i])) ready |= 1 << i;
        }
        var drawn = (rows, panelWidth, ready);
        if (extrasDrawn != drawn)
        {
            extrasDrawn = drawn;

            foreach (HudRow row in extraRows)
            {
                bool show = rows.Contains(row);
                int rowTop = show ? HudLayout.Top(rows, row) : 0;
                SetPlate(row, show, 0f, rowTop, panelWidth, HudLayout.ExtraRowHeight, KitHudArt.HeadingPlate, 46f);
                labels[row].gameObject.SetActive(show);
                if (!show)
                {
                    continue;
                }
                // The tempest label is placed by DrawTempest because its position depends on the
                // glyph.
                if (row == HudRow.Tempest) continue;
                Place(labels[row].rectTransform, 13.2f, rowTop, panelWidth - 26.4f, HudLayout.ExtraRowHeight);
            }
        }

        // Without a radius reading all terms are zero. Language and revision are part of the key
        // so the text is rebuilt after a language change.
        RadiusResult? radius = CairnRadius.Last;
        var radiusParts = radius is { } meter
            ? (true, meter.Radius, meter.Base, meter.Multiplier, meter.LightTerm,
                meter.WeatherTerm, meter.AltitudeTerm, meter.LocationTerm, language, revision)
            : (false, 0f, 0f, 0f, 0f, 0f, 0f, 0f, language, revision);
        // Radius and input rows share one parts tuple but keep separate caches, so a row that
        // appears later still gets its text on first show.
        if (rows.Contains(HudRow.Radius) && radiusDrawn != radiusParts)
        {
            radiusDrawn = radiusParts;
            labels[HudRow.Radius].text = radius != null
                ? CairnText.Format("radius_line", HudText.RadiusArgument(radius.Value)) : "";
        }
        if (rows.Contains(HudRow.RadiusInputs) && inputsDrawn != radiusParts)
        {
            inputsDrawn = radiusParts;
            labels[HudRow.RadiusInputs].text = radius != null
                ? CairnText.Format("radius_inputs",
                    HudText.RadiusInputArguments(radius.Value).Cast<object>().ToArray()) : "";
        }

        TempestLine line = CairnTempest.Line;
        var tempest = (line.Kind, line.TextKey, line.EventKey, line.Countdown,
            language, revision, rows, panelWidth);
        // With no tempest row, only the event icon needs hiding; the label was already turned off
        // by the layout pass.
        if (!rows.Contains(HudRow.Tempest))
        {
            if (eventIcon.gameObject.activeSelf) eventIcon.gameObject.SetActive(false);
        }
        else if (tempestDrawn != tempest)
        {
            tempestDrawn = tempest;
            DrawTempest(rows, line, panelWidth);
        }

        // Do not rewrite the text every frame.
        SleepDisplay reading = CairnSleep.Line;
        var sleep = (reading.Visible, reading.Sleeping, reading.Players,
            reading.SkipPercent, reading.BoostPercent, language, revision);
        // The key comes from CairnSleep.Line, while the text written is CairnSleep.Text.
        if (rows.Contains(HudRow.Sleep) && sleepDrawn != sleep)
        {
            sleepDrawn = sleep;
            labels[HudRow.Sleep].text = CairnSleep.Text;
        }
    }

    /// <summary>
    /// With no glyph, the text is centred across the row inset 13.2 units from each side. With a
    /// glyph, the icon, a 3-unit gap and the text form one block centred on the panel, and the text
    /// is clamped to the space left.
    /// </summary>
    private static void DrawTempest(
        IReadOnlyList<HudRow> rows, TempestLine line, int panelWidth)
    {
        TMP_Text label = labels[HudRow.Tempest];
        string text = CairnTempest.Text(line);
        label.text = text;
        // The colour is taken from the current theme on each redraw; Redraw triggers this after a
        // theme change.
        label.color = KitAppearance.Color(KitColorRole.Text);
        int rowTop = HudLayout.Top(rows, HudRow.Tempest);
        float left = 13.2f;
        float width = panelWidth - 26.4f;
        // A line of kind None never gets a glyph, whatever its Glyph value.
        Sprite glyph = line.Kind == TempestLineKind.None ? null : EventGlyph(line.Glyph);
        if (glyph == null)
        {
            eventIcon.gameObject.SetActive(false);
            label.alignment = TextAlignmentOptions.Center;
            Place(label.rectTransform, left, rowTop, width, HudLayout.ExtraRowHeight);
            return;
        }
        const float glyphSize = IconSize - 4f;
        const float glyphGap = 3f;
        float textWidth = Mathf.Min(label.GetPreferredValues(text).x,
            width - glyphSize - glyphGap);
        float block = glyphSize + glyphGap + textWidth;
        float blockX = (panelWidth - block) * 0.5f;
        SetGlyph(eventIcon, glyph);
        Place(eventIcon.rectTransform, blockX, rowTop + 1.5f,
            glyphSize, glyphSize);
        label.alignment = TextAlignmentOptions.Left;
        Place(label.rectTransform, blockX + glyphSize + glyphGap, rowTop,
            textWidth + 2f, HudLayout.ExtraRowHeight);
    }

    /// <summary>
    /// Maps tempest glyphs to kit glyph sprites; anything not listed falls back to the warning
    /// glyph.
    /// </summary>
    private static Sprite EventGlyph(TempestGlyph glyph) => glyph switch
    {
        TempestGlyph.Snowflake => KitGlyphSprites.Of(KitGlyph.Snowflake),
        TempestGlyph.Bolt => KitGlyphSprites.Of(KitGlyph.Bolt),
        TempestGlyph.Cloud => KitGlyphSprites.Of(KitGlyph.Cloud),
        _ => KitGlyphSprites.Of(KitGlyph.Warning)
    };

    /// <summary>
    /// Glyphs take the theme text colour, unlike mask icons, which get their own tint.
    /// </summary>
    private static void SetGlyph(Image image, Sprite glyph)
    {
        image.sprite = glyph;
        image.color = KitAppearance.Color(KitColorRole.Text);
        image.gameObject.SetActive(true);
    }

    /// <summary>
    /// Creates the row's plate on first need, then on every call shows or hides it and reapplies
    /// its position and size.
    /// </summary>
    private static void SetPlate(HudRow row, bool on, float x, float y, float width,
        float height, Sprite sprite, float sourceHeight)
    {
        if (!plates.TryGetValue(row, out Image image) || image == null)
        {
            // No plate is created while it is off, has no sprite or there is no panel, so a hidden
            // row never creates an image.
            if (!on || sprite == null || panel == null) return;
            image = KitHudArt.Plate(panel.Content, "Cairn_Plate_" + row, sprite,
                sourceHeight, new Vector2(x, -y), new Vector2(width, height));
            if (image == null) return;
            plates[row] = image;
            // A new plate goes to the back so labels draw over it. The compass plate is then
            // pushed back again so it stays behind every other plate.
            image.transform.SetAsFirstSibling();
            if (plates.TryGetValue(HudRow.Compass, out Image strip)
                && strip != null)
            {
                strip.transform.SetAsFirstSibling();
            }
        }
        image.gameObject.SetActive(on);
        if (!on) return;
        // Plate is called again with the existing object's name and the current geometry, so a
        // shown plate always matches the latest layout.
        KitHudArt.Plate(panel.Content, image.gameObject.name, sprite, sourceHeight,
            new Vector2(x, -y), new Vector2(width, height));
        image.raycastTarget = false;
    }

    /// <summary>
    /// Cleared when the player or world changes and in Reset.
    /// </summary>
    internal static bool ToggledOff { get; private set; }

    /// <summary>
    /// Same stepped-aside guard as the key path in Tick, but without the input-context and key
    /// checks.
    /// </summary>
    internal static void ToggleFromMenu()
    {
        if (!CairnModules.StepAside.SteppedAside(CairnModule.Hud))
        {
            ToggledOff = !ToggledOff;
        }
    }

    /// <summary>
    /// Parsed pad chords keyed by their setting text; unparseable text is stored as null so it is
    /// not parsed again.
    /// </summary>
    private static readonly Dictionary<string, PadButton[]> chords =
        new(StringComparer.Ordinal);
    private static KeyboardShortcut toggleKey = KeyboardShortcut.Empty;

    private static bool TogglePressed(CairnConfig settings)
    {
        string text = settings.Get(CairnSettings.Hud.ToggleKey);
        // The key text is parsed only when it changes. Text that is not a KeyCode name leaves the
        // keyboard path off, but the pad chord is still checked.
        if (!string.Equals(text, toggleKeyText, StringComparison.Ordinal))
        {
            toggleKeyText = text;
            toggleKeyValid = Enum.TryParse(text, true, out KeyCode key);
            toggleKey = toggleKeyValid ? new KeyboardShortcut(key) : KeyboardShortcut.Empty;
        }

        // GetKeyDown limits this to the frame the key goes down. CyribexInput then checks the
        // whole shortcut.
        if (toggleKeyValid && Input.GetKeyDown(toggleKey.MainKey)
            && CyribexInput.Pressed(toggleKey))
        {
            return true;
        }

        return PadChordPressed(settings.Get(CairnSettings.Hud.GamepadToggle));
    }

    /// <summary>
    /// Fires when every chord button is held and at least one went down this frame, then consumes
    /// them. For "LB+A", holding LB and pressing A fires on A's down frame, and keeping both held
    /// afterwards returns false.
    /// </summary>
    internal static bool PadChordPressed(string value)
    {
        if (!chords.TryGetValue(value, out var buttons))
        {
            var parsed = new List<PadButton>();
            foreach (string part in value.Split(
                         new[] { '+' }, StringSplitOptions.RemoveEmptyEntries))
            {
                if (!GamepadMap.TryParse(part, out PadButton button))
                {
                    // One unknown part invalidates the whole chord, which then never fires.
                    parsed = null;
                    break;
                }
                parsed.Add(button);
            }
            buttons = parsed?.ToArray();
            chords[value] = buttons;
        }
        if (buttons == null) return false;

        // A pad can unplug mid-run; stop reading its device.
        if (!CyribexInput.GamepadActive || buttons.Length == 0) return false;
        foreach (PadButton button in buttons)
        {
            if (!CyribexInput.PadHeld(button)) return false;
        }
        bool fresh = false;
        foreach (PadButton button in buttons)
        {
            if (CyribexInput.PadDown(button)) { fresh = true; break; }
        }
        if (!fresh) return false;
        // The buttons are consumed after a match so the same press is not acted on elsewhere.
        foreach (PadButton button in buttons) CyribexInput.PadConsume(button);
        return true;
    }

    /// <summary>
    /// Creates the panel under the given root and fills it with the status widgets, the divider,
    /// the pointer and one label per row except Status and Compass. When Create fails, nothing else
    /// is built and panel stays null.
    /// </summary>
    private static void Build(Transform root)
    {
        panel = KitHudPanel.Create(
            root, "Cairn_Hud", new Vector2(HudLayout.MinWidth, 51f), Vector2.zero,
            "com.cyribex.cairn", "Cairn_Hud");
        if (panel == null) return;
        owner = root;
        clockText = Label("Clock", 12, Cream);
        weatherText = Label("Weather", 12, Cream);
        clockIcon = Glyph("ClockIcon");
        weatherIcon = Glyph("WeatherIcon");
        eventIcon = Glyph("TempestIcon");
        // Removing the handler before adding it keeps rebuilds from subscribing Redraw twice.
        KitAppearance.Changed -= Redraw;
        KitAppearance.Changed += Redraw;
        divider = Bar("Divider", Bronze);
        pointer = Bar("Pointer", Gold);
        foreach (HudRow row in (HudRow[])Enum.GetValues(typeof(HudRow)))
        {
            if (row != HudRow.Status && row != HudRow.Compass)
            {
                // Status and Compass get no label. Radius inputs use size 10, heading 9, and
                // the rest 11.
                TMP_Text label = Label(row.ToString(),
                    row == HudRow.RadiusInputs ? 10
                        : row == HudRow.Heading ? 9 : 11,
                    row == HudRow.Heading ? Cream
                        : KitAppearance.Color(KitColorRole.Text));
                labels.Add(row, label);
                // Extra rows are recorded in enum order, which is the bit order used by the ready
                // mask in DrawExtras.
                if (HudLayout.IsExtra(row)) extraRows.Add(row);
            }
        }
        // Clears every draw cache so the first Tick after a build draws all sections.
        Redraw();
        // The heading label may draw past its 52-unit box instead of truncating.
        labels[HudRow.Heading].overflowMode = TextOverflowModes.Overflow;
    }

    /// <summary>
    /// Labels are single-line, truncate at their box and ignore raycasts.
    /// </summary>
    private static TMP_Text Label(string name, int size, Color colour)
    {
        TMP_Text label = KitCanvas.Text(panel.Content, "Cairn_" + name, "", size, colour);
        label.raycastTarget = false;
        label.textWrappingMode = TextWrappingModes.NoWrap;
        label.overflowMode = TextOverflowModes.Truncate;
        return label;
    }

    private static Image Glyph(string name)
    {
        var image = Bar(name, Color.white);
        image.preserveAspect = true;
        return image;
    }

    /// <summary>
    /// Images start inactive and are shown only once a Draw method places them.
    /// </summary>
    private static Image Bar(string name, Color colour)
    {
        var go = new GameObject(
            "Cairn_" + name, typeof(RectTransform), typeof(Image));
        go.transform.SetParent(panel.Content, false);
        var image = go.GetComponent<Image>();
        image.raycastTarget = false;
        image.color = colour;
        go.SetActive(false);
        return image;
    }

    /// <summary>
    /// Builds a 16 by 16 sprite the first time each icon is asked for, with white pixels whose
    /// alpha comes from the mask, and reuses it afterwards. Only the tint changes per call.
    /// </summary>
    private static void SetIcon(Image image, HudIcon icon, Color tint)
    {
        bool cached = icons.TryGetValue(icon, out Sprite sprite) && sprite != null;
        if (!cached)
        {
            byte[] mask = HudIcons.Mask(icon, 16);
            var pixels = new Color32[mask.Length];
            for (int y = 0; y < 16; y++)
            {
                for (int x = 0; x < 16; x++)
                {
                    pixels[(IconSize - y) * 16 + x] =
                        new Color32(255, 255, 255, mask[y * 16 + x]);
                }
            }
            var texture = new Texture2D(16, 16, TextureFormat.RGBA32, false)
            {
                filterMode = FilterMode.Bilinear,
                wrapMode = TextureWrapMode.Clamp,
                name = "Cairn_Icon_" + icon
            };
            texture.SetPixels32(pixels);
            // No mipmaps are made, and the CPU copy of the texture is released after upload.
            texture.Apply(false, true);
            sprite = Sprite.Create(texture, new Rect(0, 0, 16, 16),
                new Vector2(0.5f, 0.5f), 100f);
            sprite.name = texture.name;
            icons[icon] = sprite;
        }
        image.sprite = sprite;
        image.color = tint;
        image.gameObject.SetActive(true);
    }

    /// <summary>
    /// Rescans pins at most four times a second. It redraws only when the key tuple or the pin
    /// snapshot changes, then lays out strip marks, pin markers and tick labels from the pools. The
    /// width argument is the strip width inside the end caps.
    /// </summary>
    private static void DrawCompass(bool show, IReadOnlyList<HudRow> rows, float heading,
        int width, int panelWidth, Player player, CairnConfig settings,
        string language, long revision)
    {
        bool markersOn = show && settings.Get(CairnSettings.Hud.ShowMarkers)
            && Minimap.instance != null;
        // The rescan uses unscaled time, so it also runs while game time is paused or slowed.
        if (markersOn && Time.unscaledTime >= nextMarkers)
        {
            nextMarkers = Time.unscaledTime + 0.25f;
            MarkerChoices choices = CairnMarkers.Load();
            // A pin is chosen when its whole type is selected or when its own position-and-type
            // key is selected.
            var chosen = Minimap.instance.m_pins.Where(p => p != null
                && (choices.Contains("type:" + p.m_type)
                    || choices.Contains(MarkerChoices.PinKey(
                        p.m_pos.x, p.m_pos.z, p.m_type.ToString())))).ToList();
            // The old list is kept when the same pin objects come back in the same order, so the
            // compass key still matches.
            if (!SameList(chosen, selected)) selected = chosen;
        }

        Vector3 from = player.transform.position;
        bool draw = markersOn && selected.Count > 0;
        // The player position is in the key only while markers are drawn, and hidden strips
        // collapse to mostly zeroed fields. Movement with no markers therefore causes no redraw.
        var drawn = show
            ? (true, rows, panelWidth, settings.Get(CairnSettings.Hud.StripDegrees),
                heading, language, revision, markersOn, markersOn ? selected : null,
                draw ? from.x : 0f, draw ? from.z : 0f,
                markersOn ? settings.Get(CairnSettings.Hud.MaxMarkers) : 0,
                markersOn ? settings.Get(CairnSettings.Hud.MaxDistance) : 0f)
            : (false, rows, panelWidth, 0, 0f, null, 0L,
                false, null, 0f, 0f, 0, 0f);
        // Catches pins moved or re-iconed in place, which the reference comparison of the list
        // cannot see.
        bool pins = !markersOn || SamePins(selected);
        if (compassDrawn == drawn && pins) return;
        compassDrawn = drawn;
        if (!pins)
        {
            drawnPins.Clear();
            foreach (Minimap.PinData pin in selected)
            {
                drawnPins.Add((pin.m_pos.x, pin.m_pos.z, pin.m_icon,
                    pin.m_icon != null, pin.m_type));
            }
        }

        // Every pooled item is hidden first, and only the ones used in this pass are shown again.
        foreach (TMP_Text tick in ticks)
        {
            tick.gameObject.SetActive(false);
        }
        foreach (Image mark in marks)
        {
            mark.gameObject.SetActive(false);
        }
        foreach ((Image icon, TMP_Text distance) in markers)
        {
            icon.gameObject.SetActive(false);
            distance.gameObject.SetActive(false);
        }
        pointer.gameObject.SetActive(show);
        if (!show)
        {
            return;
        }

        int top = HudLayout.Top(rows, HudRow.Compass);
        float centre = panelWidth * 0.5f;
        int span = settings.Get(CairnSettings.Hud.StripDegrees);
        // The pointer is a 2-wide bar centred on the strip.
        Place(pointer.rectTransform, centre - 1, top + HudLayout.PointerTop, 2, HudLayout.PointerHeight);
        int markIndex = 0;
        foreach (StripMark mark in Compass.Marks(heading, span, width))
        {
            if (markIndex == marks.Count)
            {
                marks.Add(Bar("Mark" + markIndex, Cream));
            }
            Image bar = marks[markIndex++];
            // Point marks are 6 tall, numbered marks 4, and minor marks 2.
            float barHeight = mark.Kind == StripMarkKind.Point ? 6
                : mark.Kind == StripMarkKind.Number ? 4 : 2;
            Color tone = Cream;
            // Minor marks use alpha 0.55 and others 0.9, scaled by the fade toward the strip
            // edges.
            tone.a = (mark.Kind == StripMarkKind.Minor ? 0.55f : 0.9f) * Compass.EdgeFade(mark.Offset, width);
            // The point mark at 0 degrees is drawn red instead of cream.
            if (mark.Degrees == 0 && mark.Kind == StripMarkKind.Point)
            {
                tone = new Color(0.92f, 0.25f, 0.2f, tone.a);
            }
            bar.color = tone;
            bar.gameObject.SetActive(true);
            // Moves the 1-wide bar left half a unit so it is centred on its offset.
            float markerLeft = centre + mark.Offset - 0.5f;

            Place(bar.rectTransform, markerLeft,
                top + 3f, 1, barHeight);

        }
        pinOffsets.Clear();
        // Marker markers: nearest selected pins that sit on the strip.
        bool anyMarker = false;
        if (markersOn)
        {
            // Ids are list indexes as strings, turned back into the selected entry with int.Parse
            // below.
            var candidates = selected.Select((p, index) =>
                new MarkerPin(index.ToString(), p.m_pos.x, p.m_pos.z));
            int markerIndex = 0;
            // Compass.Nearest limits the markers to MaxMarkers pins within MaxDistance.
            foreach (MarkerPin pin in Compass.Nearest(candidates, from.x, from.z,
                settings.Get(CairnSettings.Hud.MaxMarkers), settings.Get(CairnSettings.Hud.MaxDistance)))
            {
                if (markerIndex == markers.Count)
                {
                    var anchor = new GameObject(
                        "Cairn_CompassPin" + markerIndex, typeof(RectTransform), typeof(Image));
                    anchor.transform.SetParent(panel.Content, false);
                    var anchorImage = anchor.GetComponent<Image>();
                    anchorImage.raycastTarget = false;
                    markers.Add((anchorImage, Label("CompassDistance" + markerIndex, 8, Cream)));
                }
                (Image icon, TMP_Text distance) = markers[markerIndex++];
                var p = selected[int.Parse(pin.Id)];
                StripPosition position = Compass.OnStrip(
                    Compass.Bearing(from.x, from.z, pin.X, pin.Z), heading, span, width);
                float markerX = centre + position.Offset;
                // Uses the pin's own icon, or the minimap sprite for its type; the icon is hidden
                // if neither gives a sprite.
                icon.sprite = p.m_icon != null ? p.m_icon : Minimap.instance.GetSprite(p.m_type);
                icon.gameObject.SetActive(icon.sprite != null);
                Place(icon.rectTransform, markerX - 5f, top + 3,
                    10, 10);
                distance.gameObject.SetActive(true);
                distance.text = Compass.DistanceText(Compass.Distance(from.x, from.z, pin.X, pin.Z));
                // The same alpha, from whether the position is parked and its offset, is applied
                // to the icon and the distance text.
                float fade = Compass.MarkerAlpha(position.Parked, position.Offset, width);
                Color iconTone = icon.color;
                iconTone.a = fade;
                icon.color = iconTone;
                Color labelTone = distance.color;
                labelTone.a = fade;
                distance.color = labelTone;
                // The distance label is 48 wide and centred under the 10-wide icon.
                Place(distance.rectTransform, markerX - 24f, top + 13,
                    48, 9);
                pinOffsets.Add(position.Offset);
                anyMarker = true;
            }
        }

        int tickIndex = 0;
        foreach (StripTick tick in Compass.Ticks(heading, span, width))
        {
            if (tickIndex == ticks.Count)
            {
                ticks.Add(Label("CompassTick" + tickIndex, 9, Cream));
                ticks[tickIndex].overflowMode = TextOverflowModes.Overflow;
            }
            TMP_Text label = ticks[tickIndex++];
            bool masked = false;
            if (anyMarker)
            {
                foreach (float marker in pinOffsets)
                {
                    // A tick label within 22 units of any marker is hidden so it does not overlap
                    // the marker.
                    if (Math.Abs(marker - tick.Offset) < 22f) { masked = true; break; }
                }
            }
            label.gameObject.SetActive(!masked);
            if (masked)
            {
                continue;
            }
            // Ticks at multiples of 45 degrees show a localised compass point; other ticks show
            // their label unchanged.
            label.text = tick.Degrees % 45 == 0
                ? CairnText.Text(CairnTextKeys.CompassPoint(tick.Label))
                : tick.Label;
            // The north tick is red and the others cream, with the edge fade applied to alpha.
            Color tone = tick.North ? new Color(0.95f, 0.27f, 0.22f) : Cream;
            tone.a *= Compass.EdgeFade(tick.Offset, width);
            label.color = tone;
            label.fontSize = tick.Major ? 10 : 8;
            // Labels are 28 wide and centred on the tick offset.
            Place(label.rectTransform, centre + tick.Offset - 14f, top + HudLayout.TickLabelTop, 28f, HudLayout.TickLabelHeight);
        }

    }
    /// <summary>
    /// True only for the same pin objects in the same order; equal but distinct objects count as
    /// different.
    /// </summary>
    private static bool SameList(List<Minimap.PinData> a, List<Minimap.PinData> b)
    {
        if (a.Count != b.Count)
        {
            return false;
        }
        for (int i = 0; i < a.Count; i++)
        {
            if (!ReferenceEquals(a[i], b[i]))
            {
                return false;
            }
        }
        return true;
    }

    /// <summary>
    /// Compares the pins with the drawnPins snapshot by position, icon reference, icon presence and
    /// type, in order.
    /// </summary>
    private static bool SamePins(List<Minimap.PinData> pins)
    {
        if (pins.Count != drawnPins.Count)
        {
            return false;
        }
        for (int i = 0; i < pins.Count; i++)
        {
            Minimap.PinData p = pins[i];
            (float x, float z, Sprite icon, bool had, Minimap.PinType type) = drawnPins[i];
            if (p.m_pos.x != x || p.m_pos.z != z || !ReferenceEquals(p.m_icon, icon)
                || ((p.m_icon != null) != had) || p.m_type != type)
            {
                return false;
            }
        }
        return true;
    }

    /// <summary>
    /// Anchors and pivots the rect at the panel's top-left, so x runs right and a positive y is
    /// drawn downward.
    /// </summary>
    private static void Place(RectTransform rect, float x, float y, float width, float height)
    {
        rect.anchorMin = rect.anchorMax = rect.pivot = new Vector2(0f, 1f);
        rect.anchoredPosition = new Vector2(x, -y);
        rect.sizeDelta = new Vector2(width, height);
    }

    /// <summary>
    /// Hides the panel and the sleep effect; HideHud alone leaves the sleep effect to Tick.
    /// </summary>
    private static void Hide()
    {
        HideHud();
        CairnMinimapEffects.Hide();
    }

    /// <summary>
    /// Clears the tempest flag and hides the panel without destroying it or its caches.
    /// </summary>
    private static void HideHud()
    {
        TempestNotice.HudRowDrawn = false;
        panel?.Update(false, false, 1f, 0f);
    }

    /// <summary>
    /// Destroys the panel and forgets every widget and pool. Redraw then clears the caches so the
    /// next Build starts from nothing; cached icon sprites are kept.
    /// </summary>
    private static void DisposePanel()
    {
        TempestNotice.HudRowDrawn = false;
        if (panel != null) KitAppearance.Changed -= Redraw;
        panel?.Dispose();
        panel = null;
        owner = null;
        labels.Clear();
        plates.Clear();
        Array.Clear(capRivets, 0, capRivets.Length);
        ticks.Clear();
        marks.Clear();
        markers.Clear();
        placement = null;
        extraRows.Clear();
        Redraw();
        weatherText = null;
        clockText = null;
        pointer = null;
        divider = null;
        eventIcon = null;
        weatherIcon = null;
        clockIcon = null;
    }

    /// <summary>
    /// Full teardown: the sleep effect and panel are disposed, per-player state is cleared, and
    /// every cached icon sprite and its texture is destroyed.
    /// </summary>
    public static void Reset()
    {
        CairnMinimapEffects.Dispose();
        DisposePanel();
        selected.Clear();
        character = null;
        world = 0;
        ToggledOff = false;
        ownsSleep = showingSleep = false;
        nextMarkers = 0f;
        foreach (Sprite sprite in icons.Values)
        {
            if (sprite == null) continue;
            UnityEngine.Object.Destroy(sprite.texture);
            UnityEngine.Object.Destroy(sprite);
        }
        icons.Clear();
    }
}
