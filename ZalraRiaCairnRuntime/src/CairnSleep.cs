using System;
using ZalraRia.Cairn.Config;
using ZalraRia.Cairn.Integration;
using ZalraRia.Cairn.Hud;
using ZalraRia.Meadworks;
using ZalraRia.Meadworks.Contracts;
using UnityEngine;

namespace ZalraRia.Cairn.Runtime;

/// <summary>
/// Reads the sleep state Embered shares and words it as a line for the hud card.
/// Stays idle while nothing provides that state.
/// </summary>
public static class CairnSleep
{
	private static Func<Tuple<bool, int, int, int, double, bool, float>> provider;
	private static float nextLook;

	/// <summary>The state the hud line is drawn from.</summary>
	public static SleepDisplay Line { get; private set; }

	/// <summary>Embered gave us something to read against.</summary>
	public static bool Reading { get; private set; }

	/// <summary>The line for the hud card. Empty while the line is hidden.</summary>
	public static string Text => Line.Visible
		? HudText.Join(CairnText.Format("sleep_sleeping", Line.Sleeping, Line.Players),
			Line.SkipPercent.Length > 0 ? CairnText.Format("sleep_skip", Line.SkipPercent) : CairnText.Format("sleep_boost", Line.BoostPercent))
		: "";

	public static void Tick()
	{
		// Line and Reading are cleared at the start of every tick, so any early return hides the
		// sleep line.
		Line = default;
		Reading = false;
		if (!Plugin.Ready || Plugin.Settings is null || Player.m_localPlayer == null
			|| !Plugin.Settings.Get(CairnSettings.Hud.Enabled) || CairnModules.StepAside.SteppedAside(CairnModule.Hud))
			return;

		// While no provider is found, resolution is tried at most once every five seconds and not
		// every frame.
		if (provider is null && Time.unscaledTime >= nextLook)
		{
			nextLook = Time.unscaledTime + 5f;
			try
			{
				ZalraRia.Cyribex.Crucible.Plugin.Services.Capabilities.TryResolve<Func<Tuple<bool, int, int, int, double, bool, float>>>(
					"meadworks.ember.sleep", EmberSleepContract.ContractVersion, out provider);
			}
			catch (Exception)
			{
				// A failed lookup counts as no provider, and the lookup is tried again after the
				// delay.
				provider = null;
			}
		}

		// TryRead is given the provider even when it is null. Line stays hidden whenever TryRead
		// returns false.
		if (EmberSleepContract.TryRead(provider, out EmberSleepState state))
		{
			Reading = true;
			Line = new SleepDisplay(state.WindowOpen, state.Players, state.Sleeping, state.ExtraRate, state.SkipRunning, state.SkipProgress);
		}
	}

	public static void Reset()
	{
		provider = null;
		// Setting nextLook to zero lets the next tick try resolution right away.
		nextLook = 0;
		Line = default;
		Reading = false;
	}
}
