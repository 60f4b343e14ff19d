/*
 * Runtime test of the plugin's whole lifecycle. On start it is ready, logs no rejected settings,
 * writes a config file with nine numbered sections and their defaults, offers its capabilities and
 * installs Harmony patches. Destroying its object clears the ready state, the patches and the
 * capabilities.
 */
using System;
using System.IO;
using System.Linq;
using HarmonyLib;
using Xunit;
using ZalraRia.Cairn.Runtime;
using Crucible = ZalraRia.Cyribex.Crucible;

namespace Cairn.Tests.Runtime;

[Collection("Cairn")]
public class StartTests : CairnRun
{
    [Fact]
    public void StartsReadyWithItsSettingsAndCapabilitiesAndLeavesNothingBehind()
    {
        Start();
        Assert.True(Plugin.Ready);
        Assert.DoesNotContain(Log, l => l.Contains("rejected"));

        string[] file = File.ReadAllLines(Cairn.Config.ConfigFilePath);
        Assert.Equal(new[] { "1 - Exploration Radius", "2 - Visibility", "3 - Visibility Server", "4 - HUD", "5 - Exploration Skill",
            "6 - Import", "7 - Map", "8 - World Clock", "9 - Visibility Strength" }, file.Where(l => l.StartsWith("[")).Select(l => l.Trim('[', ']')));
        Assert.Contains("Land Explore Radius = 200", file);
        Assert.Contains("World Time Speed = 1", file);
        Assert.Contains("Show All Names Key = LeftAlt", file);

        Assert.True(Crucible.Plugin.Services.Capabilities.TryResolve("meadworks.explore.current", new Version(1, 0), out Func<float>? current));
        Host.Run();
        // Once a frame has run, the current-radius capability returns a positive value.
        Assert.True(current!() > 0f);
        Assert.True(Harmony.HasAnyPatches(Plugin.Guid));

        // After destroy, the ready flag, the patches and the capability are all gone.
        UnityEngine.Object.Destroy(Cairn.gameObject);
        Assert.False(Plugin.Ready);
        Assert.False(Harmony.HasAnyPatches(Plugin.Guid));
        Assert.False(Crucible.Plugin.Services.Capabilities.TryResolve("meadworks.explore.current", new Version(1, 0), out current));
    }
}
