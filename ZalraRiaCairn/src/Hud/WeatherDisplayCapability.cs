using System;

namespace ZalraRia.Cairn.Hud;

/// <summary>The surface other mods read: Cairn's panel visibility, not its runtime types.</summary>
public static class WeatherDisplayCapability
{
    public const string Id = "cyribex.cairn.weather_display";

    public static Version ContractVersion { get; } = new Version(1, 0);

    /// <summary>
    /// Reports true only when a tempest line is actually on screen, not merely enabled.
    /// </summary>
    public static bool Showing(bool panelVisible, bool tempestRowEnabled, TempestLineKind kind)
    {
        return panelVisible && tempestRowEnabled && kind != TempestLineKind.None;
    }
}
