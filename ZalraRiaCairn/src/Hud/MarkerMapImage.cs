using System;
using System.Collections.Generic;

namespace ZalraRia.Cairn.Hud
{
    /// <summary>
    /// Pure values behind the Map Markers panel's large-map minimap: the
    /// player arrow's turn, the opening view, the pin sizing, and the tinted
    /// image the panel renders from the biome grid — fog where the player has
    /// not been, water below the water level, the biome's colour otherwise.
    /// </summary>
    public static class MarkerMapImage
    {
        /// <summary>0xRRGGBB of the fog-of-war colour.</summary>
        public const uint Fog = 0x00B09B71U;
        /// <summary>0xRRGGBB of the water colour.</summary>
        public const uint Water = 0x0044606CU;
        /// <summary>The large-map zoom the panel opens at.</summary>
        public const float StartZoom = 8f;
        /// <summary>The fallback pin size.</summary>
        public const float LargePinSize = 48f;
        /// <summary>The arrow size, as rect height.</summary>
        public const float ArrowSize = 22f;
        /// <summary>The alpha of an unchosen pin that is not hovered.</summary>
        public const float DimmedAlpha = 0.7f;

        /// <summary>
        /// The pin size the panel draws at: the given large-map pin size when
        /// it is a positive finite number, else the fallback size.
        /// </summary>
        public static float PinSize(float largeMapPinSize)
        {
            // A size that is zero, negative, NaN or infinite falls back to LargePinSize (48).
            return !float.IsNaN(largeMapPinSize) && !float.IsInfinity(largeMapPinSize)
                && largeMapPinSize > 0f
                    ? largeMapPinSize
                    : LargePinSize;
        }

        /// <summary>
        /// The arrow turn for a heading: the negated heading, normalised into
        /// (-180, 180] and never -0. A non-finite heading simply keeps north up.
        /// </summary>
        public static float PlayerRotation(float heading)
        {
            if (float.IsNaN(heading) || float.IsInfinity(heading))
            {
                return 0f;
            }

            // C# % keeps the sign of the dividend, so the remainder lies in (-360, 360). For
            // example, heading 270 gives -270 and then 90, and heading -190 gives 190 and then
            // -170.
            float turn = -(heading % 360f);
            if (turn <= -180f)
            {
                turn += 360f;
            }
            if (turn > 180f)
            {
                turn -= 360f;
            }
            // Returns a positive zero in place of -0: a heading of 0 or 360 negates to -0f, and
            // -0f == 0f is true.
            return turn == 0f ? 0f : turn;
        }

        /// <summary>
        /// Where the opening large map centres and how deep it is zoomed: the
        /// player at fractions (0..1, 0..1) at the start zoom. A position
        /// outside the world falls back to the centre at zoom 1.
        /// </summary>
        public static (float x, float y, float zoom) StartView(float playerX, float playerY)
        {
            // Each value must be a fraction between 0 and 1 inclusive. Anything else, including
            // NaN, opens the whole map unzoomed.
            if (float.IsNaN(playerX) || float.IsInfinity(playerX) || float.IsNaN(playerY)
                || float.IsInfinity(playerY) || playerX < 0f || playerX > 1f || playerY < 0f
                || playerY > 1f)
            {
                return (0.5f, 0.5f, 1f);
            }

            return (playerX, playerY, StartZoom);
        }

        /// <summary>
        /// The map tint (0x00RRGGBB) to the same biome's painted minimap colour
        /// (0x00RRGGBB), from each biome's tint; the first biome with a tint wins.
        /// </summary>
        public static IReadOnlyDictionary<uint, uint> Palette(uint meadows, uint blackForest,
            uint swamp, uint mountain, uint plains, uint mistlands, uint ashLands, uint deepNorth)
        {
            // Add skips a key that is already present, so when two biomes share a tint the earlier
            // argument's colour wins. For example, if swamp has the same tint as meadows, it maps
            // to 0x7A8C46.
            var map = new Dictionary<uint, uint>();
            Add(meadows, 0x007A8C46U, map);
            Add(blackForest, 0x0042523AU, map);
            Add(swamp, 0x0062543EU, map);
            Add(mountain, 0x00D2D2CDU, map);
            Add(plains, 0x00BAA85CU, map);
            Add(mistlands, 0x005C6068U, map);
            Add(ashLands, 0x00783A2CU, map);
            Add(deepNorth, 0x00DCE2E8U, map);
            return map;
        }

        /// <summary>
        /// Recomposes the panel's map colours into <paramref name="rgba" />
        /// (<paramref name="count" /> RGBA pixels, red first, alpha forced
        /// opaque): unexplored fog, water below the water level, otherwise the
        /// biome's painted colour where its tint is known, else the tint itself.
        /// </summary>
        public static void Compose(byte[] rgba, int count, Func<int, uint> biome,
            Func<int, bool> explored, Func<int, float> height, float waterLevel,
            IReadOnlyDictionary<uint, uint> palette)
        {
            // Each null argument, whichever it is, is reported under the name rgba.
            if (rgba == null || biome == null || explored == null || height == null
                || palette == null)
            {
                throw new ArgumentNullException(nameof(rgba));
            }
            // The buffer needs at least count*4 bytes. Bytes beyond that are left untouched. A
            // very large count can overflow count*4 and make this check pass wrongly.
            if (count < 0 || rgba.Length < count * 4)
            {
                throw new ArgumentException("The pixel buffer is shorter than the map.",
                    nameof(rgba));
            }

            for (int i = 0; i < count; i++)
            {
                uint rgb;
                // Order matters: unexplored wins over water, and water wins over the biome colour.
                // Height is never read for an unexplored pixel.
                if (!explored(i))
                {
                    rgb = Fog;
                }
                else if (height(i) < waterLevel)
                {
                    rgb = Water;
                }
                else
                {
                    // Only the low 24 bits are compared, so the biome's alpha byte never prevents
                    // a palette match. A tint missing from the palette is drawn as itself.
                    uint tint = biome(i) & 0x00FFFFFFU;
                    rgb = palette.TryGetValue(tint, out uint painted) ? painted : tint;
                }

                // Bytes are written red, green, blue, alpha. For example, Water 0x44606C becomes
                // 44 60 6C FF.
                int o = i * 4;
                rgba[o] = (byte)(rgb >> 16);
                rgba[o + 1] = (byte)(rgb >> 8);
                rgba[o + 2] = (byte)rgb;
                rgba[o + 3] = 0xFF;
            }
        }

        private static void Add(uint tint, uint painted, Dictionary<uint, uint> map)
        {
            uint key = tint & 0x00FFFFFFU;
            if (!map.ContainsKey(key))
            {
                map.Add(key, painted);
            }
        }
    }
}
