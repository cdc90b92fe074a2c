/*
 * Cancels fall damage to the local player while the storm asks to protect its own jump fall. A
 * false return from the Harmony prefix skips Character.Damage, and every other hit passes through.
 */
using HarmonyLib;
using UnityEngine;

namespace MyValheimMod
{
    [HarmonyPatch(typeof(Character), nameof(Character.Damage))]
    internal static class ChargedJumpFallDamage
    {
        private static bool Prefix(Character __instance, HitData __0)
        {
            MjolnirPlugin plugin = MjolnirPlugin.Active;
            return !plugin || plugin.Storm == null || __instance != Player.m_localPlayer || __0 == null || __0.m_hitType != HitData.HitType.Fall || !plugin.Storm.ProtectOwnJumpFall;
        }
    }
}
