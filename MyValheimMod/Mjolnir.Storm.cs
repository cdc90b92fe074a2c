/*
 * Provides free flight for the local player holding the hammer, plus the fall-protection test the
 * leap uses. A double tap of Space starts flight: gravity is switched off, continuous collision is
 * enabled, and a Harmony prefix on Character.UpdateMotion replaces normal movement each physics
 * step with the velocity from Move. Move turns keys and look direction into a velocity, then
 * sweeps ahead to smash hostile or destructible objects and to detect landings and wall hits.
 * Charge drains every frame while flying, and an empty meter forces an emergency descent. Every
 * way of ending flight goes through Stop, which restores the saved rigidbody settings.
 */
using HarmonyLib;
using System;
using System.Collections.Generic;
using Object = UnityEngine.Object;
using UnityEngine;

namespace MyValheimMod
{
    public static class StormFallSafety
    {
        /// <summary>
        /// Rejects NaN and infinite inputs, then protects only while the move is active, within 6
        /// seconds, and with landing no more than 1.5 below takeoff; for example, takeoff 10 and
        /// landing 8.4 gives false.
        /// </summary>
        public static bool Protect(bool specialActive, float elapsed, float takeoffY, float landingY)
            => specialActive && !float.IsNaN(elapsed) && !float.IsNaN(takeoffY) && !float.IsNaN(landingY)
             && !float.IsInfinity(elapsed) && !float.IsInfinity(takeoffY) && !float.IsInfinity(landingY)
             && elapsed >= 0f && elapsed < 6f && landingY >= takeoffY - 1.5f;
    }

    public sealed class StormFlight
    {
        private readonly MjolnirPlugin mod; private readonly FlightTap taps = new FlightTap();
        private Player owner; private Rigidbody body; private ThorFlightPose pose;
        /// <summary>
        /// Last smash time per object instance id, so each object is smashed at most once every 0.4
        /// seconds.
        /// </summary>
        private readonly Dictionary<int, float> hitTimes = new Dictionary<int, float>();
        /// <summary>
        /// Gravity and collision mode are saved in Start and restored in Stop. started times the
        /// 0.4 second grace before landings and collisions count, and nextImpact keeps landing
        /// strikes 2 seconds apart.
        /// </summary>
        private bool gravity; private CollisionDetectionMode collisionMode; private float started, terrainTime, nextImpact;
        internal float DrainRate
        {
            get
            {
                float rate = mod.FlightDrainPercent.Value;
                float sprint = mod.SprintDrainMultiplier.Value;
                // The sprint flag passed on is true only while flying faster than 1 unit per
                // second with Shift held.
                bool moving = Active && Velocity.sqrMagnitude > 1f
                    && (Input.GetKey(KeyCode.LeftShift) || Input.GetKey(KeyCode.RightShift));
                return FlightPolishRules.DrainRate(rate, sprint, moving);
            }
        }
        internal Vector3 Velocity => body ? body.linearVelocity : Vector3.zero;

        /// <summary>
        /// Set when the meter empties in flight; it forces a slow descent and stops a double tap
        /// from ending flight.
        /// </summary>
        internal bool EmergencyLanding { get; private set; }
        internal StormFlight(MjolnirPlugin plugin) { mod = plugin; }
        internal bool Active { get; private set; }
        private bool Valid(Player p) => p && !p.IsDead() && !p.IsTeleporting() && !p.InCutscene() && !p.IsAttached() && !p.IsSwimming() && MjolnirPlugin.IsMjolnir(p.GetCurrentWeapon());
        internal void Update()
        {
            // Ends flight when flight is disabled, the local player changed, the hammer or player
            // state became invalid, or debug fly mode is on.
            if (Active && (!mod.FlightEnabled.Value || owner != Player.m_localPlayer || !Valid(owner) || owner.InDebugFlyMode())) Stop();
            if (mod.InfiniteOvercharge.Value) { mod.Storm.RefillTestCharge(); EmergencyLanding = false; }
            // Draining pauses while an interface is open and stops once the emergency descent has
            // begun.
            if (Active && !mod.InfiniteOvercharge.Value && !mod.MenuPanel.Open && !StormAbility.InterfaceOpen() && !EmergencyLanding)
            { mod.Storm.DrainFlightCharge(Time.deltaTime); if (!mod.Storm.Meter.HasCharge) EmergencyLanding = true; }
            Player p = Player.m_localPlayer;
            // Tap history is reset whenever flight cannot be toggled, so a tap before opening a
            // menu never pairs with one after it.
            if (!mod.FlightEnabled.Value || !Valid(p) || mod.MenuPanel.Open || StormAbility.InterfaceOpen()) { taps.Reset(); return; }
            if (Input.GetKeyDown(KeyCode.Space) && taps.Tap(Time.time))
            {
                // A double tap is ignored during an emergency descent, so the player has to reach
                // the ground.
                if (Active) { if (!EmergencyLanding) Stop(); }
                else if (!mod.Flight && !mod.Request.Pending && !p.InAttack() && !mod.Storm.Busy) Start(p);
            }
        }
        private void Start(Player p)
        {
            // Refuses to start without charge or a rigidbody. It cancels any leap so the two modes
            // never overlap, adds the pose component on first use, and lifts the player at 2 units
            // per second.
            if (p.InDebugFlyMode() || !mod.Storm.Meter.HasCharge) return;
            body = p.GetComponent<Rigidbody>(); if (!body) return;
            owner = p; gravity = body.useGravity; collisionMode = body.collisionDetectionMode;
            mod.Storm.Cancel(); pose = p.GetComponent<ThorFlightPose>(); if (!pose) pose = p.gameObject.AddComponent<ThorFlightPose>();
            Active = true; EmergencyLanding = false; started = Time.time; hitTimes.Clear(); taps.Reset();
            body.collisionDetectionMode = CollisionDetectionMode.ContinuousDynamic; body.useGravity = false;
            body.linearVelocity = Vector3.up * 2f;
        }
        internal void Stop()
        {
            // Can be called repeatedly; it writes the meter through Persist and restores the
            // gravity and collision mode saved in Start.
            if (!Active) return;
            Active = false; EmergencyLanding = false; taps.Reset(); mod.Storm.Persist(); if (pose) pose.EndFlight();
            if (body) { body.useGravity = gravity; body.collisionDetectionMode = collisionMode; }
            owner = null; body = null; hitTimes.Clear();
        }
        internal Vector3 FixedTick(float dt, Rigidbody physicsBody)
        {
            // An exception stops flight and returns zero velocity, so gravity is restored instead
            // of staying off.
            try { return Move(dt, physicsBody); }
            catch (Exception ex) { Debug.LogError("[Mjolnir] Voo interrompido: " + ex); Stop(); return Vector3.zero; }
        }
        private Vector3 Move(float dt, Rigidbody physicsBody)
        {
            if (!Active || !owner || !physicsBody) { Stop(); return Vector3.zero; }
            bool blocked = mod.MenuPanel.Open || StormAbility.InterfaceOpen();
            // Look direction moves the player along W and S, including vertically, while the flat
            // forward vector drives strafing and facing; both fall back to the transform's forward
            // when near zero.
            Vector3 look = owner.GetLookDir().normalized;
            if (look.sqrMagnitude < .5f) look = owner.transform.forward;
            Vector3 forward = Vector3.ProjectOnPlane(look, Vector3.up).normalized;
            if (forward.sqrMagnitude < .5f) forward = owner.transform.forward;
            Vector3 right = Vector3.Cross(Vector3.up, forward).normalized;
            Vector3 direction = Vector3.zero;
            if (!blocked)
            {
                if (Input.GetKey(KeyCode.W)) direction += look; if (Input.GetKey(KeyCode.S)) direction -= look;
                if (Input.GetKey(KeyCode.D)) direction += right; if (Input.GetKey(KeyCode.A)) direction -= right;
                if (Input.GetKey(KeyCode.Space)) direction += Vector3.up;
                if (Input.GetKey(KeyCode.LeftControl) || Input.GetKey(KeyCode.RightControl)) direction -= Vector3.up;
            }
            bool sprint = !blocked && (Input.GetKey(KeyCode.LeftShift) || Input.GetKey(KeyCode.RightShift));
            // Sprint speed is clamped to 20 through 60 and normal speed to 5 through 25.
            float speed = sprint ? Mathf.Clamp(mod.FlightFastSpeed.Value, 20f, 60f) : Mathf.Clamp(mod.FlightSpeed.Value, 5f, 25f);
            // Velocity turns toward the target at up to 90 units per second squared, with the step
            // capped at 0.1 seconds; at dt 0.02 it changes by at most 1.8.
            Vector3 velocity = Vector3.MoveTowards(physicsBody.linearVelocity, Vector3.ClampMagnitude(direction, 1f) * speed, 90f * Mathf.Clamp(dt, 0f, .1f));
            if (EmergencyLanding && !blocked)
                velocity = Vector3.ClampMagnitude(Vector3.ProjectOnPlane(direction, Vector3.up), 1f) * 2f + Vector3.down * 5f;
            if (blocked) velocity = Vector3.zero; // Console/menu owns input.
            physicsBody.useGravity = false;
            // While sprinting with input, the commanded speed is passed instead of the current
            // one, so smashing works as soon as sprint is held, even before the player has sped
            // up.
            if (velocity.sqrMagnitude > 1f && !blocked) Sweep(velocity, Mathf.Clamp(dt, 0f, .1f),
                sprint && direction.sqrMagnitude > .01f ? speed : velocity.magnitude);
            // Sweep may have stopped flight on landing or impact; in that case the body velocity
            // it set is kept and zero is returned.
            if (!Active) return Vector3.zero;
            physicsBody.linearVelocity = velocity;
            physicsBody.MoveRotation(Quaternion.RotateTowards(physicsBody.rotation,
                Quaternion.LookRotation(forward, Vector3.up), 240f * Mathf.Clamp(dt, 0f, .1f)));
            return velocity;
        }
        private void Sweep(Vector3 velocity, float dt, float commandedSpeed)
        {
            // Casts a 0.55 radius sphere from the player's center along the velocity, one frame of
            // travel plus 0.65 ahead, and handles hits nearest first.
            float speed = velocity.magnitude;
            int mask = LayerMask.GetMask("terrain", "piece", "Default", "Default_small", "static_solid", "vehicle", "character", "character_net", "hitbox");
            RaycastHit[] hits = Physics.SphereCastAll(owner.GetCenterPoint(), .55f,
                velocity.normalized, speed * dt + .65f, mask, QueryTriggerInteraction.Ignore);
            Array.Sort(hits, (RaycastHit a, RaycastHit b) => a.distance.CompareTo(b.distance));
            int smashed = 0;
            foreach (RaycastHit contact in hits)
            {
                if (!contact.collider || contact.collider.GetComponentInParent<Character>() == owner) continue;
                // Counts as ground when the surface faces mostly up (normal y above 0.35), the
                // player is diving faster than 6 or descending in an emergency, and flight is
                // older than 0.4 seconds.
                bool groundContact = contact.normal.y > .35f && (velocity.y < -6f || (EmergencyLanding && velocity.y < -.5f)) && Time.time - started > .4f;
                // Only contacts reached this frame are smashed, and only with destruction on, a
                // commanded speed of at least 18, and no more than 12 per sweep.
                if (contact.distance <= speed * dt + .08f && mod.FlightDestruction.Value && commandedSpeed >= 18f)
                { if (smashed++ < 12) Smash(contact); }
                if (contact.collider.GetComponent<Heightmap>() && mod.FlightDestruction.Value && mod.FlightTerrain.Value && commandedSpeed >= 18f) Dig(contact.point);
                // A landing puts the body just above the contact, stops it and ends flight; the
                // strike is skipped during an emergency descent or within 2 seconds of the last
                // one.
                if (groundContact) { Vector3 landing = contact.point; body.position = landing + Vector3.up * .12f; body.linearVelocity = Vector3.zero; bool emergency = EmergencyLanding;
                    bool strikeReady = !emergency && Time.time >= nextImpact; Stop();
                    if (strikeReady) { nextImpact = Time.time + 2f;
                        mod.Storm.FlightLanding(mod.FlightDestruction.Value, FlightPolishRules.ImpactStrength(speed));
                        if (mod.FlightDestruction.Value && mod.FlightTerrain.Value) Dig(landing); } return; }
                // A nearly level hit is a wall/ceiling, not a landing.
                if (contact.distance <= speed * dt + .08f && Vector3.Dot(velocity, contact.normal) < -.1f)
                { mod.FlightImpact(contact.point, contact.normal, speed); body.linearVelocity = Vector3.zero; Stop(); return; }
            }
        }
        internal void CollisionStop(Collision collision)
        {
            // After the 0.4 second grace, any solid collision that is not with the player's own
            // character ends flight. The impact is reported at the first contact, or at the
            // player's center with an up normal when there is no contact, using the larger of body
            // speed and relative speed.
            if (!Active || !body || collision == null || Time.time - started < .4f) return;
            if (!collision.collider || collision.collider.isTrigger || collision.collider.GetComponentInParent<Character>() == owner) return; // hitbox/self
            Vector3 point = collision.contactCount > 0 ? collision.GetContact(0).point : owner.GetCenterPoint();
            mod.FlightImpact(point, collision.contactCount > 0 ? collision.GetContact(0).normal : Vector3.up, Mathf.Max(body.linearVelocity.magnitude, collision.relativeVelocity.magnitude));
            body.linearVelocity = Vector3.zero; Stop();
        }
        private void Smash(RaycastHit contact)
        {
            Collider collider = contact.collider; if (mod.ProtectedBuilding(collider)) return;
            Character victim = collider.GetComponentInParent<Character>();
            // Protected buildings, players, tamed characters and non-hostile characters are left
            // untouched.
            if (victim) { if (victim.IsPlayer() || victim.IsTamed() || !BaseAI.IsEnemy(owner, victim)) return; }
            IDestructible target = collider.GetComponentInParent<IDestructible>(); if (target == null) return;
            UnityEngine.Object targetObject = target as UnityEngine.Object; if (!targetObject) return; int id = targetObject.GetInstanceID();
            // Objects hit again within 0.4 seconds are skipped.
            if (hitTimes.TryGetValue(id, out float old) && Time.time - old < .4f) return; hitTimes[id] = Time.time;
            float damage = Mathf.Clamp(mod.FlightSmashDamage.Value, 100f, 3000f);
            HitData hit = new HitData { m_point = contact.point, m_dir = body.linearVelocity.normalized, m_pushForce = 80f, m_hitCollider = collider, m_toolTier = 10, m_ranged = true };
            hit.m_damage.m_blunt = damage;
            // Objects take blunt, pickaxe and chop damage at tool tier 10, characters only blunt,
            // with the amount clamped to 100 through 3000.
            if (!victim) { hit.m_damage.m_pickaxe = damage; hit.m_damage.m_chop = damage; }
            hit.SetAttacker(owner); target.Damage(hit);
        }
        private void Dig(Vector3 point)
        {
        }
    }

    /// <summary>
    /// Replaces Character.UpdateMotion only for the local player while flying; every other case
    /// runs the original method.
    /// </summary>
    [HarmonyPatch(typeof(Character), "UpdateMotion")]
    internal static class MjolnirFlightMovement
    {
        private static bool Prefix(Character __instance, float __0, Rigidbody ___m_body,
            ref Vector3 ___m_currentVel, ref Vector3 ___m_rootMotion, ref float ___m_lastGroundTouch, ref float ___m_maxAirAltitude)
        {
            MjolnirPlugin mod = MjolnirPlugin.Active;
            if (!mod || mod.Wings == null || !mod.Wings.Active || __instance != Player.m_localPlayer) return true;
            ___m_currentVel = mod.Wings.FixedTick(__0, ___m_body); ___m_rootMotion = Vector3.zero;
            // Ground touch is reset and the max air altitude follows the current height each step,
            // so the altitude recorded for a fall is where flight ends.
            ___m_lastGroundTouch = 0f; ___m_maxAirAltitude = __instance.transform.position.y; return false;
        }
    }
}
