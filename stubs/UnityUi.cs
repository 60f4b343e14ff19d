// Stand-in for Unity's UI (UnityEngine.UI, UnityEngine.EventSystems) and TextMeshPro (TMPro): widgets
// keep their state; nothing is drawn.
using System;
using UnityEngine;

namespace UnityEngine.UI
{
    /// <summary>
    /// Imitates Unity UI and TextMeshPro widgets as property holders that can be set and read back.
    /// </summary>
    public class Graphic : Behaviour
    {
        public Color color { get; set; } = Color.white;
        public bool raycastTarget { get; set; } = true;
        public RectTransform rectTransform => (RectTransform)transform;
    }

    public class Image : Graphic
    {
        public Sprite sprite { get; set; }
        public bool preserveAspect { get; set; }
    }

    public class RawImage : Graphic
    {
        public Texture2D texture { get; set; }
    }

    public class Selectable : Behaviour
    {
    }

    public class Button : Selectable
    {
        /// <summary>
        /// onClick here is a plain C# event fired by Click(), unlike Unity's Button, whose onClick
        /// is a UnityEvent with AddListener and which has no Click method.
        /// </summary>
        public event Action onClick;
        public void Click() => onClick?.Invoke();
    }
}

namespace UnityEngine.EventSystems
{
    public sealed class EventSystem : Behaviour
    {
        public static EventSystem current { get; set; }
        public GameObject currentSelectedGameObject { get; set; }
    }
}

namespace TMPro
{
    public enum TextAlignmentOptions { Left, Center, Right, MidlineLeft }
    public enum TextOverflowModes { Overflow, Ellipsis, Truncate }
    public enum TextWrappingModes { NoWrap, Normal }

    public class TMP_FontAsset : UnityEngine.Object
    {
    }

    public class TMP_Text : UnityEngine.UI.Graphic
    {
        public string text { get; set; } = "";
        public float fontSize { get; set; } = 12f;
        public TMP_FontAsset font { get; set; }
        public TextAlignmentOptions alignment { get; set; }
        public TextOverflowModes overflowMode { get; set; }
        public TextWrappingModes textWrappingMode { get; set; }

        /// <summary>A fixed advance of 0.55 of the font size per character and one line's height.</summary>
        public Vector2 GetPreferredValues(string value) => new Vector2((value ?? "").Length * fontSize * 0.55f, fontSize * 1.2f);
    }

    public sealed class TextMeshProUGUI : TMP_Text
    {
    }
}
