using System;
using System.Collections.Generic;
using System.IO;
using BepInEx.Bootstrap;
using BepInEx.Logging;
using Xunit;
using ZalraRia.Cairn.Runtime;

namespace Cairn.Tests.Runtime;

/// <summary>Tests that start Cairn share the game's static state, so they run one at a time.</summary>
[CollectionDefinition("Cairn", DisableParallelization = true)]
public sealed class CairnCollection { }

/// <summary>Cairn started as the host starts it: the world, the framework, then Cairn's plugin, one frame run.</summary>
public abstract class CairnRun : IDisposable
{
    protected readonly string ConfigPath = Path.Combine(Path.GetTempPath(), "cairn-tests", Guid.NewGuid().ToString("N"));
    protected readonly List<string> Log = new List<string>();
    protected Player Player = null!;
    protected Plugin Cairn = null!;

    protected CairnRun()
    {
        ManualLogSource.Written += Log.Add;
    }

    /// <summary>Starts Cairn; other plugins and the world can be arranged first through <paramref name="before"/>.</summary>
    protected void Start(Action? before = null)
    {
        Player = Host.EnterWorld(ConfigPath);
        Host.LoadFramework();
        before?.Invoke();
        Cairn = (Plugin)Chainloader.Load(typeof(Plugin));
        Host.Run();
    }

    public void Dispose()
    {
        Host.Quit();
        ManualLogSource.Written -= Log.Add;
        if (Directory.Exists(ConfigPath)) Directory.Delete(ConfigPath, true);
    }
}
