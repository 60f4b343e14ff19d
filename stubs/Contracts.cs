// Stand-in for the contracts other mods publish (ZalraRia.Meadworks.Contracts): the capability ids,
// versions and the readers that turn a provider's tuple into a checked reading.
using System;
using ZalraRia.Cairn.Hud;

namespace ZalraRia.Meadworks.Contracts
{
    public readonly struct WeatherEventsState
    {
        public WeatherEventsState(TempestKind kind, TempestPhase phase, float secondsLeft, int biomes, bool localAffected, int revision)
        {
            Kind = kind;
            Phase = phase;
            SecondsLeft = secondsLeft;
            Biomes = biomes;
            LocalAffected = localAffected;
            Revision = revision;
        }

        public TempestKind Kind { get; }
        public TempestPhase Phase { get; }
        public float SecondsLeft { get; }
        public int Biomes { get; }
        public bool LocalAffected { get; }
        public int Revision { get; }
    }

    /// <summary>Tempest's weather events: (kind, phase, seconds left, biome mask, affects the player, revision).</summary>
    public static class WeatherEventsContract
    {
        public const string Id = "meadworks.weather.events";
        public static readonly Version ContractVersion = new Version(1, 0);

        public static bool TryRead(Func<Tuple<int, int, float, int, bool, int>> provider, out WeatherEventsState state)
        {
            state = default;
            Tuple<int, int, float, int, bool, int> raw;
            try { raw = provider?.Invoke(); }
            catch (Exception) { return false; }
            if (raw == null || raw.Item1 < 0 || raw.Item1 > 6 || raw.Item2 < 0 || raw.Item2 > 3 || raw.Item4 < 0
                || float.IsNaN(raw.Item3) || raw.Item3 < 0f || raw.Item3 > 3600f) return false;
            state = new WeatherEventsState((TempestKind)raw.Item1, (TempestPhase)raw.Item2, raw.Item3, raw.Item4, raw.Item5, raw.Item6);
            return true;
        }
    }

    public readonly struct EmberSleepState
    {
        public EmberSleepState(bool windowOpen, int players, int sleeping, int required, double extraRate, bool skipRunning, float skipProgress)
        {
            WindowOpen = windowOpen;
            Players = players;
            Sleeping = sleeping;
            Required = required;
            ExtraRate = extraRate;
            SkipRunning = skipRunning;
            SkipProgress = skipProgress;
        }

        public bool WindowOpen { get; }
        public int Players { get; }
        public int Sleeping { get; }
        public int Required { get; }
        public double ExtraRate { get; }
        public bool SkipRunning { get; }
        public float SkipProgress { get; }
    }

    /// <summary>Ember's sleep: (window open, players, sleeping, required, extra rate, skip running, skip progress).</summary>
    public static class EmberSleepContract
    {
        public const string Id = "meadworks.ember.sleep";
        public static readonly Version ContractVersion = new Version(1, 0);

        public static bool TryRead(Func<Tuple<bool, int, int, int, double, bool, float>> provider, out EmberSleepState state)
        {
            state = default;
            Tuple<bool, int, int, int, double, bool, float> raw;
            try { raw = provider?.Invoke(); }
            catch (Exception) { return false; }
            if (raw == null || raw.Item2 < 0 || raw.Item3 < 0 || raw.Item3 > raw.Item2 || raw.Item4 < 0
                || double.IsNaN(raw.Item5) || raw.Item5 < 0d || float.IsNaN(raw.Item7) || raw.Item7 < 0f || raw.Item7 > 1f) return false;
            state = new EmberSleepState(raw.Item1, raw.Item2, raw.Item3, raw.Item4, raw.Item5, raw.Item6, raw.Item7);
            return true;
        }
    }

    /// <summary>The explore radius in force, in metres; -1 when none.</summary>
    public static class ExploreCurrentContract
    {
        public const string Id = "meadworks.explore.current";
        public static readonly Version ContractVersion = new Version(1, 0);
    }

    /// <summary>A keel's factor on the explore radius at sea.</summary>
    public static class ExploreRadiusContract
    {
        public const string Id = "meadworks.explore.radius";
        public static readonly Version ContractVersion = new Version(1, 0);

        /// <summary>The provider's factor, or 1 when it fails or gives no positive finite number.</summary>
        public static float ReadFactor(Func<float> provider)
        {
            try
            {
                float factor = provider();
                return float.IsNaN(factor) || float.IsInfinity(factor) || factor <= 0f ? 1f : factor;
            }
            catch (Exception) { return 1f; }
        }
    }

    /// <summary>Which mod owns a feature: one capability per feature, answering true.</summary>
    public static class FeatureOwnerContract
    {
        public static readonly Version ContractVersion = new Version(1, 0);
        public static string Id(string feature) => "meadworks.feature_owner." + feature;
    }

    /// <summary>Whether a panel occupies the HUD, and its left, top, width and height.</summary>
    public static class HudOccupiedContract
    {
        public const string Id = "meadworks.hud.occupied";
        public static readonly Version ContractVersion = new Version(1, 0);
    }
}
