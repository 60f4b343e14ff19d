/*
 * Unit tests for the exploration skill's pure helpers: the experience each cause pays, the
 * level-scaled factors, the count of new cells inside a disc, and the vantage hold-and-cooldown
 * tracker. Every call shares the default SkillValues. A disabled copy made with With(enabled:
 * false) stands in wherever a test needs the skill off.
 */
using Xunit;
using ZalraRia.Cairn.Skill;

namespace Cairn.Tests.Core;

public class SkillTests
{
    static readonly SkillValues Values = SkillValues.Defaults;

    [Fact]
    public void ExperiencePaysOnlyForItsCause()
    {
        // Only the Natural source pays for area. Other pays nothing, and even Vantage pays nothing
        // once the skill is disabled.
        Assert.Equal(0.1f, ExplorationExperience.Area(ExploreSource.Natural, 100, 10f, Values), 4);
        Assert.Equal(0f, ExplorationExperience.Area(ExploreSource.Other, 100, 10f, Values));
        Assert.Equal(0f, ExplorationExperience.Area(ExploreSource.Vantage, 100, 10f, Values.With(enabled: false)));
        // Discovery pays 5 only when both flags are true. Biome pays 20 only when its flag is
        // false.
        Assert.Equal(5f, ExplorationExperience.Discovery(true, true, Values));
        Assert.Equal(0f, ExplorationExperience.Discovery(true, false, Values));
        Assert.Equal(20f, ExplorationExperience.Biome(false, Values));
        Assert.Equal(0f, ExplorationExperience.Biome(true, Values));
    }

    [Fact]
    public void FactorsGrowWithLevelWhileEnabled()
    {
        // With a sea value of 2, level 50 gives land 1.25 and weather reduction 0.25, and level
        // 150 gives land 1.5.
        var factors = ExplorationSkill.Factors(50f, Values, 2f);
        Assert.Equal(1.25f, factors.Land, 4);
        Assert.Equal(0.25f, factors.WeatherReduction, 4);
        Assert.Equal(1.5f, ExplorationSkill.Factors(150f, Values, 2f).Land, 4);
        // When disabled, the factors return the passed sea value 2, a neutral land factor of 1 and
        // no night reduction.
        var off = ExplorationSkill.Factors(50f, Values.With(enabled: false), 2f);
        Assert.Equal((2f, 1f, 0f), (off.Sea, off.Land, off.NightReduction));
        // The game skill type must equal the hash of the custom id string.
        Assert.Equal(ExplorationSkill.GameType, SkillHash.CustomType("meadworks_exploration"));
    }

    [Fact]
    public void ExploreCellsCountsOnlyNewCellsInTheDisc()
    {
        // Around cell (1,1) with radius 10 and cell size 10 on an 8-wide grid, 5 cells count. A
        // corner at (0,0) yields only 3. When the predicate marks index 9 as already explored, the
        // count drops to 4.
        Assert.Equal(5, ExploreCells.CountNew(1, 1, 10f, 10f, 8, _ => false));
        Assert.Equal(3, ExploreCells.CountNew(0, 0, 10f, 10f, 8, _ => false));
        Assert.Equal(4, ExploreCells.CountNew(1, 1, 10f, 10f, 8, i => i == 9));
    }

    [Fact]
    public void VantageFiresAfterTheHoldThenWaitsTheCooldown()
    {
        // Successive ticks share one tracker. It fires once the first ticks have added up, stays
        // quiet on the next tick, and fires again by time 121. Each later tick changes one input
        // from those firing calls (the bool, 20 for 40, 40 for 60, radiusSteppedAside), and none
        // of them fires.
        var tracker = new VantageTracker();
        Assert.False(tracker.Tick(0f, 2f, false, 40f, 60f, Values));
        Assert.True(tracker.Tick(1f, 1f, false, 40f, 60f, Values));
        Assert.False(tracker.Tick(5f, 4f, false, 40f, 60f, Values));
        Assert.True(tracker.Tick(121f, 1f, false, 40f, 60f, Values));
        Assert.False(tracker.Tick(300f, 5f, true, 40f, 60f, Values));
        Assert.False(tracker.Tick(301f, 5f, false, 20f, 60f, Values));
        Assert.False(tracker.Tick(302f, 5f, false, 40f, 40f, Values));
        Assert.False(tracker.Tick(303f, 5f, false, 40f, 60f, Values, radiusSteppedAside: true));
        Assert.False(tracker.Tick(304f, 2f, false, 40f, 60f, Values));
        // StandingStill accepts 0.2 with its flag set, and VantageResets reports true for zero
        // with both flags set.
        Assert.True(ExplorationSkill.StandingStill(0.2f, true));
        Assert.True(ExplorationSkill.VantageResets(0f, true, true));
    }
}
