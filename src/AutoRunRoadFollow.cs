/*
 * Keeps a target heading along road cells, as reported by PlayerCheckRunRoadPatch, and turns the
 * view or a movement direction toward it. UpdateTarget is called each controls frame. It decides
 * whether following is active. At a speed-dependent interval it fans candidate headings around the
 * current yaw, scores each by road samples ahead, and blends the winner into s_targetYaw.
 * GetYawDelta and SteerDirection share one SmoothDampAngle velocity to turn toward that target,
 * while TryGetTargetDirection hands it out directly. Reset clears the active and target flags when
 * input, swimming, the config switch or leaving the road interrupts following.
 */
using HarmonyLib;
using UnityEngine;

namespace DradaZa;

internal static class AutoRunRoadFollow
{
	private static readonly AccessTools.FieldRef<Character, Quaternion> LookYawRef =
		AccessTools.FieldRefAccess<Character, Quaternion>("m_lookYaw");

	private const float MaxAngle = 60f;
	private const float AngleStep = 5f;
	private const float ManualOverrideTime = 1f;
	private const float OffRoadGraceTime = 1.25f;
	private const int MinScore = 2;
	// Speeds at or below this threshold use the SlowX parameters; at or above, Fast.
	// Values between are interpolated continuously, so the regime switch never pops.
	private const float SlowSpeed = 4f;
	private const float FastSpeed = 8f;
	private const float MaxLookAheadScale = 2.5f;
	private const float SlowSampleInterval = 0.1f;
	private const float FastSampleInterval = 0.05f;
	private const float SlowSmoothTime = 0.45f;
	private const float FastSmoothTime = 0.25f;
	private const float SlowMaxTurnSpeed = 90f;
	private const float FastMaxTurnSpeed = 160f;
	private const float SlowTargetFilter = 0.35f;
	private const float FastTargetFilter = 0.6f;
	private static readonly float[] SampleDistances = { 2.5f, 4f, 6f };
	/// <summary>
	/// 25 slots: 60/5 = 12 candidates on each side of straight ahead plus the center, covering -60
	/// to +60 degrees in 5-degree steps; refilled by every FindRoadYaw call.
	/// </summary>
	private static readonly int[] s_scores = new int[(Mathf.RoundToInt(MaxAngle) / (int)AngleStep) * 2 + 1];
	private static float s_nextSampleTime;
	private static bool s_active;
	private static bool s_hasTarget;
	/// <summary>
	/// Also written by PlayerSetMouseLookPatch; any horizontal input within the last
	/// ManualOverrideTime second suspends following.
	/// </summary>
	internal static float s_lastManualSteerTime = -999f;
	private static float s_lastOnRoadTime = -999f;
	private static float s_targetYaw;
	private static float s_yawVelocity;
	private static float s_speedT;

	// Mount centering: scan sideways ahead of the mount, measure how far the road's
	// center sits from it, and nudge the heading partway toward it.
	private const float CenteringProbeAhead = 2f;
	private const float CenteringScanHalfWidth = 6f;
	private const float CenteringScanStep = 0.5f;
	private const float CenteringDistance = 6f;
	private const float MaxCenteringAngle = 25f;
	private const float CenteringGain = 0.7f;

	/// <summary>
	/// Leaves s_targetYaw and s_speedT as they were. Zeroing s_nextSampleTime makes the next active
	/// UpdateTarget scan at once, and zeroing s_yawVelocity drops any carried-over turn speed.
	/// </summary>
	internal static void Reset()
	{
		s_active = false;
		s_hasTarget = false;
		s_nextSampleTime = 0f;
		s_yawVelocity = 0f;
	}

	/// <summary>
	/// The direction is always built from the last target yaw, even a stale one, so callers use it
	/// only when the result is true.
	/// </summary>
	internal static bool TryGetTargetDirection(out Vector3 dir)
	{
		dir = Quaternion.Euler(0f, s_targetYaw, 0f) * Vector3.forward;
		return s_active && s_hasTarget;
	}

	internal static void UpdateTarget(Character mover, Vector3 lookDir, Vector3 movedir, bool isMount = false)
	{
		if (!Plugin.AutoRunFollowRoads.Value || mover.IsSwimming()) { Reset(); return; }

		if (Mathf.Abs(movedir.x) > 0.1f) { s_lastManualSteerTime = Time.time; }
		if (PlayerCheckRunRoadPatch.IsOnHoePath(mover)) { s_lastOnRoadTime = Time.time; }
		// Following pauses for one second after strafe or mouse steering, and stops once the mover
		// has been off the road for more than 1.25 s.
		if (Time.time - s_lastManualSteerTime < ManualOverrideTime
			|| Time.time - s_lastOnRoadTime > OffRoadGraceTime) { Reset(); return; }

		s_active = true;
		// Between scans the existing target stays in use; only the scan is throttled.
		if (Time.time < s_nextSampleTime) return;

		Vector3 velocity = mover.GetVelocity();
		velocity.y = 0f;
		float speed = velocity.magnitude;
		// Example at 6 m/s: s_speedT = 0.5, next scan after 0.075 s, lookAheadScale 1.5, so
		// samples fall at 3.75, 6 and 9 m.
		s_speedT = Mathf.InverseLerp(SlowSpeed, FastSpeed, speed);
		s_nextSampleTime = Time.time + Mathf.Lerp(SlowSampleInterval, FastSampleInterval, s_speedT);
		float lookAheadScale = Mathf.Clamp(speed / SlowSpeed, 1f, MaxLookAheadScale);
		float currentYaw = Mathf.Atan2(lookDir.x, lookDir.z) * Mathf.Rad2Deg;
		// On a mount moving faster than 1 unit/s, the scan centers on its horizontal travel
		// direction rather than the look direction.
		if (isMount && speed > 1f)
		{
			currentYaw = Mathf.Atan2(velocity.x, velocity.z) * Mathf.Rad2Deg;
		}
		if (FindRoadYaw(mover.transform.position, currentYaw, lookAheadScale, out float newTargetYaw))
		{
			if (isMount)
			{
				newTargetYaw += GetCenteringCorrection(mover.transform.position, currentYaw) * CenteringGain;
			}
			float targetFilter = Mathf.Lerp(SlowTargetFilter, FastTargetFilter, s_speedT);
			// The first hit is taken as is; later hits move 35% (slow) to 60% (fast) of the way
			// from the old target, with LerpAngle handling wrap-around.
			s_targetYaw = s_hasTarget ? Mathf.LerpAngle(s_targetYaw, newTargetYaw, targetFilter) : newTargetYaw;
			s_hasTarget = true;
		}
		else { s_hasTarget = false; }
	}

	// Returns the signed yaw delta (degrees) to add this frame so that look
	// steering smoothly follows the road.
	internal static float GetYawDelta(Player player, float dt)
	{
		float currentYaw = LookYawRef.Invoke(player).eulerAngles.y;
		return Mathf.DeltaAngle(currentYaw, SmoothTowardsTarget(currentYaw, dt));
	}

	// Steers a direction vector toward the road with the same smoothing as the
	// look steering.
	internal static Vector3 SteerDirection(Vector3 dir, float dt)
	{
		float currentYaw = Mathf.Atan2(dir.x, dir.z) * Mathf.Rad2Deg;
		return Quaternion.Euler(0f, SmoothTowardsTarget(currentYaw, dt), 0f) * Vector3.forward;
	}

	/// <summary>
	/// Inactive, targetless or zero-time calls return the input unchanged and zero the shared
	/// velocity, so a later resume starts from rest; turn rate is capped between 90 and 160 deg/s
	/// by speed.
	/// </summary>
	private static float SmoothTowardsTarget(float currentYaw, float dt)
	{
		if (!s_active || !s_hasTarget || dt <= 0f) { s_yawVelocity = 0f; return currentYaw; }
		float smoothTime = Mathf.Lerp(SlowSmoothTime, FastSmoothTime, s_speedT);
		float maxTurnSpeed = Mathf.Lerp(SlowMaxTurnSpeed, FastMaxTurnSpeed, s_speedT);
		return Mathf.SmoothDampAngle(currentYaw, s_targetYaw, ref s_yawVelocity, smoothTime, maxTurnSpeed, dt);
	}

	// Returns the yaw adjustment (degrees) that centers the mount on the road.
	private static float GetCenteringCorrection(Vector3 origin, float headingYaw)
	{
		Vector3 forward = Quaternion.Euler(0f, headingYaw, 0f) * Vector3.forward;
		// Cross(up, forward) points to the mover's right, so positive slots lie right of the probe
		// and a positive result turns right.
		Vector3 side = Vector3.Cross(Vector3.up, forward);
		Vector3 probe = origin + forward * CenteringProbeAhead;
		int halfSteps = Mathf.RoundToInt(CenteringScanHalfWidth / CenteringScanStep);

		int first = int.MaxValue;
		// Searches outward from the probe, right before left at each distance, for the nearest
		// road cell within 12 slots (6 m).
		for (int i = 0; i <= halfSteps && first == int.MaxValue; i++)
		{
			if (PlayerCheckRunRoadPatch.IsHoePathAt(probe + side * (i * CenteringScanStep))) { first = i; }
			else if (PlayerCheckRunRoadPatch.IsHoePathAt(probe - side * (i * CenteringScanStep))) { first = -i; }
		}
		if (first == int.MaxValue) { return 0f; }

		// Grows that hit into the contiguous road span on both sides, stopping at the scan edge.
		int leftEnd = first;
		while (leftEnd > -halfSteps && PlayerCheckRunRoadPatch.IsHoePathAt(
			probe + side * ((leftEnd - 1) * CenteringScanStep))) { leftEnd--; }
		int rightEnd = first;
		while (rightEnd < halfSteps && PlayerCheckRunRoadPatch.IsHoePathAt(
			probe + side * ((rightEnd + 1) * CenteringScanStep))) { rightEnd++; }

		// Example: a span from slot -2 to 6 gives (-2+6)*0.5*0.5 = 1 m, atan2(1, 6) ≈ 9.5°, which
		// UpdateTarget scales by 0.7 to about 6.6°.
		float centerOffset = (leftEnd + rightEnd) * 0.5f * CenteringScanStep;
		float correction = Mathf.Atan2(centerOffset, CenteringDistance) * Mathf.Rad2Deg;
		return Mathf.Clamp(correction, -MaxCenteringAngle, MaxCenteringAngle);
	}

	/// <summary>
	/// Scores 25 headings by how many of the three scaled sample points land on road; fails,
	/// leaving targetYaw at currentYaw, when no heading reaches MinScore of 2.
	/// </summary>
	private static bool FindRoadYaw(Vector3 origin, float currentYaw, float lookAheadScale, out float targetYaw)
	{
		int center = (s_scores.Length - 1) / 2;
		int bestScore = 0;
		for (int i = 0; i < s_scores.Length; i++)
		{
			Vector3 dir = Quaternion.Euler(0f, currentYaw + (i - center) * AngleStep, 0f) * Vector3.forward;
			int score = 0;
			foreach (float distance in SampleDistances)
			{
				if (PlayerCheckRunRoadPatch.IsHoePathAt(origin + (dir * (distance * lookAheadScale)))) score++;
			}
			s_scores[i] = score;
			if (score > bestScore) bestScore = score;
		}

		targetYaw = currentYaw;
		if (bestScore < MinScore) return false;

		// Nearest candidate to "straight ahead" on a tie.
		int preferred = -1;
		// Right (+offset) is checked before left, so an exact mirror tie turns right.
		for (int offset = 0; offset <= center && preferred < 0; offset++)
		{
			if (s_scores[center + offset] == bestScore) { preferred = center + offset; }
			else if (s_scores[center - offset] == bestScore) { preferred = center - offset; }
		}

		// Re-center the winning direction on the surrounding run of equal best scores.
		int firstBest = preferred;
		while (firstBest > 0 && s_scores[firstBest - 1] == bestScore) { firstBest--; }
		int lastBest = preferred;
		while (lastBest < s_scores.Length - 1 && s_scores[lastBest + 1] == bestScore) { lastBest++; }

		// Example: best score 3 on slots 14 to 17 with 14 preferred gives middle 15.5, so target =
		// currentYaw + (15.5 - 12)*5 = +17.5°.
		float middleSlot = (firstBest + lastBest) * 0.5f;
		targetYaw = currentYaw + (middleSlot - center) * AngleStep;
		return true;
	}
}
