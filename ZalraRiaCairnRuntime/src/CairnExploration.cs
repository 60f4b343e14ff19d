/*
 * Registers an Exploration skill with the Cyribex skill registry and awards it experience through
 * Harmony patches on three game events: map cells newly revealed by Minimap.Explore, locations
 * found in reply to a local-player Vegvisir or RuneStone interaction, and biomes the local player
 * did not know yet. A shared ExploreScope records which source is exploring at the moment. The
 * UpdateExplore patches and Tick's vantage reveal set it, and the Explore prefix reads it to
 * decide whether cells earn experience. The same file also scales the server's world-time step and
 * redirects the post-processing fog and ambient occlusion calls to Cairn's visibility settings.
 */
using System;
using System.Collections.Generic;
using BitArray = System.Collections.BitArray;
using ZalraRia.Cairn.Config;
using ZalraRia.Cairn.Integration;
using ZalraRia.Cairn.Skill;
using ZalraRia.Cyribex.Crucible;
using HarmonyLib;
using UnityEngine;
using PostProcessing = UnityEngine.PostProcessing;

namespace ZalraRia.Cairn.Runtime
{
    /// <summary>
    /// Registers the Exploration skill and awards its experience from newly
    /// revealed map, discovered locations and first-time biomes.
    /// </summary>
    public static class CairnExploration
    {
        /// <summary>
        /// Null until Register succeeds and again after Dispose. Every award path checks it and
        /// does nothing while it is null.
        /// </summary>
        public static CyribexSkill Skill => skill;
        public static void Register(CyribexLog log)
        {
            // Repeat calls keep the first registered skill.
            if (skill != null) return;
            try
            {
                var definition = new SkillDefinition("com.meadworks.cairn",
                    "meadworks_exploration", "Exploration",
                    "Uncovering the map. Widens your map radius on land and softens the loss to darkness and weather.",
                    1f, null, null, "skill_exploration");
                // Level and the skill lookups cast the pinned ExplorationNumber to
                // Skills.SkillType, so the assigned id must match it. A mismatch throws, the catch
                // leaves skill null, and all experience stays off.
                if (definition.Id.Value != ExplorationNumber)
                    throw new InvalidOperationException("CS1 gives Exploration the number " + definition.Id.Value + ", Cairn pinned " + ExplorationNumber + ".");
                // The icon is passed as the MapTableIcon callback rather than as a sprite, because
                // the prefab may not exist yet at registration time.
                skill = CyribexSkills.Register(definition, MapTableIcon, CairnText.Translations);
            }
            catch (Exception error) { skill = null; log.Error("Exploration skill not registered: " + error.GetType().Name + ": " + error.Message); }
        }
        public static float Level(Player player)
        {
            // Returns 0 while the skill is unregistered or there is no player, and that 0 is
            // passed straight into Vantage.Tick.
            return skill != null && player != null ? CyribexSkills.EffectiveLevel(player, (Skills.SkillType)ExplorationNumber) : 0f;
        }
        /// <summary>A player standing still for the configured hold explores
        /// around them.</summary>
        public static void Tick(float now, float deltaSeconds)
        {
            Player player = Player.m_localPlayer;
            Minimap minimap = Minimap.instance;
            CairnConfig settings = Plugin.Settings;
            // Does nothing while unregistered, without settings, without a local player or
            // minimap, or while the player is dead.
            if (skill == null || settings == null || player == null || minimap == null || player.IsDead()) return;
            try
            {
                SkillValues skillValues = settings.Skill;
                Vector3 position = player.transform.position;
                // Altitude is measured above the water level, with 30 used when ZoneSystem is
                // absent. For example, y = 80 with water at 30 gives 50.
                float waterLevel = ZoneSystem.instance != null ? ZoneSystem.instance.m_waterLevel : 30f;
                bool movedPastTolerance = ExplorationSkill.VantageResets(player.GetVelocity().magnitude, player.IsOnGround(), player.InInterior());
                bool suppressedByModule = CairnModules.StepAside.SteppedAside(CairnModule.Radius);
                // The reveal below happens only on a tick where Vantage.Tick returns true. The
                // radius module's step-aside state is passed in as suppression.
                if (!Vantage.Tick(now, deltaSeconds, movedPastTolerance, position.y - waterLevel, Level(player), skillValues, suppressedByModule)) return;
                // The vantage lifts the base Cairn would use right now.
                float radius = ExplorationSkill.VantageRadius(ExplorationSkill.VantageBase(CairnRadius.Current(), minimap.m_exploreRadius));
                // Written as a negated comparison so that NaN is rejected along with zero and
                // negative radii.
                if (!(radius > 0f)) return;
                // Explore runs inside a Vantage scope so that BeforeExplore credits its cells to
                // the vantage. The finally block restores the previous source even if Explore
                // throws, so later calls are not misattributed.
                ExploreSource before = Scope.Enter(ExploreSource.Vantage);
                try { minimap.Explore(position, radius); }
                finally { Scope.Exit(before); }
                player.Message(MessageHud.MessageType.TopLeft, CairnText.Text("vantage"));
            }
            catch (Exception error) { Warn("Vantage", error); }
        }
        /// <summary>
        /// Releases the skill and resets every static field. Exiting to Other forces the scope back
        /// to the state in which nothing earns area experience.
        /// </summary>
        public static void Dispose()
        {
            skill?.Dispose(); skill = null;
            Vantage.Reset();
            Requests.Clear();
            interacting = 0;
            naturalResponse = false;
            Scope.Exit(ExploreSource.Other);
            tickPrevious = ExploreSource.Other;
            failureLogged = false;
        }
        private static Sprite MapTableIcon()
        {
            // Takes the icon from the cartography table prefab. The result is null when the scene
            // or the prefab is not available.
            GameObject prefab = ZNetScene.instance != null ? ZNetScene.instance.GetPrefab("piece_cartographytable") : null;
            Piece piece = prefab != null ? prefab.GetComponent<Piece>() : null;
            return piece != null ? piece.m_icon : null;
        }
        private static void Award(float experience)
        {
            // Ignores zero or negative amounts and anything arriving without a registered skill or
            // a local player.
            if (experience > 0f && skill != null && Player.m_localPlayer != null) skill.Raise(experience);
        }
        private static void Warn(string what, Exception error)
        {
            // All catch sites share this flag, so only the first failure anywhere is logged until
            // Dispose clears it.
            if (failureLogged) return;
            failureLogged = true;
            UnityEngine.Debug.LogWarning("[Cairn] Exploration " + what + " skipped: " + error.GetType().Name + ": " + error.Message);
        }
        private const int ExplorationNumber = ExplorationSkill.GameType;
        /// <summary>
        /// Nesting depth of local-player Vegvisir and RuneStone interactions that are currently
        /// inside Interact.
        /// </summary>
        private static int interacting;
        /// <summary>
        /// True only while RPC_DiscoverLocationResponse is handling a response that matched a
        /// recorded request.
        /// </summary>
        private static bool naturalResponse;
        private static CyribexSkill skill;
        /// <summary>
        /// Holds the source that the UpdateExplore prefix replaced, so the finalizer can restore
        /// it.
        /// </summary>
        private static ExploreSource tickPrevious;
        private static bool failureLogged;
        private static readonly ExploreScope Scope = new ExploreScope();
        private static readonly VantageTracker Vantage = new VantageTracker();
        private static readonly DiscoveryRequests Requests = new DiscoveryRequests();

        internal static class Patches
        {
            // Exploration stamped during the local player's UpdateExplore is
            // attributed to the tick.
            [HarmonyPatch(typeof(Minimap), "UpdateExplore"), HarmonyPrefix]
            static void BeforeUpdateExplore(Player player)
            {
                // Only the local player's own update counts as Natural. Updates for other players
                // are tagged Other, so their reveals earn nothing.
                tickPrevious = Scope.Enter(player != null && player == Player.m_localPlayer ? ExploreSource.Natural : ExploreSource.Other);
            }
            /// <summary>
            /// A finalizer runs even when UpdateExplore throws, so the scope never stays set after
            /// the call.
            /// </summary>
            [HarmonyPatch(typeof(Minimap), "UpdateExplore"), HarmonyFinalizer]
            static void AfterUpdateExplore() { Scope.Exit(tickPrevious); tickPrevious = ExploreSource.Other; }

            // Minimap.Explore has several callers; only calls made inside a
            // published source earn area experience.
            [HarmonyPatch(typeof(Minimap), "Explore", new[] { typeof(Vector3), typeof(float) }), HarmonyPrefix]
            static void BeforeExplore(Minimap __instance, Vector3 p, float radius)
            {
                ExploreSource source = Scope.Current;
                CairnConfig settings = Plugin.Settings;
                // Calls made outside any published source (Other) earn nothing.
                if (source == ExploreSource.Other || skill == null || settings == null || __instance == null) return;
                try
                {
                    SkillValues skillValues = settings.Skill;
                    if (!skillValues.Enabled) return;
                    BitArray explored = __instance.m_explored;
                    if (explored == null) return;
                    // The prefix runs before the game marks the circle, so CountNew sees which
                    // cells are still unset. The predicate treats an index as explored only when
                    // it lies inside the bit array.
                    __instance.WorldToPixel(p, out int centerX, out int centerY);
                    int size = __instance.m_textureSize;
                    int newCells = ExploreCells.CountNew(centerX, centerY, radius, __instance.m_pixelSize, size,
                        i => i < explored.Length && explored[i]);
                    // Experience is derived from the source, the number of new cells and the pixel
                    // size.
                    Award(ExplorationExperience.Area(source, newCells, __instance.m_pixelSize, skillValues));
                }
                catch (Exception error) { Warn("area experience", error); }
            }

            // Interaction brackets: what Game.DiscoverClosestLocation requests
            // while one is in progress is recorded.
            [HarmonyPatch(typeof(Vegvisir), "Interact"), HarmonyPrefix]
            static void BeforeVegvisir(Humanoid character) { EnterInteraction(character); }
            /// <summary>
            /// Finalizers are used here so the interaction counter drops even if Interact throws.
            /// </summary>
            [HarmonyPatch(typeof(Vegvisir), "Interact"), HarmonyFinalizer]
            static void AfterVegvisir(Humanoid character) { ExitInteraction(character); }
            [HarmonyPatch(typeof(RuneStone), "Interact"), HarmonyPrefix]
            static void BeforeRuneStone(Humanoid character) { EnterInteraction(character); }
            [HarmonyPatch(typeof(RuneStone), "Interact"), HarmonyFinalizer]
            static void AfterRuneStone(Humanoid character) { ExitInteraction(character); }

            /// <summary>
            /// Only the local player is counted. Exit never goes below zero, so an unmatched exit
            /// cannot make the counter negative.
            /// </summary>
            static void EnterInteraction(Humanoid character)
            { if (character != null && character == Player.m_localPlayer) interacting++; }
            static void ExitInteraction(Humanoid character)
            { if (character != null && character == Player.m_localPlayer && interacting > 0) interacting--; }

            /// <summary>
            /// Requests are recorded, with the current time, only while an interaction is in
            /// progress. Discoveries from any other trigger are not recorded.
            /// </summary>
            [HarmonyPatch(typeof(Game), "DiscoverClosestLocation"), HarmonyPrefix]
            static void BeforeDiscoverClosest(string pinName, int pinType)
            { if (interacting > 0) Requests.Record(pinName, pinType, Time.time); }
            /// <summary>
            /// The flag is set for the duration of the response handler, so DiscoverLocation called
            /// inside it sees whether the reply matched a recorded request. The finalizer clears it
            /// afterwards.
            /// </summary>
            [HarmonyPatch(typeof(Game), "RPC_DiscoverLocationResponse"), HarmonyPrefix]
            static void BeforeDiscoverResponse(string pinName, int pinType)
            { naturalResponse = Requests.Natural(pinName, pinType, Time.time); }
            [HarmonyPatch(typeof(Game), "RPC_DiscoverLocationResponse"), HarmonyFinalizer]
            static void AfterDiscoverResponse() { naturalResponse = false; }

            [HarmonyPatch(typeof(Minimap), "DiscoverLocation"), HarmonyPostfix]
            static void AfterDiscoverLocation(bool __result)
            {
                CairnConfig settings = Plugin.Settings;
                // Only a discovery that the game reports as newly added (__result true) is
                // awarded.
                if (!__result || skill == null || settings == null) return;
                Award(ExplorationExperience.Discovery(__result, naturalResponse, settings.Skill));
            }

            // Only a biome the local player did not know yet earns experience.
            [HarmonyPatch(typeof(Player), nameof(Player.AddKnownBiome)), HarmonyPrefix]
            static void BeforeAddKnownBiome(Player __instance, BiomeSector biome, out bool __state)
            {
                // Defaults to true, meaning no award, so a failure in the check below skips the
                // experience. The value is true for another player or an already known biome.
                __state = true;
                try { __state = __instance != Player.m_localPlayer || __instance.IsBiomeKnown(biome); }
                catch (Exception error) { Warn("biome experience", error); }
            }
            [HarmonyPatch(typeof(Player), nameof(Player.AddKnownBiome)), HarmonyPostfix]
            static void AfterAddKnownBiome(bool __state)
            {
                CairnConfig settings = Plugin.Settings;
                // Knowledge is read in the prefix, before AddKnownBiome runs, and an award follows
                // only when that earlier check said unknown.
                if (__state || skill == null || settings == null) return;
                Award(ExplorationExperience.Biome(__state, settings.Skill));
            }
        }
    }
    /// <summary>
    /// Scales the server's world-time step by the configured rate, only on the
    /// authority and only while at least one player is connected.
    /// </summary>
    [HarmonyPatch(typeof(ZNet), "UpdateNetTime")]
    internal static class CairnWorldClock
    {
        /// <summary>
        /// Applies only on the server's own ZNet, when Cyribex holds authority, and while at least
        /// one player is connected. Otherwise the step is untouched.
        /// </summary>
        [HarmonyPrefix]
        static void Prefix(ZNet __instance, ref float dt)
        {
            CairnConfig settings = Plugin.Settings;
            if (!Plugin.Ready || settings == null || __instance != ZNet.instance || !__instance.IsServer()
                || !ZalraRia.Cyribex.Crucible.Plugin.Session.IsAuthority || __instance.GetNrOfPlayers() <= 0) return;
            // The time step is replaced in place through the ref parameter, so the game advances
            // world time by the scaled value.
            dt = WorldTime.WorldClockRate.ScaleDelta(dt, settings.Get<float>(CairnSettings.WorldClock.Rate));
        }
    }
    /// <summary>
    /// Routes the fog and ambient occlusion command buffers through Cairn's
    /// visibility settings.
    /// </summary>
    public static class CairnPostProcessing
    {
        /// <summary>
        /// Patches OnPreRender with a transpiler applied by hand through the given Harmony
        /// instance.
        /// </summary>
        public static void Install(HarmonyLib.Harmony harmony)
        {
            var execute = AccessTools.DeclaredMethod(typeof(PostProcessing.PostProcessingBehaviour), "OnPreRender");
            harmony.Patch(execute, transpiler: new HarmonyMethod(typeof(CairnPostProcessing), nameof(Transpile)));
        }
        /// <summary>
        /// Has the same parameters as the instance call it replaces, with the instance as the first
        /// argument, so the existing stack layout fits it unchanged.
        /// </summary>
        private static void Fog(PostProcessing.PostProcessingBehaviour instance, PostProcessing.PostProcessingComponentCommandBuffer<PostProcessing.FogModel> component)
        {
            // When visibility removes distance fog, the fog command buffer is removed instead of
            // executed.
            if (CairnVisibility.Removes(Visibility.VisibilityEffect.DistanceFog)) instance.RemoveCommandBuffer<PostProcessing.FogModel>(); else instance.TryExecuteCommandBuffer<PostProcessing.FogModel>(component);
        }
        private static void Ambient(PostProcessing.PostProcessingBehaviour instance, PostProcessing.PostProcessingComponentCommandBuffer<PostProcessing.AmbientOcclusionModel> component)
        {
            // Ambient occlusion is handled the same way: removed when visibility says so,
            // otherwise executed as before.
            if (CairnVisibility.Removes(Visibility.VisibilityEffect.AmbientOcclusion)) instance.RemoveCommandBuffer<PostProcessing.AmbientOcclusionModel>(); else instance.TryExecuteCommandBuffer<PostProcessing.AmbientOcclusionModel>(component);
        }
        private static IEnumerable<CodeInstruction> Transpile(IEnumerable<CodeInstruction> instructions)
        {
            var codes = System.Linq.Enumerable.ToList(instructions);
            var types = new Dictionary<Type, string>
            {
                [typeof(PostProcessing.FogModel)] = nameof(Fog),
                [typeof(PostProcessing.AmbientOcclusionModel)] = nameof(Ambient)
            };
            var calls = new List<(CodeInstruction instruction, Type type)>();
            foreach (var instruction in codes)
            {
                // Keeps only calls to the generic PostProcessingBehaviour.TryExecuteCommandBuffer.
                if ((instruction.opcode != System.Reflection.Emit.OpCodes.Call
                        && instruction.opcode != System.Reflection.Emit.OpCodes.Callvirt)
                    || !(instruction.operand is System.Reflection.MethodInfo method) || method.DeclaringType
                    != typeof(PostProcessing.PostProcessingBehaviour) || method.Name != "TryExecuteCommandBuffer"
                    || !method.IsGenericMethod) continue;
                Type[] arguments = method.GetGenericArguments();
                // Only the fog and ambient occlusion instantiations are collected.
                if (arguments.Length == 1 && types.ContainsKey(arguments[0])) calls.Add((instruction, arguments[0]));
            }
            // Requires exactly two matches, one per type. For example, two fog calls and no
            // ambient call give a count of 2 but only 1 distinct type, so the method is returned
            // unchanged with a warning.
            if (calls.Count != 2 || System.Linq.Enumerable.Count(System.Linq.Enumerable.Distinct(System.Linq.Enumerable.Select(calls, entry => entry.type))) != 2)
            {
                UnityEngine.Debug.LogWarning("Cairn post-processing calls changed; keeping native fog and ambient occlusion command buffers.");
                return codes;
            }
            foreach (var (instruction, type) in calls)
            {
                // Callvirt becomes Call because the target is static. The stack already holds the
                // instance and the component in parameter order.
                instruction.opcode = System.Reflection.Emit.OpCodes.Call;
                instruction.operand = AccessTools.DeclaredMethod(typeof(CairnPostProcessing), types[type]);
            }
            return codes;
        }
    }
}
