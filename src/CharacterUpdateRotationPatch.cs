using HarmonyLib;
using UnityEngine;

namespace DradaZa
{
    // En vista libre el personaje quieto no gira con la camara. Si se
    // mueve o AlwaysRotateCamera lo pide, se mantiene el giro original.
    [HarmonyPatch(typeof(Character), "UpdateRotation")]
    public static class CharacterUpdateRotationPatch
    {
        private static readonly AccessTools.FieldRef<Character, Vector3> MoveDirRef =
            AccessTools.FieldRefAccess<Character, Vector3>("m_moveDir");

        private static readonly System.Func<Character, bool> AlwaysRotateCamera =
            AccessTools.MethodDelegate<System.Func<Character, bool>>(
                AccessTools.Method(typeof(Character), "AlwaysRotateCamera"));

        private static bool Prefix(Character __instance, ref float __result)
        {
            // Only the local player in free look is affected; everyone else keeps the game's
            // rotation.
            if (!SetControlsPatch.s_freeLooking
                || __instance != Player.m_localPlayer)
            {
                return true;
            }

            // Moving, or a state where the game wants camera-locked turning, uses the original
            // rotation.
            if (MoveDirRef(__instance) != Vector3.zero
                || AlwaysRotateCamera(__instance))
            {
                return true;
            }

            // Skipping the original with a zero result leaves the character facing where it was.
            __result = 0f;
            return false;
        }
    }
}
