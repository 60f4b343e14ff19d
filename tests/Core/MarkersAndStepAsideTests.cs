/*
 * Checks the marker choice format, which keeps a header line and sorted, validated entries, and
 * the decision to step a Cairn module aside when a matching mod is installed and its switch allows
 * it.
 */
using System;
using Xunit;
using ZalraRia.Cairn.Hud;
using ZalraRia.Cairn.Integration;

namespace Cairn.Tests.Core;

public class MarkersAndStepAsideTests
{
    [Fact]
    public void MarkerChoicesParseSerializeAndValidate()
    {
        // Text without the header line is not read; the result holds type:Death instead.
        Assert.Equal(new[] { "type:Death" }, MarkerChoices.Parse("type:Boss").Entries);
        // The non-integer pin, the blank line and "bogus" are dropped, and the kept entries are
        // sorted.
        var parsed = MarkerChoices.Parse("cairn-markers 1\r\npin:1.5,2,Icon0\ntype:Boss\n\npin:-3,4,Icon0\nbogus");
        Assert.Equal(new[] { "pin:-3,4,Icon0", "type:Boss" }, parsed.Entries);
        Assert.Equal("cairn-markers 1\npin:-3,4,Icon0\ntype:Boss", parsed.Serialize());
        Assert.Empty(MarkerChoices.Parse(MarkerChoices.Empty.Serialize()).Entries);
        // PinKey rounds halves away from zero: -2.5 to -3, 2.5 to 3.
        Assert.Equal("pin:-3,3,Icon0", MarkerChoices.PinKey(-2.5f, 2.5f, "Icon0"));
        Assert.True(parsed.With("type:Boss").Without("type:Boss").Contains("pin:-3,4,Icon0"));
        // A comma in a type name throws.
        Assert.Throws<ArgumentException>(() => parsed.With("type:Bad,Name"));
        Assert.Equal("Cairn.compassMarkers.42", MarkerChoices.DataKey(42));
    }

    [Fact]
    public void StepAsideFollowsInstalledModsAndSwitches()
    {
        // A null id in the list is tolerated.
        var guids = new[] { "dev.crystal.pathfinder", "JevMods.BetterFog", "vapok.mods.nofogbruh", "lazly.valheim.timeweatherhud", null! };
        // With this switch text Radius steps aside but Hud stays.
        var decision = ModuleStepAside.Decide(guids, SourceSwitches.Read("[General]\nEnabled = False"));
        Assert.True(decision.SteppedAside(CairnModule.Radius));
        Assert.False(decision.SteppedAside(CairnModule.Hud));
        var visibility = Assert.Single(decision.Notices, n => n.Module == CairnModule.Visibility);
        // Two source names join with " and ".
        Assert.Equal("NoFogBruh and BetterFog", visibility.SourceNames);
        Assert.Equal("step_aside_visibility", visibility.Key);
        // "0" is not read as off, and null switches mean stepping aside.
        Assert.True(ModuleStepAside.Decide(guids, SourceSwitches.Read("[General]\nEnabled = 0")).SteppedAside(CairnModule.Hud));
        Assert.True(ModuleStepAside.Decide(guids, null!).SteppedAside(CairnModule.Hud));
        // Ids are matched by case, so a lowercase id triggers nothing.
        Assert.False(ModuleStepAside.Decide(new[] { "jevmods.betterfog" }, null!).Any);
    }
}
