/*
 * Checks the reading of foreign config text into import plans: section and key parsing, per-source
 * mapping onto Cairn settings, clamping and fallback with notes, and the merging of several plans
 * into one.
 */
using System;
using System.Linq;
using Xunit;
using ZalraRia.Cairn.Config;
using ZalraRia.Cairn.Conversion;
using ZalraRia.Cairn.Visibility;

namespace Cairn.Tests.Core;

public class ImportTests
{
    /// <summary>
    /// Returns null when the plan has no value for the setting; a setting listed twice would make
    /// SingleOrDefault throw.
    /// </summary>
    static object? ValueOf(ImportPlan plan, CairnSetting setting) => plan.Values.SingleOrDefault(v => v.SettingId == setting.Id)?.Value;

    [Fact]
    public void SourceConfigKeepsSectionsAndValues()
    {
        // CRLF and LF both end a line; # lines are skipped, section names are trimmed, the value
        // is split at the first '=', lines without '=' or without a key are dropped, and keys
        // before any section get an empty section.
        var entries = SourceConfig.Parse("top = 1\r\n# note\n[ Base ]\nKey = a=b\nnoequals\n=x\n");
        Assert.Equal(new[] { ("", "top", "1"), ("Base", "Key", "a=b") }, entries.Select(e => (e.Section, e.Key, e.Value)));
    }

    [Fact]
    public void PathfinderPlanConvertsClampsAndReports()
    {
        // 20000 clamps to 10000 (Clamped); "wide" is not a number, so the sea radius takes its
        // default 300 (Fallback); the repeated LandExploreRadius leaves the first value 350
        // (Merged); [Other] gives Unknown.
        var plan = SourceImport.Plan(ImportSource.PathfinderConfig,
            "[Base]\nLandExploreRadius = 350\nMaximumRadius = 20000\nSeaExploreRadius = wide\nLandExploreRadius = 10\n[Other]\nX = 1", false);
        Assert.Equal(350f, ValueOf(plan, CairnSettings.Radius.LandExploreRadius));
        Assert.Equal(10000f, ValueOf(plan, CairnSettings.Radius.MaximumRadius));
        Assert.Equal(300f, ValueOf(plan, CairnSettings.Radius.SeaExploreRadius));
        Assert.Equal(new[] { ImportNoteKind.Clamped, ImportNoteKind.Fallback, ImportNoteKind.Merged, ImportNoteKind.Unknown }, plan.Notes.Select(n => n.Kind));
        Assert.Contains("Set 1 - Exploration Radius.Land Explore Radius = 350 (from Base.LandExploreRadius)", plan.Report());
    }

    [Fact]
    public void FogPlansRemoveGradeAndDenyForServers()
    {
        // Here "Enable" inverts into Remove: distant fog off means remove it, global mist on means
        // keep it.
        var nf = SourceImport.Plan(ImportSource.NoFogBruhConfig,
            "[General]\nEnable Distant Fog = false\n[Mistlands]\nEnable Mistlands Global Mist = true\n[Local Config]\nX = 1", true);
        // With the last argument true the plan also writes Allow = false for the mist; with false
        // it writes no Allow value.
        Assert.Equal(true, ValueOf(nf, CairnSettings.Visibility.Remove(VisibilityEffect.DistanceFog)));
        Assert.Equal(false, ValueOf(nf, CairnSettings.Visibility.Remove(VisibilityEffect.MistlandsMist)));
        Assert.Equal(false, ValueOf(nf, CairnSettings.VisibilityServer.Allow(VisibilityEffect.MistlandsMist)));
        // The [Local Config] section gives the only note, Skipped.
        Assert.Equal(ImportNoteKind.Skipped, nf.Notes.Single().Kind);
        Assert.Null(ValueOf(SourceImport.Plan(ImportSource.NoFogBruhConfig, "[Mistlands]\nEnable Mistlands Global Mist = true", false),
            CairnSettings.VisibilityServer.Allow(VisibilityEffect.MistlandsMist)));

        // Density 0.5 keeps fog and sets its strength to 0.5; opacity 0 removes smoke and writes
        // no smoke strength.
        var bf = SourceImport.Plan(ImportSource.BetterFogConfig, "[Fog]\nDensity = 0.5\n[Smoke]\nOpacity = 0", false);
        Assert.Equal(false, ValueOf(bf, CairnSettings.Visibility.Remove(VisibilityEffect.DistanceFog)));
        Assert.Equal(0.5f, ValueOf(bf, CairnSettings.VisibilityStrength.DistanceFog));
        Assert.Equal(true, ValueOf(bf, CairnSettings.Visibility.Remove(VisibilityEffect.Smoke)));
        Assert.Null(ValueOf(bf, CairnSettings.VisibilityStrength.Smoke));

        // Source names join with " + " in input order; the combined plan keeps NoFogBruh's removal
        // and records the clash as a Merged note.
        var both = SourceImport.Combine(new[] { bf, nf });
        Assert.Equal("BetterFogConfig + NoFogBruhConfig", both.Source);
        Assert.Equal(true, ValueOf(both, CairnSettings.Visibility.Remove(VisibilityEffect.DistanceFog)));
        Assert.Contains(both.Notes, n => n.Kind == ImportNoteKind.Merged && n.Text.Contains("wins over"));
    }

    [Fact]
    public void TimeWeatherHudPlanSkipsItsUiSection()
    {
        // [UI] is skipped, "False" parses regardless of case, and MaxMarkers 2.5 rounds to the
        // integer 3.
        var plan = SourceImport.Plan(ImportSource.TimeWeatherHudConfig, "[UI]\nFont = x\n[Display]\nUse24Hour = False\n[Markers]\nMaxMarkers = 2.5", false);
        Assert.Equal(false, ValueOf(plan, CairnSettings.Hud.Use24Hour));
        Assert.Equal(3, ValueOf(plan, CairnSettings.Hud.MaxMarkers));
        Assert.Equal(ImportNoteKind.Skipped, plan.Notes[0].Kind);
        // An undefined source value throws rather than giving a file name.
        Assert.Throws<ArgumentException>(() => SourceImport.FileName((ImportSource)99));
    }
}
