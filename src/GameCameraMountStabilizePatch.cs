using HarmonyLib;
using UnityEngine;

namespace DradaZa;

[HarmonyPatch(typeof(GameCamera), nameof(GameCamera.GetCameraPosition))]
public static class GameCameraMountStabilizePatch
{
	private const float HeightSmoothTime = 0.25f;
	private static bool s_initialized = false;
	private static float s_smoothedY;
	private static float s_yVelocity;

	// While riding, rot looks along the eye with a level up vector so the mount never
	// rolls the view, and the camera height is smoothed over the rider's vertical motion.
	static void Postfix(float dt, ref Vector3 pos, ref Quaternion rot)
	{
		Player player = Player.m_localPlayer;
		// Leaving the saddle clears the state so the next ride starts from the current height
		// rather than an old one.
		if (!Plugin.MountStabilizeCamera.Value || player == null || !(player.GetDoodadController() is Sadle))
		{
			s_initialized = false;
			return;
		}

		rot = Quaternion.LookRotation(player.m_eye.transform.forward, Vector3.up);

		float mountY = player.transform.position.y;
		if (!s_initialized)
		{
			s_smoothedY = mountY;
			s_yVelocity = 0f;
			s_initialized = true;
		}

		// The velocity limit is large enough that only the smooth time shapes the motion. Example:
		// a 1 m step is about two thirds caught up after 0.25 s.
		s_smoothedY = Mathf.SmoothDamp(s_smoothedY, mountY, ref s_yVelocity, HeightSmoothTime, 999f, dt);
		// Offsets the camera by the lag between smoothed and real height instead of setting it,
		// keeping the game's own camera offset.
		pos.y += s_smoothedY - mountY;
	}
}
