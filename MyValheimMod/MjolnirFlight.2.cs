/*
 * Runs one hammer throw: MjolnirFlight aims from the owner's eye, hides the held weapon's
 * renderers and moves a spawned copy of the weapon model outward each frame, sweeping a sphere for
 * hits, then flies it back to the hand and destroys itself. ThrowCycle holds the age, distance and
 * returning state that decides when outward travel ends: reaching Range or any hit sets Returning.
 * Nothing moves until Initialize has run, because ready gates every Update. MjolnirLightning draws
 * flickering arcs around a model's mesh bounds and shares one lazily built arc material.
 * TwoBoneReach solves a two-segment reach triangle, and ThrowRequest tracks one pending weapon
 * against a deadline.
 */
using System;
using HarmonyLib;
using Jotunn.Managers;
using UnityEngine;

namespace MyValheimMod;

public sealed class MjolnirFlight : MonoBehaviour
{
    /// <summary>
    /// Checked on each returning frame with the current hand distance; when it reports true the
    /// plugin plays the owner's catch gesture.
    /// </summary>
    private readonly CatchCue catchCue = new();

    private MjolnirPlugin plugin;
    private Player owner;
    private ItemDrop.ItemData weapon;
    private Transform hand;
    private Transform spinning;
    /// <summary>
    /// Shares its indexes with rendererStates, so OnDestroy can give each held renderer back its
    /// own earlier enabled flag.
    /// </summary>
    private MeshRenderer[] heldRenderers;
    private bool[] rendererStates;
    private Vector3 direction;
    private HitData.DamageTypes damage;
    private float range, speed, returnSpeed;
    /// <summary>
    /// Set only as the last step of Initialize, so a flight whose Initialize threw partway never
    /// ticks.
    /// </summary>
    private bool ready;
    private ThrowCycle cycle;
    private int collisionMask;

    internal void Initialize(MjolnirPlugin mod, Player player, ItemDrop.ItemData item, Transform held)
    {
        plugin = mod;
        owner = player;
        weapon = item;
        hand = held;
        // Example: a ThrowRange of 100 becomes 60 and a ThrowRange of 1 becomes 3; the cycle uses
        // the clamped value.
        range = Mathf.Clamp(mod.ThrowRange.Value, 3f, 60f);
        cycle = new ThrowCycle(range);
        speed = Mathf.Clamp(mod.ThrowSpeed.Value, 5f, 80f);
        returnSpeed = Mathf.Clamp(mod.ReturnSpeed.Value, 8f, 100f);
        collisionMask = LayerMask.GetMask("Default", "Default_small", "static_solid", "piece", "terrain",
            "vehicle", "character", "character_net", "character_ghost", "hitbox");
        // GetMask gives 0 when none of the layer names exist; the throw leaves ready false, so the
        // flight stays inert.
        if (collisionMask == 0) { throw new InvalidOperationException("Camadas de colisao indisponiveis."); }
        transform.position = held.position;
        Vector3 eye = owner.GetEyePoint(), look = owner.GetLookDir().normalized;
        Vector3 target = eye + look * range;
        RaycastHit[] hits = Physics.RaycastAll(eye, look, range, collisionMask, QueryTriggerInteraction.Ignore);
        // RaycastAll returns hits in no set order, so they are sorted nearest first before the
        // owner's own colliders are skipped.
        Array.Sort(hits, (a, b) => a.distance.CompareTo(b.distance));
        foreach (RaycastHit hit in hits)
        {
            // A collider with no Character parent yields null, which differs from owner, so walls
            // and terrain also stop the aim; with no hit the target stays at full range.
            if (hit.collider.GetComponentInParent<Character>() != owner) { target = hit.point; break; }
        }
        direction = (target - transform.position).normalized;
        // A normalized vector has squared length 1 or 0, so this only catches a target at the
        // hand's own position.
        if (direction.sqrMagnitude < 0.5f) { direction = look; }
        GameObject visual = Instantiate(plugin.WeaponModel, transform, false);
        visual.name = "MjolnirFlyingVisual";
        spinning = visual.transform;
        SetFlightOrientation(direction);
        spinning.localScale = held.lossyScale;
        visual.AddComponent<MjolnirLightning>();
        damage = weapon.GetDamage();
        // Example: skill factor 0 gives 0.4, 0.5 gives 0.7 and 1 gives 1.0; with a multiplier of 2
        // and skill 0.5 the damage is scaled by 1.4.
        float skillFactor = 0.4f + 0.6f * Mathf.Clamp01(owner.GetSkillFactor(weapon.m_shared.m_skillType));
        damage.Modify(skillFactor * Mathf.Clamp(plugin.ThrowDamageMultiplier.Value, 1f, 3f));
        heldRenderers = held.GetComponentsInChildren<MeshRenderer>(true);
        rendererStates = new bool[heldRenderers.Length];
        for (int i = 0; i < heldRenderers.Length; i++)
        {
            rendererStates[i] = heldRenderers[i].enabled;
            heldRenderers[i].enabled = false;
        }
        ready = true;
    }

    private void SetFlightOrientation(Vector3 travel)
    {
        if (travel.sqrMagnitude < 0.0001f) { travel = owner.transform.forward; }
        Vector3 axis = travel.normalized;
        // Near-vertical travel (absolute dot above 0.98) swaps the up hint to world forward, since
        // LookRotation cannot use an up vector parallel to the view axis.
        Vector3 up = Mathf.Abs(Vector3.Dot(axis, Vector3.up)) > 0.98f ? Vector3.forward : Vector3.up;
        spinning.rotation = Quaternion.LookRotation(axis, up) * Quaternion.Euler(90f, 0f, 0f);
    }

    private void Update()
    {
        if (!ready) { return; }
        try { Tick(); }
        catch (Exception exception)
        {
            Debug.LogError("[Mjolnir] Arremesso interrompido: " + exception);
            // Destroying the object runs OnDestroy, which shows the held weapon again.
            Destroy(gameObject);
        }
    }

    private void Tick()
    {
        // Age grows on outward and returning frames alike, so after 8 seconds in total the flight
        // ends wherever the hammer is.
        cycle.Tick(Time.deltaTime);
        if (!owner || owner != Player.m_localPlayer || owner.IsDead() || owner.IsTeleporting() ||
            !hand || !hand.gameObject.activeInHierarchy || owner.GetCurrentWeapon() != weapon || cycle.TimedOut)
        {
            Destroy(gameObject); return;
        }
        // Caps one frame's step at 0.1 s; at speed 80 the hammer moves at most 8 units per frame.
        float step = Mathf.Min(Time.deltaTime, 0.1f);
        SetFlightOrientation(direction);
        if (cycle.Returning)
        {
            Vector3 handPos = hand.position;
            float distance = Vector3.Distance(transform.position, handPos);
            if (catchCue.TryFire(true, distance, returnSpeed)) { plugin.CatchGesture(owner); }
            SetFlightOrientation(transform.position - handPos);
            // Example: returnSpeed 40 gives a 10-unit window, so 5 units away the model is half
            // turned toward the hand's rotation, and beyond 10 units not at all.
            float proximity = 1f - Mathf.Clamp01(distance / Mathf.Max(1f, returnSpeed * 0.25f));
            spinning.rotation = Quaternion.Slerp(spinning.rotation, hand.rotation, proximity);
            transform.position = Vector3.MoveTowards(transform.position, handPos, returnSpeed * step);
            // MoveTowards never overshoots, so the hammer ends within 0.12 of the hand and the
            // flight closes.
            if (Vector3.Distance(transform.position, handPos) < 0.12f) { Destroy(gameObject); }
            return;
        }
        // Example: range 20, 18 already travelled and a step of 5 gives a request of 2.
        float requested = cycle.NextDistance(speed * step);
        RaycastHit[] hits = Physics.SphereCastAll(transform.position, 0.16f, direction, requested,
            collisionMask, QueryTriggerInteraction.Ignore);
            Array.Sort(hits, (a, b) => a.distance.CompareTo(b.distance));
            // Only the nearest valid hit is handled, and the method returns, so one throw strikes
            // at most one thing before turning back.
            foreach (RaycastHit hit in hits)
            {
                if (!hit.collider || hit.collider.isTrigger) { continue; }
                Character target = hit.collider.GetComponentInParent<Character>();
                if (target == owner) { continue; }
                // Moves the hammer to the contact distance; Max keeps it from stepping backward.
                transform.position += direction * Mathf.Max(0f, hit.distance);
                // A hit already overlapping at the start has distance 0 and the zero point, so the
                // hammer's own position stands in for it.
                Vector3 point = hit.distance > 0f ? hit.point : transform.position;
                HitData damageRequest = new HitData
                {
                    m_damage = damage, m_point = point, m_dir = direction, m_pushForce = 45f,
                    m_blockable = true, m_dodgeable = true, m_ranged = true,
                    m_skill = weapon.m_shared.m_skillType, m_hitCollider = hit.collider,
                    m_itemLevel = (short)weapon.m_quality, m_toolTier = (short)weapon.m_shared.m_toolTier
                };
                damageRequest.SetAttacker(owner);
                // Dead or non-enemy characters take no damage but still turn the hammer back.
                if (target && !target.IsDead() && BaseAI.IsEnemy(owner, target))
                {
                    using (MjolnirDamageOrigin.Begin()) { target.Damage(damageRequest); }
                }
                else if (!target)
                {
                    // Colliders without a Character are damaged only when they carry an
                    // IDestructible and the plugin does not report them as protected.
                    var destructible = hit.collider.GetComponentInParent<IDestructible>();
                    if (!plugin.ProtectedBuilding(hit.collider) && destructible != null) { destructible.Damage(damageRequest); }
                }
                // Sets Returning, so the next Tick takes the return branch.
                cycle.TurnBack();
                if (plugin.LightningEnabled.Value) { MjolnirLightning.Impact(point); }
                plugin.ThunderImpact(point, 1f);
                return;
            }
        transform.position += direction * requested;
        // Travel clamps the same amount again and sets Returning once the range is used up.
        cycle.Travel(requested);
    }

    private void OnDestroy()
    {
        if (heldRenderers != null && rendererStates != null)
        {
            for (int i = 0; i < heldRenderers.Length; i++)
            {
                if (heldRenderers[i]) { heldRenderers[i].enabled = rendererStates[i]; }
            }
        }
        // Clears the plugin's reference only if it still points here, leaving a newer flight
        // untouched.
        if (plugin && plugin.Flight == this) { plugin.Flight = null; }
    }
}

public sealed class MjolnirLightning : MonoBehaviour
{
    private readonly System.Random random = new();
    /// <summary>
    /// Shared by all arc lines; built on first use and freed by ReleaseMaterial, after which
    /// ArcMaterial builds a new one.
    /// </summary>
    private static Material material;

    private MeshRenderer[] meshes;
    private LineRenderer[] arcs;
    private float timer;

    internal static Material ArcMaterial()
    {
        if (material) { return material; }
        Shader shader = Shader.Find("Sprites/Default") ?? Shader.Find("Legacy Shaders/Particles/Additive");
        // Null here makes Start disable the component, so no arcs are drawn.
        if (!shader) { return null; }
        material = new Material(shader) { name = "Mjolnir_Lightning" };
        return material;
    }

    internal static LineRenderer NewLine(Transform parent, string name, float width)
    {
        GameObject gameObject = new GameObject(name);
        gameObject.transform.SetParent(parent, false);
        LineRenderer line = gameObject.AddComponent<LineRenderer>();
        line.sharedMaterial = ArcMaterial();
        line.useWorldSpace = true;
        // Eight points match the eight steps LateUpdate writes for each arc.
        line.positionCount = 8;
        line.startWidth = width;
        line.endWidth = width * 0.45f;
        line.startColor = new Color(1.6f, 2.8f, 4.0f, 0.95f);
        line.endColor = new Color(0.15f, 1.2f, 3.0f, 0.1f);
        line.numCapVertices = 2;
        line.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
        line.receiveShadows = false;
        return line;
    }

    private void Start()
    {
        RunesPulse.Attach(gameObject);
        meshes = GetComponentsInChildren<MeshRenderer>();
        // With no meshes or material the arcs stay null, so LateUpdate returns at once.
        if (meshes.Length == 0 || !ArcMaterial()) { enabled = false; return; }
        arcs = new LineRenderer[5];
        for (int i = 0; i < arcs.Length; i++)
        {
            arcs[i] = NewLine(transform, "Mjolnir_ElectricArc", 0.009f);
            // Local space keeps the arcs moving with the model; LateUpdate converts its world
            // points with InverseTransformPoint.
            arcs[i].useWorldSpace = false;
        }
    }

    /// <summary>
    /// Returns a value in the range from -1 up to but not including 1.
    /// </summary>
    private float Noise() => (float)random.NextDouble() * 2f - 1f;

    /// <summary>Arcos proprios, posicionados em ESPACO LOCAL ao pai. LateUpdate roda depois da
    /// animacao, entao a posicao mantem-se coerente com o mesh mesmo durante a segurada da Mjolnir.
    /// Enquanto a Mjolnir esta em voo, os arcos de segurar ficam off.</summary>
    private void LateUpdate()
    {
        if (arcs == null) { return; }
        MjolnirPlugin mod = MjolnirPlugin.Active;
        // Arcs hide when there is no active plugin, lightning is off, or a flight exists while
        // this model sits under the local player.
        bool show = mod && mod.LightningEnabled.Value &&
                    !(mod.Flight && transform.GetComponentInParent<Player>() == Player.m_localPlayer);
        foreach (LineRenderer arc in arcs) { arc.enabled = show; }
        if (!show) { return; }

        timer -= Time.deltaTime;
        if (timer > 0f) { return; }
        // Arcs are rebuilt every 35 to 70 ms, not every frame.
        timer = 0.035f + (float)random.NextDouble() * 0.035f;

        Bounds bounds = meshes[0].bounds;
        foreach (MeshRenderer mesh in meshes) { if (mesh) { bounds.Encapsulate(mesh.bounds); } }
        foreach (LineRenderer arc in arcs)
        {
            Vector3 start = bounds.center + Vector3.Scale(bounds.extents, new Vector3(Noise(), Noise(), Noise()));
            Vector3 end = bounds.center + Vector3.Scale(bounds.extents, new Vector3(Noise(), Noise(), Noise()));
            for (int step = 0; step < 8; step++)
            {
                float fraction = step / 7f;
                // Sin of fraction times pi is 0 at both ends and near 1 in the middle, so
                // endpoints stay put while middle points wobble up to 0.065 per axis.
                Vector3 jitter = new Vector3(Noise(), Noise(), Noise()) * 0.065f * Mathf.Sin(fraction * Mathf.PI);
                arc.SetPosition(step, transform.InverseTransformPoint(Vector3.Lerp(start, end, fraction) + jitter));
            }
        }
    }

    internal static void Impact(Vector3 point) => StormVfx.SmallImpact(point);
    internal static void ThunderBurst(Vector3 point, int boltCount, float strength = 1f) => StormVfx.Burst(point, boltCount, strength);

    internal static void ReleaseMaterial()
    {
        if (material) { Destroy(material); }
        material = null;
    }
}

/// <summary>Maquina pura da trajetoria: avanco, deslocamento acumulado e retorno unico.</summary>
public sealed class ThrowCycle
{
    public float Range { get; }
    public float Distance { get; private set; }
    public float Age { get; private set; }
    public bool Returning { get; private set; }
    /// <summary>
    /// Age is the seconds passed to Tick; 8 or more counts as timed out.
    /// </summary>
    public bool TimedOut => Age >= 8f;

    public ThrowCycle(float range)
    {
        if (float.IsNaN(range) || float.IsInfinity(range) || range <= 0f) { throw new ArgumentOutOfRangeException(nameof(range)); }
        Range = range;
    }

    public void Tick(float elapsed)
    {
        if (float.IsNaN(elapsed) || float.IsInfinity(elapsed) || elapsed < 0f) { throw new ArgumentOutOfRangeException(nameof(elapsed)); }
        Age += elapsed;
    }

    public float NextDistance(float requested)
    {
        if (float.IsNaN(requested) || float.IsInfinity(requested) || requested < 0f) { throw new ArgumentOutOfRangeException(nameof(requested)); }
        // Example: Range 20, Distance 15, request 8 gives 5; once Returning it gives 0, and it is
        // never negative.
        return Returning ? 0f : Math.Min(requested, Math.Max(0f, Range - Distance));
    }

    public void Travel(float requested)
    {
        Distance += NextDistance(requested);
        // The 0.001 tolerance lets rounding such as 19.9995 of 20 count as reached; nothing resets
        // Returning afterward.
        if (Distance >= Range - 0.001f) { Returning = true; }
    }

    public void TurnBack() => Returning = true;
}

/// <summary>Dois ossos com soma preservada por mais que a distancia entre eca e alvo.</summary>
public static class TwoBoneReach
{
    public static (float along, float height, float distance) Compute(
        float upper, float lower, float requested)
    {
        if (upper <= 0.001f || lower <= 0.001f || float.IsNaN(upper) || float.IsNaN(lower) ||
            float.IsInfinity(upper) || float.IsInfinity(lower) || float.IsNaN(requested) || float.IsInfinity(requested))
        {
            throw new ArgumentOutOfRangeException();
        }
        // Clamps the distance just inside the gap between the difference and the sum of the two
        // lengths so a triangle exists; example: upper 3, lower 4, requested 5 gives along
        // (9+25-16)/10 = 1.8 and height sqrt(9-3.24) = 2.4.
        float distance = Math.Max(Math.Abs(upper - lower) + 0.0001f, Math.Min(upper + lower - 0.0001f, requested));
        float along = (upper * upper + distance * distance - lower * lower) / (2f * distance);
        float height = (float)Math.Sqrt(Math.Max(0f, upper * upper - along * along));
        return (along, height, distance);
    }
}

public sealed class ThrowRequest
{
    private float deadline;

    public object Weapon { get; private set; }
    public bool Pending => Weapon != null;

    public void Begin(object weapon, float now)
    {
        Weapon = weapon ?? throw new ArgumentNullException(nameof(weapon));
        // A new Begin replaces any pending weapon and restarts the 3-unit deadline on the caller's
        // clock.
        deadline = now + 3f;
    }

    public bool Consume(object weapon, float now)
    {
        // Compares references; a different weapon leaves the pending one in place, while a match
        // clears it whether or not the deadline has passed.
        if (!Pending || Weapon != weapon) { return false; }
        bool valid = now < deadline;
        Cancel();
        return valid;
    }

    public bool Expire(float now)
    {
        if (!Pending || now < deadline) { return false; }
        Cancel();
        return true;
    }

    public void Cancel() => Weapon = null;
}
