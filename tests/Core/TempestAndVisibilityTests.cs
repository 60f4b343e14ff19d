/*
 * Unit tests for the tempest HUD line, the reading of a provider's tempest detail tuple, the
 * once-per-revision notice, and the visibility policy that decides which fog, mist and smoke
 * effects may be removed. Every call is static except TempestNotice, whose state carries through
 * its Update calls in order.
 */
using System;
using Xunit;
using ZalraRia.Cairn.Config;
using ZalraRia.Cairn.Hud;
using ZalraRia.Cairn.Visibility;

namespace Cairn.Tests.Core;

public class TempestAndVisibilityTests
{
    [Fact]
    public void TempestLinesByPhaseReachAndToken()
    {
        // A warning 120 seconds off renders as "2:00" with the blizzard keys and a snowflake glyph
        // when the two int arguments match (4, 4).
        var warning = TempestWarning.Line(true, TempestKind.Blizzard, TempestPhase.Warning, 120f, 4, 4, false);
        Assert.Equal((TempestLineKind.Warning, "tempest_warning", "tempest_blizzard", "2:00", TempestGlyph.Snowflake),
            (warning.Kind, warning.TextKey, warning.EventKey, warning.Countdown, warning.Glyph));
        // With 4 and 8 the warning is suppressed, but a clearing line still shows when the last
        // flag is true, and nothing shows when the first flag is false.
        Assert.Equal(TempestLineKind.None, TempestWarning.Line(true, TempestKind.Blizzard, TempestPhase.Warning, 120f, 4, 8, false).Kind);
        Assert.Equal(TempestLineKind.Clearing, TempestWarning.Line(true, TempestKind.Blizzard, TempestPhase.Clearing, 0f, 4, 8, true).Kind);
        Assert.Equal(TempestLineKind.None, TempestWarning.Line(false, TempestKind.Blizzard, TempestPhase.Active, 0f, 4, 4, false).Kind);
        // With kind None, the trailing token chooses the text and glyph: "ash_storm" maps to a
        // star, while "hail" yields no line.
        var active = TempestWarning.Line(true, TempestKind.None, TempestPhase.Active, 0f, 4, 4, false, "ash_storm");
        Assert.Equal(("tempest_ash_storm", TempestGlyph.Star), (active.TextKey, active.Glyph));
        Assert.Equal(TempestLineKind.None, TempestWarning.Line(true, TempestKind.None, TempestPhase.Active, 0f, 4, 4, false, "hail").Kind);
        // 61.2 seconds is shown as 1:02, so partial seconds round up.
        Assert.Equal("1:02", TempestWarning.Countdown(61.2f));
        // The Boss category yields no status event. Otherwise a Tempest_ weather name maps to
        // thunderstorm, and a plain weather name falls back to the active line's key and glyph.
        Assert.Null(TempestWarning.StatusEvent(WeatherCategory.Boss, "Tempest_Storm", active));
        Assert.Equal(("tempest_thunderstorm", TempestGlyph.Bolt), TempestWarning.StatusEvent(WeatherCategory.Clear, "Tempest_Storm", TempestLine.None));
        Assert.Equal(("tempest_ash_storm", TempestGlyph.Star), TempestWarning.StatusEvent(WeatherCategory.Clear, "Clear", active));
    }

    [Fact]
    public void TempestDetailReadsOnlyValidRows()
    {
        // The tuple is kind, phase, seconds, a biome mask, a flag, a revision and a token. An
        // all-zero row is valid. A zero kind with 5 seconds, phase 4, or a token whose case
        // differs ("Blizzard") are all rejected.
        Assert.True(TempestDetail.TryRead(Tuple.Create(1, 1, 120f, 4, false, 7, "blizzard"), out var reading));
        Assert.True(reading.Running);
        Assert.True(TempestDetail.TryRead(Tuple.Create(0, 0, 0f, 0, false, 0, ""), out _));
        Assert.False(TempestDetail.TryRead(Tuple.Create(0, 0, 5f, 0, false, 0, ""), out _));
        Assert.False(TempestDetail.TryRead(Tuple.Create(1, 4, 1f, 4, false, 7, "blizzard"), out _));
        Assert.False(TempestDetail.TryRead(Tuple.Create(1, 1, 1f, 4, false, 7, "Blizzard"), out _));
        // A delegate that throws makes TryRead return false instead of passing the exception on.
        Assert.False(TempestDetail.TryRead(() => throw new InvalidOperationException(), out _));
    }

    [Fact]
    public void TempestNoticeAnnouncesEachRevisionOnce()
    {
        // An Active phase or a false flag never announces. The first Warning with the flag set
        // announces revision 1 exactly once, revision 2 announces again, and Reset forgets what
        // was announced.
        var notice = new TempestNotice();
        Assert.False(notice.Update(1, TempestPhase.Active, true));
        Assert.False(notice.Update(1, TempestPhase.Warning, false));
        Assert.True(notice.Update(1, TempestPhase.Warning, true));
        Assert.False(notice.Update(1, TempestPhase.Warning, true));
        Assert.True(notice.Update(2, TempestPhase.Warning, true));
        notice.Reset();
        Assert.True(notice.Update(2, TempestPhase.Warning, true));
    }

    [Fact]
    public void VisibilityPolicyRemovesOnlyWhatIsAllowedAndNotHeld()
    {
        // With every flag set, DistanceFog is removable but MistlandsMist is not. Smoke is held
        // back when the later two flags are false.
        Assert.True(VisibilityPolicy.Removes(VisibilityEffect.DistanceFog, true, true, true));
        Assert.False(VisibilityPolicy.Removes(VisibilityEffect.MistlandsMist, true, true, true));
        Assert.False(VisibilityPolicy.Removes(VisibilityEffect.Smoke, true, false, false));
        // A remote client of a vanilla server reports VanillaServer for CaveMist. Smoke with its
        // second flag false reports SetByServer, and with both flags false there is no reason to
        // give.
        var vanilla = new SessionFacts(SessionKind.RemoteClient, ServerKind.Vanilla, false);
        Assert.Equal(BlockReason.VanillaServer, VisibilityPolicy.Reason(VisibilityEffect.CaveMist, true, true, vanilla));
        Assert.Equal(BlockReason.SetByServer, VisibilityPolicy.Reason(VisibilityEffect.Smoke, true, false, vanilla));
        Assert.Equal(BlockReason.None, VisibilityPolicy.Reason(VisibilityEffect.Smoke, false, false, vanilla));
        // SceneAction deactivates the target, restores it, or does nothing, depending on the three
        // flags.
        Assert.Equal(TargetAction.Deactivate, VisibilityPolicy.SceneAction(true, true, false));
        Assert.Equal(TargetAction.Restore, VisibilityPolicy.SceneAction(false, false, true));
        Assert.Equal(TargetAction.None, VisibilityPolicy.SceneAction(false, false, false));
        // Removed smoke has alpha 0. Otherwise 0.8 is scaled by 0.5 to 0.4.
        Assert.Equal(0f, VisibilityPolicy.SmokeAlpha(0.8f, true));
        Assert.Equal(0.4f, VisibilityPolicy.SmokeAlpha(0.8f, false, 0.5f), 4);
        // Strength is 1 with all flags set and the given 0.3 when the last flag is false. An input
        // of -2 with the second flag off gives 0.
        Assert.Equal(1f, VisibilityPolicy.Strength(0.3f, true, true, true));
        Assert.Equal(0.3f, VisibilityPolicy.Strength(0.3f, true, true, false));
        Assert.Equal(0f, VisibilityPolicy.Strength(-2f, true, false, false));
        Assert.Equal(VisibilityEffect.Smoke, VisibilityEffects.Of(VisibilityEffect.Smoke).Effect);
    }
}
