using System;
using ZalraRia.Cairn.Localization;

namespace ZalraRia.Cairn.Hud
{
    /// <summary>
    /// The immutable HUD snapshot for the native sleeping rows: the counts and
    /// percentages as invariant text, which the panels only render.
    /// </summary>
    public readonly struct SleepDisplay
    {
        /// <summary>Optional Meadworks sleep-display extension capability.</summary>
        public const string CapabilityId = "meadworks.cairn.sleep_display";

        /// <summary>
        /// Whether the rows show: while a skip runs, or while the sleep window
        /// is open with someone asleep; never without players.
        /// </summary>
        public bool Visible { get; }

        /// <summary>The current sleeping player count.</summary>
        public string Sleeping { get; }

        /// <summary>The current player count in the sleep queue.</summary>
        public string Players { get; }

        /// <summary>
        /// The sleeping share of the other players, as a whole percentage,
        /// while an extra sleep rate applies.
        /// </summary>
        public string BoostPercent { get; }

        /// <summary>
        /// The whole timed progress percentage, or an empty value outside
        /// a running skip.
        /// </summary>
        public string SkipPercent { get; }

        public SleepDisplay(
            bool windowOpen,
            int players,
            int sleeping,
            double extraRate,
            bool skipRunning,
            float skipProgress)
        {
            // When there are no players, nothing shows even while a skip runs. A skip shows even
            // when nobody sleeps and the window is shut.
            Visible = players > 0 &&
                (skipRunning || (windowOpen && sleeping > 0));
            Players = Math.Max(0, players).ToString(System.Globalization.CultureInfo.InvariantCulture);
            // The sleeping count is clamped between 0 and players, so it never shows more sleepers
            // than players.
            Sleeping = Math.Max(0, Math.Min(players, sleeping))
                .ToString(System.Globalization.CultureInfo.InvariantCulture);

            // The share is taken over players - 1 and capped at 1. For example, 2 sleeping of 5
            // players gives 2/4, shown as "50". A boost needs at least two players; otherwise it
            // shows "0".
            double share = extraRate > 0d && players > 1
                ? Math.Min(1d, (double)sleeping / (players - 1))
                : 0d;
            BoostPercent = Math.Max(0d, 100d * share)
                .ToString("F0", System.Globalization.CultureInfo.InvariantCulture);
            // Progress is clamped to 0..1 before scaling, so the text stays between "0" and "100".
            // NaN passes through Math.Min and Math.Max as NaN.
            SkipPercent = skipRunning
                ? (100f * Math.Max(0f, Math.Min(1f, skipProgress)))
                    .ToString("F0", System.Globalization.CultureInfo.InvariantCulture)
                : "";
        }

        public static Version ContractVersion { get; } = new Version(1, 0);
    }

    /// <summary>
    /// Geometry and colour for the two native HUD sleeping rows.
    /// </summary>
    public static class SleepRowLayout
    {
        /// <summary>The native player-health slot height.</summary>
        public const float Height = 40f;

        /// <summary>The native one-pixel row gap.</summary>
        public const float Gap = 1f;

        /// <summary>The boost row colour, RGB.</summary>
        public static readonly byte[] BoostColour =
            { 0xFF, 0xB7, 0x5B }; // FF B7 5B - sleep-boost orange
    }
}
