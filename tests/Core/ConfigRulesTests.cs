/*
 * Fixes which setting scopes each kind of session may change, when the gate holds a remote client,
 * and how setting definitions clamp values and reject bad declarations.
 */
using System;
using Xunit;
using ZalraRia.Cairn.Config;

namespace Cairn.Tests.Core;

public class ConfigRulesTests
{
    /// <summary>
    /// Builds the facts for a remote client; admin is false unless passed.
    /// </summary>
    static SessionFacts Remote(ServerKind server, bool admin = false) => new(SessionKind.RemoteClient, server, admin);

    /// <summary>
    /// Hosts change even cheats; on an unknown server a remote client keeps local settings, but
    /// server-authoritative ones wait as AuthorityPending even for an admin; a vanilla server
    /// blocks cheats yet leaves server-authoritative ones open; a Cairn server blocks cheats for
    /// non-admins and owns server-authoritative settings.
    /// </summary>
    [Theory]
    [InlineData(SessionKind.Host, ServerKind.Unknown, false, SettingScope.Cheat, BlockReason.None)]
    [InlineData(SessionKind.RemoteClient, ServerKind.Unknown, false, SettingScope.Local, BlockReason.None)]
    [InlineData(SessionKind.RemoteClient, ServerKind.Unknown, true, SettingScope.ServerAuthoritative, BlockReason.AuthorityPending)]
    [InlineData(SessionKind.RemoteClient, ServerKind.Vanilla, false, SettingScope.Cheat, BlockReason.VanillaServer)]
    [InlineData(SessionKind.RemoteClient, ServerKind.Vanilla, false, SettingScope.ServerAuthoritative, BlockReason.None)]
    [InlineData(SessionKind.RemoteClient, ServerKind.CrucibleWithoutCairn, false, SettingScope.Cheat, BlockReason.ProductDisabled)]
    [InlineData(SessionKind.RemoteClient, ServerKind.Cairn, false, SettingScope.Cheat, BlockReason.NotAdmin)]
    [InlineData(SessionKind.RemoteClient, ServerKind.Cairn, false, SettingScope.ServerAuthoritative, BlockReason.SetByServer)]
    [InlineData(SessionKind.RemoteClient, ServerKind.Cairn, true, SettingScope.Cheat, BlockReason.None)]
    public void SettingAccessDecidesPerSessionAndServer(SessionKind kind, ServerKind server, bool admin, SettingScope scope, BlockReason expected)
    {
        Assert.Equal(expected, SettingAccess.Decide(scope, new SessionFacts(kind, server, admin)));
    }

    [Fact]
    public void GatePolicyHoldsOnlyRemoteClientsOfServersWithoutCairn()
    {
        // A dedicated server is never held, even with a vanilla server kind.
        Assert.False(GatePolicy.Holds(new SessionFacts(SessionKind.DedicatedServer, ServerKind.Vanilla, false)));
        Assert.False(GatePolicy.Holds(Remote(ServerKind.Cairn)));
        // HeldReason gives None for a Cairn server and otherwise names the server's state:
        // vanilla, Crucible without Cairn, or unknown.
        Assert.Equal(BlockReason.None, GatePolicy.HeldReason(Remote(ServerKind.Cairn)));
        Assert.Equal(BlockReason.VanillaServer, GatePolicy.HeldReason(Remote(ServerKind.Vanilla)));
        Assert.Equal(BlockReason.ProductDisabled, GatePolicy.HeldReason(Remote(ServerKind.CrucibleWithoutCairn)));
        Assert.Equal(BlockReason.AuthorityPending, GatePolicy.HeldReason(Remote(ServerKind.Unknown)));
        // The held radii equal the settings' defaults, so a held client explores with the default
        // radii.
        Assert.Equal(GatePolicy.HeldLandRadius, CairnSettings.Radius.LandExploreRadius.Default);
        Assert.Equal(GatePolicy.HeldSeaRadius, CairnSettings.Radius.SeaExploreRadius.Default);
    }

    enum Mode { A, B }

    [Fact]
    public void SettingsNormalizeRangesAndChoices()
    {
        // Out-of-range values clamp to the nearer bound (7 becomes 5); NaN and a boxed value that
        // is not a number fall back to the default 1.
        var number = CairnSetting.Number("S", "N", 1f, 0f, 5f, SettingScope.Local, "d");
        Assert.Equal(5f, number.Normalize(7f));
        Assert.Equal(1f, number.Normalize(float.NaN));
        Assert.Equal(1f, number.NormalizeBoxed("text"));
        // Integers clamp the same way, and an undefined enum value falls back to the choice's
        // default.
        Assert.Equal(3, CairnSetting.Integer("S", "I", 2, 0, 3, SettingScope.Local, "d").Normalize(9));
        Assert.Equal(Mode.B, CairnSetting.Choice("S", "C", Mode.B, SettingScope.Local, "d").Normalize((Mode)9));
        // A definition throws when its default lies outside the range or when the minimum exceeds
        // the maximum.
        Assert.Throws<ArgumentException>(() => CairnSetting.Number("S", "N", 9f, 0f, 5f, SettingScope.Local, "d"));
        Assert.Throws<ArgumentException>(() => CairnSetting.Number("S", "N", 1f, 5f, 0f, SettingScope.Local, "d"));
    }

    [Fact]
    public void CheatsNeedASafeDefaultAndStayVisible()
    {
        // A cheat toggle must name a safe value, default to it and not be hidden; a non-cheat that
        // names a safe value also throws.
        Assert.Throws<ArgumentException>(() => CairnSetting.Toggle("S", "T", false, SettingScope.Cheat, "d"));
        Assert.Throws<ArgumentException>(() => CairnSetting.Toggle("S", "T", true, SettingScope.Cheat, "d", safe: false));
        Assert.Throws<ArgumentException>(() => CairnSetting.Toggle("S", "T", false, SettingScope.Cheat, "d", safe: false, hidden: true));
        Assert.Throws<ArgumentException>(() => CairnSetting.Toggle("S", "T", false, SettingScope.Local, "d", safe: false));
        Assert.Equal(false, CairnSetting.Toggle("S", "T", false, SettingScope.Cheat, "d", safe: false).SafeValue);
    }
}
