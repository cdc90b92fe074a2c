/*
 * Balances the storm energy meter of the plugin's weapon each frame, and adds a damage aura, a
 * landing quake, the HUD, the settings panel, help text and the recipe. Update is the main loop.
 * It binds its config once, watches the meter for spending, fires the aura pulse and applies
 * regeneration through RegenerationRules. The static fields lastEnergy, lastSpend and nextAura are
 * shared by Update and DrawHud, so the HUD countdown follows the same spend time as the
 * regeneration. MiniEarthquake reuses Targets and Damage for its blunt pulses.
 */
using System.Collections.Generic;
using System.Globalization;
using BepInEx.Configuration;
using Jotunn.Configs;
using UnityEngine;

namespace MyValheimMod
{
    public static class StormBalance
    {
        /// <summary>
        /// The plugin instance that Init last bound its entries for; Init returns early while this
        /// matches, so binding and the migration run once per instance.
        /// </summary>
        private static MjolnirPlugin configured;
        private static Player player;
        private static ConfigEntry<float> regen, delay, auraRadius, auraDamage, auraCost;
        private static ConfigEntry<bool> damageAura, quake;
        /// <summary>
        /// lastEnergy is the meter percent seen at the end of the last Update, lastSpend is when a
        /// drop was last seen, and nextAura is the earliest time of the next aura pulse.
        /// </summary>
        private static float lastEnergy, lastSpend, nextAura;

        private static ConfigEntry<float> Entry(MjolnirPlugin m, string name, float value, string description)
        { return m.Config.Bind("StormBalance", name, value, description); }

        private static void Init(MjolnirPlugin mod)
        {
            if (configured == mod) return;
            configured = mod;
            regen = Entry(mod, "RegenerationPercentPerSecond", 4f, "Regeneracao automatica em porcentagem por segundo.");
            delay = Entry(mod, "RegenerationDelay", 3f, "Espera apos gastar energia antes de regenerar.");
            auraRadius = Entry(mod, "DamageAuraRadius", 3f, "Raio da aura de dano em metros.");
            auraDamage = Entry(mod, "DamageAuraDamage", 12f, "Dano eletrico por pulso de um segundo, antes das resistencias.");
            auraCost = Entry(mod, "DamageAuraCostPercent", 2f, "Custo percentual por pulso com inimigos proximos.");
            damageAura = mod.Config.Bind("StormBalance", "DamageAura", true, "Aura de dano contra inimigos; nao atinge construcoes ou jogadores.");
            quake = mod.Config.Bind("StormBalance", "LandingQuake", true, "Mini terremoto de 3 pulsos na aterrissagem, sem deformar solo.");
            var revision = mod.Config.Bind("StormBalance", "BalanceRevision", 0, "Migracao dos valores padrao da versao 1.16.");
            // One-shot migration only; later user sliders are preserved.
            if (revision.Value < 1)
            {
                // These three values are overwritten only while the stored revision is below 1;
                // the revision is then set to 1 and saved, so they are not overwritten again.
                mod.FlightDrainPercent.Value = 5f; mod.SprintDrainMultiplier.Value = 1.5f;
                mod.StrikeCost.Value = 40f; revision.Value = 1; mod.Config.Save();
            }
            // FlightTerrain is forced off here and on every Update, so a changed value never lasts
            // past the next frame.
            mod.FlightTerrain.Value = false;
        }

        /// <summary>
        /// Replaces the station, station level and all requirements of the given recipe config;
        /// every requirement uses 0 per extra level.
        /// </summary>
        public static void TuneRecipe(ItemConfig recipe)
        {
            recipe.CraftingStation = "blackforge";
            recipe.MinStationLevel = 2;
            recipe.Requirements = new[] { new RequirementConfig("BlackMetal", 40, 0, true), new RequirementConfig("Silver", 20, 0, true), new RequirementConfig("FlametalNew", 10, 0, true), new RequirementConfig("Eitr", 10, 0, true), new RequirementConfig("Thunderstone", 3, 0, true) };
        }

        public static void Update(MjolnirPlugin mod)
        {
            Init(mod);
            mod.FlightTerrain.Value = false;
            Player current = Player.m_localPlayer;
            // A different local player, or the first call, resets the baselines, so an energy gap
            // from the previous player is not read as a spend and the aura can pulse at once.
            if (current != player) { player = current; lastEnergy = mod.Storm.Meter.Percent; lastSpend = Time.time; nextAura = Time.time; }
            if (!player || player.IsDead() || player.IsTeleporting()) return;
            var meter = mod.Storm.Meter; float percent = meter.Percent;
            // Any drop since the last frame, by whatever caused it, restarts the regeneration
            // delay; the 0.0001 tolerance ignores float noise.
            if (percent < lastEnergy - 0.0001f) lastSpend = Time.time;
            bool equipped = MjolnirPlugin.IsMjolnir(player.GetCurrentWeapon()) && !player.IsSwimming() && !player.IsAttached();
            // The aura pulses at most once per second, only with charge left and the weapon held
            // while not swimming or attached, and only while neither menu is open.
            if (damageAura.Value && equipped && meter.HasCharge && Time.time >= nextAura && !mod.MenuPanel.Open && !StormAbility.InterfaceOpen())
            {
                nextAura = Time.time + 1f;
                List<Character> targets = Targets(player, player.GetCenterPoint(), Mathf.Clamp(auraRadius.Value, 1f, 5f));
                if (targets.Count > 0)
                {
                    // The cost is capped by the energy that remains, and the damage is scaled by
                    // the part of the full cost actually paid. For example, with cost 2 and 1%
                    // left, the charge is 1 and the damage is 12 × 0.5 = 6.
                    float cost = Mathf.Min(meter.Percent, Mathf.Clamp(auraCost.Value, 0.5f, 8f));
                    if (mod.InfiniteOvercharge.Value || meter.SpendPercent(cost))
                    {
                        // With infinite energy nothing is spent, so the regeneration delay is not
                        // restarted.
                        if (!mod.InfiniteOvercharge.Value) lastSpend = Time.time;
                        Damage(player, targets, Mathf.Clamp(auraDamage.Value, 1f, 30f) * (mod.InfiniteOvercharge.Value ? 1f : cost / Mathf.Clamp(auraCost.Value, 0.5f, 8f)), false);
                    }
                }
            }
            bool busy = mod.Wings.Active || mod.Strike.Busy || mod.Storm.Busy;
            // A negative delay is clamped to 0 before the step. Regeneration is paused while
            // wings, strike or storm is busy, and is skipped entirely with infinite energy.
            if (!mod.InfiniteOvercharge.Value) meter.LoadPercent(RegenerationRules.Step(meter.Percent, Time.deltaTime, Time.time, lastSpend, regen.Value, Mathf.Clamp(delay.Value, 0f, 10f), busy));
            // The meter is saved only when its whole-percent part changes or when it has just run
            // empty. For example, 41.9 to 42.1 saves, but 42.1 to 42.8 does not.
            if (Mathf.FloorToInt(percent) != Mathf.FloorToInt(meter.Percent) || percent > 0f && !meter.HasCharge) mod.Storm.Persist();
            lastEnergy = meter.Percent;
        }

        /// <summary>
        /// Collects living enemies of the owner within the radius of the origin. Players, tamed
        /// creatures and the owner are skipped. A target is also skipped if terrain, building
        /// pieces, static solids or Default-layer colliders block the straight line from the origin
        /// to its center.
        /// </summary>
        internal static List<Character> Targets(Player owner, Vector3 origin, float radius)
        {
            List<Character> values = new List<Character>();
            int mask = LayerMask.GetMask("terrain", "piece", "static_solid", "Default");
            foreach (Character candidate in new List<Character>(Character.GetAllCharacters()))
            {
                if (!candidate || candidate == owner || candidate.IsDead() || candidate.IsPlayer() || candidate.IsTamed() || !BaseAI.IsEnemy(owner, candidate)) continue;
                Vector3 point = candidate.GetCenterPoint();
                if (Vector3.Distance(point, origin) > radius || Physics.Linecast(origin, point, mask, QueryTriggerInteraction.Ignore)) continue;
                values.Add(candidate);
            }
            return values;
        }
        /// <summary>
        /// Hits every target that is still alive with one unblockable, dodgeable hit without push.
        /// It deals lightning damage, or blunt damage when blunt is true, and credits the hit to
        /// the owner.
        /// </summary>
        internal static void Damage(Player owner, List<Character> targets, float amount, bool blunt)
        {
            foreach (Character target in targets)
            {
                if (!target || target.IsDead()) continue;
                HitData hit = new HitData { m_point = target.GetCenterPoint(), m_dir = Vector3.down, m_ranged = true, m_blockable = false, m_dodgeable = true, m_pushForce = 0f };
                if (blunt) hit.m_damage.m_blunt = amount; else hit.m_damage.m_lightning = amount;
                hit.SetAttacker(owner); target.Damage(hit);
            }
        }

        public static void Landing(StormAbility ability)
        {
            // Without an active plugin the quake is skipped. Otherwise it spawns at the player's
            // feet and runs on its own component.
            MjolnirPlugin mod = MjolnirPlugin.Active; if (!mod) return; Init(mod);
            Player current = Player.m_localPlayer; if (!quake.Value || !current || current.IsDead()) return;
            new GameObject("Mjolnir_MiniEarthquake") { transform = { position = current.transform.position } }.AddComponent<MiniEarthquake>().Begin(mod, current);
        }
        /// <summary>
        /// Only draws a fixed label and always returns false, so the terrain option cannot be
        /// switched on through this control.
        /// </summary>
        public static bool TerrainToggle(bool value, string text, UnityEngine.GUILayoutOption[] options)
        { GUILayout.Label("Terreno protegido: sem deformacao", options); return false; }
        public static string HelpText(StormAbility ability)
        { MjolnirPlugin mod = MjolnirPlugin.Active; Init(mod);
          return "<b>SOBRECARGA</b>\nRegenera " + regen.Value.ToString("0.#") + "%/s apos " + delay.Value.ToString("0.#") + " s sem gastar. Nao exige abates. Regenera tambem desequipado, enquanto vivo.\nVoo: -" + mod.FlightDrainPercent.Value.ToString("0.#") + "%/s; com Shift: -" + (mod.FlightDrainPercent.Value * mod.SprintDrainMultiplier.Value).ToString("0.#") + "%/s (limite 10%/s). Nao regenera voando.\nAura de dano: " + auraDamage.Value.ToString("0") + " eletrico por segundo em " + auraRadius.Value.ToString("0.#") + " m, custa " + auraCost.Value.ToString("0.#") + "% por pulso com inimigos. Jogadores e construcoes protegidos.\nAura visual permanece enquanto houver energia; apaga ao zerar. Abates nao recarregam.\n\n<b>COMANDOS</b>\nG: arremesso | Shift+G: relampago, " + mod.Strike.Cost.ToString("0") + "%, recarga " + mod.Strike.Cooldown.ToString("0.#") + " s.\n2 toques em Espaco: entrar/sair do voo. W/A/S/D: mover. Espaco: subir. Ctrl: descer. Shift: acelerar.\nNo chao, segure Espaco por 0,6 s com 100%: salto carregado (100% de carga e 25 de vigor). Shift da impulso frontal.\nAterrissagem: impacto e mini terremoto, sem escavar terreno.\nF9: ajustes | F10: mostrar/ocultar HUD. Energia infinita nao remove recargas.";
        }
        /// <summary>
        /// Draws nothing unless the HUD is enabled and a living local player holds the weapon.
        /// </summary>
        public static void DrawHud(StormAbility ability)
        {
            MjolnirPlugin mod = MjolnirPlugin.Active;
            if (!mod || !mod.NordicHud.Value) return; Init(mod);
            Player current = Player.m_localPlayer;
            if (!current || current.IsDead() || !MjolnirPlugin.IsMjolnir(current.GetCurrentWeapon())) return;
            float scale = Mathf.Clamp(mod.HudScale.Value, 0.65f, 1.25f);
            // The placement is computed from the scaled size, 300 × 126 times the scale. The
            // panels below are then laid out in unscaled coordinates inside that box.
            var p = HudPlacement.Compute(Screen.width, Screen.height, MinimapHudAnchor.Bottom(), 300f * scale, 126f * scale, mod.HudVerticalOffset.Value);
            Matrix4x4 old = GUI.matrix;
            // The translate-and-scale matrix shrinks or grows everything drawn until the old
            // matrix is restored at the end.
            GUI.matrix = Matrix4x4.TRS(new Vector3(p.Item1, p.Item2, 0f), Quaternion.identity, new Vector3(scale, scale, 1f));
            string state = "CARGA " + ability.Meter.Percent.ToString("0.0", CultureInfo.InvariantCulture) + "% | ";
            // The status text has a fixed priority: infinite energy, then the flight drain, then
            // the time left of the delay, then the regeneration rate.
            if (mod.InfiniteOvercharge.Value) state += "INFINITA";
            else if (mod.Wings.Active) state += "-" + mod.Wings.DrainRate.ToString("0.##") + "%/s";
            else if (Time.time - lastSpend < delay.Value) state += "REGEN EM " + Mathf.Max(0f, delay.Value - (Time.time - lastSpend)).ToString("0.0") + "s";
            else state += "REGEN +" + regen.Value.ToString("0.#") + "%/s";
            NordicHud.Draw(new Rect(0f, 0f, 300f, 76f), ability.Meter.Fraction, "SENHOR DO TROVÃO", state, 10);
            mod.Strike.DrawHud(new Rect(0f, 78f, 300f, 46f));
            GUI.matrix = old;
        }
        /// <summary>
        /// The stored value is clamped into the range before the slider is drawn, so a value
        /// outside the range is written back clamped on the first draw.
        /// </summary>
        private static void Slider(string label, ConfigEntry<float> field, float min, float max)
        { GUILayout.Label(label + ": " + field.Value.ToString("0.0")); field.Value = GUILayout.HorizontalSlider(Mathf.Clamp(field.Value, min, max), min, max); }
        public static void DrawSettings()
        {
            Init(MjolnirPlugin.Active); GUILayout.Space(12f); GUILayout.Label("REGENERACAO E AURA");
            Slider("Regeneracao (%/s)", regen, 0.5f, 10f); Slider("Espera apos gasto (s)", delay, 0f, 10f);
            damageAura.Value = GUILayout.Toggle(damageAura.Value, "Aura de dano contra inimigos proximos");
            Slider("Raio da aura (m)", auraRadius, 1f, 5f); Slider("Dano por segundo", auraDamage, 1f, 30f); Slider("Gasto por pulso (%)", auraCost, 0.5f, 8f);
            quake.Value = GUILayout.Toggle(quake.Value, "Mini terremoto ao aterrissar (sem deformar solo)");
            GUILayout.Label("3 pulsos de 8 de dano contundente. Tremor visual usa o ajuste de vibracao da camera.");
        }
        /// <summary>
        /// Resets the plugin's settings and this class's entries; the regeneration and aura values
        /// match the defaults bound in Init.
        /// </summary>
        public static void RestoreDefaults()
        {
            MjolnirPlugin mod = MjolnirPlugin.Active; Init(mod);
            mod.FlightEnabled.Value=true; mod.FlightDestruction.Value=true; mod.FlightTerrain.Value=false; mod.InfiniteOvercharge.Value=false;
            mod.FlightDrainPercent.Value=5f; mod.SprintDrainMultiplier.Value=1.5f; mod.FlightSpeed.Value=12f; mod.FlightFastSpeed.Value=32f; mod.FlightSmashDamage.Value=1500f;
            mod.StrikeCost.Value=40f; mod.StrikeCooldown.Value=8f; mod.StrikeDamage.Value=90f; mod.StrikeRange.Value=40f; mod.StrikeRadius.Value=2.5f;
            mod.ThrowDamageMultiplier.Value=1.4f; mod.ThrowRange.Value=22f; mod.ThrowStamina.Value=15f; mod.ThrowSpeed.Value=24f; mod.ReturnSpeed.Value=32f; mod.JumpDamage.Value=120f; mod.JumpRadius.Value=5.5f;
            mod.JumpVelocity.Value=14f; mod.SprintLeapSpeed.Value=16f; mod.LandingStructureDamage.Value=100f; mod.LandingDamagesStructures.Value=true; mod.ProtectPlayerBuildings.Value=true;
            mod.MovementBonus.Value=5f; mod.AttackBonus.Value=8f; mod.BuffEnabled.Value=true; mod.ImpactBolts.Value=5; mod.ThunderVolume.Value=.65f; mod.HudScale.Value=.85f; mod.HudVerticalOffset.Value=0f; mod.NordicHud.Value=true;
            mod.LightningEnabled.Value=true; mod.ThunderImpactEnabled.Value=true; mod.ImpactShake.Value=.15f; regen.Value=4f; delay.Value=3f; damageAura.Value=true; auraRadius.Value=3f; auraDamage.Value=12f; auraCost.Value=2f; quake.Value=true;
        }
    }

    /// <summary>
    /// Runs a landing quake of three blunt pulses of 8 damage. The pulses come 0.4 s apart, the
    /// first one at once, at 0, 0.4 and 0.8 s. Each uses the jump radius clamped to 2–7 m. The
    /// object destroys itself after 1.5 s, or at once if the plugin or owner is gone or the owner
    /// dies.
    /// </summary>
    public sealed class MiniEarthquake : MonoBehaviour
    {
        private MjolnirPlugin mod; private Player owner; private float next; private int pulses;
        internal void Begin(MjolnirPlugin plugin, Player player) { mod = plugin; owner = player; next = Time.time; Destroy(gameObject, 1.5f); }
        private void Update()
        {
            if (!mod || !owner || owner.IsDead()) { Destroy(gameObject); return; }
            if (Time.time < next || pulses >= 3) return;
            next = Time.time + .4f; pulses++; Vector3 p = transform.position;
            // Targets are searched from 0.4 m above the landing point, so the ground's own
            // collider does not block the line of sight.
            StormBalance.Damage(owner, StormBalance.Targets(owner, p + Vector3.up * .4f, Mathf.Clamp(mod.JumpRadius.Value, 2f, 7f)), 8f, true);
            if (mod.ThunderImpactEnabled.Value)
            {
                LandingShockwave.Spawn(p, Vector3.up, Mathf.Clamp(mod.JumpRadius.Value, 2f, 7f));
                // The shake strength is the camera shake setting clamped to 0–0.3 and then scaled
                // by 0.6, so the default of 0.15 gives 0.09.
                if (GameCamera.instance && mod.ImpactShake.Value > 0f) GameCamera.instance.AddShake(p, 12f, Mathf.Clamp(mod.ImpactShake.Value, 0f, .3f) * .6f, false);
            }
        }
    }
}
