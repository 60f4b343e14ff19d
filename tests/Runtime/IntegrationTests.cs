/*
 * Runtime tests of how the plugin coexists with other plugins and servers: it steps aside when the
 * PathfinderMod plugin is loaded, holds its values against a server without Cairn, takes a Cairn
 * server's values as a non-admin client, and offers its capabilities. PathfinderMod is an empty
 * plugin, and its attribute guid is what the loader sees.
 */
using System;
using System.Linq;
using BepInEx;
using BepInEx.Bootstrap;
using Xunit;
using ZalraRia.Cairn.Config;
using ZalraRia.Cairn.Runtime;
using ZalraRia.Cairn.Skill;
using ZalraRia.Cyribex.Crucible;
using ZalraRia.Cyribex.Crucible.UI;
using Plugin = ZalraRia.Cairn.Runtime.Plugin;
using Crucible = ZalraRia.Cyribex.Crucible.Plugin;

namespace Cairn.Tests.Runtime;

[BepInPlugin("dev.crystal.pathfinder", "Pathfinder", "1.0.0")]
public sealed class PathfinderMod : BaseUnityPlugin { }

[Collection("Cairn")]
public class IntegrationTests : CairnRun
{
    static void Set<T>(CairnSetting<T> setting, T value) => Plugin.Settings.Entry(setting).BoxedValue = value;

    [Fact]
    public void StepsAsideForPathfinderAndReportsOncePerSession()
    {
        // While stepping aside, one frame explores the game's 100-unit disc, and a single
        // step_aside_radius report is made. A new session reports once more, for 2 in all.
        Start(() => Chainloader.Load(typeof(PathfinderMod)));
        Assert.Contains(Log, l => l.EndsWith("Cairn radius steps aside for Pathfinder."));
        Minimap.instance.m_explored.SetAll(false);
        Host.Run();
        Assert.Equal(ExploreCells.CountNew(256, 256, 100f, 12f, 512, _ => false), Minimap.instance.m_explored.Cast<bool>().Count(b => b));
        Assert.Equal("step_aside_radius", Assert.Single(Crucible.Services.StepAside.Reports).Key);
        Crucible.Session.Begin(SessionRole.SinglePlayer);
        Host.Run();
        Assert.Equal(2, Crucible.Services.StepAside.Reports.Count);
    }

    [Fact]
    public void ARemoteClientOfAVanillaServerIsHeldAndToldOnce()
    {
        Start();
        // The local 500 is ignored: a non-admin client of a vanilla server keeps a radius of
        // 190–200 and gets exactly one notice.
        Set(CairnSettings.Radius.LandExploreRadius, 500f);
        Crucible.Session.Begin(SessionRole.Client, isAdmin: false);
        CyribexAuthority.Server = ServerCrucible.Vanilla;
        Host.Run(2);
        Assert.InRange(CairnRadius.Last!.Value.Radius, 190f, 200f);
        Assert.Equal("This server does not run Cairn: exploration radius and mist removal stay at their held values.", Assert.Single(KitNotices.Shown).Text);
    }

    [Fact]
    public void ANonAdminClientOfACairnServerReadsTheServersValues()
    {
        Start();
        // Every setting that is neither Local in scope nor hidden is tracked for blocking.
        int tracked = CyribexBlockedOptions.Tracked.Count;
        Assert.Equal(CairnSettings.All.Count(s => s.Scope != SettingScope.Local && !s.Hidden), tracked);
        var land = Plugin.Settings.Entry(CairnSettings.Radius.LandExploreRadius);
        Set(CairnSettings.Radius.LandExploreRadius, 500f);
        Crucible.Session.Begin(SessionRole.Client, isAdmin: false);
        CyribexAuthority.Server = ServerCrucible.Cairn;
        CyribexAuthority.ServerProducts[Plugin.Guid] = ServerProduct.Cairn;
        // The server's 350 replaces the local 500, TidyPins reads false, and the land entry
        // reports as blocked. Destroying the plugin's object empties the tracked list.
        Crucible.Session.ServerValues[land.Definition.ToString()] = 350f;
        Assert.Equal(350f, Plugin.Settings.Get(CairnSettings.Radius.LandExploreRadius));
        Assert.False(Plugin.Settings.Get(CairnSettings.Map.TidyPins));
        Assert.True(CyribexBlockedOptions.Blocked(land));

        UnityEngine.Object.Destroy(Cairn.gameObject);
        Assert.Empty(CyribexBlockedOptions.Tracked);
    }

    [Fact]
    public void OffersItsCapabilities()
    {
        Start();
        Host.Run();
        // Each capability resolves at version 1.0. The current radius is positive, both display
        // flags are false, the explore-radius ownership flag is true, and the occupied-area tuple
        // has its flag set and 240 as its fourth value.
        var capabilities = Crucible.Services.Capabilities;
        var version = new Version(1, 0);
        Assert.True(capabilities.TryResolve("meadworks.explore.current", version, out Func<float>? current) && current!() > 0f);
        Assert.True(capabilities.TryResolve("meadworks.cairn.weather_display", version, out Func<bool>? weather) && !weather!());
        Assert.True(capabilities.TryResolve("meadworks.cairn.sleep_display", version, out Func<bool>? sleep) && !sleep!());
        Assert.True(capabilities.TryResolve("meadworks.feature_owner.explore_radius", version, out Func<bool>? owner) && owner!());
        Assert.True(capabilities.TryResolve("meadworks.hud.occupied", version, out Func<Tuple<bool, float, float, float, float>>? occupied));
        var area = occupied!();
        Assert.True(area.Item1);
        Assert.Equal(240f, area.Item4);
    }
}
