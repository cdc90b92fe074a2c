using HarmonyLib;
using UnityEngine;

namespace MyValheimMod
{
    /// <summary>
    /// The jump trigger queues a blocking take-off animation. A live flight state
    /// must own the body until the player intentionally lands.
    /// </summary>
    [HarmonyPatch(typeof(ZSyncAnimation), "SetTrigger", typeof(string))]
    internal static class FlightJumpGuard
    {
        private static bool Prefix(ZSyncAnimation __instance, string __0)
        {
            MjolnirPlugin p = MjolnirPlugin.Active;
            // Returning false skips SetTrigger, but only for the local player's "jump" trigger
            // while wings are active.
            return !(p && p.Wings != null && p.Wings.Active && Player.m_localPlayer &&
                     Player.m_localPlayer.GetZAnim() == __instance && __0 == "jump");
        }
    }
}
