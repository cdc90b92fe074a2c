/*
 * Harmony prefix on Character.UpdateMotion that, while the flight object is active for the local
 * player, writes the velocity returned by its FixedTick and returns false to skip vanilla motion;
 * any other character, or inactive flight, returns true and runs the original.
 */
using UnityEngine;
using Jotunn.Managers;
using Jotunn.Utils;
using HarmonyLib;

namespace MyValheimMod {
    [HarmonyPatch(typeof(Character), "UpdateMotion")]
    internal static class MjolnirFlightMovement {
        static bool Prefix(Character __instance, float __0, Rigidbody ___m_body,
                                                    ref Vector3 ___m_currentVel, ref Vector3 ___m_rootMotion, ref float ___m_lastGroundTouch, ref float ___m_maxAirAltitude) {
            MjolnirPlugin mod = MjolnirPlugin.Active;
            if (!mod || mod.Wings == null || !mod.Wings.Active || __instance != Player.m_localPlayer)
                return true;
            ___m_currentVel = mod.Wings.FixedTick(__0, ___m_body);
            ___m_rootMotion = Vector3.zero;
            // Clearing the last ground touch and pinning max air altitude to the current height
            // each step means the recorded peak never sits above where the player is.
            ___m_lastGroundTouch = 0f;
            ___m_maxAirAltitude = __instance.transform.position.y;
            return false;
        }
    }
}
