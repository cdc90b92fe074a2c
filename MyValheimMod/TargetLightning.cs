/*
 * Handles the Shift+G aimed lightning strike. Update checks every condition and raycasts from the
 * eye along the look direction, then spends charge, starts the cooldown and schedules the impact
 * 0.35 s later. A later Update lands the strike: it plays the thunder impact, optionally shows the
 * sky bolt, and deals area lightning damage around the point chosen at cast time. All state
 * belongs to one Player instance and is reset when the local player object changes. DrawHud shows
 * cooldown, energy and casting state.
 */
using System;
using System.Collections.Generic;
using HarmonyLib;
using UnityEngine;
using Object = UnityEngine.Object;

namespace MyValheimMod;

public sealed class TargetLightning
{
    private readonly MjolnirPlugin mod;
    /// <summary>
    /// When Player.m_localPlayer becomes a different instance, the clock and casting flag are
    /// recreated, so cooldown and pending casts do not carry over.
    /// </summary>
    private Player sessionPlayer;
    private bool casting;
    private float castAt, gestureUntil;
    private RaycastHit selectedTarget;
    internal bool Casting => casting;
    /// <summary>
    /// Busy covers the whole 0.95 s gesture, so it stays true after the strike lands at 0.35 s.
    /// </summary>
    internal bool Busy => casting || Time.time < gestureUntil;
    private LightningSkillClock clock = new LightningSkillClock();

    internal TargetLightning(MjolnirPlugin plugin)
    {
        mod = plugin;
    }
    internal static bool ChordHeld => Input.GetKey(KeyCode.LeftShift) || Input.GetKey(KeyCode.RightShift);
    internal float Cost => Setting(mod.StrikeCost.Value, 30f, 10f, 100f);
    internal float Cooldown => Setting(mod.StrikeCooldown.Value, 8f, 2f, 30f);
    internal float Remaining => clock.Remaining(Time.time);
    /// <summary>
    /// A NaN or infinite value falls back to the default; anything else is clamped. For example, a
    /// StrikeCost of 150 becomes 100 and NaN becomes 30.
    /// </summary>
    private static float Setting(float value, float fallback, float min, float max)
    { return float.IsNaN(value) || float.IsInfinity(value) ? fallback : Mathf.Clamp(value, min, max); }

    private static void Notice(string text) { if (MessageHud.instance) MessageHud.instance.ShowMessage(MessageHud.MessageType.Center, text); }

    internal void Update()
    {
        Player p = Player.m_localPlayer;
        if (p != sessionPlayer)
        {
            sessionPlayer = p;
            clock = new LightningSkillClock();
            casting = false;
        }
        if (casting)
        {
            // A cancelled cast gives nothing back: the charge was already spent and the cooldown
            // already started when casting began.
            if (!p || p.IsDead() || p.IsTeleporting() || !MjolnirPlugin.IsMjolnir(p.GetCurrentWeapon()))
            {
                casting = false;
                return;
            }
            // The strike lands at the target chosen when the cast started; it is not re-aimed at
            // impact time.
            if (Time.time >= castAt)
            {
                casting = false;
                mod.ThunderImpact(selectedTarget.point, 1);
                if (mod.LightningEnabled.Value) SkyBolt(selectedTarget.point);
                Damage(p, selectedTarget);
            }
            return;
        }
        if (!p || !ChordHeld || !Input.GetKeyDown(KeyCode.G) || mod.MenuPanel.Open || StormAbility.InterfaceOpen())
            return;
        if (!MjolnirPlugin.IsMjolnir(p.GetCurrentWeapon())) return;
        if (p.IsDead() || p.IsTeleporting() || p.InCutscene() || p.IsAttached() || p.IsSwimming()) return;
        // The checks run in a fixed order, each with its own centre message: cooldown first, then
        // busy actions, then energy.
        if (!clock.Ready(Time.time)) { Notice("Relâmpago: recarga " + Remaining.ToString("0.0") + " s"); return; }
        if (p.InAttack() || p.InMinorAction() || mod.Request.Pending || mod.Flight || mod.Storm.Busy)
        { Notice("Aguarde terminar a ação para invocar o relâmpago."); return; }
        // The 0.00001 tolerance lets a meter that is equal to the cost up to float rounding pass.
        // For example, 29.999995% against a cost of 30 passes, and infinite overcharge skips this
        // check.
        if (!mod.InfiniteOvercharge.Value && mod.Storm.Meter.Percent + 0.00001f < Cost) { Notice("Relâmpago: requer " + Cost.ToString("0") + "% de Sobrecarga."); return; }
        float range = Setting(mod.StrikeRange.Value, 40f, 5f, 60f);
        // Character and hitbox layers are included so creatures can be aimed at directly, not only
        // surfaces.
        int mask = LayerMask.GetMask("terrain", "piece", "Default", "Default_small", "static_solid", "vehicle",
            "character", "character_net", "character_ghost", "hitbox");
        RaycastHit[] hits = Physics.RaycastAll(p.GetEyePoint(), p.GetLookDir().normalized, range, mask,
            QueryTriggerInteraction.Ignore);
        // RaycastAll does not return hits in distance order, so they are sorted nearest first
        // before picking a target.
        Array.Sort(hits, (a, b) => a.distance.CompareTo(b.distance));
        RaycastHit target = new RaycastHit();
        bool found = false;
        // The nearest hit that does not belong to the caster's own Character becomes the target,
        // so the player's own colliders are skipped.
        foreach (RaycastHit hit in hits)
            if (hit.collider && hit.collider.GetComponentInParent<Character>() != p)
            { target = hit; found = true; break; }
        if (!found)
        {
            Notice("Mire em um alvo ou superfície a até " + range.ToString("0") + " m.");
            return;
        }

        // If spending fails, the method returns silently, and the cooldown starts only after a
        // successful spend.
        if (!mod.Storm.SpendSkillCharge(Cost)) return;
        clock.Begin(Time.time, Cooldown);
        selectedTarget = target;
        casting = true;
        gestureUntil = Time.time + .95f;
        castAt = Time.time + .35f;
        // The pose component is added the first time it is needed and reused on later casts.
        ThorFlightPose hand = p.GetComponent<ThorFlightPose>();
        if (!hand) hand = p.gameObject.AddComponent<ThorFlightPose>();
        hand.BeginLightning();
    }

    /// <summary>
    /// The 16-point main line runs from 12 units above the point (i = 0) down to the point itself
    /// (i = 15). Its sideways wobble is scaled by sin(tπ), so it is zero at both ends. Three
    /// thinner forks branch from main points 7, 9 and 11 to spots 1.5 units around the target
    /// spaced 2.4 rad apart, and everything is destroyed after 0.4 s.
    /// </summary>
    private static void SkyBolt(Vector3 point)
    {
        if (!MjolnirLightning.ArcMaterial()) return;
        GameObject root = new GameObject("Mjolnir_CalledLightning");
        LineRenderer main = MjolnirLightning.NewLine(root.transform, "SkyStrike", .07f);
        main.positionCount = 16;
        for (int i = 0; i < 16; i++)
        {
            float t = i / 15f;
            main.SetPosition(i, point + Vector3.up * (12f * (1 - t)) + new Vector3(
                Mathf.Sin(i * 17 + Time.time), 0f, Mathf.Cos(i * 13 + Time.time)) * .45f * Mathf.Sin(t * Mathf.PI));
        }
        for (int f = 0; f < 3; f++)
        {
            LineRenderer fork = MjolnirLightning.NewLine(root.transform, "SkyFork", .025f);
            Vector3 from = main.GetPosition(7 + f * 2), to = point +
                new Vector3(Mathf.Cos(f * 2.4f), .15f, Mathf.Sin(f * 2.4f)) * 1.5f;
            for (int i = 0; i < 8; i++)
            {
                float t = i / 7f;
                fork.SetPosition(i, Vector3.Lerp(from, to, t) + Vector3.right *
                    Mathf.Sin(i * 19 + f) * .22f * Mathf.Sin(t * Mathf.PI));
            }
        }
        root.AddComponent<LivingLightning>();
        Object.Destroy(root, .4f);
    }

    /// <summary>
    /// The character owning the hit collider counts as a direct hit unless the collider's closest
    /// point lies more than the radius from the impact point.
    /// </summary>
    private void Damage(Player player, RaycastHit target)
    {
        Character directHit = target.collider ? target.collider.GetComponentInParent<Character>() : null;
        float radius = Setting(mod.StrikeRadius.Value, 2.5f, .5f, 4f);
        float damage = Setting(mod.StrikeDamage.Value, 90f, 20f, 180f);
        if (directHit && target.collider && Vector3.Distance(
            target.collider.ClosestPoint(target.point), target.point) > radius) directHit = null;
        int worldMask = LayerMask.GetMask("terrain", "piece", "static_solid", "Default");
        // The list is copied so the direct hit can be added without changing the list returned by
        // GetAllCharacters.
        List<Character> characters = new List<Character>(Character.GetAllCharacters());
        if (directHit && !characters.Contains(directHit)) characters.Add(directHit);
        foreach (Character enemy in characters)
        {
            // Skips the caster, the dead, players, tamed creatures, and anything BaseAI does not
            // count as an enemy of the caster.
            if (!enemy || enemy == player || enemy.IsDead() || enemy.IsPlayer() || enemy.IsTamed() ||
                !BaseAI.IsEnemy(player, enemy)) continue;
            Vector3 point = enemy.GetCenterPoint();
            float distance = Vector3.Distance(target.point, point);
            // Anyone other than the direct hit must be within the radius and in clear line of
            // sight. The line starts 0.15 along the surface normal so it does not begin inside the
            // surface that was struck.
            if (enemy != directHit && (distance > radius || Physics.Linecast(
                target.point + target.normal * .15f, point, worldMask, QueryTriggerInteraction.Ignore))) continue;
            HitData hit = new HitData { m_point = point, m_dir = Vector3.down,
                m_ranged = true, m_blockable = false, m_dodgeable = true, m_pushForce = 15f };
            // A direct hit takes full damage; others fall off linearly from 100% at the centre to
            // 50% at the edge. For example, damage 90 with radius 2.5 at distance 1.25 gives 0.75,
            // so 67.5.
            hit.m_damage.m_lightning = damage * (enemy == directHit ? 1f : Mathf.Lerp(1f, .5f,
                Mathf.Clamp01(distance / radius)));
            hit.SetAttacker(player);
            enemy.Damage(hit);
        }
    }

    internal void DrawHud(Rect r)
    {
        Player local = Player.m_localPlayer;
        bool energy = mod.InfiniteOvercharge.Value || mod.Storm.Meter.Percent + .00001f >= Cost;
        bool waiting = Remaining > 0f;
        // Colour priority is cooldown, then ready with energy, then grey for no energy. The bar
        // fills by Remaining divided by at least 2 s, so 4 s left of an 8 s cooldown shows 0.5.
        Color c = waiting ? new Color(.55f, .65f, .72f) : energy ? new Color(.55f, .9f, 1f) :
            new Color(.45f, .45f, .45f);
        NordicHud.Ability(r, mod.LightningIcon, c, "RELÂMPAGO | SHIFT + G",
            casting ? "INVOCANDO..." : waiting ? "RECARGA: " + Remaining.ToString("0.0") + " s" :
            energy ? "PRONTO" : "SEM ENERGIA", "Custo: " + Cost.ToString("0") + "% | Recarga: " +
            Cooldown.ToString("0.#") + " s", waiting
            ? Mathf.Clamp01(Remaining / Mathf.Max(2f, clock.Duration)) : 0f);
    }
} // End of TargetLightning
