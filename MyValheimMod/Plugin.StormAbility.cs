/*
 * Tracks the local player's storm charge while the Mjolnir weapon is held, saves it in the
 * player's custom data, keeps an overcharge status effect in step with the meter, and resolves
 * landing impacts on enemies and building pieces. Most entry points call BindPlayer first, so
 * owner, aura and meter rebind whenever Player.m_localPlayer changes. Flight code spends charge
 * through DrainFlightCharge and triggers impacts through FlightLanding, while Update runs each
 * frame to refresh the goal, sync the status effect and clear charge on death. StormFallSafety
 * supplies the bounded check behind ProtectOwnJumpFall.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using Jotunn.Managers;
using Jotunn.Utils;
using HarmonyLib;

namespace MyValheimMod {
    public sealed class StormAbility {
        readonly MjolnirPlugin mod;
        Player owner;
        bool holding;
        bool airborne;
        bool observedAir;
        bool bypassJump;
        float heldSince;
        float flightSince;
        float takeoffHeight;
        ChargedAura aura;
        /// <summary>
        /// Save writes this key as "pct:" plus a float; BindPlayer also accepts a plain integer
        /// under it and passes that to Meter.Load.
        /// </summary>
        const string SaveKey = "mjolnir.storm-charge.v1";

        /// <summary>
        /// True only while the owner passes Valid, the meter has charge and the lightning option is
        /// enabled.
        /// </summary>
        internal bool AuraReady {
            get { return Valid() && Meter.HasCharge && mod.LightningEnabled.Value; }
        }

        /// <summary>
        /// Passes airborne, the seconds since flightSince, the takeoff height and the current
        /// height to StormFallSafety.Protect; false with no owner.
        /// </summary>
        internal bool ProtectOwnJumpFall {
            get { return owner && StormFallSafety.Protect(airborne, Time.time - flightSince, takeoffHeight, owner.transform.position.y); }
        }

        internal bool Busy {
            get { return holding || airborne; }
        }
        internal bool BypassJump { get { return bypassJump; } }
        internal readonly ChargeMeter Meter = new ChargeMeter();

        internal StormAbility(MjolnirPlugin plugin) { mod = plugin; }

        /// <summary>
        /// Returns at once while the local player is unchanged. RemoveOvercharge runs while owner
        /// still names the previous player, so the status effect leaves that player before the
        /// field is replaced.
        /// </summary>
        void BindPlayer() {
            if (owner == Player.m_localPlayer) return;
            RemoveOvercharge();
            Cancel();
            if (aura) UnityEngine.Object.Destroy(aura);
            owner = Player.m_localPlayer;
            Meter.BeginSession();
            if (owner) aura = owner.gameObject.AddComponent<ChargedAura>();
            // The goal comes from the kill-count option and is set before any saved value is
            // loaded.
            Meter.SetGoal(mod.ChargeKills.Value);
            string text;
            float percent;
            // Values written by Save take this branch, parsed with the invariant culture to match
            // the writer: "pct:42.5" gives LoadPercent(42.5); the return keeps the integer branch
            // from also running.
            if (owner && owner.m_customData.TryGetValue(SaveKey, out text) &&
                text.StartsWith("pct:") && float.TryParse(text.Substring(4), System.Globalization.NumberStyles.Float,
                System.Globalization.CultureInfo.InvariantCulture, out percent)) {
                Meter.LoadPercent(percent);
                return;
            }
            int amount;
            // A value without the prefix is read as an integer, so "3" gives Load(3); text
            // matching neither format leaves the meter as BeginSession left it.
            if (owner && owner.m_customData.TryGetValue(SaveKey, out text) && int.TryParse(text, out amount))
                Meter.Load(amount);
        }

        void Save() {
            // The "R" format with the invariant culture writes a float that BindPlayer's parse
            // reads back to the same value on any locale; with no owner nothing is written.
            if (owner) owner.m_customData[SaveKey] = "pct:" +
                Meter.Percent.ToString("R", System.Globalization.CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// With infinite overcharge the meter is refilled instead of drained. Otherwise it saves
        /// only when the whole-percent floor changes or the meter empties: 57.9 to 57.2 writes
        /// nothing, 57.2 to 56.8 saves.
        /// </summary>
        internal void DrainFlightCharge(float dt) {
            if (mod.InfiniteOvercharge.Value) {
                RefillTestCharge();
                return;
            }
            int before = Mathf.FloorToInt(Meter.Percent);
            if (Meter.Drain(dt, mod.Wings.DrainRate)) {
                if (before != Mathf.FloorToInt(Meter.Percent) || !Meter.HasCharge) Save();
                SyncOvercharge();
            }
        }

        /// <summary>
        /// Returns false when the owner fails Valid or SpendPercent refuses; infinite overcharge
        /// returns true without spending anything.
        /// </summary>
        internal bool SpendSkillCharge(float cost) {
            BindPlayer();
            if (!Valid()) return false;
            if (mod.InfiniteOvercharge.Value) return true;
            if (!Meter.SpendPercent(cost)) return false;
            Save();
            SyncOvercharge();
            return true;
        }

        // Test-only convenience: keep the overcharge available for the next action.
        internal void RefillTestCharge() {
            BindPlayer();
            if (owner && !owner.IsDead()) {
                Meter.SetGoal(mod.ChargeKills.Value);
                // Loading the goal only when the meter is not Ready means save and sync run only
                // when the value actually changes.
                if (!Meter.Ready) {
                    Meter.Load(Meter.Goal);
                    Save();
                    SyncOvercharge();
                }
            }
        }

        /// <summary>
        /// Refreshes the goal from the option before saving so the stored percent reflects the
        /// current setting.
        /// </summary>
        internal void Persist() {
            Meter.SetGoal(mod.ChargeKills.Value);
            Save();
        }

        internal void AddKill(Character victim) {
        }


        void RemoveOvercharge() {
            // Needs both a bound owner and a configured overcharge effect; the hash identifies the
            // effect in the status manager.
            if (owner && mod.Overcharge) owner.GetSEMan().RemoveStatusEffect(mod.Overcharge.NameHash(), true);
        }

        void SyncOvercharge() {
            if (!owner || !mod.Overcharge) return;
            // want is true only while Valid holds and the meter has charge.
            bool want = Valid() && (Meter.HasCharge || (mod.Wings.Active && Meter.HasCharge));
            SEMan manager = owner.GetSEMan();
            int hash = mod.Overcharge.NameHash();
            // Adding or removing only when the present state differs lets this run every frame
            // without re-adding the effect.
            if (want && !manager.HaveStatusEffect(hash)) manager.AddStatusEffect(hash);
            else if (!want && manager.HaveStatusEffect(hash)) manager.RemoveStatusEffect(hash, true);
            // Effects are matched by name to the overcharge asset so the tooltip shows the current
            // help text.
            if (want) foreach (StatusEffect status in manager.GetStatusEffects()) {
                    if (status.name == mod.Overcharge.name) status.m_tooltip = HelpText();
                }
        }

        internal string HelpText() { return StormBalance.HelpText(this); }

        bool Equipped() { return owner && MjolnirPlugin.IsMjolnir(owner.GetCurrentWeapon()); }
        /// <summary>
        /// Valid requires the Mjolnir weapon equipped and the owner not dead, teleporting, in a
        /// cutscene, swimming or attached.
        /// </summary>
        bool Valid() {
            return Equipped() && !owner.IsDead() && !owner.IsTeleporting() && !owner.InCutscene()
                && !owner.IsSwimming() && !owner.IsAttached();
        }

        internal static bool InterfaceOpen() {
            // True when the inventory, menu, console or text input is visible, or the chat exists
            // and has focus.
            return InventoryGui.IsVisible() || Menu.IsVisible() || Console.IsVisible() || TextInput.IsVisible()
                || (Chat.instance && Chat.instance.HasFocus());
        }

        internal bool InterceptJump(Character character) { return FlightOnly.InterceptJump(character); }

        internal void Update() {
            BindPlayer();
            if (!owner) return;
            Meter.SetGoal(mod.ChargeKills.Value);
            // Infinite mode tops the meter up each frame before the status effect is synced.
            if (mod.InfiniteOvercharge.Value && !owner.IsDead()) RefillTestCharge();
            SyncOvercharge();
            if (owner.IsDead()) {
                Cancel();
                // On death any charge is cleared and saved, so the emptied meter is what
                // BindPlayer would later read.
                if (Meter.HasCharge) { Meter.Clear(); Save(); }
                return;
            }
            // Never touch movement/animation here: vanilla/ValheimRAFT jumps are full-time.
            Cancel();
        }

        // Airborne-flight landing.
        internal void FlightLanding(bool destructive, float strength = 1f) {
            BindPlayer();
            // Lands only with a bound, living owner; destructive is passed as the flag that allows
            // structure damage.
            if (owner && !owner.IsDead()) Land(destructive, strength);
        }

        // Fallback for airborne flight: detect landing after the initial lift-off.
        internal void NotifyLanding() {
            // Ignores calls in the first 0.15 s after flightSince so the lift-off frame cannot
            // count as a landing; airborne is cleared before Land runs.
            if (!airborne || !owner || owner.IsDead() || Time.time - flightSince < 0.15f) return;
            airborne = false;
            Land();
        }

        void Land(bool allowStructureDamage = true, float strength = 1f) {
            Vector3 origin = owner.transform.position;
            Vector3 normal = Vector3.up;
            int terrain = LayerMask.GetMask("terrain", "piece", "static_solid", "Default");
            // The ray starts 0.6 m above the feet and reaches 2.5 m down, finding ground up to 1.9
            // m below; on a miss origin stays at the player with an upward normal.
            if (Physics.Raycast(origin + Vector3.up * 0.6f, Vector3.down, out RaycastHit surface, 2.5f, terrain,
                    QueryTriggerInteraction.Ignore)) {
                origin = surface.point;
                normal = surface.normal;
            }
            mod.ThunderImpact(origin, strength);
            if (mod.ThunderImpactEnabled.Value) {
                LandingShockwave.Spawn(origin, normal, Mathf.Clamp(mod.JumpRadius.Value, 2f, 7f));
                if (strength >= 0.6f) ImpactVfx.SkipLegacyDust(origin, normal);
                // Shake is the option clamped to 0–0.3 times strength: 0.5 with strength 0.8 gives
                // 0.3 × 0.8 = 0.24.
                if (GameCamera.instance && mod.ImpactShake.Value > 0f)
                    GameCamera.instance.AddShake(origin, 15f, Mathf.Clamp(mod.ImpactShake.Value, 0f, 0.3f) * strength);
            }
            // Radius is clamped to 2–7 m and base damage to 20–180.
            float radius = Mathf.Clamp(mod.JumpRadius.Value, 2f, 7f);
            float damage = Mathf.Clamp(mod.JumpDamage.Value, 20f, 180f);
            int solid = LayerMask.GetMask("terrain", "piece", "static_solid", "Default");
            // Iterating a copy keeps the enumeration stable if Damage kills or spawns characters.
            foreach (Character character in new List<Character>(Character.GetAllCharacters())) {
                // Skips the owner, dead characters, players, tamed creatures and anything BaseAI
                // does not treat as an enemy.
                if (!character || character == owner || character.IsDead() || character.IsPlayer() || character.IsTamed() || !BaseAI.IsEnemy(owner, character))
                    continue;
                Vector3 target = character.GetCenterPoint();
                float d = Vector3.Distance(origin, target);
                // Targets beyond the radius, or with solid geometry between a point 0.45 m above
                // origin and their center, are skipped.
                if (d > radius || Physics.Linecast(origin + Vector3.up * 0.45f, target, solid, QueryTriggerInteraction.Ignore))
                    continue;
                HitData hit = new HitData { m_point = target, m_dir = (target - origin).normalized,
                    m_pushForce = 35f, m_dodgeable = true, m_blockable = false, m_ranged = true };
                // Damage falls off linearly to half at the edge: radius 5, distance 2.5 gives
                // 0.75, so base 100 deals 75 lightning and 18.75 blunt.
                float falloff = Mathf.Lerp(1f, 0.5f, d / radius);
                hit.m_damage.m_lightning = damage * falloff;
                hit.m_damage.m_blunt = damage * 0.25f * falloff;
                hit.SetAttacker(owner);
                character.Damage(hit);
            }
            // Structure damage needs both the caller's flag and the config option;
            // StormBalance.Landing then runs in every case.
            if (allowStructureDamage && mod.LandingDamagesStructures.Value) DamageStructures(origin, radius);
            StormBalance.Landing(this);
        }

        void DamageStructures(Vector3 origin, float radius) {
            // A piece with several colliders is damaged once, since its IDestructible is recorded
            // here after the first hit.
            HashSet<IDestructible> damaged = new HashSet<IDestructible>();
            int mask = LayerMask.GetMask("piece", "Default", "Default_small", "static_solid", "vehicle");
            foreach (Collider collider in Physics.OverlapSphere(origin, radius, mask, QueryTriggerInteraction.Ignore)) {
                // Colliders belonging to characters, protected buildings or anything without a
                // Piece parent are skipped.
                if (!collider || collider.GetComponentInParent<Character>() ||
                    mod.ProtectedBuilding(collider) || !collider.GetComponentInParent<Piece>()) continue;
                IDestructible destructible = collider.GetComponentInParent<IDestructible>();
                if (destructible == null || damaged.Contains(destructible)) continue;
                // Distance is measured to the collider's closest point from 0.2 m above origin, so
                // large pieces are hit when any part lies in the radius.
                Vector3 contact = collider.ClosestPoint(origin + Vector3.up * 0.2f);
                float d = Vector3.Distance(origin, contact);
                if (d > radius) continue;
                damaged.Add(destructible);
                HitData hit = new HitData { m_point = contact, m_dir = (contact - origin).normalized, m_pushForce = 50f, m_ranged = true, m_hitCollider = collider };
                // Blunt damage is the option clamped to 0–200 with the same falloff to half at the
                // edge as the enemy hit.
                hit.m_damage.m_blunt = Mathf.Clamp(mod.LandingStructureDamage.Value, 0f, 200f) * Mathf.Lerp(1f, 0.5f, d / radius);
                hit.SetAttacker(owner);
                destructible.Damage(hit);
            }
        }

        /// <summary>
        /// Clears only the hold and air flags; the meter and status effect are left as they are.
        /// </summary>
        internal void Cancel() {
            holding = false; airborne = false; observedAir = false;
        }

        /// <summary>
        /// Also removes the overcharge effect and destroys the aura component, then drops the
        /// reference.
        /// </summary>
        internal void Dispose() {
            Cancel();
            RemoveOvercharge();
            if (aura) UnityEngine.Object.Destroy(aura);
            aura = null;
        }

        internal void DrawHud() { StormBalance.DrawHud(this); }



    }


    // Last-resort safety for our own temporary flight/jump; it does not alter the spell.
    public static class StormFallSafety {
        /// <summary>
        /// True only when the special is active, every input is finite, elapsed lies in [0, 6) and
        /// landing is at most 1.5 m below takeoff: takeoff 10 with landing 9 protects, landing 8
        /// does not.
        /// </summary>
        public static bool Protect(bool specialActive, float elapsed, float takeoffY, float landingY) {
            return specialActive && !float.IsNaN(elapsed) && !float.IsNaN(takeoffY) && !float.IsNaN(landingY) &&
                !float.IsInfinity(elapsed) && !float.IsInfinity(takeoffY) && !float.IsInfinity(landingY) &&
                elapsed >= 0f && elapsed < 6f && landingY >= takeoffY - 1.5f;
        }
    }
}
