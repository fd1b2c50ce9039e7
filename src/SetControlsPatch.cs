/*
 * Harmony prefix and postfix around Player.SetControls that add enhanced auto-run for the local
 * player: stop on attack, stop or mode switch by key, sprint pause for reloads and resume after
 * exhaustion, road following and a free-look camera. Prefix adjusts inputs and computes __state,
 * whether auto-run is kept this frame; on a Sadle during free look it also swaps m_lookDir for
 * s_frameDir, which Postfix restores. Postfix then reasserts or clears m_autoRun, updates modes,
 * free look and road following, and finally rewrites m_moveDir relative to the look direction or
 * the frozen free-look frame.
 */
using HarmonyLib;
using UnityEngine;

namespace DradaZa;

[HarmonyPatch(typeof(Player), nameof(Player.SetControls))]
public static class SetControlsPatch
{
	private static readonly AccessTools.FieldRef<Character, Vector3> LookDirRef =
		AccessTools.FieldRefAccess<Character, Vector3>("m_lookDir");
	private static readonly AccessTools.FieldRef<Character, Vector3> MoveDirRef =
		AccessTools.FieldRefAccess<Character, Vector3>("m_moveDir");
	private static readonly AccessTools.FieldRef<Character, float> LookTransitionTimeRef =
		AccessTools.FieldRefAccess<Character, float>("m_lookTransitionTime");
	private static readonly AccessTools.FieldRef<PlayerController, bool> ControllerRunRef =
		AccessTools.FieldRefAccess<PlayerController, bool>("m_run");
	private static readonly AccessTools.FieldRef<PlayerController, bool> ControllerRunPressedWhileStaminaRef =
		AccessTools.FieldRefAccess<PlayerController, bool>("m_runPressedWhileStamina");

	private static bool s_lastRun = false;
	private static bool s_stopAutoRun = false;
	private static bool s_suppressAutoRunUntilRelease = false;
	private static bool s_lookDirOverridden = false;
	private static Vector3 s_savedLookDir;
	private static bool s_lastAutoRunButton = false;
	internal static bool s_followRoadsMode = false;
	private static bool s_waitingToResumeSprint = false;
	internal static bool s_freeLooking = false;
	private static bool s_returningCamera = false;
	/// <summary>
	/// Heading that movement and the mount follow while the camera looks freely; steered toward the
	/// road while following.
	/// </summary>
	private static Vector3 s_frameDir;

	static void Prefix(Player __instance, ref Vector3 movedir, bool attack, bool attackHold, bool secondaryAttack, bool secondaryAttackHold, ref bool run, ref bool autoRun, out bool __state)
	{
		// After a key stop, auto-run input stays forced off until the button is released, so
		// holding it does not restart auto-run next frame.
		if (s_suppressAutoRunUntilRelease)
		{
			if (autoRun) { autoRun = false; }
			else { s_suppressAutoRunUntilRelease = false; }
		}

		if (__instance != null && __instance == Player.m_localPlayer)
		{
			MountRoadFollow.BeforeControls(__instance, ref movedir, run, autoRun);
			// On a Sadle, the original SetControls sees s_frameDir as the look direction during
			// free look; Postfix puts the real one back.
			if (s_freeLooking && __instance.GetDoodadController() is Sadle)
			{
				s_savedLookDir = LookDirRef.Invoke(__instance);
				LookDirRef.Invoke(__instance) = s_frameDir;
				s_lookDirOverridden = true;
			}
		}

		// Kept only when already auto-running and not pulling back beyond -0.1 on the forward
		// axis.
		__state = __instance != null && Plugin.EnhancedAutoRun.Value
			&& __instance.m_autoRun && movedir.z >= -0.1f;
		if (__state && Plugin.StopOnAttack.Value
			&& (attack || attackHold || secondaryAttack || secondaryAttackHold)
			&& !__instance.InPlaceMode()) { __state = false; }
		// s_lastAutoRunButton still holds last frame's state here, since UpdateFollowRoadsMode
		// updates it in Postfix. The stop fires only when the modifier state matches the current
		// mode; a press with the other modifier state keeps running and switches mode instead.
		if (__state && autoRun && !s_lastAutoRunButton && Plugin.AutoRunStopWithKey.Value
			&& __instance == Player.m_localPlayer && !(__instance.GetDoodadController() is Sadle)
			&& (Plugin.AutoRunFollowRoads.Value && IsFollowRoadsModifierHeld()) == s_followRoadsMode)
		{
			__state = false; s_stopAutoRun = true; s_suppressAutoRunUntilRelease = true;
		}

		// Sprinting is dropped while a reload is queued.
		if (run && Plugin.PauseSprintToReload.Value && __instance == Player.m_localPlayer
			&& ClearActionQueuePatch.IsReloadQueued(__instance)) { run = false; }

		// After exhaustion, run stays off until Run or JoyRun is pressed anew or
		// UpdateResumeSprint resumes it.
		if (s_waitingToResumeSprint && __instance == Player.m_localPlayer)
		{
			if (ZInput.GetButtonDown("Run") || ZInput.GetButtonDown("JoyRun")) { s_waitingToResumeSprint = false; }
			else { run = false; }
		}
	}

	static void Postfix(Player __instance, Vector3 movedir, bool run, bool autoRun, bool __state)
	{
		if (__instance == null || __instance != Player.m_localPlayer) { return; }

		// Restores the look direction swapped in by Prefix before anything below reads it.
		if (s_lookDirOverridden) { LookDirRef.Invoke(__instance) = s_savedLookDir; s_lookDirOverridden = false; }

		bool applyConstraint = __state;
		// Reasserts auto-run after the original method; a pending key stop then overrides it.
		if (applyConstraint) { __instance.m_autoRun = true; }

		if (s_stopAutoRun) { s_stopAutoRun = false; __instance.m_autoRun = false; }

		UpdateFollowRoadsMode(__instance, autoRun);
		UpdateResumeSprint(__instance, run, applyConstraint);

		Vector3 lookDir = Flatten(LookDirRef.Invoke(__instance));
		UpdateFreeLook(__instance, lookDir, applyConstraint);

		// Mount following takes priority; on foot, following runs only while auto-running in
		// follow-roads mode and not during the camera return.
		if (MountRoadFollow.IsActive)
		{
			if (s_freeLooking)
			{
				MountRoadFollow.AfterControls(__instance, s_frameDir, movedir);
				// Steer frameDir toward the road directly, independently of camera smoothing.
				s_frameDir = AutoRunRoadFollow.SteerDirection(s_frameDir, Time.deltaTime);
			}
			else MountRoadFollow.AfterControls(__instance, s_returningCamera ? s_frameDir : lookDir,
				movedir);
		}
		else if (applyConstraint && s_followRoadsMode && !s_returningCamera)
		{
			Vector3 roadFollowLook = s_freeLooking ? s_frameDir : lookDir;
			if (s_freeLooking)
			{
				// During free look the mouse-look hook does nothing, so s_frameDir itself is
				// steered; otherwise PlayerSetMouseLookPatch turns the camera.
				AutoRunRoadFollow.UpdateTarget(__instance, roadFollowLook, movedir);
				s_frameDir = AutoRunRoadFollow.SteerDirection(s_frameDir, Time.deltaTime);
			}
			else AutoRunRoadFollow.UpdateTarget(__instance, roadFollowLook, movedir);
		}
		else { AutoRunRoadFollow.Reset(); }

		bool freeLookActive = s_freeLooking || s_returningCamera;
		Vector3 moveForward = freeLookActive ? s_frameDir : lookDir;
		Vector3 moveRight = Vector3.Cross(Vector3.up, moveForward);
		// Auto-run moves along forward plus strafe times right, flattened and normalized; e.g.
		// forward (0,0,1) with movedir.x = -1 gives (-1,0,1), 45° left. Near-zero results, such as
		// from a straight-down view that flattens to zero, keep the existing m_moveDir.
		if (applyConstraint)
		{
			Vector3 steeredMoveDir = moveForward + (movedir.x * moveRight);
			steeredMoveDir.y = 0f;
			if (steeredMoveDir.magnitude > 0.1f)
			{
				steeredMoveDir.Normalize();
				MoveDirRef.Invoke(__instance) = steeredMoveDir;
			}
		}
		else if (freeLookActive && !__instance.IsAttached())
		{
			// Free look on foot without auto-run maps raw input onto the frame direction instead
			// of the camera.
			MoveDirRef.Invoke(__instance) = (movedir.z * moveForward) + (movedir.x * moveRight);
		}
	}

	/// <summary>
	/// Mode is latched on the press frame only; releasing the modifier later does not change it.
	/// </summary>
	private static void UpdateFollowRoadsMode(Player player, bool autoRunButton)
	{
		bool autoRunPressed = autoRunButton && !s_lastAutoRunButton;
		s_lastAutoRunButton = autoRunButton;
		if (autoRunPressed) { s_followRoadsMode = Plugin.EnhancedAutoRun.Value && Plugin.AutoRunFollowRoads.Value && IsFollowRoadsModifierHeld(); }
		if (!player.m_autoRun) { s_followRoadsMode = false; }
	}

	/// <summary>
	/// Accepts the configured key or its opposite-side twin for Shift, Control and Alt.
	/// </summary>
	internal static bool IsFollowRoadsModifierHeld()
	{
		KeyCode modifier = Plugin.FollowRoadsModifier.Value;
		if (Input.GetKey(modifier)) { return true; }
		switch (modifier)
		{
			case KeyCode.LeftShift: return Input.GetKey(KeyCode.RightShift);
			case KeyCode.RightShift: return Input.GetKey(KeyCode.LeftShift);
			case KeyCode.LeftControl: return Input.GetKey(KeyCode.RightControl);
			case KeyCode.RightControl: return Input.GetKey(KeyCode.LeftControl);
			case KeyCode.LeftAlt: return Input.GetKey(KeyCode.RightAlt);
			case KeyCode.RightAlt: return Input.GetKey(KeyCode.LeftAlt);
			default: return false;
		}
	}

	/// <summary>
	/// autoRun here receives the __state result from Postfix.
	/// </summary>
	private static void UpdateResumeSprint(Player player, bool run, bool autoRun)
	{
		bool prevRun = s_lastRun;
		s_lastRun = run;

		if (!autoRun || !Plugin.AutoRunResumeSprint.Value) { s_waitingToResumeSprint = false; return; }

		float stamina = player.GetStamina();
		// Running into zero stamina, this frame or last, arms the wait.
		if (stamina <= 0f)
		{
			if (prevRun || run) s_waitingToResumeSprint = true;
			return;
		}

		// Resumes once GetAfterBurst reaches 1 with StaminaBurstEnabled, else at full stamina, by
		// setting the controller's m_run and m_runPressedWhileStamina directly.
		bool canSprint = Plugin.StaminaBurstEnabled.Value
			? Plugin.GetAfterBurst(player) >= 1f
			: stamina >= player.GetMaxStamina();

		if (s_waitingToResumeSprint && canSprint)
		{
			s_waitingToResumeSprint = false;
			PlayerController pc = player.GetComponent<PlayerController>();
			if (pc != null)
			{
				ControllerRunRef.Invoke(pc) = true;
				ControllerRunPressedWhileStaminaRef.Invoke(pc) = true;
			}
		}
	}

	private static void UpdateFreeLook(Player player, Vector3 lookDir, bool autoRun)
	{
		if (IsFreeLookHeld(player))
		{
			// On the first held frame the frame direction freezes to the mount's facing, or the
			// movement direction when auto-running, else the look direction.
			if (!s_freeLooking)
			{
				s_freeLooking = true;
				s_returningCamera = false;
				Vector3 moveDir = Flatten(MoveDirRef.Invoke(player));
				if (player.GetDoodadController() is Sadle sadle && sadle.GetCharacter() != null)
				{
					Vector3 mountDir = Flatten(sadle.GetCharacter().transform.forward);
					s_frameDir = mountDir.magnitude > 0.1f ? mountDir : lookDir;
				}
				else
				{
					s_frameDir = autoRun && moveDir.magnitude > 0.1f ? moveDir : lookDir;
				}
			}
		}
		else if (s_freeLooking)
		{
			// On release the camera swings back to s_frameDir over FreeLookReturnTime; a zero time
			// skips the returning state, which otherwise ends once m_lookTransitionTime runs out.
			s_freeLooking = false;
			float returnTime = Mathf.Max(0f, Plugin.FreeLookReturnTime.Value);
			s_returningCamera = returnTime > 0f;
			player.SetLookDir(s_frameDir, returnTime);
		}
		else if (s_returningCamera && LookTransitionTimeRef.Invoke(player) <= 0f)
		{
			s_returningCamera = false;
		}
	}

	/// <summary>
	/// Free look is refused while dead, placing, attached to anything but a Sadle, typing in chat,
	/// or with any listed menu open.
	/// </summary>
	private static bool IsFreeLookHeld(Player player)
	{
		if (!Plugin.FreeLookEnabled.Value || !Input.GetKey(Plugin.FreeLookKey.Value)) { return false; }
		if (player.IsDead() || player.InPlaceMode()) { return false; }
		if (player.IsAttached() && !(player.GetDoodadController() is Sadle)) { return false; }
		if (Chat.instance != null && Chat.instance.HasFocus()) { return false; }
		if (Console.IsVisible() || TextInput.IsVisible() || Menu.IsVisible()
			|| InventoryGui.IsVisible() || Minimap.IsOpen()) { return false; }
		return true;
	}

	/// <summary>
	/// A vertical vector flattens to zero, which callers guard with magnitude checks.
	/// </summary>
	private static Vector3 Flatten(Vector3 dir)
	{
		dir.y = 0f;
		return dir.normalized;
	}
}
