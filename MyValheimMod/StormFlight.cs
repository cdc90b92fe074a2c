/*
 * Holds the rigidbody state of a Mjolnir flight for one player. Start saves the body's gravity and
 * collision mode, disables gravity and gives an upward kick; Stop restores them, persists the
 * storm charge and clears owner and body. Each physics step goes through FixedTick to
 * LaunchFlight.Move, while Sweep and CollisionStop end flight on ground or obstacles, smashing
 * destructibles and calling the ability's landing along the way. The shared hit-time table limits
 * repeat smashes on the same object.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace MyValheimMod {
    public sealed class StormFlight {
        internal readonly MjolnirPlugin mod;
        internal Player owner;
        internal Rigidbody body;
        ThorFlightPose pose;
        bool gravity;
        CollisionDetectionMode collisionMode;
        float started;
        float terrainTime;
        float nextImpact;

        internal float DrainRate { get { return LaunchFlight.Rate(this); } }

        /// <summary>
        /// Zero when no body is bound, which is the case outside an active flight.
        /// </summary>
        internal Vector3 Velocity { get { return body ? body.linearVelocity : Vector3.zero; } }

        internal bool EmergencyLanding { get; set; }

        internal bool Active { get; private set; }
        readonly FlightTap taps = new FlightTap();
        /// <summary>
        /// Maps a destructible's instance ID to its last smash time, giving a 0.4 s cooldown per
        /// object; cleared on Start and Stop.
        /// </summary>
        readonly Dictionary<int, float> hitTimes = new Dictionary<int, float>();

        internal StormFlight(MjolnirPlugin plugin) { mod = plugin; }

        internal bool Valid(Player p) {
            return p && !p.IsDead() && !p.IsTeleporting() && !p.InCutscene() && !p.IsAttached()
                && !p.IsSwimming() && MjolnirPlugin.IsMjolnir(p.GetCurrentWeapon());
        }

        internal void Update() { LaunchFlight.Update(this); }

        internal void Start(Player p) {
            // Requires no debug fly mode, a charged meter and a Rigidbody; on any failure nothing
            // is changed and Active stays as it was.
            if (p.InDebugFlyMode() || !mod.Storm.Meter.HasCharge) return;
            body = p.GetComponent<Rigidbody>();
            if (!body) return;
            owner = p;
            // The original gravity and collision mode are saved before being overridden so Stop
            // can restore them.
            gravity = body.useGravity;
            collisionMode = body.collisionDetectionMode;
            mod.Storm.Cancel();
            pose = p.GetComponent<ThorFlightPose>();
            if (!pose) pose = p.gameObject.AddComponent<ThorFlightPose>();
            Active = true;
            EmergencyLanding = false;
            started = Time.time;
            hitTimes.Clear();
            taps.Reset();
            // Continuous dynamic detection lets fast motion register collisions; gravity is off
            // and the body starts rising at 2 m/s.
            body.collisionDetectionMode = CollisionDetectionMode.ContinuousDynamic;
            body.useGravity = false;
            body.linearVelocity = Vector3.up * 2f;
        }

        internal void Stop() {
            // LaunchFlight.OnStop runs before the Active check, so it is called even when no
            // flight is running.
            LaunchFlight.OnStop(this);
            if (!Active) return;
            Active = false;
            EmergencyLanding = false;
            taps.Reset();
            mod.Storm.Persist();
            if (pose) pose.EndFlight();
            if (body) { body.useGravity = gravity; body.collisionDetectionMode = collisionMode; }
            owner = null; body = null; hitTimes.Clear();
        }

        /// <summary>
        /// An exception during a step stops flight and returns zero velocity instead of propagating
        /// into the motion prefix.
        /// </summary>
        internal Vector3 FixedTick(float dt, Rigidbody physicsBody) {
            try {
                return Move(dt, physicsBody);
            } catch (Exception error) {
                Debug.LogError("[Mjolnir] Voo interrompido: " + error);
                Stop();
                return Vector3.zero;
            }
        }

        Vector3 Move(float dt, Rigidbody physicsBody) {
            return LaunchFlight.Move(this, dt, physicsBody);
        }

        internal void Sweep(Vector3 velocity, float dt, float commandedSpeed) {
            float speed = velocity.magnitude;
            int layers = LayerMask.GetMask("terrain", "piece", "Default", "Default_small", "static_solid", "vehicle", "character", "character_net", "hitbox");
            // A 0.55 m sphere is cast from the center along the velocity for this step's travel
            // plus 0.65 m: 30 m/s at dt 0.02 gives 1.25 m.
            RaycastHit[] hits = Physics.SphereCastAll(owner.GetCenterPoint(), 0.55f, velocity.normalized, speed * dt + 0.65f, layers, QueryTriggerInteraction.Ignore);
            // Sorting by distance handles the nearest hit first, so an early return stops at the
            // first surface reached.
            Array.Sort(hits, (a, b) => a.distance.CompareTo(b.distance));
            int destroyed = 0;
            foreach (RaycastHit hit in hits) {
                if (!hit.collider || hit.collider.GetComponentInParent<Character>() == owner)
                    continue;
                // Ground counts as landing when its normal is mostly upward, the player falls
                // faster than 6 m/s (0.5 m/s during an emergency landing) and more than 0.4 s have
                // passed since Start.
                bool terrainNow = hit.normal.y > 0.35f && (velocity.y < -6f ||
                    (EmergencyLanding && velocity.y < -0.5f)) && Time.time - started > 0.4f;
                // Smashes need a hit within this step's travel plus 0.08 m, destruction enabled
                // and a commanded speed of at least 18; at most 12 per sweep.
                if (hit.distance <= speed * dt + 0.08f && mod.FlightDestruction.Value &&
                    commandedSpeed >= 18f) {
                    if (destroyed++ < 12) Smash(hit);
                }
                if (hit.collider.GetComponent<Heightmap>() && mod.FlightDestruction.Value &&
                    mod.FlightTerrain.Value && commandedSpeed >= 18f)
                    Dig(hit.point);
                if (terrainNow) {
                    // Snaps the body 0.12 m above the hit point and zeroes velocity before Stop
                    // restores gravity.
                    body.position = hit.point + Vector3.up * 0.12f;
                    body.linearVelocity = Vector3.zero;
                    // The emergency airborne flag is cleared by Stop(); keep the
                    // normal automatic landing path able to soften real travel.
                    bool land = !EmergencyLanding && Time.time >= nextImpact;
                    Stop();
                    if (land) {
                        // nextImpact limits automatic landing impacts to one every 2 s; strength
                        // comes from the sweep speed.
                        nextImpact = Time.time + 2f;
                        mod.Storm.FlightLanding(mod.FlightDestruction.Value,
                            FlightPolishRules.ImpactStrength(speed));
                        if (mod.FlightDestruction.Value && mod.FlightTerrain.Value) Dig(hit.point);
                    }
                    return;
                } else if (hit.distance <= speed * dt + 0.08f && Vector3.Dot(velocity, hit.normal) < -0.1f) {
                    mod.FlightImpact(hit.point, hit.normal, speed);
                    body.linearVelocity = Vector3.zero;
                    Stop();
                    return;
                }
            }
        }

        internal void CollisionStop(Collision collision) {
            // Collisions in the first 0.4 s, with triggers or with the owner's own colliders are
            // ignored.
            if (!Active || !body || collision == null || Time.time - started < 0.4f)
                return;
            if (!collision.collider || collision.collider.isTrigger || collision.collider.GetComponentInParent<Character>() == owner)
                return;
            // Uses the first contact's point and normal, or the center and up when there are no
            // contacts; speed is the larger of body and relative velocity.
            Vector3 point = collision.contactCount > 0 ? collision.GetContact(0).point : owner.GetCenterPoint();
            mod.FlightImpact(point, collision.contactCount > 0 ? collision.GetContact(0).normal : Vector3.up,
                Mathf.Max(body.linearVelocity.magnitude, collision.relativeVelocity.magnitude));
            body.linearVelocity = Vector3.zero; Stop();
        }

        void Smash(RaycastHit contact) {
            Collider target = contact.collider;
            if (mod.ProtectedBuilding(target)) return;
            Character victim = target.GetComponentInParent<Character>();
            // Players, tamed creatures and non-enemies are never smashed; protected buildings are
            // skipped before this.
            if (victim && (victim.IsPlayer() || victim.IsTamed() || !BaseAI.IsEnemy(owner, victim)))
                return;
            IDestructible destructible = target.GetComponentInParent<IDestructible>();
            if (destructible == null) return;
            UnityEngine.Object key = destructible as UnityEngine.Object;
            if (!key) return;
            int id = key.GetInstanceID();
            // Objects are keyed by instance ID and skipped if hit less than 0.4 s ago.
            if (hitTimes.TryGetValue(id, out float last) && Time.time - last < 0.4f)
                return;
            hitTimes[id] = Time.time;
            float amount = Mathf.Clamp(mod.FlightSmashDamage.Value, 100f, 3000f);
            HitData hit = new HitData { m_point = contact.point, m_dir = body.linearVelocity.normalized,
                m_pushForce = 80f, m_hitCollider = target, m_toolTier = 10, m_ranged = true };
            hit.m_damage.m_blunt = amount;
            // Damage is clamped to 100–3000; non-character targets also take pickaxe and chop of
            // the same amount, with tool tier 10, and ImpactBalance.Configure adjusts the hit
            // before it is applied.
            if (!victim) { hit.m_damage.m_pickaxe = amount; hit.m_damage.m_chop = amount; }
            hit.SetAttacker(owner);
            ImpactBalance.Configure(this, hit);
            destructible.Damage(hit);
        }

        void Dig(Vector3 point) {
        }
    }
}
