/*
 * Draws a strip on the small minap's edge showing how many players sleep and the skip or boost
 * percent. It draws only while CairnSleep is reading and the small minimap is active; otherwise it
 * hides and reports false. The panel and its parts are created on the first Draw, held in static
 * fields, and rebuilt when the parent changes. The last drawn inputs are cached, so layout and
 * text run only when size, position or the sleep line differ.
 */
using ZalraRia.Cairn.Hud;
using ZalraRia.Cyribex.Crucible.UI;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace ZalraRia.Cairn.Runtime
{
    internal static class CairnMinimapEffects
    {
        internal static bool Draw(Transform root)
        {
            RectTransform small = Minimap.instance?.m_smallRoot?.transform as RectTransform;
            // Any missing piece hides the panel and returns false.
            if (!CairnSleep.Reading || small == null || !small.gameObject.activeInHierarchy || !(root is RectTransform panelParent)) { Hide(); return false; }
            // A new parent, or a panel Unity has already destroyed, clears every static field so
            // the code below rebuilds under the current root.
            if (panel != null && (panel.Root == null || owner != root)) Dispose();
            // Measures against the map image when there is one, otherwise against the small root.
            RectTransform smallMap = Minimap.instance.m_mapImageSmall != null ? Minimap.instance.m_mapImageSmall.rectTransform : small;
            // The corner is converted into the panel parent's local space, and the width is the
            // span from xMin to xMax along that same yMin edge.
            Vector3 topLeft = panelParent.InverseTransformPoint(smallMap.TransformPoint(new Vector3(smallMap.rect.xMin, smallMap.rect.yMin)));
            float width = panelParent.InverseTransformPoint(smallMap.TransformPoint(new Vector3(smallMap.rect.xMax, smallMap.rect.yMin))).x - topLeft.x;
            RectTransform screenFrame = KitMapFrames.ShownSmallFrame();
            if (screenFrame != null)
            {
                float screenTop = panelParent.InverseTransformPoint(screenFrame.TransformPoint(new Vector3(screenFrame.rect.xMin, screenFrame.rect.yMin))).y;
                // Keeps the lower of the two edges; for example, an image edge at −100 and a frame
                // edge at −110 gives −110.
                if (screenTop < topLeft.y) topLeft.y = screenTop;
            }
            if (panel == null)
            {
                panel = KitHudPanel.Create(root, "Cairn_MinimapEffects", new Vector2(width, SleepRowLayout.Height), Vector2.zero, "com.cyribex.cairn", "Cairn_MinimapEffects");
                // On failure the other statics stay null, so the next Draw tries again.
                if (panel == null) return false;
                owner = root;
                moon = Glyph("Moon", KitGlyphSprites.Of(KitGlyph.Moon));
                bed = Glyph("Bed", KitGlyphSprites.Of(KitGlyph.Sleep));
                count = Text("SleepCount", Cream, TextAlignmentOptions.Center);
                boost = Text("SleepBoost", new Color32(SleepRowLayout.BoostColour[0], SleepRowLayout.BoostColour[1], SleepRowLayout.BoostColour[2], 255), TextAlignmentOptions.MidlineLeft);
                // As the first sibling, the plate renders behind the glyphs and text; it stays
                // hidden until dressed.
                plate = Glyph("SleepPlate", null); plate.color = Color.white; plate.preserveAspect = false; plate.transform.SetAsFirstSibling(); plate.gameObject.SetActive(false);
                for (int i = 0; i < rivets.Length; i++) rivets[i] = Glyph("SleepRivet" + i, KitHudArt.IronRivet);
                foreach (Image rivet in rivets) { rivet.color = Color.white; rivet.gameObject.SetActive(false); }
            }
            // Dressing is tried on every Draw until it succeeds. Success clears the cache, so the
            // next layout shows the plate and rivets.
            if (!dressed && KitHudArt.DressAsGameIron(plate)) { dressed = true; drawn = null; plate.gameObject.SetActive(true); foreach (Image rivet in rivets) rivet.gameObject.SetActive(true); }
            // The position is measured from the parent's top-left corner with y growing downward,
            // plus one unit.
            Vector2 position = new Vector2(topLeft.x - panelParent.rect.xMin, panelParent.rect.yMax - topLeft.y + 1f);
            SleepDisplay line = CairnSleep.Line; var input = (width, position.x, position.y, line.Sleeping, line.Players, line.SkipPercent, line.BoostPercent);
            // Tuple equality compares every field, so unchanged input only refreshes visibility.
            if (drawn == input) { panel.Update(true, false, 1f, 0f); return true; }
            drawn = input;
            Place(plate.rectTransform, 0, 0, width, SleepRowLayout.Height);
            // Four rivets, two at the top corners and two lower down, mirrored from the right edge
            // by the same inset.
            Place(rivets[0].rectTransform, SleepRowCells.RivetInset, SleepRowCells.RivetInset, SleepRowCells.Rivet, SleepRowCells.Rivet);
            Place(rivets[1].rectTransform, width - SleepRowCells.RivetInset - SleepRowCells.Rivet, SleepRowCells.RivetInset, SleepRowCells.Rivet, SleepRowCells.Rivet);
            Place(rivets[2].rectTransform, SleepRowCells.RivetInset, 28, SleepRowCells.Rivet, SleepRowCells.Rivet);
            Place(rivets[3].rectTransform, width - SleepRowCells.RivetInset - SleepRowCells.Rivet, 28, SleepRowCells.Rivet, SleepRowCells.Rivet);
            var cells = new SleepRowCells(width, SleepRowLayout.Height);
            Place(moon.rectTransform, cells.MoonX, 11, SleepRowCells.Moon, SleepRowCells.Moon); Place(bed.rectTransform, cells.BedX, 10, SleepRowCells.Bed, SleepRowCells.Bed);
            Place(count.rectTransform, cells.CountX, 0, cells.CountWidth, SleepRowLayout.Height); Place(boost.rectTransform, cells.BoostX, 0, SleepRowCells.BoostWidth, SleepRowLayout.Height);
            panel.Root.sizeDelta = new Vector2(width, SleepRowLayout.Height); panel.SetPosition(position);
            // Empty counts show as 0; for example, "" and "4" give "0/4".
            count.text = (line.Sleeping.Length > 0 ? line.Sleeping : "0") + "/" + (line.Players.Length > 0 ? line.Players : "0");
            // With nobody asleep, the count and the bed fade to 0.6 alpha.
            bool none = line.Sleeping.Length == 0 || line.Sleeping == "0"; count.color = new Color(Cream.r, Cream.g, Cream.b, none ? .6f : 1f); bed.color = new Color(1, .84f, .45f, none ? .6f : 1f);
            // A skip percent wins when present. Otherwise the boost shows with a plus: skip "" and
            // boost "15" give "+15%".
            boost.text = line.SkipPercent.Length > 0 ? line.SkipPercent + "%" : "+" + (line.BoostPercent.Length > 0 ? line.BoostPercent : "0") + "%";
            panel.Update(true, false, 1f, 0f); return true;
        }
        private static Image Glyph(string name, Sprite sprite)
        {
            GameObject go = new GameObject(name, typeof(RectTransform), typeof(Image)); go.transform.SetParent(panel.Content, false);
            Image image = go.GetComponent<Image>(); image.sprite = sprite; image.preserveAspect = true; image.color = new Color(1, .84f, .45f); image.raycastTarget = false; return image;
        }
        private static TMP_Text Text(string name, Color colour, TextAlignmentOptions alignment)
        {
            TMP_Text text = KitCanvas.Text(panel.Content, name, "", 14, colour, alignment); text.raycastTarget = false; text.textWrappingMode = TextWrappingModes.NoWrap; text.overflowMode = TextOverflowModes.Overflow; return text;
        }
        private static void Place(RectTransform rect, float x, float y, float width, float height)
        {
            // Anchor and pivot sit at the top-left corner, and y is negated so larger y moves the
            // element down.
            rect.anchorMin = rect.anchorMax = rect.pivot = new Vector2(0, 1); rect.anchoredPosition = new Vector2(x, -y); rect.sizeDelta = new Vector2(width, height);
        }
        internal static void Hide() => panel?.Update(false, false, 1f, 0f);
        /// <summary>
        /// Resetting the cache and the dressed flag makes a rebuilt panel dress and lay out again.
        /// </summary>
        internal static void Dispose() { drawn = null; dressed = false; panel?.Dispose(); panel = null; owner = null; count = boost = null; bed = moon = plate = null; for (int i = 0; i < rivets.Length; i++) rivets[i] = null; }
        private static KitHudPanel panel; private static Transform owner; private static TMP_Text boost, count;
        private static Image plate, moon, bed; private static readonly Image[] rivets = new Image[4]; private static bool dressed; private static readonly Color Cream = new Color(1, .9f, .68f);
        /// <summary>
        /// The last input that was laid out; null forces a full layout on the next Draw.
        /// </summary>
        private static (float, float, float, string, string, string, string)? drawn;
    }
}
