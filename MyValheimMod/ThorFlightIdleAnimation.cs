using System.Reflection.Emit;
using HarmonyLib;
using UnityEngine;

namespace MyValheimMod
{
    /// <summary>
    /// This postfix runs last so that its zero speed overrides any speed set by other patches.
    /// </summary>
    [HarmonyPatch(typeof(CharacterAnimEvent), "CustomFixedUpdate")]
    internal static class ThorFlightIdleAnimation
    {
        // ThorFlightPose is a LateUpdate solver; this postfix keeps the
        // animator frozen during flight so the fixed update does not replace
        // the solved pose. The animator stays running when an attack or throw
        // animation must play.
        [HarmonyPriority(Priority.Last)]
        private static void Postfix(Character ___m_character, Animator ___m_animator)
        {
            MjolnirPlugin mod = MjolnirPlugin.Active;
            if (!mod || !mod.Wings.Active || ___m_character != Player.m_localPlayer || !___m_animator ||
                ___m_character.InAttack() || mod.Request.Pending)
                return;
            ___m_animator.speed = 0f;
        }
    }
}
