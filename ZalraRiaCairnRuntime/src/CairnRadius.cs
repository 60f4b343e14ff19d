/*
 * Computes the local player's map explore radius and substitutes it for the game's m_exploreRadius
 * read in Minimap.UpdateExplore, by transpiling that read into a call to Get. Get gathers
 * lighting, fog, particle, altitude, biome and forest inputs together with skill and sea factors,
 * and passes them to RadiusModel. It stores the outcome in Last and in a current value that the
 * vantage in CairnExploration reads through Current. The sea factor comes from an optional
 * capability or a reflected sailing API; each is resolved once and cached until Reset. On error,
 * when not ready, or for a player other than the local one, the game's own radius is returned.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Reflection.Emit;
using ZalraRia.Cairn.Config;
using ZalraRia.Cairn.Radius;
using ZalraRia.Cairn.Skill;
using ZalraRia.Cyribex.Crucible;
using ZalraRia.Meadworks.Contracts;
using HarmonyLib;

namespace ZalraRia.Cairn.Runtime
{
    public static class CairnRadius
    {
        /// <summary>
        /// NaN means unset, in which case Inputs reads RenderSettings.fogDensity directly.
        /// </summary>
        public static float GameFogDensity { get; set; } = float.NaN;
        /// <summary>
        /// Null while the radius feature is disabled and after Reset.
        /// </summary>
        public static RadiusResult? Last { get; private set; }
        /// <summary>
        /// Also clears the cached sea-factor lookups, so both sources are resolved again on the
        /// next ship-nearby call.
        /// </summary>
        public static void Reset()
        {
            Last = null;
            GameFogDensity = float.NaN;
            grindstoneFactor = null;
            grindstoneLooked = false;
            keelFactor = null;
            keelLooked = false;
            failureLogged = false;
            computed = false;
            current = 0f;
        }
        public static float Current()
        {
            // Before any Keep call, computed is false and current is 0. ExploreCurrentValue
            // decides what that state yields.
            return ExploreCurrentValue.Of(computed, current);
        }
        private static float Keep(float radius)
        {
            // Records the radius handed back to the game so that Current can report it later.
            current = radius; computed = true;
            return radius;
        }
        public static float Get(Minimap minimap, Player player)
        {
            // Falls back to 100 when there is no minimap.
            float game = minimap != null ? minimap.m_exploreRadius : 100f;
            var settings = Plugin.Settings;
            // Other players get the game value, and it is not recorded by Keep.
            if (!Plugin.Ready || settings == null || player == null || player != Player.m_localPlayer) return game;
            try
            {
                bool gated = GatePolicy.Holds(CairnModules.Facts());
                bool shipNearby = ShipNearby(player);
                RadiusFactors factors = ExplorationSkill.Factors(SkillLevel(player), settings.Skill,
                    shipNearby ? SeaFactor() : 1f);
                // With the feature disabled, factors still apply through RadiusModel.Disabled and
                // the value is kept, but Last is cleared.
                if (!settings.Get<bool>(CairnSettings.Radius.Enabled))
                {
                    Last = null;
                    return Keep(RadiusModel.Disabled(game, shipNearby, factors));
                }
                RadiusResult result = RadiusModel.Compute(Inputs(player, shipNearby), settings.Radius(gated), factors);
                Last = result;
                return Keep(result.Radius);
            }
            catch (Exception error)
            {
                // Warns once until Reset, while still returning the game value on every failure.
                if (!failureLogged) { failureLogged = true; UnityEngine.Debug.LogWarning("[Cairn] Exploration radius fell back to the game's value: " + error.GetType().Name + ": " + error.Message); }
                return game;
            }
        }
        private static RadiusInputs Inputs(Player player, bool shipNearby)
        {
            EnvMan env = EnvMan.instance;
            UnityEngine.Vector3 position = player.transform.position;
            // The sun colour is scaled by light intensity, and is black when the environment or
            // light is missing.
            UnityEngine.Color sun = env != null && env.m_dirLight != null ? env.m_dirLight.color * env.m_dirLight.intensity : UnityEngine.Color.black;
            UnityEngine.Color ambient = UnityEngine.RenderSettings.ambientLight;
            EnvSetup setup = env != null ? env.GetCurrentEnvironment() : null;
            // Collects the names of the current environment's particle systems, skipping null
            // entries. Without an environment the array is empty.
            string[] particles = setup?.m_psystems?.Where(p => p != null).Select(p => p.name).ToArray() ?? Array.Empty<string>();
            float fog = float.IsNaN(GameFogDensity) ? UnityEngine.RenderSettings.fogDensity : GameFogDensity;
            float ocean = ZoneSystem.instance != null ? ZoneSystem.instance.m_waterLevel : 30f;
            Heightmap.Biome biome = player.GetCurrentBiome();
            return new RadiusInputs
            {
                Interior = player.InInterior(), ShipNearby = shipNearby,
                DirectionalLight = new Rgb(sun.r, sun.g, sun.b),
                AmbientLight = new Rgb(ambient.r, ambient.g, ambient.b),
                FogDensity = fog, ParticleSystems = particles,
                Altitude = position.y - ocean,
                Biome = biome == Heightmap.Biome.BlackForest ? RadiusBiome.BlackForest : biome == Heightmap.Biome.Plains ? RadiusBiome.Plains : biome == Heightmap.Biome.Meadows ? RadiusBiome.Meadows : RadiusBiome.Other,
                InForest = biome == Heightmap.Biome.Meadows && WorldGenerator.InForest(position),
                ForestFactor = biome == Heightmap.Biome.Plains ? WorldGenerator.GetForestFactor(position) : 1f
            };
        }
        private static bool ShipNearby(Player player)
        {
            // The shared list is cleared before and after use so no player references outlive the
            // call.
            Nearby.Clear();
            // Any player in range who is attached to a ship counts, the caller included.
            Player.GetPlayersInRange(player.transform.position, RadiusModel.ShipShareRange, Nearby);
            bool result = Nearby.Any(p => p != null && p.IsAttachedToShip());
            Nearby.Clear();
            return result;
        }
        private static float SeaFactor()
        {
            // Each source is looked up once and kept; the Grindstone factor is
            // only read on board while the Keel factor does not widen the radius.
            if (!keelLooked)
            {
                // The flag is set before resolving, so a failed or thrown lookup is not retried
                // until Reset.
                keelLooked = true;
                try { ZalraRia.Cyribex.Crucible.Plugin.Services.Capabilities.TryResolve<Func<float>>("meadworks.explore.radius", ExploreRadiusContract.ContractVersion, out keelFactor); }
                catch (Exception) { keelFactor = null; }
            }
            if (!grindstoneLooked)
            {
                // The sailing API is searched once by reflection across loaded assemblies.
                grindstoneLooked = true;
                Type api = OptionalSailingApi.FindType(AppDomain.CurrentDomain.GetAssemblies(), "GrindstoneSkills.Api.SailingApi");
                MethodInfo version = api == null ? null : AccessTools.Method(api, "GetApiVersion");
                MethodInfo factor = api == null ? null : AccessTools.Method(api, "GetExploreRadiusFactor");
                // Only API version 1 is bound. Any other version leaves the Grindstone factor
                // null.
                if (version != null && factor != null && version.Invoke(null, null) is int v && v == 1)
                    grindstoneFactor = (Func<float>)Delegate.CreateDelegate(typeof(Func<float>), factor);
            }
            float keelValue = keelFactor != null ? ExploreRadiusContract.ReadFactor(keelFactor) : 1f;
            bool onBoard = Ship.GetLocalShip() != null;
            // The Grindstone value is read only on board and only while the Keel value does not
            // widen the radius (1 or less). Otherwise 1 is passed.
            float grindstoneValue = grindstoneFactor != null && onBoard && keelValue <= 1f ? grindstoneFactor() : 1f;
            return SeaFactorSource.Pick(keelFactor != null, keelValue, grindstoneFactor != null, onBoard, grindstoneValue);
        }
        private static float SkillLevel(Player player) { return CairnExploration.Level(player); }
        private static readonly List<Player> Nearby = new List<Player>();
        private static Func<float> grindstoneFactor; private static bool grindstoneLooked;
        private static Func<float> keelFactor; private static bool keelLooked;
        private static float current; private static bool failureLogged, computed;

        [HarmonyPatch(typeof(Minimap))]
        internal static class Patches
        {
            /// <summary>
            /// Holds each ldarg.0 until the next instruction shows whether it loads
            /// m_exploreRadius. On a match, the held ldarg.0 is emitted, followed by ldarg.2 and a
            /// call to Get(Minimap, Player) in place of the ldfld. Finishing passes the rest
            /// through, so only the first match is replaced.
            /// </summary>
            [HarmonyPatch("UpdateExplore"), HarmonyTranspiler]
            static IEnumerable<CodeInstruction> UpdateExplore(IEnumerable<CodeInstruction> instructions)
            {
                State state = State.Searching; CodeInstruction previous = null;
                MethodInfo get = AccessTools.Method(typeof(CairnRadius), "Get", new[] { typeof(Minimap), typeof(Player) });
                foreach (CodeInstruction instruction in instructions)
                {
                    switch (state)
                    {
                        case State.Searching:
                            if (instruction.opcode == OpCodes.Ldarg_0) { previous = instruction; state = State.Checking; } else yield return instruction; break;
                        case State.Checking:
                            if (instruction.opcode == OpCodes.Ldfld && instruction.operand is FieldInfo f && f.Name == "m_exploreRadius")
                            {
                                yield return previous; yield return new CodeInstruction(OpCodes.Ldarg_2); yield return new CodeInstruction(OpCodes.Call, get); state = State.Finishing; break;
                            }
                            // A second ldarg.0 flushes the held one and becomes the new candidate,
                            // so runs of ldarg.0 are not lost.
                            if (instruction.opcode == OpCodes.Ldarg_0) { yield return previous; previous = instruction; }
                            else { yield return previous; yield return instruction; state = State.Searching; }
                            break;
                        default: yield return instruction; break;
                    }
                }
                // A candidate still held when the stream ends is emitted so the method body stays
                // complete.
                if (state == State.Checking && previous != null) yield return previous;
            }
            private enum State { Searching, Checking, Finishing }
        }
    }
    /// <summary>
    /// Returns the named type from the first assembly that defines it, or null. GetType is called
    /// with throwOnError false, so a missing type does not throw.
    /// </summary>
    internal static class OptionalSailingApi
    {
        internal static Type FindType(IEnumerable<Assembly> assemblies, string name)
        {
            foreach (Assembly assembly in assemblies) { Type type = assembly.GetType(name, false); if (type != null) return type; }
            return null;
        }
    }
}
