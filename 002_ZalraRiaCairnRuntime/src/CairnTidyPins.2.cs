using System.Collections.Generic;
using ZalraRia.Cairn.Config;
using ZalraRia.Cairn.Hud;
using ZalraRia.Cyribex.Crucible;
using HarmonyLib;
using UnityEngine;
using UnityEngine.UI;

namespace ZalraRia.Cairn.Runtime
{
    /// <summary>
    /// Keeps minimap pins in a small, faded style and grows only the pin pointed at.
    /// Every write is restored before the next frame and when the setting is switched off.
    /// </summary>
    public static class CairnTidyPins
    {
        /// <summary>
        /// Records each value before and after a write, so a restore can undo just Cairn's own
        /// change.
        /// </summary>
        struct VisualState
        {
            public RectTransform Rect;
            public Vector3 BeforeScale;
            public Vector3 AppliedScale;
            public Graphic Icon;
            public Graphic Check;
            public Color BeforeIcon;
            public Color AppliedIcon;
            public Color BeforeCheck;
            public Color AppliedCheck;
            public GameObject Name;
            public bool BeforeName;
            public bool AppliedName;

            public void Restore()
            {
                // Each field is put back only if it still holds Cairn's value, so a change made by
                // someone else since then is kept.
                if (Rect != null && Rect.localScale == AppliedScale) Rect.localScale = BeforeScale;
                if (Icon != null && Icon.color == AppliedIcon) Icon.color = BeforeIcon;
                if (Check != null && Check.color == AppliedCheck) Check.color = BeforeCheck;
                if (Name != null && Name.activeSelf == AppliedName) Name.SetActive(BeforeName);
            }
        }

        /// <summary>
        /// Holds the writes of the last frame; it is emptied on every Reset.
        /// </summary>
        static readonly List<VisualState> written = new List<VisualState>();

        [HarmonyPatch(typeof(Minimap), nameof(Minimap.Update))]
        internal static class Patches
        {
            /// <summary>
            /// Runs first and restores before the game's Minimap.Update reads pin visuals, so
            /// changes never build up across frames.
            /// </summary>
            [HarmonyPrefix, HarmonyPriority(Priority.First)]
            static void Prefix() => Reset();

            /// <summary>
            /// Runs last so the styling sits on top of other postfixes; the next prefix undoes it.
            /// </summary>
            [HarmonyPostfix, HarmonyPriority(Priority.Last)]
            static void Postfix(Minimap __instance) => Apply(__instance);
        }

        public static void Reset()
        {
            for (int i = 0; i < written.Count; i++) written[i].Restore();
            written.Clear();
        }

        public static void Apply(Minimap map)
        {
            // Restores first, so switching the setting off leaves pins as they were on the very
            // next update.
            Reset();
            var settings = Plugin.Settings;
            if (!Plugin.Ready || !Plugin.AllowsUi || settings == null || !settings.Get<bool>(CairnSettings.Map.TidyPins)
                || map == null) return;

            // A gamepad has no pointer, so the centre of the screen stands in as the cursor.
            var cursor = ZInput.IsGamepadActive()
                ? new Vector2(Screen.width * .5f, Screen.height * .5f)
                : (Vector2)ZInput.pointerPosition;
            bool expanded = map.m_mode == Minimap.MapMode.Large;
            var canvas = map.m_mapImageLarge == null ? null : map.m_mapImageLarge.GetComponentInParent<Canvas>();
            // Overlay canvases need a null camera for the screen-point tests.
            var camera = canvas != null && canvas.renderMode != RenderMode.ScreenSpaceOverlay ? canvas.worldCamera : null;
            bool hovering = expanded && !ZInput.VirtualKeyboardOpen && map.m_mapImageLarge != null
                            && RectTransformUtility.RectangleContainsScreenPoint(map.m_mapImageLarge.rectTransform, cursor, camera);
            Minimap.PinData hovered = null;
            float best = float.MaxValue;
            if (hovering)
                foreach (var pin in map.m_pins)
                {
                    var rect = pin.m_uiElement;
                    // Area pins, those with a world size above 0, and hidden pins are never
                    // hovered or restyled.
                    if (rect == null || !rect.gameObject.activeInHierarchy || pin.m_worldSize > 0
                        || !RectTransformUtility.RectangleContainsScreenPoint(rect, cursor, camera)) continue;
                    // The nearest pin centre wins where pins overlap; squared distance is enough
                    // to compare.
                    float distance = (RectTransformUtility.WorldToScreenPoint(camera, rect.position) - cursor).sqrMagnitude;
                    if (distance >= best) continue;
                    best = distance; hovered = pin;
                }
            bool showAll = expanded
                && CyribexInput.Held(settings.ShortcutEntry(CairnSettings.Map.ShowAllNamesKey), InputContext.Bank);
            float scale = settings.Get<float>(CairnSettings.Map.HoverScale);
            foreach (var pin in map.m_pins)
            {
                var rect = pin.m_uiElement;
                if (rect == null || !rect.gameObject.activeInHierarchy || pin.m_worldSize > 0) continue;

                var icon = pin.m_iconElement;
                var check = pin.m_checkedElement != null ? pin.m_checkedElement.GetComponent<Graphic>() : null;
                var name = pin.m_NamePinData?.PinNameGameObject;
                string type = pin.m_type.ToString();
                bool emphasized = ReferenceEquals(pin, hovered);
                // The before values are read now, after Reset, so they are the game's own values
                // for this frame.
                var state = new VisualState {
                    Rect = rect, BeforeScale = rect.localScale,
                    AppliedScale = rect.localScale * TidyPinRules.Scale(type, emphasized, scale),
                    Icon = icon, BeforeIcon = icon != null ? icon.color : Color.white,
                    Check = check, BeforeCheck = check != null ? check.color : Color.white,
                    Name = name, BeforeName = name != null && name.activeSelf,
                    AppliedName = TidyPinRules.ShowsName(expanded, emphasized, showAll, pin.m_name)
                };
                state.AppliedIcon = state.BeforeIcon;
                state.AppliedCheck = state.BeforeCheck;
                // Alpha multiplies the current alpha: for example 0.8 × 0.5 gives 0.4, and it
                // never goes above the original.
                float opacity = TidyPinRules.Alpha(type, pin.m_checked);
                state.AppliedIcon.a *= opacity;
                state.AppliedCheck.a *= opacity;
                // The state is stored before writing, so a throw part-way still leaves a record
                // that can be restored.
                written.Add(state);

                rect.localScale = state.AppliedScale;
                if (icon != null) icon.color = state.AppliedIcon;
                if (check != null) check.color = state.AppliedCheck;
                if (name != null) name.SetActive(state.AppliedName);
            }
        }
    }
}
