/*
 * Runtime test of the tempest warning fed by a registered provider. A blizzard warning in the
 * player's biome shows a 2:00 countdown and one notice, and the line goes away once the reported
 * biome no longer matches. The lambda captures biomes, so changing the variable changes what the
 * next frame reads.
 */
using System;
using Xunit;
using ZalraRia.Cairn.Hud;
using ZalraRia.Cyribex.Crucible.UI;
using Crucible = ZalraRia.Cyribex.Crucible;

namespace Cairn.Tests.Runtime;

[Collection("Cairn")]
public class TempestTests : CairnRun
{
    [Fact]
    public void AWarningInThePlayersBiomeShowsItsCountdownAndOneNotice()
    {
        int biomes = (int)Heightmap.Biome.Meadows;
        Start(() =>
        {
            var tempest = Crucible.Plugin.Services.Register(new Crucible.ProductMetadata("com.example.tempest", "Tempest", new Version(1, 0), new Version(1, 0), new Version(1, 0), Crucible.MultiplayerPolicy.Optional, "Other"));
            tempest.AddCapability<Func<Tuple<int, int, float, int, bool, int, string>>>(TempestDetail.Id, TempestDetail.ContractVersion,
                () => Tuple.Create((int)TempestKind.Blizzard, (int)TempestPhase.Warning, 120f, biomes, false, 7, "blizzard"));
        });
        Assert.Contains("Blizzard in 2:00", Host.HudTexts());
        // A second frame with the same reading does not repeat the notice.
        Assert.Equal("Blizzard is coming!", Assert.Single(KitNotices.Shown).Text);
        Host.Run();
        Assert.Single(KitNotices.Shown);

        // With the reported biome moved to Swamp, the countdown leaves the HUD and no game message
        // is shown.
        biomes = (int)Heightmap.Biome.Swamp;
        Host.Run();
        Assert.DoesNotContain("Blizzard in 2:00", Host.HudTexts());
        Assert.Empty(MessageHud.instance.m_shown);
    }
}
