/*
 * Builds the HUD's next-weather line. Read checks the enabled flags and the environment manager,
 * then Predict finds the upcoming weather period, rolls it with a seeded random value, and
 * produces a name key, the minutes until the change, and the wind direction and strength. Results
 * are cached in static fields keyed by weather period, a 64-unit grid cell under the camera, the
 * Ashlands and Deep North flags, and a one-second timer; on a cache hit only the minutes are
 * refreshed. Text turns a line into localized HUD text. When an assembly named Tempest is loaded,
 * a filter found in it through reflection restricts which weather names count.
 */
using System;
using System.Collections.Generic;
using ZalraRia.Cairn.Hud;
using ZalraRia.Cairn.Localization;
using UnityEngine;
using Random = UnityEngine.Random;

namespace ZalraRia.Cairn.Runtime
{
    public static class CairnForecast
    {
        /// <summary>
        /// Last result from Read; it is reset to None whenever the forecast is off or fails.
        /// </summary>
        public static ForecastLine Current { get; private set; } = ForecastLine.None;
        /// <summary>
        /// Cache key: the grid cell, biome flags and period that produced the cached result.
        /// </summary>
        private static int cachedX;
        private static int cachedZ;
        private static bool cachedAsh;
        private static bool cachedDeep;
        /// <summary>
        /// Must be true before any cached key is trusted; Read clears it on every early exit and
        /// failure so the next enabled call rolls again.
        /// </summary>
        private static bool cacheValid;
        /// <summary>
        /// Set on the first failure and never cleared, so only the first exception is logged.
        /// </summary>
        private static bool warned;

        private static ForecastLine cached = ForecastLine.None;
        /// <summary>
        /// Starts at long.MinValue, a value no real period should equal.
        /// </summary>
        private static long cachedPeriod = long.MinValue;
        /// <summary>
        /// Unscaled time after which the cache expires even if every key still matches, so changes
        /// not covered by the key appear within a second.
        /// </summary>
        private static float nextRoll;

        public static ForecastLine Read(EnvMan env, bool enabled, bool scheduleFree)
        {
            if (!enabled || !scheduleFree || env == null)
            {
                // Invalidating here forces a fresh roll when the forecast is turned back on,
                // because the old cached result may be stale.
                cacheValid = false;
                Current = ForecastLine.None;
                return Current;
            }
            try
            {
                Current = Predict(env);
            }
            catch (Exception e)
            {
                cacheValid = false;
                Current = ForecastLine.None;
                if (!warned)
                {
                    warned = true;
                    Debug.LogWarning("Cairn forecast unavailable: " + e.GetType().Name + " " + e.Message);
                }
            }
            return Current;
        }

        public static string Text(ForecastLine line)
        {
            // A hidden line renders as an empty string rather than a placeholder.
            if (!line.Visible)
                return "";
            string name = CairnText.Text(line.NameKey);
            // Invariant culture keeps digits unlocalized, so 12 minutes is always "12" whatever
            // the system locale.
            string minutes = line.Minutes.ToString(System.Globalization.CultureInfo.InvariantCulture);
            // An empty wind point means no wind data was found, so the shorter format is used.
            if (line.WindPoint.Length == 0)
                return CairnText.Format("hud_forecast", name, minutes);
            // For example, a WindPercent of 40 gives the compass label followed by " 40%".
            string wind = CairnText.Text(CairnTextKeys.CompassPoint(line.WindPoint)) + " " + line.WindPercent.ToString(System.Globalization.CultureInfo.InvariantCulture) + "%";
            return CairnText.Format("hud_forecast_wind", name, minutes, wind);
        }

        private static ForecastLine Predict(EnvMan env)
        {
            ZNet net = ZNet.instance;
            Camera cam = Utils.GetMainCamera();
            if (net == null || cam == null)
                return ForecastLine.None;
            // While any override or event fixes the weather, the scheduled roll would be wrong, so
            // nothing is shown.
            if (Held(env, Player.m_localPlayer))
                return ForecastLine.None;

            Vector3 position = cam.transform.position;
            bool ash = WorldGenerator.IsAshlands(position.x, position.z);
            bool deep = WorldGenerator.IsDeepnorth(position.x, position.z);
            long time = (long)net.GetTimeSeconds();
            long duration = env.m_environmentDuration;
            long period = WeatherForecast.Period(time, duration);
            // The cast truncates toward zero: x = 130 gives cell 2, and x = -10 gives cell 0, the
            // same cell as x = 10.
            int cx = (int)(position.x / 64f);
            int cz = (int)(position.z / 64f);
            int minutes = WeatherForecast.MinutesUntil(WeatherForecast.SecondsUntilChange(time, duration));
            // A hit needs the same period, cell and biome flags, and must come within one second
            // of the last roll.
            if (cacheValid && cachedPeriod == period
                && cachedX == cx && cachedZ == cz && cachedAsh == ash && cachedDeep == deep
                && Time.unscaledTime < nextRoll)
            {
                if (!cached.Visible)
                    return ForecastLine.None;
                // Minutes come from this call, not the cache, so the countdown keeps moving
                // between rolls.
                return new ForecastLine(true, cached.NameKey, minutes, cached.WindPoint, cached.WindPercent, cached.Category);
            }
            // The key is stored before the roll, so a failure later in this method is not cached;
            // Read then clears cacheValid.
            nextRoll = Time.unscaledTime + 1f;
            cachedPeriod = period;
            cachedX = cx;
            cachedZ = cz;
            cachedAsh = ash;
            cachedDeep = deep;
            cacheValid = true;

            BiomeSector biome = env.GetBiome();
            List<EnvEntry> source = env.GetAvailableEnvironments(biome);
            List<ForecastEntry> entries = new List<ForecastEntry>();
            if (source != null)
            {
                for (int i = 0; i < source.Count; i++)
                {
                    EnvEntry entry = source[i];
                    // Entries with no environment name are dropped, since they can't be looked up
                    // or shown.
                    if (entry != null && !string.IsNullOrEmpty(entry.m_environment))
                        entries.Add(new ForecastEntry(entry.m_environment, entry.m_weight, entry.m_ashlandsOverride, entry.m_deepnorthOverride));
                }
            }

            System.Func<string, bool> gate = TempestGate.Allows();
            string gateFallback = gate == null ? null : TempestGate.FallbackName(env, biome);
            // The weight total comes from the filtered list, so the roll range covers only the
            // names the gate allows.
            IReadOnlyList<ForecastEntry> kept = WeatherForecast.Filtered(entries, gate, gateFallback);
            float total = WeatherForecast.WeightSum(kept);
            IReadOnlyList<ForecastChange> picked = WeatherForecast.Upcoming(
                time, duration, 1, entries, ash, deep, next => Roll(next, total), gate, gateFallback);
            if (picked.Count == 0)
            {
                cached = ForecastLine.None;
                return cached;
            }

            ForecastChange change = picked[0];
            EnvSetup setup = Find(env, change.Name);
            // A missing setup falls back to zero fog and not wet.
            WeatherCategory category = WeatherCategories.Of(change.Name, setup != null ? setup.m_fogDensityDay : 0f, setup != null && setup.m_isWet, false);
            string eventToken = WeatherCategories.EventToken(change.Name);
            // Event weather gets its own Tempest text key; everything else is labelled by
            // category.
            string label = eventToken != null ? CairnTextKeys.TempestToken(eventToken) : CairnTextKeys.Weather(category);
            string point = "";
            int percent = 0;
            if (setup != null)
            {
                // Wind is sampled at the moment of change: with time 1000 and SecondsUntil 300
                // that is 1300. A negative time uses the offset alone.
                long windTime = time < 0 ? change.SecondsUntil : time + change.SecondsUntil;
                (float angle, float strength) = WeatherForecast.Wind(setup.m_windMin, setup.m_windMax,
                    SampleWind(windTime, env.m_windPeriodDuration));
                point = WeatherForecast.WindPoint(angle);
                percent = WeatherForecast.WindPercent(strength);
            }
            cached = new ForecastLine(true, label, minutes, point, percent, category);
            return cached;
        }

        private static bool Held(EnvMan env, Player player)
        {
            // An active event environment or any override that passes the gate means the weather
            // is held, and the checks stop at the first match.
            EnvSetup current = env.GetCurrentEnvironment();
            if (current != null && WeatherCategories.EventToken(current.m_name) != null)
                return true;
            if (Allowed(env.m_debugEnv) || Allowed(env.m_forceEnv))
                return true;
            if (player != null && player.InIntro() && Allowed(env.m_introEnvironment))
                return true;
            RandEventSystem rand = RandEventSystem.instance;
            if (rand != null && Allowed(rand.GetEnvOverride()))
                return true;
            if (player != null && WorldGenerator.instance != null)
            {
                // Alternate biome sectors can force their own environment at the player's
                // position.
                List<AltBiome> alt = WorldGenerator.instance.GetBiomeSector(player.transform.position, false).AltBiomes;
                if (alt != null)
                {
                    for (int i = 0; i < alt.Count; i++)
                    {
                        AltBiome biome = alt[i];
                        if (biome != null && Allowed(biome.m_forceEnvironment))
                            return true;
                    }
                }
            }
            PersistentEventSystem persist = PersistentEventSystem.instance;
            if (persist != null && Allowed(persist.GetEnvironmentOverride()))
                return true;
            return Allowed(EnvZone.GetEnvironment());
        }

        private static bool Allowed(string name)
        {
            // An empty or null override counts as no override.
            if (string.IsNullOrEmpty(name))
                return false;
            System.Func<string, bool> gate = TempestGate.Allows();
            // With no gate present, every named override counts.
            return gate == null || gate(name);
        }

        private static EnvSetup Find(EnvMan env, string name)
        {
            List<EnvSetup> all = env.m_environments;
            if (all == null)
                return null;
            for (int i = 0; i < all.Count; i++)
            {
                EnvSetup setup = all[i];
                // Ordinal match, first hit wins; null when the list is missing or holds no match.
                if (setup != null && string.Equals(setup.m_name, name, StringComparison.Ordinal))
                    return setup;
            }
            return null;
        }

        private static float Roll(long period, float total)
        {
            // Unity's global random state is saved and restored so seeding here does not shift
            // random sequences used elsewhere in the game.
            Random.State saved = Random.state;
            try
            {
                Random.InitState((int)period);
                // A zero or negative total yields 0 instead of calling Range with an empty span.
                return total > 0f ? Random.Range(0f, total) : 0f;
            }
            finally
            {
                Random.state = saved;
            }
        }

        private static float[] SampleWind(long time, long windDuration)
        {
            // Two values per scale, for four scales (1, 2, 4, 8), filling all eight slots that
            // Wind receives.
            float[] values = new float[8];
            Random.State saved = Random.state;
            try
            {
                int[] scales = { 1, 2, 4, 8 };
                for (int i = 0; i < scales.Length; i++)
                {
                    // Each scale is seeded separately, so the same time and duration always give
                    // the same eight values.
                    Random.InitState(WeatherForecast.WindSeed(time, windDuration, scales[i]));
                    values[i * 2] = Random.value;
                    values[i * 2 + 1] = Random.value;
                }
            }
            finally
            {
                Random.state = saved;
            }
            return values;
        }

        /// <summary>
        /// Finds the Tempest filter by reflection so this assembly works with or without it;
        /// members stay null when the type or methods are absent.
        /// </summary>
        private static class TempestGate
        {
            private static Type type;
            private static bool searched;
            private static System.Reflection.MethodInfo allows;
            private static System.Reflection.MethodInfo fallback;
            private static Func<string, bool> allowsCall;

            /// <summary>
            /// Searches loaded assemblies for the companion filter by exact name; the search is
            /// skipped once searched is set.
            /// </summary>
            private static void Look()
            {
                if (searched)
                    return;
                foreach (System.Reflection.Assembly asm in AppDomain.CurrentDomain.GetAssemblies())
                {
                    if (!string.Equals(asm.GetName().Name, "Tempest", StringComparison.Ordinal))
                        continue;
                    type = asm.GetType("ZalraRia.Tempest.Runtime.TempestFilter");
                    break;
                }
                searched = AssemblyScan.CacheMiss();
                if (type == null)
                    return;
                // Both methods must be public static; either one missing disables only the feature
                // that uses it.
                allows = type.GetMethod("Allows", System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.Static);
                fallback = type.GetMethod("Fallback", System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.Static);
            }

            /// <summary>The gate to apply, or null when Tempest's gate has no working reader.</summary>
            public static Func<string, bool> Allows()
            {
                Look();
                if (allows == null)
                    return null;
                // A gate that throws must not hollow out the forecast, so the failure reads as allowed.
                return allowsCall ?? (allowsCall = name =>
                {
                    try
                    {
                        return (bool)allows.Invoke(null, new object[] { name });
                    }
                    catch (Exception)
                    {
                        return true;
                    }
                });
            }

            public static string FallbackName(EnvMan env, BiomeSector biome)
            {
                Look();
                if (fallback == null)
                    return null;
                try
                {
                    // The returned setup is read by reflection through its m_name field, so no
                    // compile-time reference to its type is needed; any exception gives no
                    // fallback.
                    object setup = fallback.Invoke(null, new object[] { env, biome });
                    System.Reflection.FieldInfo name = setup?.GetType().GetField("m_name");
                    return name?.GetValue(setup) as string;
                }
                catch (Exception)
                {
                    return null;
                }
            }
        }
    }
}
