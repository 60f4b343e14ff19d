/*
 * Checks that the large-map pin tidying shrinks and hides names on ordinary pins, keeps the
 * hovered pin larger and named, fades checked pins, and leaves the player pin alone. Four pins are
 * created inside the Start callback, the map is switched to Large mode, and the hovered pin is
 * chosen by pointer position. Holding Left Alt then reveals names, and turning the setting off
 * must restore every pin without overwriting changes made in the meantime.
 */
using UnityEngine;
using Xunit;
using ZalraRia.Cairn.Config;
using ZalraRia.Cairn.Runtime;

namespace Cairn.Tests.Runtime;

[Collection("Cairn")]
public class TidyPinsTests : CairnRun
{
    [Fact]
    public void TidiesPinsOnTheLargeMapAndGivesEverythingBack()
    {
        // Declared with null! so the Start callback can assign them; the assertions only run after
        // Start has filled them.
        Minimap.PinData plain = null!, hovered = null!, done = null!, me = null!;
        Start(() =>
        {
            var map = Minimap.instance;
            plain = map.AddPin(new Vector3(-600f, 0f, 0f), Minimap.PinType.Icon0, "Camp", true, false);
            hovered = map.AddPin(new Vector3(600f, 0f, 0f), Minimap.PinType.Icon1, "Home", true, false);
            done = map.AddPin(new Vector3(0f, 0f, 600f), Minimap.PinType.Icon2, "Mine", true, true);
            // The player pin is added so the test can show that tidying never touches it.
            me = map.AddPin(new Vector3(0f, 0f, -600f), Minimap.PinType.Player, "", false, false);
            map.m_mode = Minimap.MapMode.Large;
        });
        // One frame builds the pins' UI elements, which the pointer position below depends on.
        Host.Run();
        // Placing the pointer on the Home pin makes it the hovered one.
        ZInput.pointerPosition = hovered.m_uiElement.position;
        Plugin.Settings.Entry(CairnSettings.Map.TidyPins).BoxedValue = true;
        Host.Run();

        Assert.Equal(0.75f, plain.m_uiElement.localScale.x, 4);
        Assert.False(plain.m_NamePinData.PinNameGameObject.activeSelf);
        // 0.9375 is larger than the 0.75 of an unhovered pin, so the hovered pin stands out.
        Assert.Equal(0.9375f, hovered.m_uiElement.localScale.x, 4);
        Assert.True(hovered.m_NamePinData.PinNameGameObject.activeSelf);
        Assert.Equal(0.35f, done.m_iconElement.color.a, 4);
        Assert.Equal(0.35f, done.m_checkedElement.GetComponent<UnityEngine.UI.Image>().color.a, 4);
        Assert.Equal(1f, me.m_uiElement.localScale.x);
        Assert.Equal(1f, me.m_iconElement.color.a);

        // Holding Left Alt for a frame shows hidden names again.
        Input.Press(KeyCode.LeftAlt);
        Host.Run();
        Assert.True(plain.m_NamePinData.PinNameGameObject.activeSelf);
        Input.Release(KeyCode.LeftAlt);

        // A scale set by other code after tidying must survive the setting being turned off.
        plain.m_uiElement.localScale = new Vector3(2f, 2f, 2f);
        Plugin.Settings.Entry(CairnSettings.Map.TidyPins).BoxedValue = false;
        Host.Run();
        Assert.Equal(2f, plain.m_uiElement.localScale.x);
        foreach (var pin in new[] { plain, hovered, done })
        {
            // Only the Camp pin keeps its outside scale of 2; the others return to 1.
            Assert.Equal(pin == plain ? 2f : 1f, pin.m_uiElement.localScale.x);
            Assert.Equal(1f, pin.m_iconElement.color.a);
            Assert.True(pin.m_NamePinData.PinNameGameObject.activeSelf);
        }
    }
}
