/*
 * Runtime tests of the HUD texts: the clock, weather, compass and chosen map pins, how settings
 * and the toggle keys change them, and when the HUD hides. Set writes a setting through its config
 * entry, so the running plugin picks up the change on the next Host.Run.
 */
using UnityEngine;
using Xunit;
using ZalraRia.Cairn.Config;
using ZalraRia.Cairn.Hud;
using ZalraRia.Cairn.Runtime;

namespace Cairn.Tests.Runtime;

[Collection("Cairn")]
public class HudTests : CairnRun
{
    static void Set<T>(CairnSetting<T> setting, T value) => Plugin.Settings.Entry(setting).BoxedValue = value;

    [Fact]
    public void DrawsClockWeatherCompassAndChosenPinsAndToggles()
    {
        Start(() =>
        {
            // A day fraction of 0.5625 is 13.5 hours, or 13:30, and a camera facing +x reads 90°
            // E.
            EnvMan.instance.m_day = 12;
            EnvMan.instance.m_dayFraction = 0.5625f;
            GameCamera.instance.transform.forward = new Vector3(1f, 0f, 0f);
            Minimap.instance.AddPin(new Vector3(0f, 30f, 500f), Minimap.PinType.Death, "Grave", true, false);
            Minimap.instance.AddPin(new Vector3(1000f, 30f, -700f), Minimap.PinType.Icon3, "Crypt", true, false);
            Minimap.instance.AddPin(new Vector3(300f, 30f, 0f), Minimap.PinType.Icon3, "Unchosen", true, false);
            // Only the Crypt pin is saved as chosen for character 42, so its distance (1000 and
            // -700, about 1221 m) shows as 1.2 km while Unchosen at 300 m does not. The death pin
            // at 500 m shows without being chosen.
            Player.m_customData[MarkerChoices.DataKey(42)] = MarkerChoices.Default.With(MarkerChoices.PinKey(1000f, -700f, "Icon3")).Serialize();
        });
        Set(CairnSettings.Hud.ShowForecast, false);
        Host.Run();
        var texts = Host.HudTexts();
        Assert.Contains("Day 12 · 13:30", texts);
        Assert.Contains("Clear", texts);
        Assert.Contains("E", texts);
        Assert.Contains("90° E", texts);
        Assert.Contains("500 m", texts);
        Assert.Contains("1.2 km", texts);
        Assert.DoesNotContain("300 m", texts);

        // With the 12-hour clock, 13:30 becomes 1:30 PM, and F7 becomes the toggle key.
        Set(CairnSettings.Hud.Use24Hour, false);
        Set(CairnSettings.Hud.ToggleKey, "F7");
        Host.Run();
        Assert.Contains("Day 12 · 1:30 PM", Host.HudTexts());

        // Each press flips the HUD: the first hides every text and the second brings them back.
        Input.Press(KeyCode.F7);
        Host.Run();
        Assert.Empty(Host.HudTexts());
        Input.Press(KeyCode.F7);
        Host.Run();
        Assert.Contains("Clear", Host.HudTexts());
    }

    [Fact]
    public void WeatherRowKeepsTheForecastAloneWhenWeatherAndForecastDoNotFitTogether()
    {
        Start();
        // In the default layout the row holds the forecast alone. Once day and time are hidden,
        // the current weather fits beside it, joined by a middle dot.
        Assert.Contains("Clear in 10 min, wind NE 57%", Host.HudTexts());

        Set(CairnSettings.Hud.ShowDay, false);
        Set(CairnSettings.Hud.ShowTime, false);
        Host.Run();
        Assert.Contains("Clear · Clear in 10 min, wind NE 57%", Host.HudTexts());
    }

    [Fact]
    public void HidesBehindGameWindowsAndResetsTheToggleInANewWorld()
    {
        Start();
        // An open inventory hides the whole HUD.
        InventoryGui.s_visible = true;
        Host.Run();
        Assert.Empty(Host.HudTexts());
        InventoryGui.s_visible = false;

        // Pressing LB and RB together hides the HUD. Moving to a world with another name and uid
        // shows it again, so the hidden state does not carry across worlds.
        Set(CairnSettings.Hud.GamepadToggle, "LB+RB");
        ZalraRia.Cyribex.Crucible.CyribexInput.GamepadActive = true;
        ZalraRia.Cyribex.Crucible.CyribexInput.PadPress(ZalraRia.Cyribex.Crucible.PadButton.LB);
        ZalraRia.Cyribex.Crucible.CyribexInput.PadPress(ZalraRia.Cyribex.Crucible.PadButton.RB);
        Host.Run();
        Assert.Empty(Host.HudTexts());
        ZNet.instance.m_world = new World { m_name = "Other", m_uid = 7 };
        Host.Run();
        Assert.NotEmpty(Host.HudTexts());
    }
}
