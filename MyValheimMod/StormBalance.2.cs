/*
 * Runs the Mjolnir storm-energy loop each frame and keeps its balance settings. Update binds the
 * StormBalance config section (migrating older defaults once), detects energy spending by
 * comparing meter readings, drives the Consecration aura, then regenerates the meter through
 * RegenerationRules and persists it. Targets and Damage are the shared enemy-hit helpers used by
 * the landing quake, which a short-lived MiniEarthquake object delivers in pulses. The rest is UI:
 * help text, the HUD status line, the settings panel and a reset to defaults. RunesPulse lays a
 * glowing copy over the hammer meshes, and RunePulseRules sets its brightness from time, charge,
 * quality and activity.
 */
using BepInEx.Configuration;
using Jotunn.Configs;
using System.Collections.Generic;
using UnityEngine;
using Object = UnityEngine.Object;

namespace MyValheimMod
{
    public static class StormBalance
    {
        /// <summary>
        /// The plugin instance Init last bound against. A different instance causes a full rebind,
        /// and the same instance skips binding.
        /// </summary>
        private static MjolnirPlugin configured;
        /// <summary>
        /// The local player seen on the previous Update. When it changes, the spend-tracking
        /// baseline is reset.
        /// </summary>
        private static Player player;
        /// <summary>
        /// These entries stay null until Init runs, which is why most entry points call Init before
        /// reading them.
        /// </summary>
        private static ConfigEntry<float> regen, delay, auraRadius, auraDamage, auraCost;
        private static ConfigEntry<bool> damageAura, quake;
        /// <summary>
        /// lastEnergy is the meter percent at the end of the last full Update and is used to detect
        /// drops. lastSpend is the Time.time of the most recent drop, and both the regeneration
        /// delay and the HUD countdown measure from it.
        /// </summary>
        private static float lastEnergy, lastSpend, nextAura;

        /// <summary>
        /// Binds a float entry under the StormBalance section of the plugin's config file.
        /// </summary>
        private static ConfigEntry<float> Entry(MjolnirPlugin m, string name, float value, string description)
        {
            return m.Config.Bind("StormBalance", name, value, description);
        }

        private static void Init(MjolnirPlugin mod)
        {
            // Binding and migration run once per plugin instance, so Init is cheap to call every
            // frame.
            if (configured == mod) { return; }
            configured = mod;
            regen = Entry(mod, "RegenerationPercentPerSecond", 4f, "Regeneracao automatica em porcentagem por segundo.");
            delay = Entry(mod, "RegenerationDelay", 3f, "Espera apos gastar energia antes de regenerar.");
            auraRadius = Entry(mod, "DamageAuraRadius", 3f, "Raio da aura de dano em metros.");
            auraDamage = Entry(mod, "DamageAuraDamage", 12f, "Dano eletrico por pulso de um segundo, antes das resistencias.");
            auraCost = Entry(mod, "DamageAuraCostPercent", 2f, "Legacy setting, unused since 1.2.0. Consecration has an activation cost and no per-pulse drain.");
            damageAura = mod.Config.Bind("StormBalance", "DamageAura", true, "Aura de dano contra inimigos; nao atinge construcoes ou jogadores.");
            quake = mod.Config.Bind("StormBalance", "LandingQuake", true, "Mini terremoto de 3 pulsos na aterrissagem, sem deformar solo.");
            // BalanceRevision reads 0 on configs that lack it. The block below then overwrites
            // three plugin values once, stores revision 1 and saves. Later launches skip it, so
            // user edits made afterwards are kept.
            ConfigEntry<int> revision = mod.Config.Bind("StormBalance", "BalanceRevision", 0, "Migracao dos valores padrao da versao 1.16.");
            if (revision.Value < 1)
            {
                mod.FlightDrainPercent.Value = 5; mod.SprintDrainMultiplier.Value = 1.5f;
                mod.StrikeCost.Value = 40; revision.Value = 1; mod.Config.Save();
            }
            // Runs only on the first Init per instance. Update forces the same value every frame
            // anyway.
            mod.FlightTerrain.Value = false;
        }

        /// <summary>
        /// Replaces the recipe's stations and requirements outright. Jotunn's RequirementConfig
        /// takes item, amount, amount per upgrade level and recover flag, so BlackMetal costs 40
        /// for the base item and 8 for each quality upgrade.
        /// </summary>
        public static void TuneRecipe(ItemConfig recipe)
        {
            recipe.CraftingStation = "blackforge";
            recipe.RepairStation = "blackforge";
            recipe.MinStationLevel = 2;
            recipe.Requirements = new[] { new RequirementConfig("BlackMetal", 40, 8, true), new RequirementConfig("Silver", 20, 6, true), new RequirementConfig("FlametalNew", 10, 4, true), new RequirementConfig("Eitr", 10, 4, true), new RequirementConfig("Thunderstone", 3, 1, true) };
        }

        /// <summary>
        /// Call order matters. `before` is sampled before Consecration.Update, so a drop caused by
        /// other abilities and one caused by the aura itself are each caught by a separate check.
        /// </summary>
        public static void Update(MjolnirPlugin mod)
        {
            // FlightTerrain is forced off every frame, so any value set through config or UI never
            // survives a frame.
            Init(mod); StormVfx.Tick(mod); Consecration.Prepare(mod); mod.FlightTerrain.Value = false;
            Player current = Player.m_localPlayer;
            // Resetting lastEnergy to the current reading prevents a new or respawned player's
            // first frame from registering a spend. A null current player also counts as a change.
            if (current != player) { player = current; lastEnergy = mod.Storm.Meter.Percent; lastSpend = Time.time; nextAura = Time.time; }
            // While the player is absent, dead or teleporting, Consecration is cancelled and
            // regeneration is skipped. lastEnergy is not updated, so the first frame back compares
            // against the older reading.
            if (!player || player.IsDead() || player.IsTeleporting())
            {
                Consecration.Cancel();
                return;
            }
            ChargeMeter meter = mod.Storm.Meter; float before = meter.Percent;
            // Any fall since the last frame counts as spending and restarts the regeneration
            // delay. The 0.0001 margin ignores float rounding.
            if (before < lastEnergy - 0.0001f) { lastSpend = Time.time; }
            bool equipped = MjolnirPlugin.IsMjolnir(player.GetCurrentWeapon()) && !player.IsSwimming() && !player.IsAttached();
            // Radius and damage are clamped to the same ranges as the settings sliders, so a
            // hand-edited config radius of 8 acts as 5.
            Consecration.Update(mod, equipped, damageAura.Value, Mathf.Clamp(auraRadius.Value, 1f, 5f), Mathf.Clamp(auraDamage.Value, 1f, 30f));
            // Catches energy taken by Consecration.Update in this same frame, which the check
            // above cannot see.
            if (meter.Percent < before - 0.0001f) { lastSpend = Time.time; }
            // Any active ability makes RegenerationRules return the meter unchanged.
            bool busy = mod.Wings.Active || mod.Strike.Busy || mod.Storm.Busy || Consecration.Active;
            if (!mod.InfiniteOvercharge.Value) {
                meter.LoadPercent(RegenerationRules.Step(meter.Percent, Time.deltaTime, Time.time, lastSpend, regen.Value, Mathf.Clamp(delay.Value, 0f, 10f), busy));
            }
            // Saves only when the whole-number part changes or the meter has just emptied. For
            // example, 41.9 to 42.1 saves, while 42.1 to 42.6 does not, which keeps saves from
            // happening every frame.
            if (Mathf.FloorToInt(before) != Mathf.FloorToInt(meter.Percent) || (before > 0f && !meter.HasCharge)) { mod.Storm.Persist(); }
            lastEnergy = meter.Percent;
        }

        /// <summary>
        /// Returns living, untamed non-player enemies of owner whose centre is within radius of
        /// origin and has a clear line to it.
        /// </summary>
        internal static List<Character> Targets(Player owner, Vector3 origin, float radius)
        {
            List<Character> targets = new List<Character>();
            int mask = LayerMask.GetMask("terrain", "piece", "static_solid", "Default");
            // Iterates a copy, so the loop is unaffected if the global character list changes
            // during it.
            foreach (Character target in new List<Character>(Character.GetAllCharacters()))
            {
                if (!target || target == owner || target.IsDead() || target.IsPlayer() || target.IsTamed() || !BaseAI.IsEnemy(owner, target)) { continue; }
                Vector3 point = target.GetCenterPoint();
                // The linecast against terrain, building and static layers drops targets behind
                // walls or hills. Trigger colliders are ignored.
                if (Vector3.Distance(point, origin) > radius || Physics.Linecast(origin, point, mask, QueryTriggerInteraction.Ignore)) { continue; }
                targets.Add(target);
            }
            return targets;
        }

        /// <summary>
        /// Applies one hit per target of either blunt or lightning damage. Targets that died
        /// earlier in the same pass are skipped.
        /// </summary>
        internal static void Damage(Player owner, List<Character> targets, float amount, bool blunt)
        {
            foreach (Character target in targets)
            {
                if (!target || target.IsDead()) { continue; }
                // The hit points straight down and cannot be blocked but can be dodged. With zero
                // push force, targets are not knocked back.
                HitData hit = new HitData { m_point = target.GetCenterPoint(), m_dir = Vector3.down, m_ranged = true, m_blockable = false, m_dodgeable = true, m_pushForce = 0f };
                if (blunt) { hit.m_damage.m_blunt = amount; } else { hit.m_damage.m_lightning = amount; }
                // Attributes the hit to owner.
                hit.SetAttacker(owner);
                target.Damage(hit);
            }
        }

        /// <summary>
        /// Spawns a standalone object at the owner's position, so the quake pulses stay where the
        /// player landed even if the player moves away.
        /// </summary>
        public static void Landing(StormAbility ability)
        {
            MjolnirPlugin mod = MjolnirPlugin.Active;
            if (!mod) { return; }
            Init(mod);
            Player owner = Player.m_localPlayer;
            if (!quake.Value || !owner || owner.IsDead()) { return; }
            GameObject root = new GameObject("Mjolnir_MiniEarthquake");
            root.transform.position = owner.transform.position;
            root.AddComponent<MiniEarthquake>().Begin(mod, owner);
        }

        /// <summary>
        /// Ignores its value and text arguments, draws a fixed label and always returns false. A
        /// caller that assigns the result therefore keeps terrain deformation off.
        /// </summary>
        public static bool TerrainToggle(bool value, string text, params GUILayoutOption[] options) { GUILayout.Label(UiText.Text("Terreno protegido: sem deformacao"), options); return false; }

        /// <summary>
        /// Builds the help panel from live config values. Every literal and format string goes
        /// through UiText.Text. Unlike DrawHud, the plugin is passed to Init with no null check.
        /// </summary>
        public static string HelpText(StormAbility ability)
        {
            MjolnirPlugin mod = MjolnirPlugin.Active; Init(mod);
            return UiText.Text("<b>SOBRECARGA</b>\nRegenera ") + regen.Value.ToString(UiText.Text("0.#")) + UiText.Text("%/s apos ") + delay.Value.ToString(UiText.Text("0.#")) + UiText.Text(" s sem gastar. Nao exige abates. Regenera tambem desequipado, enquanto vivo.\n") + LaunchFlight.Help + UiText.Text("\nNao regenera voando.\n") + Consecration.Help + UiText.Text("\nAura da Consagracao: ") + auraDamage.Value.ToString(UiText.Text("0")) + UiText.Text(" eletrico por segundo em ") + auraRadius.Value.ToString(UiText.Text("0.#")) + UiText.Text(" m. Jogadores, domesticados e construcoes protegidos.\nAura visual permanece enquanto houver energia; apaga ao zerar. Abates nao recarregam.\n\n<b>FORJA NEGRA</b>\nMelhore a arma ate qualidade 4 na aba Melhorar. Cada qualidade aumenta dano e durabilidade. Consulte os custos no guia F9.\n\n<b>COMANDOS</b>\n") + Keybinds.ThrowLabel + UiText.Text(": arremesso | ") + Keybinds.StrikeLabel + UiText.Text(": relampago, ") + mod.Strike.Cost.ToString(UiText.Text("0")) + UiText.Text("%, recarga ") + mod.Strike.Cooldown.ToString(UiText.Text("0.#")) + UiText.Text(" s.\nAterrissagem: impacto e mini terremoto, sem escavar terreno.\n") + Keybinds.MenuLabel + UiText.Text(": ajustes | ") + Keybinds.HudLabel + UiText.Text(": mostrar/ocultar HUD. Energia infinita nao remove recargas.");
        }

        /// <summary>
        /// Draws nothing unless the Nordic HUD is enabled and the local player is alive and holding
        /// the hammer.
        /// </summary>
        public static void DrawHud(StormAbility ability)
        {
            MjolnirPlugin mod = MjolnirPlugin.Active; if (!mod || !mod.NordicHud.Value) { return; }
            Init(mod); Player current = Player.m_localPlayer;
            if (!current || current.IsDead() || !MjolnirPlugin.IsMjolnir(current.GetCurrentWeapon())) { return; }
            // BeginLayout may rescale through GUI.matrix and adjust scale by reference. The saved
            // matrix is restored at the end so later GUI drawing is unaffected.
            float scale = Mathf.Clamp(mod.HudScale.Value, 0.65f, 1.25f); Matrix4x4 save = GUI.matrix;
            StormHud.BeginLayout(mod, ref scale);
            // Invariant culture keeps the charge reading's decimal separator a dot regardless of
            // system locale.
            string line = UiText.Text("CARGA ") + ability.Meter.Percent.ToString(UiText.Text("0.0"), System.Globalization.CultureInfo.InvariantCulture) + UiText.Text("% | ");
            // Only the first matching state is shown: flight charging, infinite energy, active
            // consecration, wing drain, delay countdown, then the regeneration rate. For example,
            // with a delay of 3 s and a spend 1.2 s ago, the line ends "REGEN EM 1.8s".
            if (LaunchFlight.Charging) { line += UiText.Text("PREPARANDO ") + (LaunchFlight.ChargeFraction * 100f).ToString(UiText.Text("0")) + UiText.Text("% | SOLTE ") + Keybinds.FlightMainLabel; }
            else if (mod.InfiniteOvercharge.Value) { line += UiText.Text("INFINITA"); }
            else if (Consecration.Active) { line += UiText.Text("CONSAGRACAO ATIVA | REGEN PAUSADA"); }
            else if (mod.Wings.Active) { line += UiText.Text("-") + mod.Wings.DrainRate.ToString(UiText.Text("0.##")) + UiText.Text("%/s"); }
            else if (Time.time - lastSpend < delay.Value) { line += UiText.Text("REGEN EM ") + Mathf.Max(0f, delay.Value - (Time.time - lastSpend)).ToString(UiText.Text("0.0")) + UiText.Text("s"); }
            else { line += UiText.Text("REGEN +") + regen.Value.ToString(UiText.Text("0.#")) + UiText.Text("%/s"); }
            StormHud.Draw(ability, line);
            GUI.matrix = save;
        }

        /// <summary>
        /// Clamps before drawing and writes the slider result back, so a stored value outside [min,
        /// max] is pulled into range as soon as the panel is shown.
        /// </summary>
        private static void Slider(string label, ConfigEntry<float> field, float min, float max)
        {
            GUILayout.Label(label + UiText.Text(": ") + field.Value.ToString(UiText.Text("0.0")));
            field.Value = GUILayout.HorizontalSlider(Mathf.Clamp(field.Value, min, max), min, max);
        }

        public static void DrawSettings()
        {
            // Init must come first, because this class's sliders write to entries that are null
            // until bound.
            Init(MjolnirPlugin.Active);
            UiText.DrawSettings();
            Keybinds.DrawSettings();
            StormHud.DrawSettings();
            ImpactBalance.DrawSettings();
            LaunchFlight.DrawSettings();
            ForgeProgression.DrawGuide();
            RunesPulse.DrawSettings();
            StormVfx.DrawSettings();
            CapeMotion.DrawSettings();
            Consecration.DrawSettings();
            GUILayout.Space(12);
            GUILayout.Label(UiText.Text("REGENERACAO E AURA"));
            Slider(UiText.Text("Regeneracao (%/s)"), regen, 0.5f, 10f);
            Slider(UiText.Text("Espera apos gasto (s)"), delay, 0f, 10f);
            damageAura.Value = GUILayout.Toggle(damageAura.Value, UiText.Text("Dano de aura durante a Consagracao"));
            Slider(UiText.Text("Raio da aura (m)"), auraRadius, 1f, 5f);
            Slider(UiText.Text("Dano por segundo"), auraDamage, 1f, 30f);
            quake.Value = GUILayout.Toggle(quake.Value, UiText.Text("Mini terremoto ao aterrissar (sem deformar solo)"));
            // The pulse count and damage in this label match the constants in
            // MiniEarthquake.Update, so both must change together.
            GUILayout.Label(UiText.Text("3 pulsos de 8 de dano contundente. Tremor visual usa o ajuste de vibracao da camera."));
        }

        /// <summary>
        /// Resets plugin-wide settings and the submodules' own defaults, then this class's entries
        /// to the same values Init binds with. The flight drain, sprint multiplier and strike cost
        /// match the migration values in Init.
        /// </summary>
        public static void RestoreDefaults()
        {
            MjolnirPlugin mod = MjolnirPlugin.Active;
            Init(mod);
            mod.FlightEnabled.Value = true;
            mod.FlightDestruction.Value = true;
            mod.FlightTerrain.Value = false;
            mod.InfiniteOvercharge.Value = false;
            mod.FlightDrainPercent.Value = 5f;
            mod.SprintDrainMultiplier.Value = 1.5f;
            mod.FlightSpeed.Value = 12f;
            mod.FlightFastSpeed.Value = 32f;
            mod.FlightSmashDamage.Value = 1500f;
            mod.StrikeCost.Value = 40f;
            mod.StrikeCooldown.Value = 8f;
            mod.StrikeDamage.Value = 90f;
            mod.StrikeRange.Value = 40f;
            mod.StrikeRadius.Value = 2.5f;
            mod.ThrowDamageMultiplier.Value = 1.4f;
            mod.ThrowRange.Value = 22f;
            mod.ThrowStamina.Value = 15f;
            mod.ThrowSpeed.Value = 24f;
            mod.ReturnSpeed.Value = 32f;
            mod.JumpDamage.Value = 120f;
            mod.JumpRadius.Value = 5.5f;
            mod.JumpVelocity.Value = 14f;
            mod.SprintLeapSpeed.Value = 0f;
            mod.LandingStructureDamage.Value = 100f;
            mod.LandingDamagesStructures.Value = true;
            mod.ProtectPlayerBuildings.Value = true;
            mod.MovementBonus.Value = 5f;
            mod.AttackBonus.Value = 8f;
            mod.BuffEnabled.Value = true;
            mod.ImpactBolts.Value = 5; mod.ThunderVolume.Value = 0.65f;
            mod.HudScale.Value = 0.85f; mod.HudVerticalOffset.Value = 0f;
            mod.NordicHud.Value = true; mod.LightningEnabled.Value = true;
            mod.ThunderImpactEnabled.Value = true; mod.ImpactShake.Value = 0.15f;
            LaunchFlight.Defaults(); Keybinds.RestoreDefaults(); Consecration.Defaults();
            regen.Value = 4f; delay.Value = 3f; damageAura.Value = true; auraRadius.Value = 3f; auraDamage.Value = 12f; auraCost.Value = 2f; quake.Value = true;
        }
    }

    /// <summary>
    /// Lives at most 1.5 s because of the timer set in Begin. It fires up to three pulses 0.4 s
    /// apart, the first on its first Update, so the last lands around 0.8 s.
    /// </summary>
    public sealed class MiniEarthquake : MonoBehaviour
    {
        private MjolnirPlugin mod;
        private Player owner;
        private float next;
        /// <summary>
        /// Number of pulses already fired. Once it reaches 3, Update does nothing until the timer
        /// destroys the object.
        /// </summary>
        private int pulses;

        internal void Begin(MjolnirPlugin plugin, Player player) { mod = plugin; owner = player; next = Time.time; Destroy(gameObject, 1.5f); }

        private void Update()
        {
            // Ends the quake early if the plugin or owner is gone or the owner has died.
            if (!mod || !owner || owner.IsDead()) { Destroy(gameObject); return; }
            if (Time.time < next || pulses >= 3) { return; }
            next = Time.time + 0.4f; pulses++;
            Vector3 point = transform.position;
            // The origin is raised 0.4 m so the line-of-sight casts start above the ground. The
            // radius is JumpRadius clamped to 2–7 m, and each pulse deals a fixed 8 blunt damage.
            StormBalance.Damage(owner, StormBalance.Targets(owner, point + Vector3.up * 0.4f, Mathf.Clamp(mod.JumpRadius.Value, 2f, 7f)), 8f, true);
            if (mod.ThunderImpactEnabled.Value)
            {
                LandingShockwave.Spawn(point, Vector3.up, Mathf.Clamp(mod.JumpRadius.Value, 2f, 7f));
                // ImpactShake is capped at 0.3 and scaled by 0.6, so the strongest shake is 0.18.
                if (GameCamera.instance && mod.ImpactShake.Value > 0f) { GameCamera.instance.AddShake(point, 12f, Mathf.Clamp(mod.ImpactShake.Value, 0f, 0.3f) * 0.6f, false); }
            }
        }
    }

    /// <summary>
    /// Holds the regeneration step as a static function with no Unity state, so its arithmetic can
    /// be checked directly.
    /// </summary>
    public static class RegenerationRules
    {
        /// <summary>
        /// Returns the new meter percent in the range 0–100. For example, a percent of 50, dt of
        /// 0.016 and rate of 4 give 50.064.
        /// </summary>
        public static float Step(float percent, float dt, float now, float lastSpend, float rate, float delay, bool busy)
        {
            // A corrupt percent becomes 0 and then is clamped to 0–100 before any early return, so
            // even a paused step repairs the value.
            if (float.IsNaN(percent) || float.IsInfinity(percent)) { percent = 0f; }
            percent = System.Math.Max(0f, System.Math.Min(100f, percent));
            // No gain while busy, on a non-positive or invalid dt, or before delay seconds have
            // passed since the last spend.
            if (busy || float.IsNaN(dt) || float.IsInfinity(dt) || dt <= 0f || now - lastSpend < delay) { return percent; }
            // An invalid rate falls back to 4 and any rate is clamped to 0.5–10, so one step adds
            // at most 0.25 × 10 = 2.5 points.
            if (float.IsNaN(rate) || float.IsInfinity(rate)) { rate = 4f; }
            // Tabbing out or a hitch must not award elapsed time in one step.
            return System.Math.Min(100f, percent + System.Math.Min(dt, 0.25f) * System.Math.Max(0.5f, System.Math.Min(10f, rate)));
        }
    }

    public static class FlightOnly
    {
        /// <summary>
        /// True only for the local player while wings are active or when LaunchFlight claims the
        /// ground jump. Because of short-circuiting, InterceptGroundJump is called only when wings
        /// are inactive.
        /// </summary>
        public static bool InterceptJump(Character character)
        {
            MjolnirPlugin mod = MjolnirPlugin.Active;
            return mod && mod.Wings != null && character == Player.m_localPlayer && (mod.Wings.Active || LaunchFlight.InterceptGroundJump(character));
        }
    }

    public sealed class ImpactVfx : MonoBehaviour
    {
        /// <summary>
        /// The empty body makes any call a no-op.
        /// </summary>
        public static void SkipLegacyDust(Vector3 point, Vector3 normal) { }
        /// <summary>
        /// Forwards directly to StormVfx.Impact.
        /// </summary>
        public static void Spawn(Vector3 point, Vector3 normal, float radius) { StormVfx.Impact(point, normal, radius); }
    }

    public sealed class RunesPulse : MonoBehaviour
    {
        private Material glow;
        /// <summary>
        /// Each entry pairs an original renderer with its glowing overlay, so the overlay can
        /// follow the original's visibility.
        /// </summary>
        private readonly List<Layer> layers = new List<Layer>();
        private sealed class Layer { internal MeshRenderer Source; internal MeshRenderer Overlay; }
        /// <summary>
        /// Shared by all instances and built once per session by Mask.
        /// </summary>
        private static Texture2D mask;
        private static ConfigEntry<bool> enabledPulse;
        private static ConfigEntry<float> intensity;

        /// <summary>
        /// Binds each entry lazily and only once. Without an active plugin they stay null.
        /// </summary>
        private static void Settings()
        {
            MjolnirPlugin mod = MjolnirPlugin.Active;
            if (!mod) { return; }
            if (enabledPulse == null) { enabledPulse = mod.Config.Bind("Effects", "LivingRunes", true, "Pulsacao luminosa nas runas."); }
            if (intensity == null) { intensity = mod.Config.Bind("Effects", "RuneIntensity", 2f, "Brilho das runas (0.5 a 5)."); }
        }

        public static void Attach(GameObject model)
        {
            if (model && !model.GetComponent<RunesPulse>()) { model.AddComponent<RunesPulse>(); }
        }
        /// <summary>
        /// Loads the rune map that sits beside the plugin assembly and returns null when it is
        /// missing or unreadable.
        /// </summary>
        private static Texture2D Mask()
        {
            if (mask) { return mask; }
            string path = System.IO.Path.Combine(System.IO.Path.GetDirectoryName(typeof(MjolnirPlugin).Assembly.Location), "Mjolnir_RunesEmission.png");
            if (!System.IO.File.Exists(path)) { Debug.LogWarning("[Mjolnir] Mapa de runas ausente: importe o ZIP completo com Mjolnir_RunesEmission.png."); return null; }
            Texture2D texture = new Texture2D(2, 2, TextureFormat.RGBA32, true);
            if (!texture.LoadImage(System.IO.File.ReadAllBytes(path))) { Object.Destroy(texture); return null; }
            Color32[] pixels = texture.GetPixels32();
            for (int i = 0; i < pixels.Length; i++)
            {
                Color32 pixel = pixels[i];
                int max = Mathf.Max(pixel.r, Mathf.Max(pixel.g, pixel.b));
                // Brightens each pixel so its strongest channel becomes 255 and sets alpha to
                // twice the original strength, capped at 255. For example, (40, 20, 0) becomes
                // (255, 127, 0, 80), and pure black becomes fully transparent.
                pixels[i] = max == 0 ? new Color32(0, 0, 0, 0) : new Color32((byte)(pixel.r * 255 / max), (byte)(pixel.g * 255 / max), (byte)(pixel.b * 255 / max), (byte)Mathf.Min(255, max * 2));
            }
            // Apply(true, true) rebuilds mipmaps and drops the CPU copy, so the cached texture
            // cannot be read back or edited afterwards.
            texture.SetPixels32(pixels); texture.wrapMode = TextureWrapMode.Repeat; texture.name = "Mjolnir_RuneGlowMask"; texture.Apply(true, true); mask = texture; return mask;
        }
        /// <summary>
        /// Builds one shared glow material and an overlay child for every mesh renderer under this
        /// object, including inactive ones.
        /// </summary>
        private void Start()
        {
            Settings();
            Texture2D texture = Mask(); Shader shader = Shader.Find("Sprites/Default");
            if (!texture || !shader) { Debug.LogWarning("[Mjolnir] Camada luminosa das runas indisponivel."); return; }
            glow = new Material(shader) { name = "Mjolnir_LivingRunes", mainTexture = texture };
            // Queue 3001 draws the overlay after the standard transparent queue of 3000.
            glow.renderQueue = 3001;
            MeshRenderer[] meshes = GetComponentsInChildren<MeshRenderer>(true);
            foreach (MeshRenderer source in meshes)
            {
                MeshFilter filter = source.GetComponent<MeshFilter>();
                if (!filter || !filter.sharedMesh) { continue; }
                GameObject overlay = new GameObject("Mjolnir_RuneGlow") { layer = source.gameObject.layer };
                // The slight enlargement keeps the overlay just outside the source surface, so the
                // two do not flicker against each other.
                overlay.transform.SetParent(source.transform, false); overlay.transform.localScale = Vector3.one * 1.0002f;
                overlay.AddComponent<MeshFilter>().sharedMesh = filter.sharedMesh;
                MeshRenderer renderer = overlay.AddComponent<MeshRenderer>();
                // Every submesh gets the glow material, so multi-material meshes are covered
                // entirely.
                Material[] materials = new Material[Mathf.Max(1, filter.sharedMesh.subMeshCount)];
                for (int i = 0; i < materials.Length; i++) { materials[i] = glow; }
                renderer.sharedMaterials = materials; renderer.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off; renderer.receiveShadows = false;
                renderer.lightProbeUsage = UnityEngine.Rendering.LightProbeUsage.Off;
                renderer.reflectionProbeUsage = UnityEngine.Rendering.ReflectionProbeUsage.Off;
                renderer.enabled = source.enabled;
                layers.Add(new Layer { Source = source, Overlay = renderer });
            }
            Debug.Log("[Mjolnir] Runas luminosas: " + layers.Count + " malhas; pulsacao=" + enabledPulse.Value + "; intensidade=" + intensity.Value);
        }

        /// <summary>
        /// Recomputes the glow colour each frame after movement and animation. Quality counts as 1
        /// when the player is not holding the hammer.
        /// </summary>
        private void LateUpdate()
        {
            MjolnirPlugin mod = MjolnirPlugin.Active; if (!mod || !glow) { return; }
            float charge = mod.Storm != null ? mod.Storm.Meter.Fraction : 0f;
            bool active = mod.Flight || mod.Wings.Active || mod.Strike.Casting;
            Player player = Player.m_localPlayer;
            ItemDrop.ItemData item = player ? player.GetCurrentWeapon() : null;
            int quality = item != null && MjolnirPlugin.IsMjolnir(item) ? item.m_quality : 1;
            float gain = RunePulseRules.Gain(Time.time, intensity.Value, charge, quality, active);
            glow.SetColor("_Color", new Color(gain, gain, gain, 1f));
            // An overlay shows only while the pulse setting is on and its source renderer is
            // enabled, so it hides whenever the hammer mesh hides.
            foreach (Layer layer in layers) { if (layer.Overlay) { layer.Overlay.enabled = enabledPulse.Value && layer.Source && layer.Source.enabled; } }
        }
        /// <summary>
        /// Hides the overlays while the component is disabled. LateUpdate turns them back on.
        /// </summary>
        private void OnDisable() { foreach (Layer layer in layers) { if (layer.Overlay) { layer.Overlay.enabled = false; } } }
        /// <summary>
        /// Destroys the overlay objects and the material created in Start. The shared mask texture
        /// is kept for other instances.
        /// </summary>
        private void OnDestroy() { foreach (Layer layer in layers) { if (layer.Overlay) { Object.Destroy(layer.Overlay.gameObject); } } if (glow) { Object.Destroy(glow); } }

        public static void DrawSettings()
        {
            // Without an active plugin the entries stay unbound, so this section is skipped.
            Settings(); if (enabledPulse == null) { return; }
            GUILayout.Space(12); GUILayout.Label(UiText.Text("RUNAS VIVAS"));
            enabledPulse.Value = GUILayout.Toggle(enabledPulse.Value, UiText.Text("Ativar pulsacao luminosa das runas"));
            GUILayout.Label(UiText.Text("Intensidade: ") + intensity.Value.ToString(UiText.Text("0.0")));
            intensity.Value = GUILayout.HorizontalSlider(Mathf.Clamp(intensity.Value, 0.5f, 5f), 0.5f, 5f);
            GUILayout.Label(UiText.Text("A pulsacao alterna visivelmente entre fraco e forte; nao depende da iluminacao ambiente."));
        }
    }
    public static class RunePulseRules
    {
        /// <summary>
        /// The pulse swings at 4.5 rad/s, giving a period of about 1.4 s, from a base of 0.12 up to
        /// 3.0 along a squared curve. Intensity is clamped to 0.5–5, full charge adds 20%, each
        /// quality level above 1 adds 12% (up to 4), and activity adds 20%. At peak with intensity
        /// 2, full charge, quality 4 and active, that is 3 × 2 × 1.2 × 1.36 × 1.2 ≈ 11.75.
        /// </summary>
        public static float Gain(float time, float intensity, float charge, int quality, bool active)
        {
            if (float.IsNaN(time) || float.IsInfinity(time)) { time = 0f; }
            if (float.IsNaN(intensity) || float.IsInfinity(intensity)) { intensity = 2f; }
            if (float.IsNaN(charge) || float.IsInfinity(charge)) { charge = 0f; }
            float fraction = (float)(0.5 + 0.5 * System.Math.Sin(time * 4.5));
            return (0.12f + 2.88f * fraction * fraction)
                * System.Math.Max(0.5f, System.Math.Min(5f, intensity))
                * (1f + System.Math.Max(0f, System.Math.Min(1f, charge)) * 0.2f)
                * (1f + 0.12f * (System.Math.Max(1, System.Math.Min(4, quality)) - 1))
                * (active ? 1.2f : 1f);
        }
    }
}
