using System;
using BepInEx;
using BepInEx.Bootstrap;
using ZalraRia.Cairn.Config;
using ZalraRia.Cairn.Conversion;
using ZalraRia.Cairn.Integration;
using ZalraRia.Cyribex.Crucible;
using ZalraRia.Cyribex.Crucible.UI;
using HarmonyLib;
using Jotunn;
using UnityEngine;
using MPolicy = ZalraRia.Cyribex.Crucible.MultiplayerPolicy;

namespace ZalraRia.Cairn.Runtime
{
    /// <summary>
    /// Registers Cairn with Crucible, binds its settings and starts its modules once
    /// plugin discovery is done.
    /// </summary>
    [BepInPlugin(Guid, Name, Version)]
    [BepInDependency("com.cyribex.crucible", "0.3.33")]
    [BepInDependency("com.cyribex.crucible.ui", "0.3.22")]
    [BepInDependency("com.jotunn.jotunn", "2.30.2")]
    [Jotunn.Utils.NetworkCompatibility(Jotunn.Utils.CompatibilityLevel.VersionCheckOnly, Jotunn.Utils.VersionStrictness.Minor)]
    public sealed class Plugin : BaseUnityPlugin
    {
        public const string Guid = "com.cyribex.cairn";
        public const string Name = "Cairn";
        public const string Version = "0.1.19";
        public const string Family = "Waystone";

        ProductRegistration registration;
        CyribexLog log;
        Harmony harmony;
        CairnImport import;
        bool started;

        /// <summary>
        /// Found through the chainloader, so static helpers reach the live instance's registration,
        /// or null.
        /// </summary>
        internal static ProductRegistration Source =>
            Chainloader.PluginInfos.TryGetValue(Guid, out var info) && info.Instance is Plugin plugin
                ? plugin.registration : null;

        public static bool Ready { get; private set; }
        public static bool AllowsUi { get; private set; }
        internal static CyribexLog Log { get; private set; }
        public static CairnConfig Settings { get; private set; }

        void Awake()
        {
            log = CyribexLog.For(Logger, Name);
            Log = log;
            try
            {
                // Crucible must be ready; the throw sends Awake into the rejection path, which
                // shuts down.
                if (!Cyribex.Crucible.Plugin.IsReady) throw new InvalidOperationException("Required Crucible is not ready");

                registration = Cyribex.Crucible.Plugin.Services.Register(new ProductMetadata(
                    Guid, Name, new System.Version(Version), new System.Version(0, 1), new System.Version(0, 1),
                    MPolicy.ServerAndClientMatch, Family));
                // Read once at start; every UI module below depends on it.
                AllowsUi = CyribexHeadless.AllowsUi;
                CairnText.Initialize(Info.Metadata, Logger);
                Settings = CairnConfig.Bind(Config, log);
                import = new CairnImport(Config, Settings, log);
                CairnContracts.Register(registration);
                // Ready is set only after everything above has succeeded.
                Ready = true;
                log.Info(AllowsUi
                    ? "Cairn registered; modules start after plugin discovery."
                    : "Cairn registered on a headless process; authoritative world clock, no UI or render work.");
            }
            catch (Exception ex)
            {
                log.Error("Cairn initialization rejected: " + ex.GetType().Name + ": " + ex.Message);
                Shutdown();
            }
        }

        void Start()
        {
            // Does nothing if Awake failed, so no module starts without registration.
            if (!Ready || registration == null || log == null) return;
            try
            {
                // The step-aside decision must exist before the patches that ask SteppedAside.
                CairnModules.Decide(log);
                CairnExploration.Register(log);
                harmony = new Harmony(Guid);
                // The world clock is patched on headless hosts too; everything else needs UI.
                harmony.PatchAll(typeof(CairnWorldClock));
                if (AllowsUi && !CairnModules.StepAside.SteppedAside(ZalraRia.Cairn.Integration.CairnModule.Radius))
                    harmony.PatchAll(typeof(CairnRadius.Patches));
                if (AllowsUi && !CairnModules.StepAside.SteppedAside(ZalraRia.Cairn.Integration.CairnModule.Visibility))
                    CairnVisibility.Install(harmony);
                if (AllowsUi)
                    harmony.PatchAll(typeof(CairnTidyPins.Patches));
                if (AllowsUi)
                    harmony.PatchAll(typeof(CairnStatusRoom.Patches));
                if (AllowsUi)
                    harmony.PatchAll(typeof(CairnExploration.Patches));
                if (AllowsUi)
                    CairnMenu.Register();
                if (AllowsUi)
                    harmony.PatchAll(typeof(CairnSettingsWindow.Patches));
                // Set only when every install above has succeeded; a throw shuts everything down.
                started = true;
            }
            catch (Exception ex)
            {
                log.Error("Cairn modules rejected: " + ex.GetType().Name + ": " + ex.Message);
                Shutdown();
            }
        }

        void Update()
        {
            if (!Ready) return;
            CairnText.Tick();       //   runs even before the modules have started
            if (!started || log == null) return;
            CairnModules.Tick(log);
            if (AllowsUi) import?.Tick();
            if (AllowsUi) CairnVisibility.Tick(Time.unscaledTime);
            if (AllowsUi) CairnTempest.Tick(log);
            if (AllowsUi) CairnSleep.Tick();
            if (AllowsUi) CairnHud.Tick();
            if (AllowsUi) CairnSquares.Tick();
            if (AllowsUi) CairnTempest.Present(log);
            if (AllowsUi) CairnSettingsWindow.Tick();
            if (AllowsUi) CairnExploration.Tick(Time.time, Time.deltaTime);
        }

        void OnDestroy() => Shutdown();

        void Shutdown()
        {
            // Flags are cleared first, so Update stops calling modules during teardown.
            Ready = false;
            started = false;
            // Visibility is uninstalled before unpatching; each step catches its own errors so the
            // rest still run.
            try { CairnVisibility.Uninstall(); } catch (Exception ex) { log?.Warning("Cairn visibility restore: " + ex.GetType().Name); }
            try { harmony?.UnpatchSelf(); } catch (Exception ex) { log?.Warning("Cairn unpatch: " + ex.GetType().Name); }
            harmony = null;
            import?.Dispose();
            import = null;
            // Each reset runs even if an earlier one throws. Text shuts down last, so earlier
            // resets can still use text.
            foreach (var stop in new System.Action[] {
                CairnMenu.Reset, CairnSettingsWindow.Reset, CairnStatusRoom.Reset, CairnHud.Reset, CairnSquares.Reset,
                CairnTidyPins.Reset, CairnExploration.Dispose,
                CairnRadius.Reset, CairnTempest.Reset, CairnSleep.Reset, CairnModules.Reset, CairnText.Shutdown })
                try { stop(); } catch (Exception ex) { log?.Warning("Cairn teardown: " + ex.GetType().Name); }
            // Settings and registration are released last, after every module that might read
            // them.
            Settings?.Shutdown();
            Settings = null;
            registration?.Dispose();
            registration = null;
        }
    }
}
