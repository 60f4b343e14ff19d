/*
 * Runtime tests of the import conversions registered with the framework: one copies another
 * plugin's land radius, the other delivers queued per-character markers. Conversion looks up a
 * registration by id. Each test calls Prepare for a preview and then Apply, and checks that the
 * source is left untouched and that the conversion no longer reports itself Available.
 */
using System;
using System.IO;
using System.Linq;
using Xunit;
using ZalraRia.Cairn.Config;
using ZalraRia.Cairn.Conversion;
using ZalraRia.Cairn.Hud;
using ZalraRia.Cairn.Integration;
using ZalraRia.Cairn.Runtime;
using ZalraRia.Cyribex.Crucible;
using Plugin = ZalraRia.Cairn.Runtime.Plugin;

namespace Cairn.Tests.Runtime;

[Collection("Cairn")]
public class RuntimeImportTests : CairnRun
{
    static ConversionRegistration Conversion(string id) => CyribexConversion.Registered.Single(r => r.Id == id);

    [Fact]
    public void ImportsPathfindersRadiusOnceWithABackup()
    {
        string source = Path.Combine(ConfigPath, ModuleStepAside.Pathfinder.Guid + ".cfg");
        // The source config sets only the land radius, and the preview lists it under Cairn's
        // numbered section.
        Start(() => File.WriteAllText(source, "[Base]\nLandExploreRadius = 350\n"));
        var pathfinder = Conversion("cairn.pathfinderconfig");
        Assert.True(pathfinder.Available());
        object preview = pathfinder.Prepare();
        Assert.Contains("Set 1 - Exploration Radius.Land Explore Radius = 350", preview.ToString());
        // Apply throws when its last flag is false and also throws in a client session. It
        // succeeds only once a single-player session has begun.
        Assert.Throws<InvalidOperationException>(() => pathfinder.Apply(preview, null!, false));

        ZalraRia.Cyribex.Crucible.Plugin.Session.Begin(SessionRole.Client);
        Assert.Throws<InvalidOperationException>(() => pathfinder.Apply(preview, null!, true));
        ZalraRia.Cyribex.Crucible.Plugin.Session.Begin(SessionRole.SinglePlayer);

        // After applying, the setting reads 350, the config file carries the line, exactly one
        // backup matching the pattern exists, and the source file is unchanged.
        pathfinder.Apply(preview, null!, true);
        Assert.Equal(350f, Plugin.Settings.Get(CairnSettings.Radius.LandExploreRadius));
        Assert.Contains("Land Explore Radius = 350", File.ReadAllLines(Cairn.Config.ConfigFilePath));
        Assert.Single(Directory.GetFiles(ConfigPath, "com.cyribex.cairn.cfg.*.bak"));
        Assert.Equal("[Base]\nLandExploreRadius = 350\n", File.ReadAllText(source));
        Assert.False(pathfinder.Available());
    }

    [Fact]
    public void QueuedMarkersLandWithTheirWorldAndCharacter()
    {
        // Only the Midgard/Ragna line is written into character 42's data. The Other/Ragna line
        // stays in the pending setting for its own world.
        Start(() => File.WriteAllText(Path.Combine(ConfigPath, SourceImport.MarkersFileName), "Midgard/Ragna|type:Boss\nOther/Ragna|type:Bed\n"));
        var markers = Conversion("cairn.timeweatherhudmarkers");
        markers.Apply(markers.Prepare(), null!, true);
        Host.Run();
        Assert.Equal("cairn-markers 1\ntype:Boss", Player.m_customData[MarkerChoices.DataKey(42)]);
        Assert.Equal("Other/Ragna|type:Bed", Plugin.Settings.Get(CairnSettings.Import.PendingMarkers));
        Assert.False(markers.Available());
    }
}
