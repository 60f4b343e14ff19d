/*
 * Hides or fades the game's fog, mist, smoke and snow glint. A once-a-second Tick reads the
 * settings into the Removing flags and three strengths. The Harmony patches on the environment
 * manager, the mist and fog emitters and the smoke consult those values as the game runs, and
 * Track records particle systems so ApplyMist can scale their alpha. Tick also resolves named
 * scene objects every three seconds, then deactivates or restores them and the mist emitters.
 * Install must run first to build the target list and apply the patches; Uninstall puts back what
 * was taken, returns tracked systems to their original colours, then forgets them.
 */
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using ZalraRia.Cairn.Config;
using ZalraRia.Cairn.Visibility;
using HarmonyLib;
using UnityEngine;

namespace ZalraRia.Cairn.Runtime
{
    // Cairn's runtime face: the world's visibility effects, hidden or faded as configured.
    // Every removal here is reversible.
    public static class CairnVisibility
    {
        // What we took, by identity, so restoring returns only what was ours.
        private sealed class SceneTarget
        {
            public VisibilityTarget Target;
            public GameObject Object;
            /// <summary>
            /// Set when this class deactivates Object and cleared when it restores or loses it;
            /// Uninstall reactivates only entries with it set.
            /// </summary>
            public bool Owned;
        }

        // A graded system's distinct material, its original colour, and the alpha it last carried.
        private sealed class FadedSystem
        {
            /// <summary>
            /// Stays null when the renderer had no shared material with _Color; Apply then falls
            /// back to the start colour.
            /// </summary>
            public Material Material;
            public Color MaterialColor;
            /// <summary>
            /// Kept unscaled so each fade multiplies from the original rather than compounding:
            /// alpha 0.8 at strength 0.5 gives 0.4, and strength 1 gives 0.8 again.
            /// </summary>
            public ParticleSystem.MinMaxGradient StartColor;
            /// <summary>
            /// Starts at 1, the unfaded state; ApplyMist compares it with mistStrength to skip
            /// systems already at the current value.
            /// </summary>
            public float Applied = 1f;
        }

        /// <summary>
        /// Applied by PatchAll(typeof(Patches)) in Install.
        /// </summary>
        [HarmonyPatch]
        internal static class Patches
        {
            // Environments are re-set on every weather change; the game's own density is recorded
            // before it is cleared or scaled.
            [HarmonyPatch(typeof(EnvMan), nameof(EnvMan.SetEnv))]
            [HarmonyPostfix]
            private static void SetEnv()
            {
                CairnRadius.GameFogDensity = RenderSettings.fogDensity;
                if (Removes(VisibilityEffect.DistanceFog))
                {
                    // Removal takes precedence over strength: with DistanceFog removed the density
                    // is 0 whatever fogStrength is.
                    RenderSettings.fogDensity = 0f;
                }
                else if (installed && fogStrength != 1f)
                {
                    // For example a density of 0.01 at strength 0.5 becomes 0.005.
                    RenderSettings.fogDensity *= fogStrength;
                }

                if (installed)
                {
                    // TrackWeather returns at once for an array it already scanned, so calling it
                    // on every SetEnv costs little.
                    TrackWeather();
                }
            }

            // The weather shader's snow glint.
            [HarmonyPatch(typeof(EnvMan), nameof(EnvMan.Update))]
            [HarmonyPostfix]
            private static void EnvUpdate()
            {
                if (Removes(VisibilityEffect.SnowGlint))
                {
                    // As a postfix this runs after the game's Update, so the zero overrides
                    // whatever that update wrote this frame.
                    Shader.SetGlobalFloat(SnowGlintId, 0f);
                }
            }

            // Particle sets the game switches on lose their mist emitter and distant fog as they arrive.
            [HarmonyPatch(typeof(EnvMan), nameof(EnvMan.SetParticleArrayEnabled))]
            [HarmonyPostfix]
            private static void ParticleArray(GameObject[] psystems)
            {
                if (psystems == null)
                {
                    return;
                }

                var mist = Removes(VisibilityEffect.MistEmitters);
                var fog = Removes(VisibilityEffect.DistanceFog);
                if (!mist && !fog)
                {
                    return;
                }

                foreach (var system in psystems)
                {
                    if (system == null)
                    {
                        continue;
                    }

                    if (mist)
                    {
                        // Only the first emitter under each system is handled here; ApplyEmitters
                        // sweeps every emitter under the environment manager.
                        var emitter = system.GetComponentInChildren<MistEmitter>();
                        if (emitter != null && emitter.enabled)
                        {
                            emitter.enabled = false;
                            // Recorded so ApplyEmitters and Uninstall re-enable only emitters this
                            // class turned off; emitters already disabled are skipped above.
                            DisabledEmitters.Add(emitter);
                        }
                    }

                    if (fog)
                    {
                        var distant = system.GetComponentInChildren<DistantFogEmitter>();
                        if (distant != null)
                        {
                            // Not recorded; DistantFogUpdate keeps emission off on each update
                            // while the effect is removed.
                            distant.SetEmit(false);
                        }
                    }
                }
            }

            // While removed, the mist's own update is skipped and its remaining particles are cleared.
            [HarmonyPatch(typeof(ParticleMist), nameof(ParticleMist.Update))]
            [HarmonyPrefix]
            private static bool ParticleMistUpdate(ParticleMist __instance)
            {
                // Returning true lets the game's Update run; returning false skips it.
                if (!Removes(VisibilityEffect.ParticleMist))
                {
                    // Track the system so the mist strength can fade it.
                    if (installed)
                    {
                        Track(__instance.m_ps);
                    }

                    return true;
                }

                if (__instance.m_ps != null && __instance.m_ps.particleCount > 0)
                {
                    // Drops particles already alive so the mist vanishes at once; the count check
                    // avoids the call when none remain.
                    __instance.m_ps.Clear();
                }

                return false;
            }

            // While removed, distant fog stops emitting and its update is skipped; otherwise its
            // systems are tracked for fading.
            [HarmonyPatch(typeof(DistantFogEmitter), nameof(DistantFogEmitter.Update))]
            [HarmonyPrefix]
            private static bool DistantFogUpdate(DistantFogEmitter __instance)
            {
                if (!Removes(VisibilityEffect.DistanceFog))
                {
                    if (installed && __instance.m_psystems != null)
                    {
                        foreach (var system in __instance.m_psystems)
                        {
                            Track(system);
                        }
                    }

                    return true;
                }

                // Repeated on every skipped update while the effect stays removed.
                __instance.SetEmit(false);
                return false;
            }

            [HarmonyPatch(typeof(Smoke), nameof(Smoke.GetAlpha))]
            [HarmonyPostfix]
            private static void SmokeAlpha(ref float __result)
            {
                // Removal and strength are combined by VisibilityPolicy; while uninstalled the
                // strength passed is 1.
                __result = VisibilityPolicy.SmokeAlpha(
                    __result,
                    Removes(VisibilityEffect.Smoke),
                    installed ? smokeStrength : 1f);
            }
        }

        /// <summary>
        /// Built by Install from environment-child and location-child targets; each entry keeps its
        /// Object across ticks until the object is lost.
        /// </summary>
        private static readonly List<SceneTarget> Scene = new List<SceneTarget>();
        private static readonly HashSet<MistEmitter> DisabledEmitters = new HashSet<MistEmitter>();
        /// <summary>
        /// Indexed by (int)VisibilityEffect; Tick rewrites every flag once a second, and Uninstall
        /// clears them all.
        /// </summary>
        private static readonly bool[] Removing = new bool[VisibilityEffects.All.Count];
        /// <summary>
        /// Keyed by particle system; ApplyMist prunes entries whose system has been destroyed.
        /// </summary>
        private static readonly Dictionary<ParticleSystem, FadedSystem> Faded =
            new Dictionary<ParticleSystem, FadedSystem>();

        /// <summary>
        /// The last array TrackWeather scanned, compared by reference.
        /// </summary>
        private static GameObject[] weatherSystems;
        private static Transform environmentRoot;
        private static float nextResolve;
        private static float nextApply;
        private static bool installed;
        /// <summary>
        /// Whether the previous ApplyEmitters call saw MistEmitters removed, so the sweep runs only
        /// when removal turns on.
        /// </summary>
        private static bool emittersRemoved;
        private static float fogStrength = 1f;
        private static float mistStrength = 1f;
        private static float smokeStrength = 1f;

        // Named searches run every three seconds, everything else once a second.
        private const float ResolveSeconds = 3f;
        private const float ApplySeconds = 1f;
        private const string ColorProperty = "_Color";
        private static readonly int SnowGlintId = Shader.PropertyToID("_SnowGlintStrength");

        public static void Install(Harmony harmony)
        {
            // Cleared first so installing again does not duplicate entries.
            Scene.Clear();
            foreach (var target in VisibilityTargets.All)
            {
                if (target.Kind == TargetKind.EnvironmentChild || target.Kind == TargetKind.LocationChild)
                {
                    Scene.Add(new SceneTarget { Target = target });
                }
            }

            harmony.PatchAll(typeof(Patches));
            CairnPostProcessing.Install(harmony);
            // Until this is set, Removes returns false and the patches leave the game's values
            // alone.
            installed = true;
        }

        // Puts back everything taken and forgets everything registered.
        public static void Uninstall()
        {
            if (!installed)
            {
                return;
            }

            // Cleared first, so any patch running from here on sees nothing removed and strength
            // 1.
            installed = false;
            foreach (var entry in Scene)
            {
                if (entry.Owned && entry.Object != null)
                {
                    // Only objects this class hid are reactivated; objects the game hid stay
                    // hidden.
                    entry.Object.SetActive(true);
                }
            }

            foreach (var emitter in DisabledEmitters)
            {
                if (emitter != null)
                {
                    emitter.enabled = true;
                }
            }

            DisabledEmitters.Clear();
            emittersRemoved = false;
            Scene.Clear();
            environmentRoot = null;
            Array.Clear(Removing, 0, Removing.Length);
            // Strengths go back to 1 before ApplyMist, which returns every tracked system to its
            // original colours; only then is Faded cleared.
            fogStrength = mistStrength = smokeStrength = 1f;
            ApplyMist();
            Faded.Clear();
            // Forgetting the array lets TrackWeather scan again after a later Install.
            weatherSystems = null;
        }

        public static bool Removes(VisibilityEffect effect)
        {
            return installed && Removing[(int)effect];
        }

        // Reads the config once a second; an uninstalled instance returns after one comparison.
        // The scene, the emitters and the mist fade are driven from here too.
        public static void Tick(float now)
        {
            if (!installed || now < nextApply)
            {
                return;
            }

            // A tick at 10.2 schedules the next at 11.2; calls in between return at the check
            // above.
            nextApply = now + ApplySeconds;
            var s = Plugin.Settings;
            var held = GatePolicy.Holds(CairnModules.Facts());
            foreach (var info in VisibilityEffects.All)
            {
                // Every flag is false when settings are missing or the plugin is not ready, so
                // nothing is removed.
                Removing[(int)info.Effect] = s != null && Plugin.Ready && s.Removes(info.Effect, held);
            }

            // The same condition forces all three strengths to 1.
            var reading = s != null && Plugin.Ready;
            fogStrength = reading
                ? s.Strength(CairnSettings.VisibilityStrength.DistanceFog, held,
                    VisibilityEffect.DistanceFog)
                : 1f;
            // One strength serves both MistlandsMist and ParticleMist, as both are passed to
            // Strength.
            mistStrength = reading
                ? s.Strength(CairnSettings.VisibilityStrength.Mist, held,
                    VisibilityEffect.MistlandsMist, VisibilityEffect.ParticleMist)
                : 1f;
            smokeStrength = reading
                ? s.Strength(CairnSettings.VisibilityStrength.Smoke, held, VisibilityEffect.Smoke)
                : 1f;

            // Named searches on the slower cadence.
            if (now >= nextResolve)
            {
                nextResolve = now + ResolveSeconds;
                Resolve();
            }

            // Flags and strengths are updated first, so the scene, emitters and mist fade all use
            // this tick's values.
            ApplyScene();
            ApplyEmitters();
            ApplyMist();
        }

        // The current strengths; 1 while uninstalled.
        public static float FogStrength { get { return installed ? fogStrength : 1f; } }
        public static float MistStrength { get { return installed ? mistStrength : 1f; } }
        public static float SmokeStrength { get { return installed ? smokeStrength : 1f; } }

        // The number of particle systems currently tracked for fading.
        public static int GradedSystems { get { return Faded.Count; } }

        // Remembers a system's original colours once and fades it to the current mist strength.
        private static void Track(ParticleSystem system)
        {
            // Each system is recorded once, so its colours are captured before any fade and never
            // overwritten by faded values.
            if (system == null || Faded.ContainsKey(system))
            {
                return;
            }

            var faded = new FadedSystem { StartColor = system.main.startColor };
            var rendering = system.GetComponent<ParticleSystemRenderer>();
            if (rendering != null && rendering.sharedMaterial != null &&
                rendering.sharedMaterial.HasProperty(ColorProperty))
            {
                // An instanced material, so fading one system does not tint others sharing it.
                faded.Material = rendering.material;
                faded.MaterialColor = faded.Material.GetColor(ColorProperty);
            }

            Faded.Add(system, faded);
            // A newly tracked system is faded at once; at strength 1 nothing changes and Applied
            // stays 1.
            if (mistStrength != 1f)
            {
                Apply(system, faded, mistStrength);
            }
        }

        // Brings every tracked system to the current mist strength and forgets destroyed ones.
        private static void ApplyMist()
        {
            // Destroyed systems are collected and removed after the loop, because the dictionary
            // cannot change while it is enumerated.
            List<ParticleSystem> dead = null;
            foreach (var pair in Faded)
            {
                // Unity's equality treats a destroyed object as null, which is how lost systems
                // are detected.
                if (pair.Key == null)
                {
                    (dead ?? (dead = new List<ParticleSystem>())).Add(pair.Key);
                    continue;
                }

                if (pair.Value.Applied != mistStrength)
                {
                    Apply(pair.Key, pair.Value, mistStrength);
                }
            }

            if (dead != null)
            {
                foreach (var system in dead)
                {
                    Faded.Remove(system);
                }
            }
        }

        // A system with its own material is faded through the material's colour; otherwise the
        // start colour's single colour or two bounds are scaled, and other modes are left alone.
        private static void Apply(ParticleSystem system, FadedSystem faded, float factor)
        {
            // Recorded even when the gradient mode is left alone, so ApplyMist does not retry such
            // a system.
            faded.Applied = factor;
            if (faded.Material != null)
            {
                // Scaled from the stored original: alpha 0.6 at factor 0.25 gives 0.15.
                faded.Material.SetColor(ColorProperty, Scaled(faded.MaterialColor, factor));
                return;
            }

            // MinMaxGradient is a struct, so this copy can be changed without touching the stored
            // original.
            var gradient = faded.StartColor;
            switch (gradient.mode)
            {
                case ParticleSystemGradientMode.Color:
                    gradient.color = Scaled(gradient.color, factor);
                    break;
                case ParticleSystemGradientMode.TwoColors:
                    gradient.colorMin = Scaled(gradient.colorMin, factor);
                    gradient.colorMax = Scaled(gradient.colorMax, factor);
                    break;
                default:
                    return;
            }

            // The main module is a struct handle; assigning startColor through it writes back to
            // the system.
            var main = system.main;
            main.startColor = gradient;
        }

        private static Color Scaled(Color color, float factor)
        {
            // Only alpha changes; the colour's RGB stays as it was.
            color.a *= factor;
            return color;
        }

        // Weather particle systems are picked out by name.
        private static bool IsFogLike(string name)
        {
            // A case-insensitive substring match on either word.
            return name.IndexOf("fog", StringComparison.OrdinalIgnoreCase) >= 0
                || name.IndexOf("mist", StringComparison.OrdinalIgnoreCase) >= 0;
        }

        // The weather's active systems are tracked once per array; an array already scanned
        // returns immediately.
        private static void TrackWeather()
        {
            var systems = EnvMan.instance != null ? EnvMan.instance.m_currentPSystems : null;
            if (systems == null || systems == weatherSystems)
            {
                return;
            }

            weatherSystems = systems;
            foreach (var system in systems)
            {
                if (system == null)
                {
                    continue;
                }

                // Inactive children are included, so systems not yet playing are tracked too.
                foreach (var node in system.GetComponentsInChildren<ParticleSystem>(true))
                {
                    if (IsFogLike(node.name))
                    {
                        Track(node);
                    }
                }
            }
        }

        private static void Resolve()
        {
            // The environment root is looked up once and cached until Uninstall clears it.
            if (environmentRoot == null)
            {
                var root = GameObject.Find("_GameMain/_Environment");
                if (root != null)
                {
                    environmentRoot = root.transform;
                }
            }

            List<LocationList> lists = null;
            foreach (var entry in Scene)
            {
                // Entries already found are skipped; only missing ones are searched on each
                // resolve.
                if (entry.Object != null)
                {
                    continue;
                }

                // A null prefix means the path is relative to the environment root.
                if (entry.Target.LocationListPrefix == null)
                {
                    var found = environmentRoot != null ? environmentRoot.Find(entry.Target.Path) : null;
                    if (found != null)
                    {
                        entry.Object = found.gameObject;
                    }

                    continue;
                }

                if (lists == null)
                {
                    // Fetched lazily, at most once per Resolve, and only if some entry needs a
                    // location list.
                    lists = LocationList.GetAllLocationLists();
                }

                if (lists == null)
                {
                    continue;
                }

                foreach (var list in lists)
                {
                    if (list == null || list.gameObject == null)
                    {
                        continue;
                    }

                    // Lists and nodes outside a valid scene are skipped; the first matching list
                    // that has the path wins.
                    if (list.gameObject.scene.IsValid() && list.gameObject.name.StartsWith(
                            entry.Target.LocationListPrefix, StringComparison.Ordinal))
                    {
                        var node = list.transform.Find(entry.Target.Path);
                        if (node != null && node.gameObject.scene.IsValid())
                        {
                            entry.Object = node.gameObject;
                            break;
                        }
                    }
                }
            }
        }

        // Hides or restores each found scene target as the policy says; lost targets are forgotten.
        private static void ApplyScene()
        {
            foreach (var entry in Scene)
            {
                // A destroyed or unloaded object resets Object and Owned, so Resolve searches
                // again and later removal starts without ownership.
                if (entry.Object == null || !entry.Object.scene.IsValid())
                {
                    entry.Object = null;
                    entry.Owned = false;
                    continue;
                }

                // The policy gets the removal flag, the current active state and ownership; any
                // other action leaves the object untouched.
                switch (VisibilityPolicy.SceneAction(
                    Removing[(int)entry.Target.Effect], entry.Object.activeSelf, entry.Owned))
                {
                    case TargetAction.Deactivate:
                        entry.Object.SetActive(false);
                        entry.Owned = true;
                        break;
                    case TargetAction.Restore:
                        entry.Object.SetActive(true);
                        entry.Owned = false;
                        break;
                }
            }
        }

        // Removing the mist disables the environment's mist emitters. Restoring enables only an
        // emitter this class disabled, never one the game or another mod turned off.
        private static void ApplyEmitters()
        {
            var removing = Removing[(int)VisibilityEffect.MistEmitters];
            // The sweep runs only on the tick removal turns on; between sweeps, ParticleArray
            // disables emitters in sets the game switches on.
            if (removing && !emittersRemoved && EnvMan.instance != null)
            {
                foreach (var emitter in EnvMan.instance.GetComponentsInChildren<MistEmitter>())
                {
                    if (emitter.enabled)
                    {
                        emitter.enabled = false;
                        DisabledEmitters.Add(emitter);
                    }
                }
            }

            emittersRemoved = removing;
            // Nothing to restore while removal holds or when no emitter was recorded.
            if (removing || DisabledEmitters.Count == 0)
            {
                return;
            }

            foreach (var emitter in DisabledEmitters)
            {
                if (emitter != null)
                {
                    emitter.enabled = true;
                }
            }

            // Cleared after restoring, so the next removal starts from an empty record.
            DisabledEmitters.Clear();
        }
    }
}
