/*
 * Runs after every Minimap.Update to enlarge, fade and label map pins, keeping for each pin the
 * value found and the value written. Apply picks the hovered pin, computes each styled pin's
 * target with TidyPinRules, and writes only values that differ from what is on screen; pins that
 * have left the map are restored and forgotten. Reset restores every recorded pin and empties the
 * record, and Apply calls it when readiness, UI or the setting goes away. The four static
 * collections persist between frames and are touched only from this code.
 */
using System.Collections.Generic;
using ZalraRia.Cyribex.Crucible;
using ZalraRia.Cairn.Config;
using ZalraRia.Cairn.Hud;
using HarmonyLib;
using UnityEngine;
using UnityEngine.UI;

namespace ZalraRia.Cairn.Runtime
{
    // Own lens on the map: the hovered pin grows, the held key reveals names,
    // and pins fade by type and state. Every value written is snapshotted
    // beside the value Cairn wrote, so a restored game reads exactly what was there, and a
    // value the game changed between frames is recognised and left to the game.
    public static class CairnTidyPins
    {
        /// <summary>
        /// Before and After pairs for scale, icon colour, check colour and name visibility, with
        /// the objects they were read from so a replaced object is detected.
        /// </summary>
        struct VisualState
        {
            public RectTransform Rect;
            public Vector3 BeforeScale, AppliedScale;
            public Graphic Icon, Check;
            /// <summary>
            /// The checked element the Check graphic was taken from, so GetComponent runs again
            /// only when the pin's checked element changes.
            /// </summary>
            public GameObject CheckSource;
            public Color BeforeIcon, AppliedIcon;
            public Color BeforeCheck, AppliedCheck;
            public GameObject Name;
            public bool BeforeName, AppliedName;

            /// <summary>
            /// Each value goes back only if it still equals what Cairn wrote: if Cairn wrote scale
            /// 1.5 and the game has since set 2, the 2 stays.
            /// </summary>
            public void Restore()
            {
                if (Rect != null && Rect.localScale == AppliedScale)
                {
                    Rect.localScale = BeforeScale;
                }
                if (Icon != null && Icon.color == AppliedIcon)
                {
                    Icon.color = BeforeIcon;
                }
                if (Check != null && Check.color == AppliedCheck)
                {
                    Check.color = BeforeCheck;
                }
                if (Name != null && Name.activeSelf == AppliedName)
                {
                    Name.SetActive(BeforeName);
                }
            }
        }

        /// <summary>
        /// Last state written for each pin; a pin is a key here exactly while Cairn has values on
        /// it.
        /// </summary>
        static readonly Dictionary<Minimap.PinData, VisualState> written = new Dictionary<Minimap.PinData, VisualState>();
        /// <summary>
        /// Pins styled in the current frame, rebuilt on every Apply.
        /// </summary>
        static readonly HashSet<Minimap.PinData> seen = new HashSet<Minimap.PinData>();
        /// <summary>
        /// Scratch list reused for stale pins.
        /// </summary>
        static readonly List<Minimap.PinData> gone = new List<Minimap.PinData>();
        /// <summary>
        /// Caches each pin type's string so ToString runs once per type.
        /// </summary>
        static readonly Dictionary<Minimap.PinType, string> typeNames = new Dictionary<Minimap.PinType, string>();

        public static void Reset()
        {
            // Restore on the copied struct still writes through to the referenced UI objects.
            foreach (var state in written.Values)
            {
                state.Restore();
            }
            written.Clear();
        }

        public static void Apply(Minimap map)
        {
            var settings = Plugin.Settings;
            // When any condition fails, earlier writes are reverted once and nothing new is
            // written until they all hold again.
            if (!Plugin.Ready || !Plugin.AllowsUi || settings == null
                || !settings.Get<bool>(CairnSettings.Map.TidyPins) || map == null)
            {
                if (written.Count > 0)
                {
                    Reset();
                }
                return;
            }

            // A gamepad uses the screen centre as the pointer, for example (960, 540) on a 1920 by
            // 1080 screen.
            Vector2 pointer = ZInput.IsGamepadActive()
                ? new Vector2(Screen.width * 0.5f, Screen.height * 0.5f)
                : (Vector2)ZInput.pointerPosition;

            bool large = map.m_mode == Minimap.MapMode.Large;
            // An overlay canvas needs a null camera for the point tests; any other render mode
            // uses the canvas's world camera.
            var canvas = map.m_mapImageLarge != null ? map.m_mapImageLarge.GetComponentInParent<Canvas>() : null;
            Camera camera = canvas != null && canvas.renderMode != RenderMode.ScreenSpaceOverlay
                ? canvas.worldCamera : null;
            // Hover is only possible on the large map, with the virtual keyboard closed and the
            // pointer inside the map image.
            bool inMap = large
                && !ZInput.VirtualKeyboardOpen
                && map.m_mapImageLarge != null
                && RectTransformUtility.RectangleContainsScreenPoint(map.m_mapImageLarge.rectTransform, pointer, camera);

            // Of the pins under the pointer, the one whose centre is nearest wins.
            Minimap.PinData hovered = null;
            if (inMap)
            {
                float best = float.MaxValue;
                foreach (var pin in map.m_pins)
                {
                    var rect = pin.m_uiElement;
                    // The same filter as in the styling loop below, so only a pin that will be
                    // styled can be hovered; pins with a positive world size are left alone.
                    if (rect == null || !rect.gameObject.activeInHierarchy || pin.m_worldSize > 0f)
                    {
                        continue;
                    }
                    if (!RectTransformUtility.RectangleContainsScreenPoint(rect, pointer, camera))
                    {
                        continue;
                    }
                    // Squared screen distance avoids a square root; a pin centre 3 and 4 pixels
                    // away scores 25.
                    Vector2 distance = RectTransformUtility.WorldToScreenPoint(camera, rect.position) - pointer;
                    float squared = distance.sqrMagnitude;
                    if (squared < best)
                    {
                        best = squared;
                        hovered = pin;
                    }
                }
            }

            // Names all show only on the large map while the configured shortcut is held in the
            // map-open context.
            bool showAll = large && CyribexInput.Held(settings.ShortcutEntry(CairnSettings.Map.ShowAllNamesKey), InputContext.MapOpen);
            float hoverScale = settings.Get<float>(CairnSettings.Map.HoverScale);
            seen.Clear();

            foreach (var pin in map.m_pins)
            {
                var rect = pin.m_uiElement;
                if (rect == null || !rect.gameObject.activeInHierarchy || pin.m_worldSize > 0f)
                {
                    continue;
                }

                VisualState prior;
                bool known = written.TryGetValue(pin, out prior);

                var icon = pin.m_iconElement;
                var checkedElement = pin.m_checkedElement;
                // The cached Check graphic is reused while the checked element is the same object;
                // a pin without one gets null.
                Graphic check = known && prior.CheckSource == checkedElement ? prior.Check
                    : checkedElement != null ? checkedElement.GetComponent<Graphic>() : null;
                var nameObject = pin.m_NamePinData?.PinNameGameObject;

                string type;
                if (!typeNames.TryGetValue(pin.m_type, out type))
                {
                    typeNames[pin.m_type] = type = pin.m_type.ToString();
                }

                bool hover = ReferenceEquals(pin, hovered);
                // A Before value carries over only if the object is the same and still shows what
                // Cairn applied; otherwise the current value is the new baseline. With scale 1 and
                // hover factor 1.5, the next frame reads 1.5, keeps Before at 1 and writes 1.5
                // again instead of 2.25. A missing icon or check uses white, and a missing name
                // object counts as hidden.
                var state = new VisualState
                {
                    Rect = rect,
                    Icon = icon,
                    Check = check,
                    CheckSource = checkedElement,
                    Name = nameObject,
                    BeforeScale = known && prior.Rect == rect && rect.localScale == prior.AppliedScale
                        ? prior.BeforeScale : rect.localScale,
                    BeforeIcon = icon == null ? Color.white
                        : known && prior.Icon == icon && icon.color == prior.AppliedIcon ? prior.BeforeIcon : icon.color,
                    BeforeCheck = check == null ? Color.white
                        : known && prior.Check == check && check.color == prior.AppliedCheck ? prior.BeforeCheck : check.color,
                    BeforeName = nameObject != null && (known && prior.Name == nameObject && nameObject.activeSelf == prior.AppliedName
                        ? prior.BeforeName : nameObject.activeSelf),
                    AppliedName = TidyPinRules.ShowsName(large, hover, showAll, pin.m_name),
                };
                // Scale always multiplies the baseline, never the previous result, so growth does
                // not compound across frames.
                state.AppliedScale = state.BeforeScale * TidyPinRules.Scale(type, hover, hoverScale);
                state.AppliedIcon = state.BeforeIcon;
                state.AppliedCheck = state.BeforeCheck;
                // One alpha factor fades icon and check alike: baseline alpha 1 with factor 0.5
                // gives 0.5.
                float alpha = TidyPinRules.Alpha(type, pin.m_checked);
                state.AppliedIcon.a *= alpha;
                state.AppliedCheck.a *= alpha;

                // The state is recorded before writing, so Restore and the next frame know what
                // was written.
                written[pin] = state;
                seen.Add(pin);

                // Each value is written only when it differs, leaving values that already match
                // untouched.
                if (rect.localScale != state.AppliedScale)
                {
                    rect.localScale = state.AppliedScale;
                }
                if (icon != null && icon.color != state.AppliedIcon)
                {
                    icon.color = state.AppliedIcon;
                }
                if (check != null && check.color != state.AppliedCheck)
                {
                    check.color = state.AppliedCheck;
                }
                if (nameObject != null && nameObject.activeSelf != state.AppliedName)
                {
                    nameObject.SetActive(state.AppliedName);
                }
            }

            // A destroyed pin takes its entry with it, so no frame costs more than a comparison.
            if (written.Count != seen.Count)
            {
                // Each pin in seen was also put into written this frame, so equal counts mean
                // every entry was seen and nothing is stale.
                gone.Clear();
                foreach (var pin in written.Keys)
                {
                    if (!seen.Contains(pin))
                    {
                        gone.Add(pin);
                    }
                }
                // Stale pins are gathered first because removing keys while enumerating the
                // dictionary would throw.
                foreach (var pin in gone)
                {
                    var state = written[pin];
                    state.Restore();
                    written.Remove(pin);
                }
                gone.Clear();
            }
        }

        // Runs after the game's own update, so the visual state Cairn reads is already final.
        [HarmonyPatch(typeof(Minimap), "Update")]
        internal static class Patches
        {
            /// <summary>
            /// Last priority places this after other postfixes on the same method.
            /// </summary>
            [HarmonyPostfix, HarmonyPriority(Priority.Last)]
            private static void Postfix(Minimap __instance)
            {
                Apply(__instance);
            }
        }
    }
}
