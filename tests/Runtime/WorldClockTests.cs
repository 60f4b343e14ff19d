/*
 * Checks that, on a headless dedicated server, Cairn patches only ZNet.UpdateNetTime, shows no HUD
 * text, and speeds up the world clock only while players are connected. Advance steps net time by
 * one second and returns how much the clock actually moved.
 */
using System.Linq;
using HarmonyLib;
using Xunit;
using ZalraRia.Cairn.Config;
using ZalraRia.Cairn.Runtime;
using ZalraRia.Cyribex.Crucible;
using Plugin = ZalraRia.Cairn.Runtime.Plugin;

namespace Cairn.Tests.Runtime;

[Collection("Cairn")]
public class WorldClockTests : CairnRun
{
    /// <summary>
    /// With rate 2 one step adds 2 seconds; with no scaling it adds 1.
    /// </summary>
    static double Advance()
    {
        double before = ZNet.instance.GetTimeSeconds();
        ZNet.instance.UpdateNetTime(1f);
        return ZNet.instance.GetTimeSeconds() - before;
    }

    [Fact]
    public void ScalesTheClockOnAHeadlessAuthorityWithPlayersOnly()
    {
        Start(() =>
        {
            // Marks the host as headless before the session begins, so Cairn must not allow UI.
            CyribexHeadless.AllowsUi = false;
            ZalraRia.Cyribex.Crucible.Plugin.Session.Begin(SessionRole.Dedicated);
        });
        Assert.False(Plugin.AllowsUi);
        Assert.Equal(new[] { nameof(ZNet.UpdateNetTime) }, Harmony.GetAllPatchedMethods().Where(m => Harmony.GetPatchInfo(m).Owners.Contains(Plugin.Guid)).Select(m => m.Name));
        Assert.Empty(Host.HudTexts());

        Plugin.Settings.Entry(CairnSettings.WorldClock.Rate).BoxedValue = 2f;
        Assert.Equal(2d, Advance(), 4);
        // With no players connected, the clock runs at the normal rate.
        ZNet.instance.m_players = 0;
        Assert.Equal(1d, Advance(), 4);
        ZNet.instance.m_players = 1;
        // As a client the clock is not scaled, even with a player present.
        ZalraRia.Cyribex.Crucible.Plugin.Session.Begin(SessionRole.Client);
        Assert.Equal(1d, Advance(), 4);
    }
}
