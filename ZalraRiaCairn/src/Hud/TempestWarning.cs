using System;
using System.Globalization;
using ZalraRia.Cairn.Localization;

namespace ZalraRia.Cairn.Hud
{
    /// <summary>
    /// One HUD line the Weather and Time panel shows for a Tempest storm: a
    /// countdown while it is coming, the storm's own name while it runs, a short
    /// notice when it clears. <see cref="None" /> shows nothing.
    /// </summary>
    public readonly struct TempestLine
    {
        public TempestLine(TempestLineKind kind, string textKey, string eventKey,
            string countdown, TempestGlyph glyph = TempestGlyph.None)
        {
            Kind = kind;
            TextKey = textKey;
            EventKey = eventKey;
            Countdown = countdown;
            Glyph = glyph;
        }

        /// <summary>Nothing to show this frame.</summary>
        public static TempestLine None =>
            new TempestLine(TempestLineKind.None, "", "", "");

        public TempestLineKind Kind { get; }
        /// <summary>Translation key of the whole line.</summary>
        public string TextKey { get; }
        /// <summary>Translation key of the storm's own name.</summary>
        public string EventKey { get; }
        /// <summary>Remaining warning time, <c>"M:SS"</c>; empty outside the warning.</summary>
        public string Countdown { get; }
        /// <summary>The storm's glyph, or <see cref="TempestGlyph.None" />.</summary>
        public TempestGlyph Glyph { get; }
    }

    /// <summary>
    /// Pure calls behind the warning line: whether the player is in the
    /// storm's path, what one frame shows, and how a countdown reads.
    /// </summary>
    public static class TempestWarning
    {
        /// <summary>
        /// Whether a storm whose path is <paramref name="biomes" /> reaches a
        /// player standing in biome <paramref name="localBiome" />, or one the
        /// reading already marks as affected.
        /// </summary>
        public static bool Reaches(int biomes, int localBiome, bool localAffected)
        {
            return localAffected || (biomes & localBiome) != 0;
        }

        /// <summary>
        /// The line one frame shows: nothing while disabled, out of the
        /// storm's path, or for an unknown event; otherwise the phase's line
        /// with the event's key and glyph, and the countdown while warning.
        /// </summary>
        public static TempestLine Line(bool enabled, TempestKind kind,
            TempestPhase phase, float secondsLeft,
            int biomes, int localBiome, bool localAffected, string token = null)
        {
            if (!enabled || !Reaches(biomes, localBiome, localAffected))
            {
                return TempestLine.None;
            }

            string qualifier = Token(kind);
            string eventKey;
            // A token from the reading wins over the kind, but only if it is one of the known
            // Tokens; any other token falls back to the kind's own key.
            if (token != null && Array.IndexOf(Tokens, token) >= 0)
            {
                eventKey = CairnTextKeys.TempestToken(token);
            }
            else if (qualifier != null)
            {
                eventKey = CairnTextKeys.TempestEvent(kind);
            }
            else
            {
                return TempestLine.None;
            }

            // When the kind is unknown, the glyph comes from the accepted token's position in
            // Tokens.
            TempestGlyph glyph = GlyphOf(qualifier != null ? kind : KindOf(token));
            switch (phase)
            {
                case TempestPhase.Warning:
                    return new TempestLine(TempestLineKind.Warning, "tempest_warning",
                        eventKey, Countdown(secondsLeft), glyph);

                case TempestPhase.Active:
                    return new TempestLine(TempestLineKind.Active, eventKey, eventKey, "", glyph);

                case TempestPhase.Clearing:
                    return new TempestLine(TempestLineKind.Clearing, "tempest_clearing", eventKey, "", glyph);

                default:
                    return TempestLine.None;
            }
        }

        /// <summary>The reading's detail token for a kind, or null for a kind the mod does not know.</summary>
        public static string Token(TempestKind kind)
        {
            // Kinds start at 1, in the same order as Tokens. Kind 0, a negative kind and any kind
            // past the table all give null.
            if ((int)kind <= 0 || (int)kind > Tokens.Length)
            {
                return null;
            }
            return Tokens[(int)kind - 1];
        }

        private static TempestKind KindOf(string token)
        {
            // An unknown token gives IndexOf -1, so the kind becomes 0 and GlyphOf returns None.
            return (TempestKind)(Array.IndexOf(Tokens, token) + 1);
        }

        /// <summary>
        /// The event the weather name is qualified with: none indoors or in a
        /// boss arena, else the environment's own event, else the running
        /// storm of the current line; null otherwise.
        /// </summary>
        public static (string EventKey, TempestGlyph Glyph)? StatusEvent(
            WeatherCategory category, string environment, TempestLine line)
        {
            if (category == WeatherCategory.Indoors || category == WeatherCategory.Boss)
            {
                return null;
            }

            // A Tempest environment name wins over the HUD line. This lets the weather name be
            // qualified even when the line shows nothing.
            string token = WeatherCategories.EventToken(environment);
            if (token != null)
            {
                return (CairnTextKeys.TempestToken(token),
                    GlyphOf(KindOf(token)));
            }

            return line.Kind == TempestLineKind.Active
                ? ((string EventKey, TempestGlyph)?)(line.EventKey, line.Glyph)
                : null;
        }

        /// <summary>The glyph each qualifying event carries.</summary>
        public static TempestGlyph GlyphOf(TempestKind kind)
        {
            switch (kind)
            {
                case TempestKind.Blizzard:
                    return TempestGlyph.Snowflake;

                case TempestKind.Thunderstorm:
                case TempestKind.LightningStorm:
                    return TempestGlyph.Bolt;

                case TempestKind.DenseFog:
                    return TempestGlyph.Cloud;

                case TempestKind.AshStorm:
                case TempestKind.MeteorShower:
                    return TempestGlyph.Star;

                default:
                    return TempestGlyph.None;
            }
        }

        /// <summary>Seconds rounded up to whole seconds, <c>"M:SS"</c>.</summary>
        public static string Countdown(float seconds)
        {
            if (float.IsNaN(seconds) || float.IsInfinity(seconds) || seconds <= 0f)
            {
                return "0:00";
            }

            // Bounded so a bad value cannot overflow the conversion.
            int total = (int)Math.Ceiling(Math.Min(seconds, 359999f));
            return (total / 60).ToString(CultureInfo.InvariantCulture) + ":" +
                (total % 60).ToString("00", CultureInfo.InvariantCulture);
        }

        /// <summary>Detail tokens, one per storm kind, in enum order.</summary>
        public static readonly string[] Tokens =
        {
            "blizzard", "thunderstorm", "lightning_storm", "dense_fog", "ash_storm", "meteor_shower"
        };
    }

    /// <summary>
    /// One validated storm detail reading.
    /// </summary>
    public readonly struct TempestReading
    {
        public TempestReading(int kind, TempestPhase phase, float secondsLeft, int biomes,
            bool localAffected, int revision, string token)
        {
            Kind = kind;
            Phase = phase;
            SecondsLeft = secondsLeft;
            Biomes = biomes;
            LocalAffected = localAffected;
            Revision = revision;
            Token = token ?? "";
        }

        public int Kind { get; }
        public TempestPhase Phase { get; }
        public float SecondsLeft { get; }
        public int Biomes { get; }
        public bool LocalAffected { get; }
        public int Revision { get; }
        public string Token { get; }

        /// <summary>Whether a storm is in any phase.</summary>
        public bool Running => Phase != TempestPhase.Idle;
    }

    /// <summary>
    /// Cairn's consumer of Meadworks' optional Tempest detail contract. A
    /// missing or broken provider simply keeps the HUD inert.
    /// </summary>
    public static class TempestDetail
    {
        public const string Id = "meadworks.weather.events.detail";
        public const float MaximumSecondsLeft = 3600f;

        public static bool TryRead(
            System.Tuple<int, int, float, int, bool, int, string> raw,
            out TempestReading reading)
        {
            reading = default(TempestReading);
            // Item6, the revision, is not checked, so any revision value is accepted.
            if (raw == null || !Valid(raw.Item1, raw.Item2, raw.Item3, raw.Item4, raw.Item5, raw.Item7))
            {
                // Bounds the writer can never produce are a broken
                // counterpart, shown as no detail.
                return false;
            }
            reading = new TempestReading(raw.Item1, (TempestPhase)raw.Item2,
                raw.Item3, raw.Item4, raw.Item5, raw.Item6, raw.Item7);
            return true;
        }

        public static bool TryRead(Func<System.Tuple<int, int, float, int, bool, int, string>> provider, out TempestReading reading)
        {
            reading = default(TempestReading);
            if (provider == null)
            {
                return false;
            }
            System.Tuple<int, int, float, int, bool, int, string> raw;
            try
            {
                // Any exception from the provider counts as no reading, so a failing provider
                // cannot break the HUD.
                raw = provider();
            }
            catch
            {
                return false;
            }
            return TryRead(raw, out reading);
        }

        /// <summary>
        /// The reader's bounds: a phase in 0..3, a countdown between zero and
        /// the maximum, a non-negative kind and path, a quiet row all zero and
        /// empty, and a running row with a kind and a short token of lowercase
        /// letters, digits and underscores.
        /// </summary>
        private static bool Valid(int kind, int phase, float seconds, int biomes, bool local, string token)
        {
            if (kind < 0 || phase < 0 || phase > 3 || biomes < 0)
            {
                return false;
            }
            if (float.IsNaN(seconds) || float.IsInfinity(seconds) || seconds < 0f || seconds > MaximumSecondsLeft)
            {
                return false;
            }
            // Phase 0 is quiet, and a quiet row must carry no kind, time, path, local flag or
            // token. Any leftover value marks the row as broken.
            if (phase == 0)
            {
                return kind == 0 && seconds == 0f && biomes == 0 && !local
                    && string.IsNullOrEmpty(token);
            }
            if (kind == 0 || string.IsNullOrEmpty(token) || token.Length > 32)
            {
                return false;
            }
            foreach (char c in token)
            {
                if (!((c >= 'a' && c <= 'z') || (c >= '0' && c <= '9') || c == '_'))
                {
                    return false;
                }
            }
            return true;
        }

        /// <summary>The read-only detail facade is contract 1.0.</summary>
        public static readonly Version ContractVersion = new Version(1, 0);
    }

    /// <summary>
    /// Once-per-storm center notice, separate from <see cref="TempestWarning" />:
    /// the warning phase is announced exactly once, by the cast's revision
    /// counter.
    /// </summary>
    public sealed class TempestNotice
    {
        private int? announced;

        /// <summary>
        /// Set each frame by the panel view: whether the HUD row is drawn right now.
        /// </summary>
        public static bool HudRowDrawn { get; set; }

        /// <summary>Whether the centre notice is enabled this frame.</summary>
        public static bool CentreEnabled => ShowCentre(HudRowDrawn);

        /// <summary>
        /// Whether the centre notice is enabled, given the HUD row state.
        /// </summary>
        public static bool ShowCentre(bool hudRowDrawn)
        {
            return hudRowDrawn;
        }

        /// <summary>
        /// Whether this reading's warning should be announced: a warning
        /// phase, relevant to the player, and a revision not yet announced.
        /// </summary>
        public bool Update(int revision, TempestPhase phase, bool relevant)
        {
            // Announcing is keyed only by revision: a new warning that keeps the same revision is
            // never announced again, while a revision that changes makes it announce once more.
            if (phase != TempestPhase.Warning || !relevant
                || announced == revision)
            {
                return false;
            }

            announced = revision;
            return true;
        }

        /// <summary>Forget every announcement, as a save load or close expects.</summary>
        public void Reset()
        {
            announced = null;
        }
    }
}
