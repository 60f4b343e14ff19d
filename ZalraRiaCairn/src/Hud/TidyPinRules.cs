namespace ZalraRia.Cairn.Hud
{
    /// <summary>
    /// How one pin is drawn in tidy mode, as pure values.
    /// </summary>
    public static class TidyPinRules
    {
        /// <summary>How much a regular pin shrinks; the hover bump stacks.</summary>
        public const float IconScale = 0.75f;

        /// <summary>How visible a checked regular pin stays under tidy mode.</summary>
        public const float CheckedAlpha = 0.35f;

        /// <summary>
        /// Whether a pin of this type keeps the game's own look: the player
        /// pin, ping and shout pins stay as they are.
        /// </summary>
        public static bool KeepsGameLook(string pinType)
        {
            // The comparison is exact and case-sensitive, so "player" gets the tidy look.
            return pinType == "Player" || pinType == "Ping" || pinType == "Shout";
        }

        /// <summary>
        /// The canvas scale of a regular pin under tidy mode, optionally
        /// scaled again by the hover scale while the pointer is on it. A
        /// hover scale that is not a number or not above one counts as no bump.
        /// </summary>
        public static float Scale(string pinType, bool hovered, float hoverScale)
        {
            float scale = KeepsGameLook(pinType) ? 1f : IconScale;
            // NaN fails the > 1 test anyway. The explicit check only makes that case obvious. An
            // infinite hover scale passes and gives an infinite scale.
            if (hovered && !float.IsNaN(hoverScale) && hoverScale > 1f)
            {
                scale *= hoverScale;
            }
            return scale;
        }

        /// <summary>
        /// The whole-pin alpha under tidy mode: checked regular pins fade to
        /// <see cref="CheckedAlpha" />, everything else stays opaque.
        /// </summary>
        public static float Alpha(string pinType, bool isChecked)
        {
            return isChecked && !KeepsGameLook(pinType) ? CheckedAlpha : 1f;
        }

        /// <summary>
        /// Whether a pin's name shows: only on the large map, while hovered or
        /// while the show-all toggle is on, never an empty name.
        /// </summary>
        public static bool ShowsName(bool largeMap, bool hovered, bool showAll, string name)
        {
            return largeMap && (hovered || showAll) && !string.IsNullOrEmpty(name);
        }
    }
}
