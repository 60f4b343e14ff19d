using System;
using System.Collections.Generic;
using System.Linq;
using ZalraRia.Cairn.Conversion;

namespace ZalraRia.Cairn.Integration
{
    /// <summary>
    /// An installed mod a Cairn module yields to.
    /// </summary>
    public sealed class ModuleSource
    {
        internal ModuleSource(string guid, string name)
        {
            Guid = guid;
            Name = name;
        }

        /// <summary>The mod's GUID, its identity.</summary>
        public string Guid { get; }

        /// <summary>The mod's display name, which may differ from the GUID.</summary>
        public string Name { get; }
    }

    /// <summary>
    /// The source switches the decision needs, other than their presence: a
    /// loaded mod counts only while its own switch is on.
    /// </summary>
    public sealed class SourceSwitches
    {
        /// <summary>Every switch on.</summary>
        public static SourceSwitches Unknown { get { return new SourceSwitches(); } }

        /// <summary>
        /// TimeWeatherHud's <c>[General].Enabled</c>; null when it is unread,
        /// which counts as on.
        /// </summary>
        public bool? TimeWeatherHudEnabled { get; set; }

        /// <summary>
        /// A null file leaves the switch null, which counts as on. Anything other than a
        /// case-insensitive "false" also counts as on, so "False" turns TimeWeatherHud off but "0"
        /// or "no" do not.
        /// </summary>
        public static SourceSwitches Read(string timeWeatherHudConfig)
        {
            var switches = new SourceSwitches();
            if (timeWeatherHudConfig != null)
            {
                var enabled = SourceConfig.Parse(timeWeatherHudConfig)
                    .FirstOrDefault(e => e.Section == "General" && e.Key == "Enabled");
                // The first General/Enabled entry wins if the file repeats it. A missing Enabled
                // entry is read as on.
                switches.TimeWeatherHudEnabled = enabled.Key == null
                    || !string.Equals(enabled.Value, "false", StringComparison.OrdinalIgnoreCase);
            }

            return switches;
        }
    }

    /// <summary>
    /// A feature a module yields because another mod does it first
    /// (<c>step_aside_*</c>).
    /// </summary>
    public readonly struct StepAsideNotice
    {
        /// <param name="module">The feature the module yields.</param>
        /// <param name="sourceNames">The installed mods that serve it first, in module order.</param>
        public StepAsideNotice(CairnModule module, string sourceNames)
        {
            Module = module;
            SourceNames = sourceNames;
        }

        /// <summary>The feature the module yields.</summary>
        public CairnModule Module { get; }

        /// <summary>The installed mods that serve it first, in module order.</summary>
        public string SourceNames { get; }

        /// <summary>The side-file key that holds its translated line.</summary>
        public string Key { get { return KeyOf(Module); } }

        /// <summary>
        /// Gives e.g. "step_aside_radius". The localization list adds this key for every module, so
        /// a new module always has a notice line to translate.
        /// </summary>
        public static string KeyOf(CairnModule module)
        {
            return "step_aside_" + module.ToString().ToLowerInvariant();
        }
    }

    /// <summary>What the decision chose: which modules yield, and the mods each of them yields to.</summary>
    public sealed class StepAsideDecision
    {
        private readonly Dictionary<CairnModule, List<ModuleSource>> aside;

        /// <summary>
        /// The dictionary is kept by reference. Decide builds a new one on every call.
        /// </summary>
        internal StepAsideDecision(Dictionary<CairnModule, List<ModuleSource>> aside)
        {
            this.aside = aside;
            // Notices follow the module enum order. Names within a notice are joined in the order
            // they were added, e.g. "NoFogBruh and BetterFog" when both are installed.
            Notices = aside
                .OrderBy(p => p.Key)
                .Select(p => new StepAsideNotice(
                    p.Key,
                    string.Join(" and ", p.Value.Select(s => s.Name))))
                .ToList();
        }

        /// <summary>True when any module steps aside.</summary>
        public bool Any { get { return aside.Count > 0; } }

        /// <summary>Whether Cairn yields the feature to another mod.</summary>
        public bool SteppedAside(CairnModule module) { return aside.ContainsKey(module); }

        /// <summary>
        /// The installed mods the module yields to, in <see cref="ModuleStepAside.Sources"/> order;
        /// empty when it has no source installed.
        /// </summary>
        public IReadOnlyList<ModuleSource> SourcesOf(CairnModule module)
        {
            List<ModuleSource> sources;
            // Returns an empty list, never null, for a module that does not step aside.
            return aside.TryGetValue(module, out sources) ? sources : Array.Empty<ModuleSource>();
        }

        public IReadOnlyList<StepAsideNotice> Notices { get; }
    }

    /// <summary>
    /// Decides which modules yield to installed mods. The decision is pure: the
    /// caller passes the installed GUIDs and the switches read from their files.
    /// </summary>
    public static class ModuleStepAside
    {
        public static readonly ModuleSource Pathfinder = new ModuleSource("dev.crystal.pathfinder", "Pathfinder");
        public static readonly ModuleSource NoFogBruh = new ModuleSource("vapok.mods.nofogbruh", "NoFogBruh");
        public static readonly ModuleSource BetterFog = new ModuleSource("JevMods.BetterFog", "BetterFog");
        public static readonly ModuleSource TimeWeatherHud =
            new ModuleSource("lazly.valheim.timeweatherhud", "TimeWeatherHud");

        /// <summary>Every source, in the order the notices name them.</summary>
        public static IReadOnlyList<ModuleSource> Sources { get; } = Array.AsReadOnly(
            new[] { Pathfinder, NoFogBruh, BetterFog, TimeWeatherHud });

        /// <summary>
        /// A null sequence throws, but null GUIDs inside it are skipped. Matching is ordinal and
        /// case-sensitive, so "jevmods.betterfog" does not match "JevMods.BetterFog". Repeated
        /// GUIDs count once.
        /// </summary>
        public static StepAsideDecision Decide(IEnumerable<string> installedGuids, SourceSwitches switches)
        {
            if (installedGuids == null)
            {
                throw new ArgumentNullException("installedGuids");
            }

            var installed = new HashSet<string>(installedGuids.Where(g => g != null), StringComparer.Ordinal);
            var aside = new Dictionary<CairnModule, List<ModuleSource>>();
            // Without switches, every loaded source counts as active.
            var s = switches ?? SourceSwitches.Unknown;

            // The call order sets each module's source order, which must match Sources because the
            // notices claim that order.
            Consider(Pathfinder, CairnModule.Radius, true);
            Consider(NoFogBruh, CairnModule.Visibility, true);
            Consider(BetterFog, CairnModule.Visibility, true);
            // Only an explicit false disables it; an unread (null) switch still makes Hud step
            // aside.
            Consider(TimeWeatherHud, CairnModule.Hud, s.TimeWeatherHudEnabled != false);
            return new StepAsideDecision(aside);

            void Consider(ModuleSource source, CairnModule module, bool acts)
            {
                // A module gets an entry only when a source acts, so Any and SteppedAside stay
                // false when nothing applies.
                if (!acts || !installed.Contains(source.Guid))
                {
                    return;
                }

                List<ModuleSource> sources;
                if (!aside.TryGetValue(module, out sources))
                {
                    aside[module] = sources = new List<ModuleSource>();
                }

                sources.Add(source);
            }
        }
    }
}
