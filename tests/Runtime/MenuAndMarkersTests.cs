/*
 * Runtime test of the framework menu entries. The Markers window groups map pins by type with
 * counts, and clicking a group saves that type as chosen for the character. The HUD entry flips
 * the HUD off and on. While the window is open the clock is hidden, and after it closes the
 * compass shows the chosen pins' distances.
 */
using System.Linq;
using TMPro;
using UnityEngine;
using Xunit;
using ZalraRia.Cairn.Config;
using ZalraRia.Cairn.Hud;
using Plugin = ZalraRia.Cairn.Runtime.Plugin;
using ZalraRia.Cyribex.Crucible;
using ZalraRia.Cyribex.Crucible.UI;

namespace Cairn.Tests.Runtime;

[Collection("Cairn")]
public class MenuAndMarkersTests : CairnRun
{
    [Fact]
    public void MarkersWindowSavesATypeForTheCompassAndTheHudEntryFlipsTheHud()
    {
        Start(() =>
        {
            Minimap.instance.AddPin(new Vector3(0f, 30f, 400f), Minimap.PinType.Icon3, "Crypt", true, false);
            Minimap.instance.AddPin(new Vector3(0f, 30f, -700f), Minimap.PinType.Icon3, "Tower", true, false);
            Minimap.instance.AddPin(new Vector3(300f, 30f, 0f), Minimap.PinType.Bed, "", true, false);
        });
        // The two entries appear in this order.
        Assert.Equal(new[] { "Markers", "Hide HUD" }, CyribexMenu.Shown.Select(e => e.Label()));

        CyribexMenu.Invoke("cairn");
        Host.Run();
        KitWindow window = Assert.Single(KitWindow.OpenWindows);
        var labels = window.Panel.GetComponentsInChildren<TMP_Text>().Select(t => t.text).ToList();
        // The two Icon3 pins count as Point (2) and the unnamed bed as Bed (1). The clock is off
        // the HUD while the window is open.
        Assert.Contains("Point (2)", labels);
        Assert.Contains("Bed (1)", labels);
        Assert.DoesNotContain("Day 1 · 12:00", Host.HudTexts());

        var point = window.Panel.GetComponentsInChildren<UnityEngine.UI.Button>()
            .Single(b => b.GetComponentInChildren<TMP_Text>().text == "Point (2)");
        // Clicking stores the whole type rather than single pins, so selecting Crypt in the map
        // view says it is shown because its type is chosen.
        point.Click();
        Assert.Contains("type:Icon3", Player.m_customData[MarkerChoices.DataKey(42)]);
        KitMapView.Shown.Select(KitMapView.Shown.Pins.ToList().FindIndex(p => p.Label == "Crypt"));
        Assert.Contains("Shown because every Point pin is chosen.", window.Panel.GetComponentsInChildren<TMP_Text>().Select(t => t.text).ToList());

        // The settings key F8 closes the window and then reopens it.
        Plugin.Settings.Entry(CairnSettings.Hud.SettingsKey).BoxedValue = "F8";
        Input.Press(KeyCode.F8);
        Host.Run();
        Assert.False(window.IsOpen);
        Input.Press(KeyCode.F8);
        Host.Run();
        Assert.True(window.IsOpen);
        window.Close();
        // A 0.3-second frame after closing shows both Point pins on the compass, at 400 m and 700
        // m.
        Host.Run(1, 0.3f);
        Assert.Contains("400 m", Host.HudTexts());
        Assert.Contains("700 m", Host.HudTexts());

        // The HUD entry hides the compass and relabels itself Show HUD, and a second invoke brings
        // the compass back.
        CyribexMenu.Invoke("cairn.hud");
        Host.Run();
        Assert.DoesNotContain("400 m", Host.HudTexts());
        Assert.Equal("Show HUD", CyribexMenu.Shown.Single(e => e.Id == "cairn.hud").Label());
        CyribexMenu.Invoke("cairn.hud");
        Host.Run();
        Assert.Contains("400 m", Host.HudTexts());
    }
}
