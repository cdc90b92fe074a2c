/*
 * Adjusts the local player's animator speed by an attack-speed factor while that player is
 * attacking with the buff. On each animation update, a high-priority prefix takes the factor back
 * out of the speed and a last-priority postfix puts it back in. This way the game's own update and
 * other patches see the plain speed in between. A freeze frame also takes the factor out first.
 * One animator is tracked at a time, and all changes go through the single shared TempoFactor.
 */
using System.Collections.Generic;
using System.Linq;
using BepInEx;
using BepInEx.Bootstrap;
using HarmonyLib;
using UnityEngine;
using Jotunn.Configs;
using Jotunn.Entities;
using Jotunn.Extensions;
using Jotunn.Managers;
using Jotunn.Utils;

namespace MyValheimMod
{
    internal static class MjolnirAttackTempo
    {
        private static readonly TempoFactor factor = new TempoFactor();
        private static Animator tracked;
        internal static void Remove(Animator animator)
        {
            if (!animator) return;
            // When a different animator arrives, the old one is restored first so the shared
            // factor never spans two animators.
            if (tracked && tracked != animator) Restore();
            tracked = animator;
            animator.speed = factor.Remove(animator.speed);
        }
        internal static void Restore()
        {
            if (tracked) tracked.speed = factor.Remove(tracked.speed);
            tracked = null;
        }
        internal static void Apply(Animator animator, Character owner, float freezeTimer)
        {
            MjolnirPlugin plugin = MjolnirPlugin.Active;
            if (!animator || !plugin || owner != Player.m_localPlayer) return;
            // There is no bonus during a hit pause (freeze timer above zero) or outside an attack.
            // In those cases Apply is still called with active set to false rather than returning
            // early.
            bool active = owner.InAttack() && freezeTimer <= 0f && plugin.HasAttackBuff(Player.m_localPlayer);
            animator.speed = factor.Apply(animator.speed, plugin.AttackBonus.Value, active);
        }
    }

    [HarmonyPatch(typeof(CharacterAnimEvent), nameof(CharacterAnimEvent.CustomFixedUpdate))]
    internal static class AttackTempoUpdate
    {
        [HarmonyPriority(Priority.High)]
        private static void Prefix(Character ___m_character, Animator ___m_animator)
        {
            if (___m_character == Player.m_localPlayer) MjolnirAttackTempo.Remove(___m_animator);
        }

        [HarmonyPriority(Priority.Last)]
        private static void Postfix(Character ___m_character, Animator ___m_animator, float ___m_pauseTimer)
        {
            MjolnirAttackTempo.Apply(___m_animator, ___m_character, ___m_pauseTimer);
        }
    }

    [HarmonyPatch(typeof(CharacterAnimEvent), nameof(CharacterAnimEvent.FreezeFrame))]
    internal static class AttackTempoFreeze
    {
        private static void Prefix(Character ___m_character, Animator ___m_animator)
        {
            if (___m_character == Player.m_localPlayer) MjolnirAttackTempo.Remove(___m_animator);
        }
    }
}
