/*
 * Runtime tests of the sleep row, the comfort square and the status-icon layout. The sleep text
 * stays empty until a provider registers its sleep capability. The comfort square reads the
 * player's comfort level and the Rested effect. The icon test checks that the game's status icons
 * wrap into a second row and return to one row when the plugin is destroyed.
 */
using System;
using System.Linq;
using UnityEngine;
using Xunit;
using ZalraRia.Cairn.Runtime;
using ZalraRia.Meadworks.Contracts;
using Crucible = ZalraRia.Cyribex.Crucible;

namespace Cairn.Tests.Runtime;

[Collection("Cairn")]
public class SleepComfortStatusTests : CairnRun
{
    [Fact]
    public void SleepRowAndLineReadTheProvidersState()
    {
        Start();
        Host.Run();
        // With no provider, the sleep text is empty and no 0/0 count is drawn.
        Assert.Equal("", CairnSleep.Text);
        Assert.DoesNotContain("0/0", Host.HudTexts());

        using var ember = Crucible.Plugin.Services.Register(new Crucible.ProductMetadata("com.example.ember", "Ember", new Version(1, 0), new Version(1, 0), new Version(1, 0), Crucible.MultiplayerPolicy.Optional, "Other"));
        // The provider reports 1 of 6 sleeping and a factor of 0.2, which the row shows as +20%. A
        // 5.1-second frame runs before the check.
        ember.AddCapability<Func<Tuple<bool, int, int, int, double, bool, float>>>("meadworks.ember.sleep", EmberSleepContract.ContractVersion,
            () => Tuple.Create(true, 6, 1, 3, 0.2d, false, 0f));
        Host.Run(1, 5.1f);
        Assert.Contains("1/6", Host.HudTexts());
        Assert.Contains("+20%", Host.HudTexts());
        Assert.Equal("1/6 sleeping  night +20% faster", CairnSleep.Text);
    }

    [Fact]
    public void ComfortSquareShowsTheLevelAndRestedTime()
    {
        // Comfort 7 without a Rested effect shows Not rested. A 300-second Rested effect shows as
        // 5:00 in both the square and the rows.
        Start(() => Player.m_comfortLevel = 7);
        Assert.Contains("Not rested", Host.HudTexts());
        var rested = new StatusEffect { m_ttl = 300f };
        Player.GetSEMan().AddStatusEffect(SEMan.s_statusEffectRested, rested);
        Host.Run(1, 0.3f);
        var texts = Host.HudTexts().ToList();
        Assert.Contains("7\n5:00", texts);
        Assert.Contains("Comfort 7", texts);
        Assert.Contains("Rested 5:00", texts);

        // Once the player is dead, the comfort row is gone.
        Player.m_dead = true;
        Host.Run();
        Assert.DoesNotContain("Comfort 7", Host.HudTexts());
    }

    [Fact]
    public void StatusIconsWrapBeforeTheyReachThePanelAndGoBack()
    {
        Start(() =>
        {
            var list = Hud.instance.m_statusEffectListRoot;
            // Eight 32-pixel icons start at x 440. Six stay on row 0 and two wrap to a row 55
            // below, and destroying the plugin puts all of them back on row 0.
            list.anchoredPosition = new Vector2(440f, 480f);
            for (int i = 0; i < 8; i++)
            {
                var icon = new GameObject("effect" + i, typeof(RectTransform));
                icon.transform.SetParent(list, false);
                ((RectTransform)icon.transform).sizeDelta = new Vector2(32f, 32f);
                Hud.instance.m_statusEffects.Add((RectTransform)icon.transform);
            }
        });
        Host.Run(2);
        var rows = Hud.instance.m_statusEffects.Select(e => e.anchoredPosition.y).Distinct().ToList();
        Assert.Equal(new[] { 0f, -55f }, rows);
        Assert.Equal(6, Hud.instance.m_statusEffects.Count(e => e.anchoredPosition.y == 0f));

        UnityEngine.Object.Destroy(Cairn.gameObject);
        Assert.Equal(new[] { 0f }, Hud.instance.m_statusEffects.Select(e => e.anchoredPosition.y).Distinct());
    }
}
