/*
 * Runs the hammer's charged leap for the local player. A held Space on the ground is captured, and
 * after 0.6 seconds the player is launched, spending one meter charge and 25 stamina and saving
 * the meter in the player's custom data. While the player is in the air, Update watches for the
 * ground. Land then snaps to the floor, plays the impact effects, and deals lightning and blunt
 * damage to nearby enemies and, optionally, to building pieces. Update must run every frame: it
 * rebinds to the current local player, keeps the overcharge status effect matched to the meter,
 * and cancels the leap whenever the hammer, movement or interface state stops allowing it.
 */
using BepInEx;
using BepInEx.Configuration;
using Jotunn.Configs;
using Jotunn.Entities;
using Jotunn.Extensions;
using Jotunn.Managers;
using Jotunn.Utils;
using HarmonyLib;
using System;
using System.Collections.Generic;
using System.Globalization;
using Object = UnityEngine.Object;
using UnityEngine;

namespace MyValheimMod
{
    // Tormenta carregada sobre o jogador.
    public sealed class StormAbility
    {
        private readonly MjolnirPlugin mod;
        private Player owner;
        /// <summary>
        /// True from the captured Space press until the hold ends in one of three ways: it
        /// launches, it turns into a normal jump when released early, or it is dropped.
        /// </summary>
        private bool holding;
        private bool airborne;
        /// <summary>
        /// Set once the player has been seen off the ground after launch, so the grounded takeoff
        /// frame is not taken as the landing.
        /// </summary>
        private bool observedAir;
        /// <summary>
        /// Raised only around the owner.Jump call in Update, so that InterceptJump lets that one
        /// jump through instead of capturing it again.
        /// </summary>
        private bool bypassJump;
        private float heldSince;
        private float flightSince;
        /// <summary>
        /// Launch height, which ProtectOwnJumpFall compares against the player's current height.
        /// </summary>
        private float takeoffHeight;
        private ChargedAura aura;

        /// <summary>
        /// Custom-data key; the value is written as "pct:" followed by the meter percent in
        /// round-trip invariant format.
        /// </summary>
        private const string SaveKey = "mjolnir.storm-charge.v1";

        internal readonly ChargeMeter Meter = new ChargeMeter();
        internal bool AuraReady => Valid() && Meter.HasCharge && mod.LightningEnabled.Value;
        /// <summary>
        /// True only while the leap is active, less than 6 seconds after launch, and no more than
        /// 1.5 units below the takeoff height; for example, a takeoff at y 40 is protected down to
        /// y 38.5.
        /// </summary>
        internal bool ProtectOwnJumpFall => owner && StormFallSafety.Protect(airborne,
            Time.time - flightSince, takeoffHeight, owner.transform.position.y);
        internal bool Busy => holding || airborne; internal bool BypassJump => bypassJump;
        internal StormAbility(MjolnirPlugin plugin) { mod = plugin; }
        /// <summary>
        /// Called from every entry point and returns at once while the same player is bound. When
        /// the local player changes, it clears the old owner's status effect and leap and destroys
        /// its aura, starts a new meter session, and restores the saved value.
        /// </summary>
        private void BindPlayer()
        {
            if (owner == Player.m_localPlayer) return;
            RemoveOvercharge(); Cancel();
            if (aura) Object.Destroy(aura);
            owner = Player.m_localPlayer; Meter.BeginSession();
            if (owner) aura = owner.gameObject.AddComponent<ChargedAura>();
            Meter.SetGoal(mod.ChargeKills.Value);
            if (owner && owner.m_customData.TryGetValue(SaveKey, out string saved))
            {
                // The current format is percent text parsed with the invariant culture; when it
                // parses, the legacy integer path below is skipped.
                if (saved.StartsWith("pct:") && float.TryParse(saved.Substring(4),
                    System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out float v))
                { Meter.LoadPercent(v); return; }
                if (int.TryParse(saved, out int legacy)) Meter.Load(legacy); // mantem saves antigos compativeis
            }
        }
        private void Save() { if (owner) owner.m_customData[SaveKey] = "pct:" + Meter.Percent.ToString("R", CultureInfo.InvariantCulture); }
        /// <summary>
        /// Called each frame by flight with the frame time; in infinite mode the meter is refilled
        /// instead of drained. The save is written only when the whole percent changes or the meter
        /// empties, so 57.9 to 57.4 does not save but 57.4 to 56.9 does.
        /// </summary>
        internal void DrainFlightCharge(float dt)
        {
            if (mod.InfiniteOvercharge.Value) { RefillTestCharge(); return; }
            int old = Mathf.FloorToInt(Meter.Percent);
            if (Meter.Drain(dt, mod.Wings.DrainRate))
            {
                if (old != Mathf.FloorToInt(Meter.Percent) || !Meter.HasCharge) Save();
                SyncOvercharge();
            }
        }
        // Poder da arma gasta a carga por impacto.
        internal bool SpendSkillCharge(float cost)
        {
            // Binding first makes sure the cost comes from the current player's meter. The method
            // returns false without spending when the hammer is unusable or the meter cannot cover
            // the cost.
            BindPlayer(); if (!Valid()) return false;
            if (mod.InfiniteOvercharge.Value) return true;
            if (!Meter.SpendPercent(cost)) return false;
            Save(); SyncOvercharge(); return true;
        }
        // Carga nunca acaba no modo infinito, mesmo com consumo continuo de voo, pulo ou poder.
        internal void RefillTestCharge()
        {
            BindPlayer();
            if (!owner || owner.IsDead()) return;
            Meter.SetGoal(mod.ChargeKills.Value);
            // Refills only when the meter is not already ready, so the save and status effect are
            // not rewritten every frame.
            if (!Meter.Ready) { Meter.Load(Meter.Goal); Save(); SyncOvercharge(); }
        }
        /// <summary>
        /// Called when flight stops, to pick up the configured goal and write the final meter
        /// value.
        /// </summary>
        internal void Persist() { Meter.SetGoal(mod.ChargeKills.Value); Save(); }
        internal void AddKill(Character victim) { }
        private void RemoveOvercharge()
        {
            if (owner && mod.Overcharge) owner.GetSEMan().RemoveStatusEffect(mod.Overcharge.NameHash(), true);
        }
        /// <summary>
        /// Keeps the overcharge effect present exactly while the hammer is usable and the meter
        /// holds charge, and refreshes the tooltip of every matching effect instance.
        /// </summary>
        private void SyncOvercharge()
        {
            if (!owner || !mod.Overcharge) return;
            bool charged = Valid() && (Meter.HasCharge || (mod.Wings.Active && Meter.HasCharge));
            SEMan sm = owner.GetSEMan(); int hash = mod.Overcharge.NameHash();
            if (charged && !sm.HaveStatusEffect(hash)) sm.AddStatusEffect(hash);
            else if (!charged && sm.HaveStatusEffect(hash)) sm.RemoveStatusEffect(hash, true);
            if (charged) foreach (StatusEffect se in sm.GetStatusEffects())
                    if (se.name == mod.Overcharge.name) se.m_tooltip = HelpText();
        }
        internal string HelpText() => StormBalance.HelpText(this);
        private bool Equipped() => owner && MjolnirPlugin.IsMjolnir(owner.GetCurrentWeapon());
        private bool Valid()
        { return Equipped() && !owner.IsDead() && !owner.IsTeleporting() && !owner.InCutscene() && !owner.IsSwimming() && !owner.IsAttached(); }
        /// <summary>
        /// Shared with flight: an open inventory, menu, console or text input, or focused chat,
        /// blocks both leap and flight input.
        /// </summary>
        internal static bool InterfaceOpen() => InventoryGui.IsVisible() || Menu.IsVisible() || global::Console.IsVisible() || TextInput.IsVisible() || (Chat.instance && Chat.instance.HasFocus());
        /// <summary>
        /// Returning true swallows the game's jump for this character. While flying, every jump by
        /// the owner is swallowed. Otherwise, only a Space-held jump that passes all readiness
        /// checks starts a hold, and while the hold lasts, later jumps are swallowed too.
        /// </summary>
        internal bool InterceptJump(Character character)
        {
            BindPlayer();
            if (mod.Wings.Active) return character == owner;
            if (bypassJump || character != owner || !Input.GetKey(KeyCode.Space)) return false;
            if (holding) return true;
            if (mod.Strike.Busy || !Valid() || !Meter.Ready || Busy || !owner.IsOnGround() || owner.InAttack() || !owner.CanMove()
                || owner.IsDodgeInvincible() || mod.Flight || mod.Request.Pending || mod.MenuPanel.Open || InterfaceOpen()) return false;
            holding = true; heldSince = Time.time; return true;
        }
        internal void Update()
        {
            BindPlayer();
            if (!owner) return; Meter.SetGoal(mod.ChargeKills.Value); // admin em tempo real
            if (mod.InfiniteOvercharge.Value && !owner.IsDead()) RefillTestCharge();
            SyncOvercharge();
            // Death cancels the leap and empties the meter, saving only when there was charge to
            // lose.
            if (owner.IsDead()) { Cancel(); if (Meter.HasCharge) { Meter.Clear(); Save(); } return; }
            if (!Valid()) { Cancel(); return; }
            if (mod.Wings.Active) { Cancel(); return; }
            if (holding)
            {
                // Losing ground or movement, attacking, or opening an interface drops the hold
                // silently, with no jump.
                if (mod.MenuPanel.Open || InterfaceOpen() || !owner.CanMove() || !owner.IsOnGround() || owner.InAttack()) { holding = false; return; }
                if (!Input.GetKey(KeyCode.Space))
                {
                    // Releasing Space before 0.6 seconds turns the hold into an ordinary jump;
                    // finally clears bypassJump even if Jump throws, so later jumps are captured
                    // again.
                    holding = false; bypassJump = true;
                    try { owner.Jump(false); }
                    finally { bypassJump = false; }
                    return;
                }
                // Holding is cleared right after this check, so a failed stamina or meter check
                // ends the hold without a retry.
                if (Time.time - heldSince < 0.6f) return;
                holding = false;
                if (!owner.HaveStamina(25f)) return;
                Rigidbody body = owner.GetComponent<Rigidbody>();
                if (!body || !Meter.Ready) return;
                Vector3 velocity = body.linearVelocity;
                // Vertical speed is the setting clamped to 9 through 16; for example, a setting of
                // 20 gives 16.
                velocity.y = Mathf.Clamp(mod.JumpVelocity.Value, 9f, 16f);
                Vector3 facing = owner.transform.forward;
                bool sprint = Input.GetKey(KeyCode.LeftShift) || Input.GetKey(KeyCode.RightShift);
                (float lateral, float forward) = SprintLeap.Compute(velocity.x, velocity.z, facing.x, facing.z,
                    sprint, mod.SprintLeapSpeed.Value);
                velocity.x = lateral; velocity.z = forward;
                // Recorded before ForceJump, so ProtectOwnJumpFall measures from the launch point.
                takeoffHeight = owner.transform.position.y;
                owner.ForceJump(velocity, true);
                if (!Meter.Consume()) return;
                // In infinite mode the spent charge is put straight back.
                if (mod.InfiniteOvercharge.Value) Meter.Load(Meter.Goal);
                owner.UseStamina(25f);
                // observedAir is reset so that the landing waits for the player to leave the
                // ground first.
                Save(); SyncOvercharge(); airborne = true; observedAir = false; flightSince = Time.time;
                if (mod.LightningEnabled.Value) MjolnirLightning.ThunderBurst(owner.transform.position, 3, 1f);
            }
            if (airborne)
            {
                // A leap still airborne after 6 seconds is dropped without a landing impact.
                if (Time.time - flightSince > 6f) { Cancel(); return; }
                if (!owner.IsOnGround()) observedAir = true;
                // Landing requires both time in the air and at least 0.15 seconds since launch, so
                // a grounded reading 0.1 seconds after takeoff is ignored.
                if (observedAir && owner.IsOnGround() && Time.time - flightSince > 0.15f) { airborne = false; Land(); }
            }
        }
        // Impacto trovejante do voo: chama a MESMA Land() do pulo (mesma cratera + dano em AoE) com o
        // multiplicador do voo. Nunca duas implementacoes de dano paralelas.
        internal void FlightLanding(bool destructive, float strength = 1f)
        { BindPlayer(); if (owner && !owner.IsDead()) Land(destructive, strength); }
        // O pouso limpa o estado do pulo, assim o jogador NAO fica "travado" no chao depois do dano.
        internal void NotifyLanding()
        {
            // Uses the same 0.15 second guard as Update; airborne is cleared before Land, so a
            // second notification for the same landing does nothing.
            if (!airborne || !owner || owner.IsDead() || Time.time - flightSince < 0.15f) return;
            airborne = false; Land();
        }
        /// <summary>
        /// Shared by the leap and flight: strength scales the camera shake and needs to be at least
        /// 0.6 for dust, and allowStructureDamage lets flight skip building damage.
        /// </summary>
        private void Land(bool allowStructureDamage = true, float strength = 1f)
        {
            Vector3 origin = owner.transform.position; Vector3 normal = Vector3.up;
            int mask = LayerMask.GetMask("terrain", "piece", "static_solid", "Default");
            // Snaps to ground found within 2.5 units below a point 0.6 above the player and uses
            // its normal; otherwise the player's position and an up normal are used.
            if (Physics.Raycast(origin + Vector3.up * .6f, Vector3.down, out RaycastHit ground, 2.5f, mask, QueryTriggerInteraction.Ignore))
            { origin = ground.point; normal = ground.normal; }
            mod.ThunderImpact(origin, strength);
            if (mod.ThunderImpactEnabled.Value)
            {
                LandingShockwave.Spawn(origin, normal, Mathf.Clamp(mod.JumpRadius.Value, 2f, 7f));
                if (strength >= .6f) LandingDust.Spawn(origin, normal);
                if (GameCamera.instance && mod.ImpactShake.Value > 0f)
                    GameCamera.instance.AddShake(origin, 15f, Mathf.Clamp(mod.ImpactShake.Value, 0f, .3f) * strength, false);
            }
            // Radius is clamped to 2 through 7 and damage to 20 through 180, whatever the
            // configuration says.
            float radius = Mathf.Clamp(mod.JumpRadius.Value, 2f, 7f);
            float damage = Mathf.Clamp(mod.JumpDamage.Value, 20f, 180f);
            int obstruction = LayerMask.GetMask("terrain", "piece", "static_solid", "Default");
            // Loops over a copy, so the live character list is not walked while damage is applied.
            foreach (Character target in new List<Character>(Character.GetAllCharacters()))
            {
                if (!target || target == owner || target.IsDead() || target.IsPlayer() || target.IsTamed() || !BaseAI.IsEnemy(owner, target)) continue;
                Vector3 center = target.GetCenterPoint(); float distance = Vector3.Distance(origin, center);
                // Targets hidden behind terrain or pieces, as seen from 0.45 above the impact
                // point, are skipped.
                if (distance > radius || Physics.Linecast(origin + Vector3.up * .45f, center, obstruction, QueryTriggerInteraction.Ignore)) continue;
                HitData hit = new HitData
                { m_point = center, m_dir = (center - origin).normalized, m_pushForce = 35f, m_dodgeable = true, m_blockable = false, m_ranged = true };
                // Damage falls from full at the center to half at the edge: with damage 100 and
                // radius 4, a target 2 units away takes 75 lightning and 18.75 blunt.
                float falloff = Mathf.Lerp(1f, .5f, distance / radius);
                hit.m_damage.m_lightning = damage * falloff; hit.m_damage.m_blunt = damage * .25f * falloff;
                hit.SetAttacker(owner); target.Damage(hit);
            }
            if (allowStructureDamage && mod.LandingDamagesStructures.Value) DamageStructures(origin, radius);
            StormBalance.Landing(this);
        }
        /// <summary>
        /// Hits each destructible building piece in the sphere once, even if it has several
        /// colliders, skipping characters and buildings reported as protected; blunt damage is the
        /// setting clamped to 0 through 200, with the same falloff used for enemies.
        /// </summary>
        private void DamageStructures(Vector3 origin, float radius)
        {
            HashSet<IDestructible> hit = new HashSet<IDestructible>();
            int mask = LayerMask.GetMask("piece", "Default", "Default_small", "static_solid", "vehicle");
            foreach (Collider collider in Physics.OverlapSphere(origin, radius, mask, QueryTriggerInteraction.Ignore))
            {
                if (!collider || collider.GetComponentInParent<Character>() || mod.ProtectedBuilding(collider) || !collider.GetComponentInParent<Piece>()) continue;
                IDestructible target = collider.GetComponentInParent<IDestructible>(); if (target == null || hit.Contains(target)) continue;
                // Distance is measured to the collider's nearest point, so large pieces whose
                // center lies outside the radius can still be hit.
                Vector3 point = collider.ClosestPoint(origin + Vector3.up * .2f);
                float distance = Vector3.Distance(origin, point);
                if (distance > radius) continue; hit.Add(target);
                HitData data = new HitData
                { m_point = point, m_dir = (point - origin).normalized, m_pushForce = 50f, m_ranged = true, m_hitCollider = collider };
                data.m_damage.m_blunt = Mathf.Clamp(mod.LandingStructureDamage.Value, 0f, 200f) * Mathf.Lerp(1f, .5f, distance / radius);
                data.SetAttacker(owner); target.Damage(data);
            }
        }
        /// <summary>
        /// Clears the leap state without landing effects and leaves the meter untouched.
        /// </summary>
        internal void Cancel() { holding = false; airborne = false; observedAir = false; }
        internal void Dispose()
        {
            Cancel(); RemoveOvercharge(); if (aura) Object.Destroy(aura); aura = null;
        }
        internal void DrawHud() => StormBalance.DrawHud(this);
    }
}
