/*
 * Runtime tests that run the plugin in the test host and check exploration skill gains. Area
 * experience is paid for newly revealed ground and is not paid twice for the same cells, a
 * discovery pays a flat 5, a new biome pays 20, and the vantage reveal fires once per cooldown.
 * Skill re-reads the player's progress for the custom skill type each time it is used.
 */
using System.Linq;
using UnityEngine;
using Xunit;
using ZalraRia.Cairn.Runtime;
using ZalraRia.Cairn.Skill;
using ZalraRia.Cyribex.Crucible;

namespace Cairn.Tests.Runtime;

[Collection("Cairn")]
public class ExplorationSkillTests : CairnRun
{
    CyribexSkills.SkillProgress Skill => CyribexSkills.Progress(Player, (Skills.SkillType)ExplorationSkill.GameType);

    [Fact]
    public void EarnsFromNewGroundDiscoveriesAndNewBiomesOnce()
    {
        Start();
        Assert.Equal(ExplorationSkill.GameType, CairnExploration.Skill!.Definition.Id.Value);
        // The first frame reveals ground around the player, and a second frame at the same spot
        // reveals nothing new, so the total is unchanged.
        Host.Run();
        float explored = Skill.Total;
        Assert.True(explored > 1f);
        Host.Run();
        Assert.Equal(explored, Skill.Total);

        Game.instance.m_locations.Add(("Eikthyrnir", new Vector3(900f, 30f, 0f)));
        var stone = new GameObject("vegvisir").AddComponent<Vegvisir>();
        stone.m_locationName = "Eikthyrnir";
        stone.m_pinName = "Eikthyr";
        // Interacting with the same stone again and discovering a location through the minimap pay
        // nothing beyond the first 5.
        stone.Interact(Player, false, false);
        Assert.Equal(explored + 5f, Skill.Total, 3);
        stone.Interact(Player, false, false);
        Minimap.instance.DiscoverLocation(new Vector3(0f, 0f, 900f), Minimap.PinType.Icon3, "Found", true);
        Assert.Equal(explored + 5f, Skill.Total, 3);

        // Adding the same biome twice pays 20 once, giving 25 over the area total.
        Player.AddKnownBiome(new BiomeSector(Heightmap.Biome.BlackForest));
        Player.AddKnownBiome(new BiomeSector(Heightmap.Biome.BlackForest));
        Assert.Equal(explored + 25f, Skill.Total, 3);
    }

    [Fact]
    public void VantageExploresTwiceTheRadiusOnceUntilTheCooldown()
    {
        // Start at height 130 at level 60, then clear the map so only the vantage reveal is
        // counted over the four one-second frames.
        Start(() => Player.transform.position = new Vector3(0f, 130f, 0f));
        Skill.Level = 60f;
        Host.Run();
        Minimap.instance.m_explored.SetAll(false);
        Host.Run(4, 1f);
        float wide = ExplorationSkill.VantageRadius(CairnRadius.Current());
        // The explored count equals the disc around grid centre (256,256) at the widened vantage
        // radius, with cell size 12 on the 512 grid.
        Assert.Equal(ExploreCells.CountNew(256, 256, wide, 12f, 512, _ => false), Minimap.instance.m_explored.Cast<bool>().Count(b => b));
        Assert.Equal("Vantage: you survey the land around you.", Assert.Single(Player.Messages));
        // Ten more seconds are still inside the cooldown, so the single message is not repeated.
        Host.Run(10, 1f);
        Assert.Single(Player.Messages);
    }
}
