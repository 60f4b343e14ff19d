// Plays the host's part: sets the world up, loads the framework and then Cairn as BepInEx does,
// runs a few frames and prints what a player would see.
using System;
using System.IO;
using System.Linq;
using BepInEx.Bootstrap;
using BepInEx.Logging;

ManualLogSource.Written += line => Console.WriteLine(line);
string config = Path.Combine(Path.GetTempPath(), "cairn-example-" + Guid.NewGuid().ToString("N"), "config");
Host.EnterWorld(config);
Host.LoadFramework();
var cairn = Chainloader.Load(typeof(ZalraRia.Cairn.Runtime.Plugin));
Host.Run(3);

Console.WriteLine();
Console.WriteLine("Settings file: " + cairn.Config.ConfigFilePath);
foreach (string line in File.ReadLines(cairn.Config.ConfigFilePath).Where(l => l.StartsWith("[")))
    Console.WriteLine("  " + line);
Console.WriteLine("HUD:");
foreach (string text in Host.HudTexts())
    Console.WriteLine("  " + text);
Host.Quit();
