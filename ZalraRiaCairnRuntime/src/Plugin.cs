/*
 * BepInEx entry point that registers Cairn with Crucible in Awake, installs modules and Harmony
 * patches in Start, runs per-frame ticks in Update and tears everything down in Shutdown. Ready
 * becomes true only after every Awake step succeeds, and started only after Start finishes; Update
 * checks both. On a headless process only the world clock patch, the step-aside decision,
 * exploration registration, text ticks and session ticks run; the remaining modules are patched
 * and ticked only when AllowsUi. Any exception in Awake or Start leads to Shutdown, which clears
 * both flags and resets modules.
 */
using System;
using BepInEx;
using ZalraRia.Cairn.Config;
using ZalraRia.Cairn.Conversion;
using ZalraRia.Cairn.Hud;
using ZalraRia.Cairn.Integration;
using ZalraRia.Cairn.Visibility;
using ZalraRia.Cyribex.Crucible;
using HarmonyLib;
using Jotunn.Utils;
using UnityEngine;

namespace ZalraRia.Cairn.Runtime
{
    [BepInPlugin(Guid, Name, Version)]
    [BepInDependency("com.cyribex.crucible", "0.3.40")]
    [BepInDependency("com.cyribex.crucible.ui", "0.3.26")]
    [BepInDependency("com.jotunn.jotunn", "2.30.2")]
    [NetworkCompatibility(CompatibilityLevel.VersionCheckOnly, VersionStrictness.Minor)]
    public sealed class Plugin : BaseUnityPlugin
    {
        /// <summary>
        /// Also the Harmony id, the step-aside key and the key Source looks up in the chainloader.
        /// </summary>
        public const string Guid = "com.cyribex.cairn";
        public const string Name = "Cairn";
        public const string Version = "0.1.25";
        public const string Family = "Waystone";

        ProductRegistration registration;
        CyribexLog log;
        Harmony harmony;
        CairnImport import;
        bool started;

        /// <summary>
        /// Finds this plugin's own loaded instance through the chainloader; null if Cairn is not
        /// loaded or its registration has been cleared.
        /// </summary>
        internal static ProductRegistration Source
        {
            get
            {
                PluginInfo info;
                if (!BepInEx.Bootstrap.Chainloader.PluginInfos.TryGetValue(Guid, out info))
                {
                    return null;
                }
                return (info.Instance as Plugin)?.registration;
            }
        }

        public static bool Ready { get; private set; }

        // True on a client, never on a headless server.
        public static bool AllowsUi { get; private set; }

        internal static CyribexLog Log { get; private set; }
        public static CairnConfig Settings { get; private set; }

        void Awake()
        {
            // The log is created before the try so the catch can report a failure.
            log = CyribexLog.For(Logger, Name);
            Log = log;

            try
            {
                // Registration requires a ready Crucible; throwing here sends Awake to the catch
                // and Shutdown.
                if (!global::ZalraRia.Cyribex.Crucible.Plugin.IsReady)
                {
                    throw new InvalidOperationException("Required Crucible is not ready");
                }

                registration = global::ZalraRia.Cyribex.Crucible.Plugin.Services.Register(new ProductMetadata(
                    Guid,
                    Name,
                    new Version(Version),
                    new Version(0, 1),
                    new Version(0, 1),
                    MultiplayerPolicy.Required,
                    Family));

                AllowsUi = CyribexHeadless.AllowsUi;
                CairnText.Initialize(Info.Metadata, Logger);
                Settings = CairnConfig.Bind(Config, log);
                import = new CairnImport(Config, Settings, log);
                CairnContracts.Register(registration);
                // Set only after registration, text, settings, import and contracts succeed, so a
                // partial setup leaves Ready false.
                Ready = true;

                log.Info(AllowsUi
                    ? "Cairn registered; modules start after plugin discovery."
                    : "Cairn registered on a headless process; authoritative world clock, no UI or render work.");
            }
            catch (Exception exception)
            {
                log.Error("Cairn initialization rejected: " + exception.GetType().Name + ": " + exception.Message);
                Shutdown();
            }
        }

        void Start()
        {
            // Start does nothing when Awake failed or already shut down.
            if (!Ready || registration == null || log == null)
            {
                return;
            }

            try
            {
                // Decide has to run before the patches below, because StepAside is read to choose
                // whether the radius and visibility patches go in.
                CairnModules.Decide(log);
                CairnExploration.Register(log);
                harmony = new Harmony(Guid);
                // The world clock patch goes in on every process, headless or not.
                harmony.PatchAll(typeof(CairnWorldClock));
                // Client presentation only, and only where Cairn owns it:
                // a server has no screen value to write, and another mod that
                // claimed visibility or radius keeps what it claimed.
                if (AllowsUi && !CairnModules.StepAside.SteppedAside(CairnModule.Radius))
                {
                    harmony.PatchAll(typeof(CairnRadius.Patches));
                }
                if (AllowsUi && !CairnModules.StepAside.SteppedAside(CairnModule.Visibility))
                {
                    CairnVisibility.Install(harmony);
                }
                if (AllowsUi)
                {
                    // Tidy pins are patched on every UI client; Apply checks the setting each
                    // frame and reverts when it is off.
                    harmony.PatchAll(typeof(CairnTidyPins.Patches));
                }
                if (AllowsUi)
                {
                    harmony.PatchAll(typeof(CairnStatusRoom.Patches));
                }
                if (AllowsUi)
                {
                    harmony.PatchAll(typeof(CairnExploration.Patches));
                }
                if (AllowsUi)
                {
                    CairnMenu.Register();
                }
                if (AllowsUi)
                {
                    harmony.PatchAll(typeof(CairnSettingsWindow.Patches));
                }
                // Set only after every module is installed, so Update runs module ticks only after
                // a full start.
                started = true;
            }
            catch (Exception exception)
            {
                log.Error("Cairn modules rejected: " + exception.GetType().Name + ": " + exception.Message);
                Shutdown();
            }
        }

        void Update()
        {
            if (!Ready)
            {
                return;
            }
            // Translation updates run as soon as Awake succeeds, even before Start completes.
            CairnText.Tick();
            if (!started || log == null)
            {
                return;
            }

            // The session tick runs on headless processes too; everything after it needs UI.
            CairnModules.Tick(log);
            if (AllowsUi)
            {
                import?.Tick();
            }
            if (AllowsUi)
            {
                CairnVisibility.Tick(UnityEngine.Time.unscaledTime);
            }
            if (AllowsUi)
            {
                CairnTempest.Tick(log);
            }
            if (AllowsUi)
            {
                CairnSleep.Tick();
            }
            if (AllowsUi)
            {
                CairnHud.Tick();
            }
            if (AllowsUi)
            {
                CairnSquares.Tick();
            }
            if (AllowsUi)
            {
                // Tempest presents after its own tick and the HUD and squares ticks in the same
                // frame.
                CairnTempest.Present(log);
            }
            if (AllowsUi)
            {
                CairnSettingsWindow.Tick();
            }
            if (AllowsUi)
            {
                CairnExploration.Tick(UnityEngine.Time.time, UnityEngine.Time.deltaTime);
            }
        }

        void OnDestroy()
        {
            Shutdown();
        }

        void Shutdown()
        {
            // Clearing both flags first makes later Update and Start calls return early.
            Ready = false;
            started = false;
            try
            {
                // Visibility is uninstalled in its own try before Harmony unpatches, so a failure
                // in one still lets the other run.
                CairnVisibility.Uninstall();
            }
            catch (Exception exception)
            {
                log?.Warning("Cairn visibility restore: " + exception.GetType().Name);
            }
            try
            {
                harmony?.UnpatchSelf();
            }
            catch (Exception exception)
            {
                log?.Warning("Cairn unpatch: " + exception.GetType().Name);
            }
            harmony = null;
            import?.Dispose();
            import = null;
            // Each teardown step runs in its own try so one failure does not stop the rest; module
            // state resets first and the text catalog shuts down last.
            foreach (var step in new Action[]
            {
                CairnMenu.Reset, CairnSettingsWindow.Reset, CairnStatusRoom.Reset, CairnHud.Reset,
                CairnSquares.Reset, CairnTidyPins.Reset, CairnExploration.Dispose, CairnRadius.Reset, CairnTempest.Reset, CairnSleep.Reset, CairnModules.Reset, CairnText.Shutdown,
            })
            {
                try
                {
                    step();
                }
                catch (Exception exception)
                {
                    log?.Warning("Cairn teardown: " + exception.GetType().Name);
                }
            }
            // Settings and registration are released last, after every module has been reset.
            Settings?.Shutdown();
            Settings = null;
            registration?.Dispose();
            registration = null;
        }
    }
}
