/*
 * Runtime tests of the exploration radius applied to the minimap: Cairn's radius on land and at
 * sea, the game's 100 when disabled, the HUD readout, and other players left at the game's radius.
 * ExploredAfterOneFrame clears the grid before running a frame, so its count covers that frame
 * alone. Disc gives the expected count for a radius around cell (256,256) on the 512 grid with
 * cell size 12.
 */
using System;
using System.Linq;
using Xunit;
using ZalraRia.Cairn.Config;
using ZalraRia.Cairn.Runtime;
using ZalraRia.Cairn.Skill;
using Crucible = ZalraRia.Cyribex.Crucible;

namespace Cairn.Tests.Runtime;

[Collection("Cairn")]
public class RadiusTests : CairnRun
{
    int ExploredAfterOneFrame()
    {
        Minimap.instance.m_explored.SetAll(false);
        Host.Run();
        return Minimap.instance.m_explored.Cast<bool>().Count(b => b);
    }

    static int Disc(float radius) => ExploreCells.CountNew(256, 256, radius, 12f, 512, _ => false);

    [Fact]
    public void ExploresWithCairnsRadiusOnLandAtSeaAndTheGamesWhenOff()
    {
        Start();
        int land = ExploredAfterOneFrame();
        float radius = CairnRadius.Last!.Value.Radius;
        Assert.InRange(radius, 190f, 200f);
        Assert.Equal(Disc(radius), land);
        // The land disc covers more than three times the game's 100-unit disc.
        Assert.True(land > Disc(100f) * 3);

        Crucible.Plugin.Services.Capabilities.TryResolve("meadworks.explore.current", new Version(1, 0), out Func<float>? current);
        Assert.Equal(radius, current!());

        // Aboard a ship the radius rises to 285–300.
        Player.m_attachedToShip = true;
        ExploredAfterOneFrame();
        Assert.InRange(CairnRadius.Last!.Value.Radius, 285f, 300f);

        Player.m_attachedToShip = false;
        // Disabled, one frame explores the game's disc, the last-radius record is cleared, and the
        // capability reports about 100.
        Plugin.Settings.Entry(CairnSettings.Radius.Enabled).BoxedValue = false;
        Assert.Equal(Disc(100f), ExploredAfterOneFrame());
        Assert.Null(CairnRadius.Last);
        Assert.InRange(current(), 100f, 101f);
    }

    [Fact]
    public void ShowRadiusPutsTheRadiusOnTheHud()
    {
        Start();
        Plugin.Settings.Entry(CairnSettings.Radius.ShowRadius).BoxedValue = true;
        Host.Run();
        // The HUD shows the last radius rounded to whole metres.
        string shown = Math.Round(CairnRadius.Last!.Value.Radius).ToString();
        Assert.Contains("Exploration radius " + shown + " m", Host.HudTexts());
    }

    [Fact]
    public void OtherPlayersKeepTheGamesRadius()
    {
        Start();
        var other = new UnityEngine.GameObject("Other").AddComponent<Player>();
        // Another player and a null player both get the game's 100.
        Assert.Equal(100f, CairnRadius.Get(Minimap.instance, other));
        Assert.Equal(100f, CairnRadius.Get(Minimap.instance, null!));
    }
}
