/*
 * Adds road-follow turning to the local player's mouse look outside free look; any horizontal
 * mouse input instead marks manual steering and resets following.
 */
using HarmonyLib;
using UnityEngine;

namespace DradaZa;

[HarmonyPatch(typeof(Player), nameof(Player.SetMouseLook))]
public static class PlayerSetMouseLookPatch
{
	static void Prefix(Player __instance, ref Vector2 mouseLook)
	{
		if (__instance != Player.m_localPlayer || SetControlsPatch.s_freeLooking) { return; }

		if (Mathf.Abs(mouseLook.x) > 0.01f)
		{
			AutoRunRoadFollow.s_lastManualSteerTime = Time.time;
			AutoRunRoadFollow.Reset();
			return;
		}

		mouseLook.x += AutoRunRoadFollow.GetYawDelta(__instance, Time.deltaTime);
	}
}
