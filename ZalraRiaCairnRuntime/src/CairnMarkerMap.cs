/*
 * Shows Valheim's minimap as a clickable board of pins, where each click flips whether one pin is
 * shown. Create returns a view only while a minimap exists. Each Refresh builds the background
 * picture once, from the minimap's colours, explored bits and heights, and centres the camera
 * once. It then reloads the saved choices, plans the pins and hands them to the view, followed by
 * the player arrow. A click toggles a pin against freshly loaded choices. A real change is saved,
 * the map is redrawn, and OnChanged is raised. Dispose destroys the two textures this class
 * creates.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using ZalraRia.Cairn.Hud;
using ZalraRia.Cairn.Integration;
using ZalraRia.Cyribex.Crucible;
using ZalraRia.Cyribex.Crucible.UI;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace ZalraRia.Cairn.Runtime
{
    /// <summary>
    /// The thing layer as a map: Valheim's own minimap picture (explored area,
    /// biome tint, heights) built once, each pin at its spot under its own
    /// glyph — one click crosses it off, one more puts it back. The player
    /// arrow rotates with the look; the frame is the gamepad camera's, panned
    /// and zoomed with the stick and LT/RT.
    /// </summary>
    public sealed class CairnMarkerMap : IDisposable
    {
        /// <summary>
        /// Raised after a click has changed a choice and the new choices have been saved and drawn.
        /// </summary>
        public Action<MarkerChoices> OnChanged { get; set; }

        /// <summary>
        /// Raised with the pin's type string, in place of a flip, when the toggle reports that the
        /// whole type is shown.
        /// </summary>
        public Action<string> OnShownByType { get; set; }

        private readonly KitMapView view;
        private Texture2D picture;
        private Sprite arrow;
        /// <summary>
        /// Once composing fails, this stays set, so later refreshes do not retry and the map keeps
        /// showing pins only.
        /// </summary>
        private bool pictureFailed;
        /// <summary>
        /// Lets Frame run only on the first Refresh, so redraws after clicks keep the current pan
        /// and zoom.
        /// </summary>
        private bool framed;
        /// <summary>
        /// The latest plan, whose Pins are handed to the view in the same order, so a clicked index
        /// addresses them directly.
        /// </summary>
        private MarkerMapPlan plan;

        /// <summary>
        /// White with a reduced alpha, so a hidden pin keeps its icon colours but fades.
        /// </summary>
        private static readonly Color Dimmed = new Color(1f, 1f, 1f, MarkerMapImage.DimmedAlpha);

        private CairnMarkerMap(KitMapView view)
        {
            this.view = view;
            view.OnSelect = Clicked;
        }

        public static CairnMarkerMap Create(RectTransform parent, Vector2 at, Vector2 size)
        {
            // With no minimap there are no pin positions or map data, so callers must handle null
            // here.
            if (Minimap.instance == null) return null;
            KitMapView view = KitMapView.Create(parent, "CairnMarkers", at, size);
            if (view != null) KitTooltip.Set(view.Root.gameObject, CairnText.Text("ui_tab_markers"), CairnText.Text("ui_help_marker_map"))
                ;
            return view == null ? null : new CairnMarkerMap(view);
        }

        /// <summary>The map picture, built once.</summary>
        private void BuildPicture(Minimap minimap)
        {
            if (picture != null || pictureFailed) return;
            try
            {
                int size = minimap.m_textureSize;
                int count = size * size;
                // Colours and own exploration must each hold size × size entries; otherwise the
                // throw lands in the catch and the map falls back to pins only.
                Color32[] tints = minimap.m_mapTexture.GetPixels32();
                BitArray own = minimap.m_explored;
                // Other players' exploration counts only when the minimap is set to show shared
                // map data.
                BitArray others = minimap.m_showSharedMapData ? minimap.m_exploredOthers : null;
                if (tints.Length != count || own == null || own.Length != count) throw new InvalidOperationException("map data size");

                // Heights are null when the texture cannot be read; every spot then gets water +
                // 1.
                float[] heights = Heights(minimap.m_heightTexture, count);
                // Falls back to 30 when no ZoneSystem exists yet.
                float water = ZoneSystem.instance != null ? ZoneSystem.instance.m_waterLevel : 30f;
                IReadOnlyDictionary<uint, uint> biomes = MarkerMapImage.Palette(
                    Rgb(minimap.m_meadowsColor), Rgb(minimap.m_blackforestColor), Rgb(minimap.m_swampColor),
                    Rgb(minimap.m_mountainColor), Rgb(minimap.m_heathColor), Rgb(minimap.m_mistlandsColor),
                    Rgb(minimap.m_ashlandsColor), Rgb(minimap.m_deepnorthColor));
                // Four bytes per pixel in RGBA order. For example, a texture size of 256 gives
                // 65,536 pixels and 262,144 bytes.
                byte[] raw = new byte[count * 4];
                MarkerMapImage.Compose(raw, count,
                    i => Rgb(tints[i]),
                    i => own[i] || others != null && others[i],
                    heights == null ? (Func<int, float>)(_ => water + 1f) : i => heights[i],
                    water, biomes);

                // RGBA32 with no mipmaps matches the raw buffer's layout and length exactly, which
                // LoadRawTextureData requires.
                picture = new Texture2D(size, size, TextureFormat.RGBA32, false)
                {
                    name = "Cairn_MarkerMap",
                    wrapMode = TextureWrapMode.Clamp,
                    filterMode = FilterMode.Bilinear,
                };
                picture.LoadRawTextureData(raw);
                // The second argument makes the texture no longer readable, so Unity frees its
                // CPU-side copy after upload.
                picture.Apply(false, true);
            }
            catch (Exception ex)
            {
                pictureFailed = true;
                // Drops a texture created before the failure, so none is leaked.
                if (picture != null) UnityEngine.Object.Destroy(picture);
                picture = null;
                Plugin.Log?.Warning($"Markers map picture unavailable, the map shows pins only: {ex.GetType().Name}: {ex.Message}");
            }
        }

        /// <summary>
        /// Valheim's own half-float height texture, read without an async
        /// download — null where it cannot be read, and every spot then counts
        /// as just above the water.
        /// </summary>
        private static float[] Heights(Texture2D texture, int count)
        {
            // Only RHalf is read: one 16-bit half float per pixel, taken as ushort.
            if (texture == null || texture.format != TextureFormat.RHalf) return null;
            Unity.Collections.NativeArray<ushort> halves = texture.GetRawTextureData<ushort>();
            // A buffer shorter than the pixel count would overrun in the loop below.
            if (halves.Length < count) return null;
            float[] heights = new float[count];
            for (int i = 0; i < count; i++) heights[i] = Mathf.HalfToFloat(halves[i]);
            return heights;
        }

        /// <summary>The player arrow, built once: pale with a dark edge, on clear.</summary>
        private Sprite Arrow()
        {
            if (arrow != null) return arrow;
            const int drawn = 32;
            // One byte per pixel from 0 to 255, in rows of 32; each byte is used both as the
            // shape's coverage and as its alpha.
            byte[] shape = HudIcons.PlayerArrow(drawn);
            Color32[] pixels = new Color32[drawn * drawn];
            for (int gy = 0; gy < drawn; gy++) for (int gx = 0; gx < drawn; gx++)
            {
                    int around = 0;
                    // Takes the strongest coverage within two pixels in each direction, so the
                    // alpha spreads two pixels past the shape. Just outside a solid edge, edge is
                    // 0, which gives dark ink at full alpha and forms the outline.
                    for (int dy = -2; dy <= 2; dy++) for (int dx = -2; dx <= 2; dx++)
                        {
                            int sx = gx + dx, sy = gy + dy;
                            if (sx >= 0 && sy >= 0 && sx < drawn && sy < drawn) around = Math.Max(around, shape[sy * drawn + sx]);
                        }

                    float edge = shape[gy * drawn + gx] / 255f;
                    Color32 ink = Color32.Lerp(new Color32(40, 28, 18, 255), new Color32(255, 250, 235, 255), edge);
                    ink.a = (byte)Math.Max(around, shape[gy * drawn + gx]);
                    // SetPixels32 fills from the bottom row up, so the shape's row gy is written
                    // to row drawn − 1 − gy to keep it upright.
                    pixels[(drawn - 1 - gy) * drawn + gx] = ink;
                }

            Texture2D texture = new Texture2D(drawn, drawn, TextureFormat.RGBA32, false)
            {
                name = "Cairn_PlayerArrow",
                filterMode = FilterMode.Bilinear,
                wrapMode = TextureWrapMode.Clamp,
            };
            texture.SetPixels32(pixels);
            texture.Apply(false, true);
            // The centre pivot makes Rotation turn the arrow about its middle.
            arrow = Sprite.Create(texture, new Rect(0, 0, drawn, drawn), new Vector2(0.5f, 0.5f), 100f);
            arrow.name = texture.name;
            return arrow;
        }

        /// <summary>
        /// Packs the colour as 0xRRGGBB and drops alpha; for example, (255, 128, 0) becomes
        /// 0xFF8000.
        /// </summary>
        private static uint Rgb(Color32 c) => (uint)c.r << 16 | (uint)c.g << 8 | c.b;

        /// <summary>The map, the pins under their choices, the arrow at the look. Null when there is no minimap.</summary>
        public MarkerMapPlan Refresh()
        {
            Minimap minimap = Minimap.instance;
            if (minimap == null) return null;
            BuildPicture(minimap);
            view.SetMap(picture);
            Frame(minimap);

            // Choices are reloaded on every Refresh, so saves made elsewhere show up too.
            MarkerChoices choices = CairnMarkers.Load();
            List<Minimap.PinData> pins = minimap.m_pins.Where(p => p != null).ToList();
            plan = MarkerMapPlan.Build(pins.Select(p => new MapPinInfo(p.m_type.ToString(), p.m_pos.x, p.m_pos.z, p.m_name)), choices);

            // Each pin's own icon, keyed by its type, spot and name.
            Dictionary<(string type, float x, float z, string name), Sprite> icons = pins
                .GroupBy(p => (p.m_type.ToString(), p.m_pos.x, p.m_pos.z, p.m_name ?? ""))
                .ToDictionary(g => g.Key, g => g.First().m_icon);
            // Pins that share type, spot and name share one key, and the first pin's icon wins.
            // Null names become "" both in the key and at the lookup below, so the two match.
            List<KitMapPin> drawn = new List<KitMapPin>(plan.Pins.Count);
            float size = MarkerMapImage.PinSize(minimap.m_pinSizeLarge); // the large minimap's pin size, not the small one's
            foreach (MarkerMapPin planned in plan.Pins)
            {
                // Only x and z place a pin on the map, so the world height is passed as 0.
                minimap.WorldToMapPoint(new Vector3(planned.Pin.X, 0f, planned.Pin.Z), out float x, out float y);
                icons.TryGetValue((planned.Pin.Type, planned.Pin.X, planned.Pin.Z, planned.Pin.Name ?? ""), out Sprite sprite);
                // If no icon was found, the type's default sprite is used instead. The type string
                // came from the enum's ToString, so it parses back.
                if (sprite == null && Enum.TryParse(planned.Pin.Type, out Minimap.PinType type)) sprite = minimap.GetSprite(type);
                // Empty or null names stay as they are. Otherwise the name is localized, and the
                // raw name is kept when Localization is missing or returns null.
                string label = string.IsNullOrEmpty(planned.Pin.Name) ? planned.Pin.Name : global::Localization.instance?.Localize(planned.Pin.Name) ?? planned.Pin.Name;
                drawn.Add(new KitMapPin(new Vector2(x, y), sprite, label)
                {
                    Size = size,
                    Tint = planned.Shown == MarkerShown.Hidden ? Dimmed : Color.white,
                });
            }

            // The player on the map is a pin too, added after the things they marked.
            Player player = Player.m_localPlayer;
            Sprite arrow = Arrow();
            if (player != null && arrow != null)
            {
                minimap.WorldToMapPoint(player.transform.position, out float mx, out float my);
                // The heading comes from the horizontal part of the look direction only.
                Vector3 look = player.transform.forward;
                drawn.Add(new KitMapPin(new Vector2(mx, my), arrow, "", true)
                {
                    Size = MarkerMapImage.ArrowSize,
                    Rotation = MarkerMapImage.PlayerRotation(Compass.Heading(look.x, look.z)),
                });
            }

            // The pin order is the plan's order, with the arrow last and past the plan's range.
            view.SetPins(drawn);
            return plan;
        }

        private void Frame(Minimap minimap)
        {
            if (framed) return;
            // Set before the player check, so a missing player still frames only once; StartView
            // then gets NaN anchors.
            framed = true;
            Player player = Player.m_localPlayer;
            float anchorX = float.NaN, anchorY = float.NaN;
            if (player != null) minimap.WorldToMapPoint(player.transform.position, out anchorX, out anchorY);
            (float x, float y, float zoom) = MarkerMapImage.StartView(anchorX, anchorY);
            view.Camera.SetZoom(zoom);
            view.Camera.CenterOn(new KitVector(x, y));
        }

        /// <summary>The stick pans, the triggers zoom.</summary>
        public void Pad(Vector2 stick, float zoomAxis, bool select, float deltaTime) => view.Pad(stick, zoomAxis, select, deltaTime);

        /// <summary>
        /// Callbacks are cleared first, so nothing fires while the view is torn down.
        /// </summary>
        public void Dispose()
        {
            OnChanged = null;
            OnShownByType = null;
            plan = null;
            view.Dispose();
            if (picture != null) UnityEngine.Object.Destroy(picture);
            picture = null;
            if (arrow != null)
            {
                // Destroying a Sprite does not destroy its texture, so the texture made in Arrow
                // goes separately.
                UnityEngine.Object.Destroy(arrow.texture);
                UnityEngine.Object.Destroy(arrow);
            }

            arrow = null;
        }

        /// <summary>One click: the pin's choice flips, or, when its whole type is shown, that type is reported.</summary>
        private void Clicked(int index)
        {
            // Ignores clicks that land outside the plan's pins, such as one on the appended arrow.
            if (plan == null || index < 0 || index >= plan.Pins.Count) return;
            MarkerToggle toggle = plan.Toggle(index, CairnMarkers.Load());
            if (toggle.ShownByType)
            {
                OnShownByType?.Invoke(plan.Pins[index].Pin.Type);
                return;
            }

            // Nothing is saved or redrawn when the toggle changed nothing.
            if (!toggle.Changed) return;
            CairnMarkers.Save(toggle.Choices);
            // Rebuilds the plan before listeners run, so they see indices that match the new
            // choices.
            Refresh();
            OnChanged?.Invoke(toggle.Choices);
        }
    }
}
