/*
 * Harmony prefix that can veto Player.ClearActionQueue so the queue survives: a queued reload is
 * kept while s_inCheckRun is set and PauseSprintToReload is on, and any entry animating
 * "equipping" is kept when EquipWhileSprinting is on.
 */
using HarmonyLib;
using System.Collections.Generic;

namespace DradaZa;


[HarmonyPatch(typeof(Player), nameof(Player.ClearActionQueue))]
public static class ClearActionQueuePatch
{
	internal static readonly AccessTools.FieldRef<Player, List<Player.MinorActionData>> ActionQueueRef =
		AccessTools.FieldRefAccess<Player, List<Player.MinorActionData>>("m_actionQueue");

	internal static bool s_inCheckRun = false;

	/// <summary>
	/// Scans the private queue for a Reload entry; a missing queue counts as none.
	/// </summary>
	internal static bool IsReloadQueued(Player player)
	{
		List<Player.MinorActionData> actionQueue = ActionQueueRef.Invoke(player);
		if (actionQueue == null) { return false; }
		foreach (Player.MinorActionData entry in actionQueue)
		{
			if (entry != null && entry.m_type == Player.MinorActionData.ActionType.Reload) { return true; }
		}
		return false;
	}

	static bool Prefix(Player __instance)
	{
		if (__instance == null) { return true; }
		List<Player.MinorActionData> actionQueue = ActionQueueRef.Invoke(__instance);
		if (actionQueue == null) { return true; }
		// Returning false skips the original method, keeping the whole queue.
		if (Plugin.PauseSprintToReload.Value && s_inCheckRun && IsReloadQueued(__instance)) { return false; }
		foreach (Player.MinorActionData queueAction in actionQueue)
		{
			if (!Plugin.EquipWhileSprinting.Value) { continue; }
			if (queueAction != null && queueAction.m_animation == "equipping") { return false; }
		}
		return true;
	}
}
