/*
 * Credits kills to the local player's Mjölnir melee. A scope counter is raised around
 * DoMeleeAttack, and Character.Damage stamps each local hit made inside that scope onto the
 * victim. ApplyDamage then consumes a matching stamp while the victim is alive, and its postfix
 * reports the kill to the storm only if health reached zero. The same code also blocks jumps the
 * storm intercepts, spawns landing dust and forwards local landings to the storm.
 */
using System;
using HarmonyLib;
using UnityEngine;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using JotunnLogger = Jotunn.Logger;

namespace MyValheimMod
{
    /// <summary>
    /// Non-zero only during the local player's Mjölnir melee attack. This
    /// keeps kill credit off projectiles, thrown weapons and enemy hits.
    /// </summary>
    internal sealed class MjolnirDamageOrigin : IDisposable
    {
        /// <summary>
        /// Per-thread nesting count; Begin and Dispose must pair, and Dispose clamps at zero so
        /// extra disposals cannot drive it negative.
        /// </summary>
        [ThreadStatic]
        internal static int Depth;
        private bool disposed;

        internal static MjolnirDamageOrigin Begin()
        {
            Depth++;
            return new MjolnirDamageOrigin();
        }

        public void Dispose()
        {
            // The disposed flag makes a second Dispose on the same scope a no-op.
            if (!disposed) { Depth = Math.Max(0, Depth - 1); disposed = true; }
        }
    }

    /// <summary>
    /// Opens the attribution scope around the local player's Mjölnir melee attack.
    /// </summary>
    [HarmonyPatch(typeof(Attack), "DoMeleeAttack")]
    internal static class MjolnirMeleeSource
    {
        private static void Prefix(Humanoid ___m_character, global::ItemDrop.ItemData ___m_weapon,
                                   out MjolnirDamageOrigin __state)
        {
            // Other characters or weapons get no scope (null state), so Depth stays zero for their
            // hits.
            __state = ___m_character == Player.m_localPlayer && MjolnirPlugin.IsMjolnir(___m_weapon)
                ? MjolnirDamageOrigin.Begin() : null;
        }

        /// <summary>
        /// Runs even if DoMeleeAttack throws, so an opened scope is closed; returning the exception
        /// unchanged lets it propagate.
        /// </summary>
        private static Exception Finalizer(Exception __exception, MjolnirDamageOrigin __state)
        {
            __state?.Dispose();
            return __exception;
        }
    }

    internal sealed class DamageStamp
    {
        internal Player Owner;
        internal HitData Original;
        internal Vector3 Point;
        internal Skills.SkillType Skill;
        internal bool Ranged;
        internal float Time;
    }

    /// <summary>
    /// Stamps damage dealt within a Mjölnir scope with its local owner and the
    /// original HitData, so a later kill can be attributed.
    /// </summary>
    [HarmonyPatch(typeof(Character), "Damage")]
    internal static class StampMjolnirDamage
    {
        /// <summary>
        /// Recent stamps are kept per victim and held weakly, so an entry disappears once its
        /// Character is collected.
        /// </summary>
        private static readonly ConditionalWeakTable<Character, List<DamageStamp>> Hits =
            new ConditionalWeakTable<Character, List<DamageStamp>>();

        private static void Prefix(Character __instance, HitData __0)
        {
            if (__0 == null || MjolnirDamageOrigin.Depth <= 0 || !Player.m_localPlayer ||
                __0.GetAttacker() != Player.m_localPlayer) return;
            List<DamageStamp> list = Hits.GetValue(__instance, _ => new List<DamageStamp>());
            // Stamps older than 2 s are dropped, and the list keeps at most 16 by discarding the
            // oldest.
            list.RemoveAll(s => Time.time - s.Time > 2f);
            if (list.Count >= 16) list.RemoveAt(0);
            list.Add(new DamageStamp {
                Owner = Player.m_localPlayer, Original = __0, Point = __0.m_point,
                Skill = __0.m_skill, Ranged = __0.m_ranged, Time = Time.time
            });
        }

        internal static bool Consume(Character victim, HitData hit)
        {
            if (hit == null || !Player.m_localPlayer || hit.GetAttacker() != Player.m_localPlayer ||
                !Hits.TryGetValue(victim, out List<DamageStamp> list)) return false;
            list.RemoveAll(s => Time.time - s.Time > 2f);
            for (int i = 0; i < list.Count; i++)
            {
                DamageStamp s = list[i];
                bool same = ReferenceEquals(s.Original, hit) ||
                    (s.Skill == hit.m_skill && s.Ranged == hit.m_ranged && (s.Point - hit.m_point).sqrMagnitude < .0025f);
                // Only the first match is removed, so each stamp credits at most one ApplyDamage.
                if (s.Owner == Player.m_localPlayer && same) { list.RemoveAt(i); return true; }
            }
            return false;
        }
    }

    /// <summary>Counts a kill only for damage stamped as locally owned Mjölnir damage.</summary>
    [HarmonyPatch(typeof(Character), "ApplyDamage")]
    internal static class MjolnirKillCharge
    {
        private static void Prefix(Character __instance, HitData __0, out bool __state)
        {
            // Consume runs last, so a stamp is used only for a living, untamed non-player victim.
            __state = __0 != null && __instance && !__instance.IsPlayer() && !__instance.IsTamed() &&
                      __instance.GetHealth() > 0f && StampMjolnirDamage.Consume(__instance, __0);
        }

        private static void Postfix(Character __instance, bool __state)
        {
            // Health is checked after damage, so the kill is credited once, on the hit that takes
            // a living victim to zero.
            if (__state && __instance && __instance.GetHealth() <= 0f)
                MjolnirPlugin.Active?.Storm?.AddKill(__instance);
        }
    }

    /// <summary>Stops ordinary jump locomotion while storm flight owns the body.</summary>
    [HarmonyPatch(typeof(Character), "Jump")]
    internal static class StormJumpInput
    {
        private static bool Prefix(Character __instance)
        {
            MjolnirPlugin p = MjolnirPlugin.Active;
            // Returning false skips the game's Jump entirely when the storm claims the jump.
            return !(p && p.Storm != null && p.Storm.InterceptJump(__instance));
        }
    }

    /// <summary>Short detached particle burst at the native landing contact.</summary>
    internal static class LandingDust
    {
        private static Material material;
        private static Texture2D texture;

        internal static void Spawn(Vector3 point, Vector3 normal)
        {
            // The 32×32 texture and the material are built once and shared by every burst until
            // Release.
            if (!material)
            {
                Shader shader = Shader.Find("Sprites/Default");
                // Without the shader no dust is spawned and nothing is cached, so a later call
                // tries again.
                if (!shader) return;
                texture = new Texture2D(32, 32, TextureFormat.RGBA32, false);
                Color[] pixels = new Color[1024];
                for (int y = 0; y < 32; y++)
                    for (int x = 0; x < 32; x++)
                    {
                        float r = Vector2.Distance(new Vector2(x, y), new Vector2(15.5f, 15.5f)) / 16f;
                        // Soft round sprite: alpha is (1 − r)^1.6, with r the distance from the
                        // centre over 16 px, reaching zero at the edge and in the corners.
                        pixels[y * 32 + x] = new Color(1f, 1f, 1f, Mathf.Pow(Mathf.Clamp01(1f - r), 1.6f));
                    }
                texture.SetPixels(pixels);
                texture.Apply();
                material = new Material(shader) { mainTexture = texture };
            }
            GameObject g = new GameObject("Mjolnir_LandingDust");
            // Lifted 0.12 along the normal, with the emitter's forward axis turned onto the
            // normal.
            g.transform.position = point + normal * 0.12f;
            g.transform.rotation = Quaternion.FromToRotation(Vector3.forward, normal);
            ParticleSystem system = g.AddComponent<ParticleSystem>();
            // Stopped before configuring because Unity does not allow duration to change on a
            // playing system.
            system.Stop(true, ParticleSystemStopBehavior.StopEmittingAndClear);
            var main = system.main;
            main.loop = false;
            main.playOnAwake = false;
            main.duration = 0.15f;
            main.startLifetime = new ParticleSystem.MinMaxCurve(0.35f, 0.85f);
            main.startSpeed = new ParticleSystem.MinMaxCurve(2f, 5f);
            main.startSize = new ParticleSystem.MinMaxCurve(0.35f, 0.8f);
            main.startColor = new Color(0.42f, 0.35f, 0.24f, 0.45f);
            main.gravityModifier = .65f;
            main.simulationSpace = ParticleSystemSimulationSpace.World;
            main.maxParticles = 64;
            var shape = system.shape;
            shape.enabled = true;
            shape.shapeType = ParticleSystemShapeType.Hemisphere;
            shape.radius = 0.7f;
            var emission = system.emission;
            emission.rateOverTime = 0f;
            // A single burst of 40 particles at start, with no continuous emission.
            emission.SetBursts(new[] { new ParticleSystem.Burst(0f, (short)40) });
            var color = system.colorOverLifetime;
            color.enabled = true;
            Gradient gradient = new Gradient();
            gradient.SetKeys(new[] { new GradientColorKey(Color.white, 0f), new GradientColorKey(Color.white, 1f) },
                             new[] { new GradientAlphaKey(1f, 0f), new GradientAlphaKey(0f, 1f) });
            color.color = gradient;
            g.GetComponent<ParticleSystemRenderer>().sharedMaterial = material;
            system.Play();
            // 1.2 s outlives the 0.15 s duration plus the 0.85 s longest lifetime.
            UnityEngine.Object.Destroy(g, 1.2f);
        }

        internal static void Release()
        {
            // Destroys the shared assets and clears the references so the next Spawn rebuilds
            // them.
            if (material) UnityEngine.Object.Destroy(material);
            if (texture) UnityEngine.Object.Destroy(texture);
            material = null; texture = null;
        }
    }

    /// <summary>Notifies the storm when the local player lands.</summary>
    [HarmonyPatch(typeof(Character), "Land")]
    internal static class StormNativeLanding
    {
        private static void Postfix(Character __instance)
        {
            MjolnirPlugin p = MjolnirPlugin.Active;
            // Only the local player's landings reach the storm.
            if (p && __instance == Player.m_localPlayer) p.Storm?.NotifyLanding();
        }
    }
}
