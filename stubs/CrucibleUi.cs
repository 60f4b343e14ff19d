// Stand-in for the framework's UI kit (ZalraRia.Cyribex.Crucible.UI): panels, windows, lists,
// buttons, toggles, the map view and notices as plain objects under the given parents, keeping the
// state they are given; nothing is drawn. The host reads them back (texts, shown notices, rows).
using System;
using System.Collections.Generic;
using System.Linq;
using BepInEx;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace ZalraRia.Cyribex.Crucible.UI
{
    [BepInPlugin("com.cyribex.crucible.ui", "Crucible UI", "0.3.26")]
    public sealed class CrucibleUiPlugin : BaseUnityPlugin
    {
        public static bool Active { get; private set; }

        void Awake()
        {
            Active = true;
            KitCanvas.Font = new TMP_FontAsset { name = "Game Font" };
        }

        void OnDestroy() => Active = false;
    }

    public static class KitCanvas
    {
        public static TMP_FontAsset Font { get; internal set; }
        public static TMP_FontAsset Heading { get; internal set; }

        public static TMP_Text Text(Transform parent, string name, string text, float size, Color colour, TextAlignmentOptions alignment = TextAlignmentOptions.Left)
        {
            var go = new GameObject(name, typeof(RectTransform), typeof(TextMeshProUGUI));
            go.transform.SetParent(parent, false);
            var label = go.GetComponent<TMP_Text>();
            label.text = text;
            label.fontSize = size;
            label.color = colour;
            label.alignment = alignment;
            label.font = Font;
            return label;
        }

        internal static RectTransform Rect(Transform parent, string name, Vector2 at, Vector2 size)
        {
            var go = new GameObject(name, typeof(RectTransform));
            go.transform.SetParent(parent, false);
            var rect = (RectTransform)go.transform;
            rect.anchoredPosition = at;
            rect.sizeDelta = size;
            return rect;
        }
    }

    public enum KitColorRole { Text, Accent, Muted }

    public static class KitAppearance
    {
        // Raised when the player changes the kit's appearance; nothing here changes it.
#pragma warning disable CS0067
        public static event Action Changed;
#pragma warning restore CS0067
        public static Color Color(KitColorRole role) => role == KitColorRole.Text ? new Color(0.93f, 0.88f, 0.78f) : new Color(0.8f, 0.6f, 0.3f);
    }

    public enum KitGlyph { Moon, Sleep, Warning, Snowflake, Bolt, Cloud }

    public static class KitGlyphSprites
    {
        static readonly Dictionary<KitGlyph, Sprite> sprites = new Dictionary<KitGlyph, Sprite>();
        public static Sprite Of(KitGlyph glyph) =>
            sprites.TryGetValue(glyph, out var sprite) ? sprite : sprites[glyph] = new Sprite { name = "Glyph_" + glyph };
    }

    public sealed class KitHudPanel : IDisposable
    {
        KitHudPanel(RectTransform root)
        {
            Root = root;
            Content = KitCanvas.Rect(root, "Content", Vector2.zero, root.sizeDelta);
        }

        public RectTransform Root { get; private set; }
        public RectTransform Content { get; }
        public Vector2 Position { get; private set; }

        public static KitHudPanel Create(Transform parent, string name, Vector2 size, Vector2 at, string product, string id) =>
            new KitHudPanel(KitCanvas.Rect(parent, name, at, size));

        /// <summary>Places the panel's top-left corner this far right and down from its parent's.</summary>
        public void SetPosition(Vector2 at)
        {
            Position = at;
            Rect area = Root.parent is RectTransform parent ? parent.rect : default;
            Root.pivot = new Vector2(0f, 1f);
            Root.anchoredPosition = new Vector2(area.xMin + at.x, area.yMax - at.y);
        }

        public void Update(bool visible, bool draggable, float scale, float fade)
        {
            if (Root != null) Root.gameObject.SetActive(visible);
        }

        public void Dispose()
        {
            if (Root != null) UnityEngine.Object.Destroy(Root.gameObject);
            Root = null;
        }
    }

    public static class KitHudArt
    {
        public static Sprite CompassPlank { get; } = new Sprite { name = "CompassPlank" };
        public static Sprite CompassInset { get; } = new Sprite { name = "CompassInset" };
        public static Sprite HeadingPlate { get; } = new Sprite { name = "HeadingPlate" };
        public static Sprite IronRivet { get; } = new Sprite { name = "IronRivet" };

        /// <summary>Finds or creates the named plate under the parent and places it.</summary>
        public static Image Plate(Transform parent, string name, Sprite sprite, float sourceHeight, Vector2 at, Vector2 size)
        {
            Transform found = parent.Find(name);
            var rect = found != null ? (RectTransform)found : KitCanvas.Rect(parent, name, at, size);
            rect.anchoredPosition = at;
            rect.sizeDelta = size;
            var image = rect.gameObject.GetComponent<Image>() ?? rect.gameObject.AddComponent<Image>();
            image.sprite = sprite;
            return image;
        }

        public static bool DressAsGameIron(Image image)
        {
            if (image == null) return false;
            image.sprite = IronRivet;
            return true;
        }
    }

    public static class KitHudOccupancy
    {
        /// <summary>Whether the panel shows, and its left, top, width and height in the bar's top-left space.</summary>
        public static Tuple<bool, float, float, float, float> Measure(RectTransform bar, RectTransform panel)
        {
            if (bar == null || panel == null || !panel.gameObject.activeInHierarchy) return Tuple.Create(false, 0f, 0f, 0f, 0f);
            var corners = new Vector3[4];
            panel.GetWorldCorners(corners);
            Vector3 lowerLeft = bar.InverseTransformPoint(corners[0]), upperRight = bar.InverseTransformPoint(corners[2]);
            Rect area = bar.rect;
            return Tuple.Create(true, lowerLeft.x - area.xMin, area.yMax - upperRight.y, upperRight.x - lowerLeft.x, upperRight.y - lowerLeft.y);
        }
    }

    public enum KitNoticeKind { Centre, Corner }

    public sealed class KitNotice
    {
        public KitNotice(string text, KitNoticeKind kind, string detail, int priority, Sprite icon, bool sound, bool sticky, bool fromProduct)
        {
            Text = text;
            Kind = kind;
        }

        public string Text { get; }
        public KitNoticeKind Kind { get; }
    }

    public static class KitNotices
    {
        /// <summary>The notices shown, in order.</summary>
        public static List<KitNotice> Shown { get; } = new List<KitNotice>();

        public static void Show(ProductRegistration owner, KitNotice notice)
        {
            if (owner == null || !owner.IsActive) throw new InvalidOperationException("Notices need an active registration.");
            Shown.Add(notice);
        }
    }

    public static class KitWindows
    {
        /// <summary>Whether a kit window that hides the HUD is open.</summary>
        public static bool HudBlocked => KitWindow.Open_.Any(w => w.IsOpen);
    }

    public static class KitMapFrames
    {
        /// <summary>The frame drawn around the small minimap, when one is shown.</summary>
        public static RectTransform Frame { get; set; }
        public static RectTransform ShownSmallFrame() => Frame != null && Frame.gameObject.activeInHierarchy ? Frame : null;
    }

    public static class KitTooltip
    {
        public static Dictionary<GameObject, (string Title, string Text)> Tips { get; } = new Dictionary<GameObject, (string, string)>();
        public static void Set(GameObject target, string title, string text) => Tips[target] = (title, text);
    }

    public readonly struct KitVector
    {
        public KitVector(float x, float y) { X = x; Y = y; }
        public float X { get; }
        public float Y { get; }
    }

    public sealed class KitMapPin
    {
        public KitMapPin(Vector2 at, Sprite sprite, string label, bool fixedSize = false)
        {
            At = at;
            Sprite = sprite;
            Label = label;
        }

        public Vector2 At { get; }
        public Sprite Sprite { get; }
        public string Label { get; }
        public float Size { get; set; } = 16f;
        public Color Tint { get; set; } = Color.white;
        public float Rotation { get; set; }
    }

    public sealed class KitMapCamera
    {
        public float Zoom { get; private set; } = 1f;
        public KitVector Center { get; private set; }
        public void SetZoom(float zoom) => Zoom = Math.Max(0.1f, zoom);
        public void CenterOn(KitVector at) => Center = at;
    }

    public sealed class KitMapView : IDisposable
    {
        KitMapView(RectTransform root) => Root = root;

        public RectTransform Root { get; }
        public Action<int> OnSelect { get; set; }
        public Texture2D Map { get; private set; }
        public IReadOnlyList<KitMapPin> Pins { get; private set; } = Array.Empty<KitMapPin>();
        public KitMapCamera Camera { get; } = new KitMapCamera();

        /// <summary>The map view made last and not yet disposed, for a test's click.</summary>
        public static KitMapView Shown { get; private set; }

        public static KitMapView Create(RectTransform parent, string name, Vector2 at, Vector2 size) => Shown = new KitMapView(KitCanvas.Rect(parent, name, at, size));

        public void SetMap(Texture2D map) => Map = map;
        public void SetPins(List<KitMapPin> pins) => Pins = pins.ToList();
        public void Select(int index) => OnSelect?.Invoke(index);

        /// <summary>The stick pans, the zoom axis zooms, select picks the pin nearest the centre.</summary>
        public void Pad(Vector2 stick, float zoomAxis, bool select, float deltaTime)
        {
            Camera.CenterOn(new KitVector(Camera.Center.X + stick.x * deltaTime, Camera.Center.Y + stick.y * deltaTime));
            Camera.SetZoom(Camera.Zoom * (1f + zoomAxis * deltaTime));
            if (select && Pins.Count > 0)
            {
                var centre = new Vector2(Camera.Center.X, Camera.Center.Y);
                Select(Enumerable.Range(0, Pins.Count).OrderBy(i => (Pins[i].At - centre).sqrMagnitude).First());
            }
        }

        public void Dispose()
        {
            if (Shown == this) Shown = null;
            UnityEngine.Object.Destroy(Root.gameObject);
        }
    }

    public sealed class KitColumnSquare : IDisposable
    {
        public KitColumnSquare(int order, string id)
        {
            Order = order;
            Id = id;
        }

        public int Order { get; }
        public string Id { get; }
        public RectTransform Rect { get; private set; }
        public Sprite Icon { get; private set; }
        public string Value { get; private set; } = "";
        public string Title { get; private set; } = "";
        public string Detail { get; private set; } = "";

        /// <summary>Draws the square in the game HUD's status column.</summary>
        public void Draw(bool visible, Sprite icon, string value, string title, string detail)
        {
            if (Rect == null && Hud.instance != null && Hud.instance.m_rootObject != null)
                Rect = KitCanvas.Rect(Hud.instance.m_rootObject.transform, "Square_" + Id, Vector2.zero, new Vector2(48f, 48f));
            if (Rect == null) return;
            Rect.gameObject.SetActive(visible);
            Icon = icon;
            Value = value;
            Title = title;
            Detail = detail;
            foreach (var (name, text) in new[] { ("Value", value), ("Title", title), ("Detail", detail) })
            {
                var label = Rect.Find(name)?.GetComponent<TMP_Text>() ?? KitCanvas.Text(Rect, name, "", 12f, KitAppearance.Color(KitColorRole.Text));
                label.text = text;
            }
        }

        public void Hide()
        {
            if (Rect != null) Rect.gameObject.SetActive(false);
        }

        public void Dispose()
        {
            if (Rect != null) UnityEngine.Object.Destroy(Rect.gameObject);
            Rect = null;
        }
    }

    public sealed class KitWindow
    {
        internal static readonly List<KitWindow> Open_ = new List<KitWindow>();

        /// <summary>The windows open now.</summary>
        public static IReadOnlyList<KitWindow> OpenWindows => Open_;

        KitWindow(RectTransform panel) => Panel = panel;

        public RectTransform Panel { get; private set; }
        public bool IsOpen { get; private set; }
        public event Action Opened;
        public event Action Closed;
        public Dictionary<Selectable, (int Column, int Row)> Focus { get; } = new Dictionary<Selectable, (int, int)>();

        public static KitWindow Create(string title, Vector2 size, Sprite icon, bool resizable, bool modal)
        {
            var root = new GameObject("Window_" + title, typeof(RectTransform));
            var panel = KitCanvas.Rect(root.transform, "Panel", Vector2.zero, size);
            root.SetActive(false);
            return new KitWindow(panel);
        }

        public void Open()
        {
            if (IsOpen || Panel == null) return;
            IsOpen = true;
            Open_.Add(this);
            Panel.parent.gameObject.SetActive(true);
            Opened?.Invoke();
        }

        public void Close()
        {
            if (!IsOpen) return;
            IsOpen = false;
            Open_.Remove(this);
            if (Panel != null) Panel.parent.gameObject.SetActive(false);
            Closed?.Invoke();
        }

        public void Focusable(Selectable selectable, int column, int row) => Focus[selectable] = (column, row);
        public void Unfocusable(Selectable selectable) => Focus.Remove(selectable);

        public void Destroy()
        {
            Close();
            if (Panel != null) UnityEngine.Object.Destroy(Panel.parent.gameObject);
            Panel = null;
        }

        /// <summary>One pad press the window handles: B closes it.</summary>
        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        public void Pad(PadButton button)
        {
            if (button == PadButton.B) Close();
        }
    }

    public sealed class KitAlmanacDialog : IDisposable
    {
        public static KitAlmanacDialog Active { get; private set; }
        public KitWindow Parent { get; }

        KitAlmanacDialog(KitWindow parent) => Parent = parent;

        public static TMP_Text Label(RectTransform parent, string name, string text, Vector2 at, Vector2 size, float fontSize)
        {
            var label = KitCanvas.Text(parent, name, text, fontSize, KitAppearance.Color(KitColorRole.Text));
            Place(label.rectTransform, at, size);
            return label;
        }

        public static void Place(RectTransform rect, Vector2 at, Vector2 size)
        {
            rect.anchorMin = rect.anchorMax = rect.pivot = new Vector2(0f, 1f);
            rect.anchoredPosition = at;
            rect.sizeDelta = size;
        }

        public void Dispose()
        {
            if (Active == this) Active = null;
        }
    }

    public static class KitButton
    {
        public static Button Create(Transform parent, string name, string label, Action onClick, Vector2 at, Vector2 size)
        {
            var rect = KitCanvas.Rect(parent, name, at, size);
            var button = rect.gameObject.AddComponent<Button>();
            button.onClick += onClick;
            KitCanvas.Text(rect, "Label", label, 14f, KitAppearance.Color(KitColorRole.Text));
            return button;
        }
    }

    public sealed class KitToggle : IDisposable
    {
        readonly Action<bool> changed;
        readonly string onLabel, offLabel;
        readonly TMP_Text label;

        KitToggle(Button button, bool value, Action<bool> changed, string onLabel, string offLabel, TMP_Text label)
        {
            Button = button;
            Value = value;
            this.changed = changed;
            this.onLabel = onLabel;
            this.offLabel = offLabel;
            this.label = label;
            button.onClick += () => Set(!Value);
        }

        public Button Button { get; }
        public bool Value { get; private set; }
        public string Label => label.text;

        public static KitToggle Create(RectTransform parent, string name, bool value, Action<bool> changed, Vector2 at, Vector2 size, string onLabel, string offLabel)
        {
            var rect = KitCanvas.Rect(parent, name, at, size);
            var label = KitCanvas.Text(rect, "Label", value ? onLabel : offLabel, 14f, KitAppearance.Color(KitColorRole.Text));
            return new KitToggle(rect.gameObject.AddComponent<Button>(), value, changed, onLabel, offLabel, label);
        }

        public void Set(bool value)
        {
            if (value == Value) return;
            Value = value;
            label.text = value ? onLabel : offLabel;
            changed?.Invoke(value);
        }

        public void Tooltip(string title, string text) => KitTooltip.Set(Button.gameObject, title, text);

        public void Dispose() { }
    }

    public sealed class KitVirtualRow
    {
        public KitVirtualRow(string key, float height, Action<RectTransform> bind, Action<RectTransform> unbind)
        {
            Key = key;
            Height = height;
            Bind = bind;
            Unbind = unbind;
        }

        public string Key { get; }
        public float Height { get; }
        public Action<RectTransform> Bind { get; }
        public Action<RectTransform> Unbind { get; }
    }

    /// <summary>A list that binds each row to a row object made by the factory; here every row is bound.</summary>
    public sealed class KitVirtualList : IDisposable
    {
        readonly Func<RectTransform, RectTransform> factory;
        readonly List<(KitVirtualRow Row, RectTransform Rect)> bound = new List<(KitVirtualRow, RectTransform)>();

        KitVirtualList(RectTransform root, Func<RectTransform, RectTransform> factory)
        {
            Root = root;
            this.factory = factory;
        }

        public RectTransform Root { get; }
        public long Revision { get; private set; }
        public string FocusedKey { get; private set; }
        public IReadOnlyList<(KitVirtualRow Row, RectTransform Rect)> Rows => bound;

        public static KitVirtualList Create(RectTransform parent, string name, Vector2 size, Func<RectTransform, RectTransform> factory) =>
            new KitVirtualList(KitCanvas.Rect(parent, name, Vector2.zero, size), factory);

        public void SetRows(List<KitVirtualRow> rows, long revision)
        {
            Unbind();
            Revision = revision;
            foreach (var row in rows)
            {
                var rect = factory(Root);
                row.Bind(rect);
                bound.Add((row, rect));
            }
        }

        public void Focus(string key) => FocusedKey = bound.Any(b => b.Row.Key == key) ? key : FocusedKey;

        public void Tick()
        {
            var selected = UnityEngine.EventSystems.EventSystem.current?.currentSelectedGameObject;
            var row = bound.FirstOrDefault(b => selected != null && selected.transform.IsChildOf(b.Rect));
            if (row.Row != null) FocusedKey = row.Row.Key;
        }

        void Unbind()
        {
            foreach (var (row, rect) in bound)
            {
                row.Unbind(rect);
                UnityEngine.Object.Destroy(rect.gameObject);
            }
            bound.Clear();
        }

        public void Dispose()
        {
            Unbind();
            UnityEngine.Object.Destroy(Root.gameObject);
        }
    }
}
