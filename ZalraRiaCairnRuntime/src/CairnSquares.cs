/*
 * Shows one status-column square for the local player's comfort level and rested time, hiding it
 * whenever the player is dead, the HUD is off, taken over or toggled off, or the inventory is
 * open. Tick must run every frame; while shown, the square is redrawn at most every quarter
 * second.
 */
using ZalraRia.Cairn.Config;
using ZalraRia.Cairn.Hud;
using ZalraRia.Cairn.Integration;
using ZalraRia.Cyribex.Crucible.UI;
using UnityEngine;

namespace ZalraRia.Cairn.Runtime;

/// <summary>
/// Draws the comfort and rested square in the status column.
/// </summary>
public static class CairnSquares
{
	private static readonly KitColumnSquare comfort = new(ColumnSquares.ComfortRank, ColumnSquares.ComfortId);
	private static float nextWrite;

	public static void Tick()
	{
		CairnConfig settings = Plugin.Settings;
		Player player = Player.m_localPlayer;
		if (!Plugin.Ready || !Plugin.AllowsUi || settings is null || player == null || player.IsDead() || ObjectDB.instance == null
			|| !settings.Get(CairnSettings.Hud.Enabled)
			|| CairnModules.StepAside.SteppedAside(CairnModule.Hud)
			|| CairnHud.ToggledOff || InventoryGui.IsVisible())
		{ comfort.Hide(); return; }
		// The throttle applies only while the square is built and active, so a hidden square is
		// redrawn on the first frame the guards pass.
		if (Time.unscaledTime < nextWrite && comfort.Rect != null && comfort.Rect.gameObject.activeSelf) return;
		nextWrite = Time.unscaledTime + 0.25f;
		StatusEffect rested = player.GetSEMan().GetStatusEffect(SEMan.s_statusEffectRested);
		float remaining = rested != null ? rested.GetRemaningTime() : 0f;
		string restedLine = ColumnSquares.Rested(remaining);
		StatusEffect restedEffect = ObjectDB.instance.GetStatusEffect(SEMan.s_statusEffectRested);
		comfort.Draw(true, restedEffect != null ? restedEffect.m_icon : null, ColumnSquares.Comfort(player.GetComfortLevel(), remaining),
			CairnText.Format("square_comfort", player.GetComfortLevel()), restedLine.Length > 0 ? CairnText.Format("square_rested", restedLine) : CairnText.Text("square_not_rested"));
	}

	public static void Reset() { comfort.Dispose(); nextWrite = 0f; }
}
