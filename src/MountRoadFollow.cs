/*
 * Drives road following while the local player rides a Sadle. BeforeControls runs before the game
 * reads controls: it toggles IsActive on a fresh auto-run press with the follow-roads modifier,
 * and cancels on backward input. AfterControls is called while active; it feeds the mount to
 * AutoRunRoadFollow and sends the mount a Controls RPC with the road heading or, lacking one, the
 * look direction.
 */
using HarmonyLib;
using System;
using System.Reflection;
using UnityEngine;

namespace DradaZa;

internal static class MountRoadFollow
{
	private const int SpeedStop = 0, SpeedTurn = 3, SpeedNoChange = 4;
	private static readonly FieldInfo SpeedField = AccessTools.Field(typeof(Sadle), "m_speed");
	private static bool s_lastAutoRunButton = false;

	internal static bool IsActive { get; private set; } = false;

	internal static void BeforeControls(Player player, ref Vector3 movedir, bool run, bool autoRunButton)
	{
		// Edge-detects the button so holding it toggles only once.
		bool autoRunPressed = autoRunButton && !s_lastAutoRunButton;
		s_lastAutoRunButton = autoRunButton;

		Sadle sadle = player.GetDoodadController() as Sadle;
		if (sadle == null || !sadle.IsValid()) { IsActive = false; return; }

		if (autoRunPressed)
		{
			bool modifierHeld = Plugin.EnhancedAutoRun.Value && Plugin.AutoRunFollowRoads.Value
				&& SetControlsPatch.IsFollowRoadsModifierHeld();
			if (IsActive && modifierHeld && Plugin.AutoRunStopWithKey.Value) { IsActive = false; }
			else
			{
				IsActive = modifierHeld;
				// Starting from a stop without running injects one frame of forward input so the
				// mount begins moving.
				if (IsActive && !run && IsStopped(sadle)) { movedir.z = 1f; }
			}
		}
		if (movedir.z < -0.5f)
		{
			IsActive = false;
		}
	}

	internal static void AfterControls(Player player, Vector3 lookDir, Vector3 movedir)
	{
		Sadle sadle = player.GetDoodadController() as Sadle;
		if (sadle == null || !sadle.IsValid()) { IsActive = false; return; }
		Character mount = sadle.GetCharacter();
		if (mount == null) { return; }

		AutoRunRoadFollow.UpdateTarget(mount, lookDir, movedir, true);
		Vector3 dir = AutoRunRoadFollow.TryGetTargetDirection(out Vector3 target) ? target : lookDir;

		ZNetView zNetView = mount.GetComponent<ZNetView>();
		if (zNetView != null && zNetView.IsValid())
		{
			float turnSkillFactor = player.GetSkills().GetSkillFactor(Skills.SkillType.Ride);
			zNetView.InvokeRPC("Controls", dir, SpeedNoChange, turnSkillFactor);
		}
	}

	private static bool IsStopped(Sadle sadle)
	{
		if (SpeedField == null) { return false; }
		// Convert.ToInt32 reads the field whether stored as int or enum; a missing field reports
		// not stopped.
		int speed = Convert.ToInt32(SpeedField.GetValue(sadle));
		return speed == SpeedStop || speed == SpeedTurn;
	}
}
