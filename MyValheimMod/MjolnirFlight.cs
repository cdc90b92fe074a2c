/*
 * Drives one thrown hammer from release to catch: Initialize aims it, Update moves it each frame,
 * and OnDestroy restores the hand. Initialize picks a target from a camera-style ray and hides the
 * held meshes. It also scales damage and attaches MjolnirLightning to a flying copy of the model.
 * Each Tick advances a shared ThrowCycle, sphere-casts the outgoing path, applies one hit, and
 * then steers back to the hand until close enough to destroy itself. MjolnirLightning supplies the
 * crackling arcs on the model plus the one-shot bolt and burst effects, all drawn with one lazily
 * built shared material.
 */
using System;
using System.Diagnostics.CodeAnalysis;
using BepInEx;
using HarmonyLib;
using UnityEngine;

#pragma warning disable IDE0051, IDE0060

namespace MyValheimMod;

/// <summary>
/// Per-throw component. Initialize must run before Update does anything, and destroying the
/// GameObject is the only way a throw ends, whether by catch, cancel or error.
/// </summary>
public sealed class MjolnirFlight : MonoBehaviour
{
    /// <summary>
    /// Decides, from the remaining distance and return speed, when Tick should trigger the plugin's
    /// catch gesture.
    /// </summary>
    readonly CatchCue catchCue = new();
    MjolnirPlugin plugin = null!;
    Player owner = null!;
    ItemDrop.ItemData weapon = null!;
    Transform hand = null!;
    Transform spinning = null!;
    MeshRenderer[] heldRenderers = null!;
    /// <summary>
    /// Enabled flags of heldRenderers captured before hiding them, index-matched so OnDestroy can
    /// put back exactly what was on.
    /// </summary>
    bool[] rendererStates = null!;
    Vector3 direction;
    HitData.DamageTypes damage;
    float range;
    float speed;
    float returnSpeed;
    bool ready;
    ThrowCycle cycle = null!;
    int collisionMask;

    internal void Initialize(MjolnirPlugin mod, Player player, ItemDrop.ItemData item, Transform held)
    {
        plugin = mod;
        owner = player;
        weapon = item;
        hand = held;
        // Config values are clamped into fixed bands, so a bad setting cannot produce a zero or
        // huge range or speed.
        range = Mathf.Clamp(mod.ThrowRange.Value, 3f, 60f);
        cycle = new ThrowCycle(range);
        speed = Mathf.Clamp(mod.ThrowSpeed.Value, 5f, 80f);
        returnSpeed = Mathf.Clamp(mod.ReturnSpeed.Value, 8f, 100f);
        collisionMask = LayerMask.GetMask("Default", "Default_small", "static_solid", "piece", "terrain", "vehicle", "character", "character_net", "character_ghost", "hitbox");
        if (collisionMask == 0)
        {
            throw new System.InvalidOperationException("Camadas de colisao indisponiveis.");
        }

        transform.position = held.position;
        Vector3 eye = owner.GetEyePoint();
        Vector3 look = owner.GetLookDir().normalized;
        Vector3 target = eye + look * range;
        // Aims like a crosshair: the nearest hit along the eye ray that is not the thrower becomes
        // the target, otherwise the point at full range. The hammer then flies from the hand
        // toward that point.
        RaycastHit[] hits = Physics.RaycastAll(eye, look, range, collisionMask, QueryTriggerInteraction.Ignore);
        Array.Sort(hits, (a, b) => a.distance.CompareTo(b.distance));
        foreach (RaycastHit hit in hits)
        {
            if (hit.collider.GetComponentInParent<Character>() == owner)
            {
                continue;
            }

            target = hit.point;
            break;
        }

        direction = (target - transform.position).normalized;
        // A normalized vector is either unit length or zero, so this only catches a target sitting
        // on the hand position and falls back to the look direction.
        if (direction.sqrMagnitude < 0.5f)
        {
            direction = look;
        }

        GameObject model = Instantiate(plugin.WeaponModel!, transform, false);
        model.name = "MjolnirFlyingVisual";
        spinning = model.transform;
        SetFlightOrientation(direction);
        spinning.localScale = held.lossyScale;
        model.AddComponent<MjolnirLightning>();
        damage = weapon.GetDamage();
        // Skill factor maps 0..1 to 0.4..1.0. For example, factor 0.5 gives 0.7, and with a
        // multiplier of 1.5 the damage is scaled by 1.05.
        float skill = 0.4f + 0.6f * Mathf.Clamp01(owner.GetSkillFactor(weapon.m_shared.m_skillType));
        damage.Modify(skill * Mathf.Clamp(plugin.ThrowDamageMultiplier.Value, 1f, 3f));
        // Includes inactive children, so meshes that turn on later are also hidden and later
        // restored.
        heldRenderers = held.GetComponentsInChildren<MeshRenderer>(true);
        rendererStates = new bool[heldRenderers.Length];
        for (int i = 0; i < heldRenderers.Length; i++)
        {
            rendererStates[i] = heldRenderers[i].enabled;
            heldRenderers[i].enabled = false;
        }

        // Set last, so an exception anywhere above leaves Update idle instead of ticking a
        // half-built throw.
        ready = true;
    }

    void SetFlightOrientation(Vector3 travel)
    {
        if (travel.sqrMagnitude < 0.0001f)
        {
            travel = owner.transform.forward;
        }

        Vector3 forward = travel.normalized;
        // LookRotation degenerates when forward is parallel to the up hint, so a near-vertical
        // flight uses world forward instead. The result is then pitched 90° about local x.
        Vector3 reference = Mathf.Abs(Vector3.Dot(forward, Vector3.up)) > 0.98f ? Vector3.forward : Vector3.up;
        spinning.rotation = Quaternion.LookRotation(forward, reference) * Quaternion.Euler(90f, 0f, 0f);
    }

    void Update()
    {
        if (!ready)
        {
            return;
        }

        try
        {
            Tick();
        }
        catch (Exception error)
        {
            // Any failure in a frame ends the throw, and OnDestroy still restores the held meshes.
            Debug.LogError("[Mjolnir] Arremesso interrompido: " + error);
            Destroy(gameObject);
        }
    }

    void Tick()
    {
        // Age uses the uncapped frame time, so the 8-second timeout tracks real time even during
        // hitches.
        cycle.Tick(Time.deltaTime);
        // Ends the throw if the owner is gone, no longer local, dead or teleporting, if the hand
        // is inactive, if the weapon was swapped, or if the cycle timed out.
        if (owner == null || owner != Player.m_localPlayer || owner.IsDead() || owner.IsTeleporting() || hand == null || !hand.gameObject.activeInHierarchy || owner.GetCurrentWeapon() != weapon || cycle.TimedOut)
        {
            Destroy(gameObject);
            return;
        }

        // Capping the step at 0.1 s limits per-frame travel after a stall. For example, at speed
        // 80 a step is at most 8 m.
        float stepTime = Mathf.Min(Time.deltaTime, 0.1f);
        SetFlightOrientation(direction);

        if (cycle.Returning)
        {
            Vector3 handPosition = hand.position;
            float distance = Vector3.Distance(transform.position, handPosition);
            if (catchCue.TryFire(true, distance, returnSpeed))
            {
                plugin.CatchGesture(owner);
            }

            SetFlightOrientation(transform.position - handPosition);
            // Blends toward the hand's rotation as the hammer nears. With returnSpeed 40 the blend
            // window is 10 m, so at 5 m the rotation is half-way and at 0 m it fully matches the
            // hand.
            float alignment = 1f - Mathf.Clamp01(distance / Mathf.Max(1f, returnSpeed * 0.25f));
            spinning.rotation = Quaternion.Slerp(spinning.rotation, hand.rotation, alignment);
            // The return path is not collision-checked; it homes straight on the current hand
            // position each frame.
            transform.position = Vector3.MoveTowards(transform.position, handPosition, returnSpeed * stepTime);
            if (Vector3.Distance(transform.position, handPosition) < 0.12f)
            {
                Destroy(gameObject);
            }

            return;
        }

        // Clamped so total outgoing travel never passes the range. For example, range 20, distance
        // 18 and a 3 m request give a 2 m step.
        float step = cycle.NextDistance(speed * stepTime);
        RaycastHit[] hits = Physics.SphereCastAll(transform.position, 0.16f, direction, step, collisionMask, QueryTriggerInteraction.Ignore);
        // Sorted by distance because SphereCastAll returns hits in no guaranteed order, and only
        // the nearest valid one must count.
        Array.Sort(hits, (a, b) => a.distance.CompareTo(b.distance));

        foreach (RaycastHit hit in hits)
        {
            if (!hit.collider || hit.collider.isTrigger)
            {
                continue;
            }

            Character? character = hit.collider.GetComponentInParent<Character>();
            if (character == owner)
            {
                continue;
            }

            // Snaps to the contact point. A hit already overlapping at the start reports distance
            // 0 and the zero point, so the hammer stays put and its own position is the point.
            transform.position += direction * Mathf.Max(0f, hit.distance);
            Vector3 point = hit.distance > 0f ? hit.point : transform.position;
            HitData throwHit = new()
            {
                m_damage = damage,
                m_point = point,
                m_dir = direction,
                m_pushForce = 45f,
                m_blockable = true,
                m_dodgeable = true,
                m_ranged = true,
                m_skill = weapon.m_shared.m_skillType,
                m_hitCollider = hit.collider,
                m_itemLevel = (short)weapon.m_quality,
                m_toolTier = (short)weapon.m_shared.m_toolTier,
            };
            throwHit.SetAttacker(owner);
            // Only living enemies take damage. Friendly or dead characters are still a hit, so the
            // hammer stops and turns back without hurting them.
            if (character && !character.IsDead() && BaseAI.IsEnemy(owner, character))
            {
                using (MjolnirDamageOrigin.Begin())
                {
                    character.Damage(throwHit);
                }
            }
            else if (!character)
            {
                // Non-character objects are damaged only when they implement IDestructible and the
                // plugin does not mark the collider as protected.
                IDestructible? destructible = hit.collider.GetComponentInParent<IDestructible>();
                if (!plugin.ProtectedBuilding(hit.collider) && destructible != null)
                {
                    destructible.Damage(throwHit);
                }
            }

            // Latches the cycle into return mode, so from the next frame Tick takes the homing
            // branch. The return below skips the free-travel move.
            cycle.TurnBack();
            if (plugin.LightningEnabled.Value)
            {
                MjolnirLightning.Impact(point);
            }

            plugin.ThunderImpact(point, 1f);
            return;
        }

        transform.position += direction * step;
        // Travel recomputes the same capped step and flips to returning once the range is reached.
        cycle.Travel(step);
    }

    void OnDestroy()
    {
        if (heldRenderers != null && rendererStates != null)
        {
            for (int i = 0; i < heldRenderers.Length; i++)
            {
                // Renderers destroyed while in flight are skipped by Unity's null check.
                if (heldRenderers[i])
                {
                    heldRenderers[i].enabled = rendererStates[i];
                }
            }
        }

        // Clears the plugin's reference only if it still points at this throw, so a newer throw's
        // reference is left intact.
        if (plugin && plugin.Flight == this)
        {
            plugin.Flight = null;
        }
    }
}

/// <summary>
/// Procedural electric visuals built from LineRenderers. The instance version animates arcs around
/// its meshes, and static helpers spawn short-lived bolts at world points.
/// </summary>
public sealed class MjolnirLightning : MonoBehaviour
{
    readonly System.Random random = new();
    static Material? material;
    MeshRenderer[] meshes = null!;
    LineRenderer[] arcs = null!;
    float timer;

    /// <summary>
    /// Builds the material once and caches it statically. Callers treat null as "no effects", which
    /// happens when neither shader is found.
    /// </summary>
    internal static Material? ArcMaterial()
    {
        if (material)
        {
            return material;
        }

        Shader? shader = Shader.Find("Sprites/Default") ?? Shader.Find("Legacy Shaders/Particles/Additive");
        if (!shader)
        {
            return null;
        }

        Material created = new(shader)
        {
            name = "Mjolnir_Lightning",
        };
        material = created;
        return material;
    }

    /// <summary>
    /// Creates an 8-point line under parent in world space. Colour components above 1 give the line
    /// an overbright look.
    /// </summary>
    internal static LineRenderer NewLine(Transform parent, string name, float width)
    {
        GameObject child = new(name);
        child.transform.SetParent(parent, false);
        LineRenderer line = child.AddComponent<LineRenderer>();
        line.sharedMaterial = ArcMaterial();
        line.useWorldSpace = true;
        line.positionCount = 8;
        line.startWidth = width;
        line.endWidth = width * 0.45f;
        line.startColor = new Color(1.6f, 2.8f, 4f, 0.95f);
        line.endColor = new Color(0.15f, 1.2f, 3f, 0.1f);
        line.numCapVertices = 2;
        line.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
        line.receiveShadows = false;
        return line;
    }

    void Start()
    {
        meshes = GetComponentsInChildren<MeshRenderer>();
        // Disables itself when there are no meshes to wrap or no material, leaving arcs null so
        // LateUpdate returns early.
        if (meshes.Length == 0 || !ArcMaterial())
        {
            enabled = false;
            return;
        }

        arcs = new LineRenderer[5];
        for (int i = 0; i < arcs.Length; i++)
        {
            arcs[i] = NewLine(transform, "Mjolnir_ElectricArc", 0.009f);
            // Local-space arcs move with the model between regenerations. LateUpdate therefore
            // converts world points with InverseTransformPoint.
            arcs[i].useWorldSpace = false;
        }
    }

    float Noise()
    {
        return (float)random.NextDouble() * 2f - 1f;
    }

    void LateUpdate()
    {
        if (arcs == null)
        {
            return;
        }

        MjolnirPlugin? owner = MjolnirPlugin.Active;
        // Shows arcs only when lightning is enabled. While a throw is active, arcs are hidden on a
        // copy under the local player.
        bool visible = owner && owner.LightningEnabled.Value && (!owner.Flight || GetComponentInParent<Player>() != Player.m_localPlayer);
        foreach (LineRenderer line in arcs)
        {
            line.enabled = visible;
        }

        if (!visible)
        {
            return;
        }

        timer -= Time.deltaTime;
        if (timer > 0f)
        {
            return;
        }

        // Arcs are regenerated at random intervals of 35–70 ms rather than every frame.
        timer = 0.035f + (float)random.NextDouble() * 0.035f;
        Bounds bounds = meshes[0].bounds;
        foreach (MeshRenderer renderer in meshes)
        {
            if (renderer)
            {
                bounds.Encapsulate(renderer.bounds);
            }
        }

        foreach (LineRenderer arc in arcs)
        {
            // Each arc joins two random points within the combined mesh bounds box (centre plus
            // extents scaled by −1..1 per axis).
            Vector3 from = bounds.center + Vector3.Scale(bounds.extents, new Vector3(Noise(), Noise(), Noise()));
            Vector3 to = bounds.center + Vector3.Scale(bounds.extents, new Vector3(Noise(), Noise(), Noise()));
            for (int j = 0; j < 8; j++)
            {
                float t = j / 7f;
                // Jitter scales with sin(t·π), so it is zero at both endpoints and largest, 0.065,
                // mid-arc.
                Vector3 offset = new Vector3(Noise(), Noise(), Noise()) * 0.065f * Mathf.Sin(t * Mathf.PI);
                arc.SetPosition(j, transform.InverseTransformPoint(Vector3.Lerp(from, to, t) + offset));
            }
        }
    }

    internal static void Impact(Vector3 point)
    {
        if (!ArcMaterial())
        {
            return;
        }

        GameObject effect = new("Mjolnir_LightningImpact");
        LineRenderer bolt = NewLine(effect.transform, "Bolt", 0.025f);
        for (int i = 0; i < 8; i++)
        {
            float t = i / 7f;
            // A fixed zigzag falls from 2.5 m above the point down to it. The same inputs always
            // draw the same shape.
            bolt.SetPosition(i, point + Vector3.up * (2.5f * (1f - t)) + new Vector3(Mathf.Sin(i * 17f) * 0.15f, 0f, Mathf.Cos(i * 11f) * 0.15f) * Mathf.Sin(t * Mathf.PI));
        }

        effect.AddComponent<LivingLightning>();
        Destroy(effect, 0.25f);
    }

    /// <summary>
    /// Builds a 4 m strike, three forks, boltCount−1 extra branches, 14 ground sparks and a point
    /// light under one object destroyed after 0.36 s.
    /// </summary>
    internal static void ThunderBurst(Vector3 point, int boltCount, float strength = 1f)
    {
        if (!ArcMaterial())
        {
            return;
        }

        GameObject effect = new("Mjolnir_ThunderBurst");
        LineRenderer main = NewLine(effect.transform, "Strike", 0.045f);
        for (int i = 0; i < 8; i++)
        {
            float t = i / 7f;
            main.SetPosition(i, point + Vector3.up * (4f * (1f - t)) + new Vector3(Mathf.Sin(i * 19f), 0f, Mathf.Cos(i * 13f)) * 0.23f * Mathf.Sin(t * Mathf.PI));
        }

        for (int branch = 0; branch < 3; branch++)
        {
            LineRenderer forked = NewLine(effect.transform, "Fork", 0.018f);
            // Forks leave the main strike at its 3rd to 5th points and land on a ring of radius
            // 0.65 + 0.6·strength around the impact.
            Vector3 from = main.GetPosition(2 + branch);
            Vector3 to = point + new Vector3(Mathf.Cos(branch * 2.4f), 0.1f, Mathf.Sin(branch * 2.4f)) * (0.65f + strength * 0.6f);
            for (int i = 0; i < 8; i++)
            {
                float t = i / 7f;
                forked.SetPosition(i, Vector3.Lerp(from, to, t) + Vector3.right * Mathf.Sin(i * 19f + branch) * 0.18f * Mathf.Sin(t * Mathf.PI));
            }
        }

        // Extra forks leave the strike point at different angles.
        for (int branch = 1; branch < boltCount; branch++)
        {
            LineRenderer bolt = NewLine(effect.transform, "ThunderBranch", 0.026f);
            // Each extra branch rotates by a fixed angle step and leans farther out and higher. A
            // boltCount of 1 or less adds none.
            float angle = branch * 2.39996f;
            Vector3 lateral = new Vector3(Mathf.Cos(angle), 0f, Mathf.Sin(angle)) * (0.65f + branch * 0.12f);
            for (int i = 0; i < 8; i++)
            {
                float t = i / 7f;
                bolt.SetPosition(i, point + (Vector3.up * (3.2f + branch * 0.25f) + lateral) * (1f - t) + new Vector3(Mathf.Sin(i * 17f + branch), 0f, Mathf.Cos(i * 11f - branch)) * 0.22f * Mathf.Sin(t * Mathf.PI));
            }
        }

        for (int spark = 0; spark < 14; spark++)
        {
            LineRenderer arc = NewLine(effect.transform, "ImpactArc", 0.018f);
            // Sparks are spaced evenly, 2π/14 apart, and each runs 1.3 m outward just above the
            // ground.
            float angle = spark * Mathf.PI * 2f / 14f;
            Vector3 outward = new Vector3(Mathf.Cos(angle), 0.08f, Mathf.Sin(angle));
            for (int i = 0; i < 8; i++)
            {
                float t = i / 7f;
                arc.SetPosition(i, point + Vector3.up * 0.08f + outward * (1.3f * t) + Vector3.up * (Mathf.Sin(i * 13f + spark) * 0.1f * Mathf.Sin(t * Mathf.PI)));
            }
        }

        Light flash = effect.AddComponent<Light>();
        flash.type = LightType.Point;
        flash.color = new Color(0.35f, 0.7f, 1f);
        // With strength 1 the flash has intensity 3 and range 6.
        flash.intensity = 3f * strength;
        flash.range = 4f + strength * 2f;
        flash.shadows = LightShadows.None;
        effect.transform.position = point;
        effect.AddComponent<LivingLightning>();
        Destroy(effect, 0.36f);
    }

    /// <summary>
    /// Destroys the cached material and clears the cache, so the next ArcMaterial call builds a new
    /// one.
    /// </summary>
    internal static void ReleaseMaterial()
    {
        if (material)
        {
            Destroy(material);
        }

        material = null;
    }
}

static class MjolnirHotkeyScope
{
    internal static bool Active;
}
