/*
 * Builds and drives a window that lists map marker types and their pins beside a marker map,
 * letting the player toggle which markers are chosen. Tick must run every frame: it opens or
 * closes the window on the shortcut, redraws on the dirty flag or a language change, feeds gamepad
 * input to the map, and rebuilds rows at most once a second. Draw and RefreshMarkers both turn a
 * map plan into virtual rows through BuildMarkers and record their keys in rowKeys, which the
 * KitWindow.Pad prefix uses to step focus between rows.
 */
using System.Collections.Generic;
using System.Linq;
using BepInEx.Configuration;
using ZalraRia.Cairn.Config;
using ZalraRia.Cairn.Hud;
using ZalraRia.Meadworks;
using ZalraRia.Cyribex.Crucible;
using ZalraRia.Cyribex.Crucible.UI;
using HarmonyLib;
using TMPro;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

namespace ZalraRia.Cairn.Runtime;

public static class CairnSettingsWindow
{
	private static KitWindow window;
	private static KitVirtualList list;
	private static CairnMarkerMap map;
	private static TMP_Text hint;
	private static int tab;
	private static long revision;
	private static bool dirty;
	private static float nextRefresh;
	/// <summary>
	/// Set by the map cursor button; while true, Pad routes the stick, triggers and A to the map
	/// and the KitWindow.Pad prefix swallows A.
	/// </summary>
	private static bool mapFocus;
	public static bool IsOpen => window?.IsOpen == true;

	public static void Tick()
	{
		CairnConfig s = Plugin.Settings;
		// Closing here rather than just returning keeps the window from lingering once the player
		// is gone or UI is no longer allowed.
		if (!Plugin.Ready || !Plugin.AllowsUi || s is null || Player.m_localPlayer == null) { window?.Close(); return; }
		InputContext ctx = IsOpen ? InputContext.Menu : InputContext.Hud;
		// The shortcut is read in the menu context while open and in the HUD context while
		// closed, so one key both opens and closes the window. An unparsable key name skips the
		// keyboard path but leaves the gamepad chord working.
		if (!CairnModules.StepAside.SteppedAside(Integration.CairnModule.Hud) && CyribexInput.Allows(ctx)
			&& ((System.Enum.TryParse(s.Get(CairnSettings.Hud.SettingsKey), true, out KeyCode key)
				&& CyribexInput.Pressed(new KeyboardShortcut(key), ctx)) || CairnHud.PadChordPressed(s.Get(CairnSettings.Hud.GamepadSettings))))
			if (IsOpen) window.Close(); else Open();
		if (!IsOpen) return;
		if (language != CyribexBlockedOptions.Language) { language = CyribexBlockedOptions.Language; dirty = true; }
		if (dirty) Draw();
		list?.Tick();
		Pad();
		// Copied to an array so the dictionary can change while the updates run without breaking
		// the enumeration.
		foreach (System.Action update in System.Linq.Enumerable.ToArray(updates.Values)) update();
		if (UnityEngine.Time.unscaledTime >= nextRefresh) { nextRefresh = UnityEngine.Time.unscaledTime + 1f; RefreshMarkers(); }
	}

	public static void Open()
	{
		if (!Plugin.Ready || Plugin.Settings is null || !Plugin.AllowsUi || Player.m_localPlayer == null || !CrucibleUiPlugin.Active || KitCanvas.Font == null) return;
		if (window?.Panel == null)
		{
			Reset();
			window = KitWindow.Create("Cairn", new Vector2(1000f, 700f), null, false, false);
			if (window is null) return;
			TMP_Text title = KitAlmanacDialog.Label(window.Panel, "Title", "Cairn", new Vector2(20f, -12f), new Vector2(800f, 32f), 22f);
			if (KitCanvas.Heading != null) title.font = KitCanvas.Heading;
			Button close = KitButton.Create(window.Panel, "Close", Ui("close"), () => window?.Close(), new Vector2(850f, -12f), new Vector2(130f, 32f));
			KitTooltip.Set(close.gameObject, Ui("close"), Ui("help_close"));
			window.Focusable(close, 5, 0);
			hint = KitAlmanacDialog.Label(window.Panel, "Hint", "", new Vector2(20f, -650f), new Vector2(950f, 36f), 14f);
			window.Opened += () => dirty = true;
			// Closing the window also disposes a dialog still open over it, so no dialog outlives
			// its parent.
			window.Closed += () => { if (KitAlmanacDialog.Active?.Parent == window) KitAlmanacDialog.Active.Dispose(); };
		}
		window.Open(); dirty = true;
	}

	private static string Ui(string key) => CairnText.Text("ui_" + key);
	private static void Draw()
	{
		if (window is null || Plugin.Settings is null) return;
		dirty = false;
		ClearContent();
		if (window.Panel.Find("Title")?.GetComponent<TMP_Text>() is { } title) title.text = "Cairn: " + Ui("menu_markers");
		// When another source has taken over the HUD module, only a notice naming those sources is
		// shown and no list, map or cursor button is built.
		if (CairnModules.StepAside.SteppedAside(Integration.CairnModule.Hud)) { hint.text = CairnText.Format(Integration.StepAsideNotice.KeyOf(Integration.CairnModule.Hud), string.Join(", ", System.Linq.Enumerable.Select(CairnModules.StepAside.SourcesOf(Integration.CairnModule.Hud), s => s.Name))); return; }
		hint.text = Ui("markers_hint");

			list = KitVirtualList.Create(window.Panel, "Cairn_SettingsRows", new Vector2(360f, 540f), parent =>
			{ GameObject row = new("Cairn_SettingRow", typeof(RectTransform)); row.transform.SetParent(parent, false); return (RectTransform)row.transform; });
		if (list is null) return;
		KitAlmanacDialog.Place(list.Root, new Vector2(20f, -100f), new Vector2(360f, 540f));
		List<KitVirtualRow> rows = [];
		Button cursorButton = KitButton.Create(window.Panel, "MapCursor", Ui("map_cursor"), () => mapFocus = true, new Vector2(790f, -650f), new Vector2(190f, 32f));
		KitTooltip.Set(cursorButton.gameObject, Ui("map_cursor"), Ui("help_map_cursor"));
		window.Focusable(cursorButton, 1, 1);
		map = CairnMarkerMap.Create(window.Panel, new Vector2(395f, -100f), new Vector2(585f, 540f));
		if (map is not null)
		{
			map.OnChanged = _ => RefreshMarkers();
			map.OnShownByType = type => hint.text = CairnText.Format("ui_shown_by_type", CairnText.PinTypeName(type));
		MarkerMapPlan mapPlan = map.Refresh(); if (mapPlan is not null) BuildMarkers(rows, mapPlan);
		}
		rowKeys.Clear();
		rowKeys.AddRange(System.Linq.Enumerable.Select(rows, r => r.Key));
		list.SetRows(rows, ++revision);
	}

	private static void RefreshMarkers()
	{
		if (map is null || list is null) return;
		MarkerMapPlan plan = map.Refresh();
		if (plan is null) return;
		// Joins each type's entry, count and chosen flag, then each pin's entry, name and shown
		// state, so rows are rebuilt only when one of these changes.
		string fingerprint = string.Join("\n", System.Linq.Enumerable.Select(plan.Types, t => t.Entry + ":" + t.Count + ":" + t.Chosen))
			+ string.Join("\n", System.Linq.Enumerable.Select(plan.Pins, p => p.Entry + ":" + p.Pin.Name + ":" + p.Shown));
		if (fingerprint == markerFingerprint) return;
		markerFingerprint = fingerprint;
		List<KitVirtualRow> rows = [];
		BuildMarkers(rows, plan);
		rowKeys.Clear();
		rowKeys.AddRange(System.Linq.Enumerable.Select(rows, r => r.Key));
		list.SetRows(rows, ++revision);
	}

	private static void Pad()
	{
		if (!CyribexInput.GamepadActive || CyribexInput.Typing || list is null || KitAlmanacDialog.Active is not null)
			return;
		if (mapFocus && map is not null)
		{
			GameObject selected = EventSystem.current == null ? null : EventSystem.current.currentSelectedGameObject;
			// Moving the selection into the list hands control back from the map to normal window
			// navigation.
			if (selected != null && selected.transform.IsChildOf(list.Root)) { mapFocus = false; return; }
			bool select = CyribexInput.PadDown(PadButton.A);
			// The map receives the left stick, the right trigger minus the left trigger as one
			// signed axis, and unscaled frame time.
			map.Pad(ZInput.GetJoyLeftStick(), ZInput.GetJoyRTrigger() - ZInput.GetJoyLTrigger(), select, UnityEngine.Time.unscaledDeltaTime);
			// A is consumed after selecting so the window's own A handling does not also act on it.
			if (select) CyribexInput.PadConsume(PadButton.A);
			return;
		}
	}

	private static void BuildMarkers(List<KitVirtualRow> rows, MarkerMapPlan plan)
	{
			// serial numbers type and pin rows in one sequence matching their order in rows; focus
			// rows use serial plus one so none reuses the 0 given to the close button.
			int serial = 0;
			foreach (MarkerTypeGroup group in plan.Types)
			{
				int rowIndex = serial++;
				rows.Add(new KitVirtualRow("type:" + group.Type, 48f, rect =>
				{
					MarkerChoices choices = CairnMarkers.Load();
					// Choices are loaded again when the toggle fires, not reused from build time,
					// so changes saved since the row was built are kept.
					KitToggle toggle = KitToggle.Create(rect, "Value", choices.Contains(group.Entry),
						value =>
						{ MarkerChoices now = CairnMarkers.Load(); CairnMarkers.Save(value ? now.With(group.Entry) : now.Without(group.Entry)); RefreshMarkers(); },
						new Vector2(0f, -4f), new Vector2(310f, 32f), $"{CairnText.PinTypeName(group.Type)} ({group.Count})", $"{CairnText.PinTypeName(group.Type)} ({group.Count})");
					toggle.Tooltip(CairnText.PinTypeName(group.Type), Ui("help_marker_type"));
					cleanup[rect] = new List<System.Action> { toggle.Dispose };
					window.Focusable(toggle.Button, 0, rowIndex + 1);
				}, Unbind));
				foreach (MarkerMapPin pin in plan.Pins.Where(p => p.Pin.Type == group.Type))
				{
					int pinIndex = serial++;
					rows.Add(new KitVirtualRow("pin:" + pinIndex + ":" + pin.Entry, 42f, rect =>
					{
						Button button = KitButton.Create(rect, "Value", (pin.Shown == MarkerShown.Hidden ? "" : "• ") + (string.IsNullOrEmpty(pin.Pin.Name) ? CairnText.PinTypeName(pin.Pin.Type) : (global::Localization.instance?.Localize(pin.Pin.Name) ?? pin.Pin.Name)), () => {
							// The pin's position is looked up in the plan captured at build time.
							// When the toggle reports the pin is shown by its type, only the hint
							// changes; otherwise a changed result is saved and rows are refreshed.
							int index = plan.Pins.ToList().IndexOf(pin); MarkerToggle result = plan.Toggle(index, CairnMarkers.Load()); if (result.ShownByType) hint.text = CairnText.Format("ui_shown_by_type", CairnText.PinTypeName(pin.Pin.Type)); else if (result.Changed) { CairnMarkers.Save(result.Choices); RefreshMarkers(); } }, new Vector2(15f, -2f), new Vector2(295f, 30f));
					KitTooltip.Set(button.gameObject, string.IsNullOrEmpty(pin.Pin.Name) ? CairnText.PinTypeName(pin.Pin.Type) : (global::Localization.instance?.Localize(pin.Pin.Name) ?? pin.Pin.Name), Ui("help_marker_pin") + (pin.Shown == MarkerShown.ByType ? "\n" + CairnText.Format("ui_shown_by_type", CairnText.PinTypeName(pin.Pin.Type)) : ""));
					window.Focusable(button, 0, pinIndex + 1);
				}, Unbind));
			}
			}
	}
	/// <summary>
	/// Runs when the list retires a row: drops its widgets from focus navigation, runs their
	/// disposers, forgets the row's entries and destroys its children.
	/// </summary>
	private static void Unbind(RectTransform rect)
	{
			foreach (Selectable selectable in rect.GetComponentsInChildren<Selectable>(true)) window?.Unfocusable(selectable);
			if (cleanup.TryGetValue(rect, out List<System.Action> actions)) foreach (System.Action action in actions) action();
			cleanup.Remove(rect); updates.Remove(rect);
			// Children are deactivated and renamed before Destroy because Unity destroys them only
			// at the end of the frame, and until then they could still be found or shown.
			foreach (Transform child in rect) { child.gameObject.SetActive(false); child.name = "retired"; Object.Destroy(child.gameObject); }
	}
	private static void ClearContent()
	{
		list?.Dispose(); list = null;
		map?.Dispose(); map = null;
		cleanup.Clear(); updates.Clear(); markerFingerprint = ""; rowKeys.Clear(); mapFocus = false;
		Transform cursor = window?.Panel != null ? window.Panel.Find("MapCursor") : null;
		// Renaming matters because Draw creates a new MapCursor in the same frame, and the next
		// ClearContent looks it up by that name.
		if (cursor != null) { Selectable selectable = cursor.GetComponent<Selectable>(); if (selectable != null) window.Unfocusable(selectable); cursor.gameObject.SetActive(false); cursor.name = "retired"; Object.Destroy(cursor.gameObject); }
	}
	public static void Reset()
	{
		ClearContent();
		window?.Close(); window?.Destroy(); window = null; hint = null; tab = 0; dirty = false; language = "";
	}
	private static string language = "";
	private static string markerFingerprint = "";
	private static readonly List<string> rowKeys = [];
	private static readonly Dictionary<RectTransform, List<System.Action>> cleanup = [];
	private static readonly Dictionary<RectTransform, System.Action> updates = [];
	[HarmonyPatch(typeof(KitWindow), nameof(KitWindow.Pad))]
	public static class Patches
	{
		[HarmonyPrefix]
		private static bool BeforePad(KitWindow __instance, PadButton button)
		{
			// Returning true lets KitWindow.Pad run as usual; the prefix intervenes only for this
			// window while it is open, nothing is being typed and no dialog is active.
			if (!ReferenceEquals(__instance, window) || !IsOpen || CyribexInput.Typing || KitAlmanacDialog.Active is not null) return true;
			if (mapFocus && map is not null && button == PadButton.A)
				return false;
			if ((button != PadButton.RTrigger && button != PadButton.LTrigger) || list is null) return true;
			GameObject selected = EventSystem.current == null ? null : EventSystem.current.currentSelectedGameObject;
			if (selected == null || !selected.transform.IsChildOf(list.Root)) return true;
			// Triggers step focus one row along rowKeys. With three keys and index 1 focused, the
			// right trigger targets 2; from index 2 the target 3 is out of range and the original
			// handler runs.
			list.Tick(); int index = list.FocusedKey is null ? -1 : rowKeys.IndexOf(list.FocusedKey), target = index + (button == PadButton.RTrigger ? 1 : -1);
			if (index < 0 || target < 0 || target >= rowKeys.Count) return true;
			CyribexInput.PadConsume(button); list.Focus(rowKeys[target]); return false;
		}
	}
}
