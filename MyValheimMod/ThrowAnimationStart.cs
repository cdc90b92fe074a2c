/*
 * Harmony patches that route the local player's hammer attacks. The StartAttack prefix blocks
 * attacks while an ability is busy, a menu is open, mod.Flight exists or a request is pending, and
 * for the flagged start swaps the weapon's shared secondary attack for the animated throw. The
 * postfix undoes the swap and begins the request when the attack started, and the finalizer undoes
 * it if an exception is thrown. The OnAttackTrigger prefix replaces the throw animation's trigger
 * with a release.
 */
using System;
using HarmonyLib;
using UnityEngine;

namespace MyValheimMod
{
    /// <summary>
    /// The restored flag makes the swap undo happen once, even though both Postfix and Finalizer
    /// call it.
    /// </summary>
    internal sealed class ThrowStartState
    {
        internal ItemDrop.ItemData Weapon;
        internal Attack Original;
        private bool restored;

        internal void Restore()
        {
            if (restored || Weapon == null) return;
            Weapon.m_shared.m_secondaryAttack = Original;
            restored = true;
        }
    }

    [HarmonyPatch(typeof(Humanoid), "StartAttack", new Type[] { typeof(Character), typeof(bool) })]
    internal static class MjolnirSecondaryAttack
    {
        private static bool Prefix(Humanoid __instance, bool __1, ref bool __result, out ThrowStartState __state)
        {
            __state = null;
            MjolnirPlugin mod = MjolnirPlugin.Active;
            if (!mod || __instance != Player.m_localPlayer)
                return true;

            ItemDrop.ItemData weapon = __instance.GetCurrentWeapon();
            if (!MjolnirPlugin.IsMjolnir(weapon))
                return true;
            // Returning false skips the original StartAttack and reports that no attack started.
            if (mod.Strike.Busy || mod.MenuPanel.Open || mod.Storm.Busy || mod.Flight || mod.Request.Pending)
            {
                // Prevent both right-button drawback and any queued hammer-attack
                // animation/event from starting while the owner is channelling.
                __result = false;
                return false;
            }
            if (!__1 || !MjolnirHotkeyScope.Active)
                return true;

            if (mod.AnimatedThrowAttack == null || !mod.CanBeginThrow(Player.m_localPlayer, weapon))
            {
                __result = false;
                return false;
            }

            __state = new ThrowStartState
            {
                Weapon = weapon,
                Original = weapon.m_shared.m_secondaryAttack
            };
            // Because m_shared is shared item data, the swap lasts only for the original
            // StartAttack call and is undone in the postfix or finalizer.
            weapon.m_shared.m_secondaryAttack = mod.AnimatedThrowAttack;
            return true;
        }

        private static void Postfix(Humanoid __instance, bool __result, ThrowStartState __state)
        {
            if (__state == null)
                return;

            __state.Restore();
            MjolnirPlugin mod = MjolnirPlugin.Active;
            // The request begins only when StartAttack reported success.
            if (mod && __result && __instance == Player.m_localPlayer)
                mod.Request.Begin(__state.Weapon, Time.time);
        }

        private static Exception Finalizer(Exception __exception, ThrowStartState __state)
        {
            __state?.Restore();
            // Returning the exception unchanged lets it propagate once the swap has been undone.
            return __exception;
        }
    }

    [HarmonyPatch(typeof(Attack), "OnAttackTrigger")]
    internal static class MjolnirAnimationRelease
    {
        private static bool Prefix(Attack __instance, Humanoid ___m_character, ItemDrop.ItemData ___m_weapon)
        {
            MjolnirPlugin mod = MjolnirPlugin.Active;
            // Only the local player's Mjolnir attack whose animation name equals the configured
            // throw animation is intercepted, and an empty throw animation name turns the
            // interception off.
            if (!mod || ___m_character != Player.m_localPlayer || !MjolnirPlugin.IsMjolnir(___m_weapon) ||
                string.IsNullOrEmpty(mod.ThrowAnimation) || __instance.m_attackAnimation != mod.ThrowAnimation)
                return true;
            mod.ReleaseFromAnimation(Player.m_localPlayer, ___m_weapon);
            // Skips the original trigger, so the release in ReleaseFromAnimation takes its place.
            return false;
        }
    }
}
