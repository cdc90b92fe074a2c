/*
 * Runs an in-game settings panel and a targeted lightning ability for the Mjolnir mod. F9 toggles
 * StormMenu: it snapshots grip values, cursor state and the config auto-save flag on opening,
 * writes sliders straight into config entries while drawn, and restores everything on Close. While
 * the panel is open, the StormMenuInput Harmony postfix makes Player.TakeInput return false for
 * the local player. TargetLightning checks input and costs, raycasts a target, spends charge and
 * starts the cooldown on the key press, then applies effects and damage once the cast delay has
 * passed.
 */
using System;
using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;

namespace MyValheimMod
{
    /// <summary>Painel de sliders com os ajustes do martelo.</summary>
    public sealed class StormMenu
    {
        /// <summary>
        /// Owning plugin; every setting, the storm state and the buff refresh are reached through
        /// it.
        /// </summary>
        private readonly MjolnirPlugin mod;
        private readonly ConfigFile config;
        /// <summary>
        /// Auto-save flag as it was at opening. It is switched off while the panel is open, so
        /// per-frame slider writes don't each save the file; Close saves once and then puts the
        /// flag back.
        /// </summary>
        private bool saveOnSet;
        /// <summary>
        /// Cursor visibility and lock mode captured at opening so Close can hand the cursor back
        /// unchanged.
        /// </summary>
        private bool oldCursorVisible;
        private CursorLockMode oldLock;
        internal bool Open { get; private set; }
        private Rect rect;
        private Vector2 scroll;
        private bool showHelp = true;
        /// <summary>
        /// Grip values captured at opening; the undo button restores these, not defaults.
        /// </summary>
        private Vector3 initialGrip;
        private Vector3 initialRotation;
        private float initialScale;

        internal StormMenu(MjolnirPlugin plugin, ConfigFile file) { mod = plugin; config = file; }

        internal void Update()
        {
            // With no local player or a dead one the panel is closed, which also restores the
            // cursor. Close does nothing if the panel is not open.
            if (!Player.m_localPlayer || Player.m_localPlayer.IsDead()) { Close(); return; }
            if (Keybinds.MenuDown(KeyCode.F9))
            {
                if (Open) { Close(); return; }
                // Opening is refused silently during flight, a pending request, a busy storm, an
                // attack or another open interface.
                if (mod.Flight || mod.Request.Pending || mod.Storm.Busy || Player.m_localPlayer.InAttack() ||
                    StormAbility.InterfaceOpen()) return;
                initialGrip = mod.GripPosition.Value;
                initialRotation = mod.GripRotation.Value;
                initialScale = mod.GripScale.Value;
                Open = true;
                // The flag is read before it is cleared; the other order would store false and
                // leave auto-save off after Close.
                saveOnSet = config.SaveOnConfigSet;
                config.SaveOnConfigSet = false;
                oldCursorVisible = Cursor.visible;
                oldLock = Cursor.lockState;
                // Centred 460 px wide, 30 px from the top. For 1920x1080, x = 730 and height =
                // min(680, 1020) = 680; on a 720 px screen the height is 660.
                rect = new Rect((Screen.width - 460) / 2f, 30f, 460f, Mathf.Min(680, Screen.height - 60));
            }
            // Cursor unlock is reasserted every frame while open, overriding any change made
            // between frames.
            if (Open) { Cursor.lockState = CursorLockMode.None; Cursor.visible = true; }
        }

        /// <summary>
        /// Close refreshes the buff and persists storm state before saving config. The save happens
        /// before the auto-save flag is restored, so edits are written whatever that flag was.
        /// </summary>
        internal void Close()
        {
            if (!Open) return;
            Open = false;
            mod.RefreshBuff();
            mod.Storm.Persist();
            config.Save();
            config.SaveOnConfigSet = saveOnSet;
            Cursor.lockState = oldLock;
            Cursor.visible = oldCursorVisible;
        }

        /// <summary>
        /// GUI.Window must run during Unity's GUI pass. The returned rect is stored so that
        /// dragging moves the window on later frames; 178081 is the fixed window id.
        /// </summary>
        internal void Draw()
        {
            if (!Open) return;
            Cursor.lockState = CursorLockMode.None;
            Cursor.visible = true;
            rect = GUI.Window(178081, rect, Window, UiText.Text("MJOLNIR - TALLAZA"));
        }

        /// <summary>
        /// The stored value is clamped before it is passed to the slider, and the result is written
        /// back. A stored 75 on a 20–60 slider shows "75.0" once and is then saved as 60.
        /// </summary>
        private void Slider(string title, ConfigEntry<float> entry, float min, float max, string format = "0.0")
        {
            GUILayout.Label(title + UiText.Text(": ") + entry.Value.ToString(format));
            entry.Value = GUILayout.HorizontalSlider(Mathf.Clamp(entry.Value, min, max), min, max);
        }

        /// <summary>
        /// Rebuilt on each GUI event, and every control writes straight to its config entry. The
        /// settings sit inside one scroll view, while the restore and save buttons stay outside it,
        /// below.
        /// </summary>
        private void Window(int id)
        {
            GUILayout.Label(UiText.Text("Criado por Tallaza | v1.2.4"));
            GUILayout.Label(UiText.Text(Keybinds.HeaderHint()));
            scroll = GUILayout.BeginScrollView(scroll);
            showHelp = GUILayout.Toggle(showHelp, UiText.Text("Mostrar guia de comandos da Sobrecarga"));
            if (showHelp) GUILayout.Label(mod.Storm.HelpText(), new GUIStyle(GUI.skin.label) { wordWrap = true, richText = true });
            GUILayout.Space(12);
            GUILayout.Label(UiText.Text("TESTES"));
            mod.InfiniteOvercharge.Value = GUILayout.Toggle(mod.InfiniteOvercharge.Value, UiText.Text("Sobrecarga infinita - testes"));
            GUILayout.Label(UiText.Text("Mantem a carga cheia. O vigor continua normal."));
            GUILayout.Space(12);
            GUILayout.Label(UiText.Text("VOO COM O MARTELO | ATALHO PERSONALIZAVEL"));
            mod.FlightEnabled.Value = GUILayout.Toggle(mod.FlightEnabled.Value, UiText.Text("Ativar voo com Mjolnir equipado"));
            mod.FlightDestruction.Value = GUILayout.Toggle(mod.FlightDestruction.Value, UiText.Text("Voo destrutivo em alta velocidade"));
            mod.FlightTerrain.Value = StormBalance.TerrainToggle(mod.FlightTerrain.Value, UiText.Text("Escavar terreno (ALTERACAO PERMANENTE)"));
            mod.ProtectPlayerBuildings.Value = GUILayout.Toggle(mod.ProtectPlayerBuildings.Value, UiText.Text("Proteger construcoes de jogadores (arremesso, voo e salto)"));
            Slider(UiText.Text("Velocidade do voo continuo"), mod.FlightFastSpeed, 20f, 60f, UiText.Text("0.0"));
            GUILayout.Space(12);
            GUILayout.Label(UiText.Text("PEGADA DO MARTELO - AJUSTE AO VIVO"));
            GUILayout.Label(UiText.Text("Passo: 5 mm. Posicao e rotacao ja salvas foram mantidas."));
            Player player = Player.m_localPlayer;
            GUILayout.BeginHorizontal();
            // Up and down move 5 mm along world axes. Left, right, forward and back use the
            // player's transform, so they follow facing, and they do nothing without a player.
            if (GUILayout.Button(UiText.Text("Subir"))) mod.NudgeGrip(Vector3.up * 0.005f);
            if (GUILayout.Button(UiText.Text("Descer"))) mod.NudgeGrip(Vector3.down * 0.005f);
            GUILayout.EndHorizontal();
            GUILayout.BeginHorizontal();
            if (GUILayout.Button(UiText.Text("Esquerda")) && player) mod.NudgeGrip(-player.transform.right * 0.005f);
            if (GUILayout.Button(UiText.Text("Direita")) && player) mod.NudgeGrip(player.transform.right * 0.005f);
            GUILayout.EndHorizontal();
            GUILayout.BeginHorizontal();
            if (GUILayout.Button(UiText.Text("Frente")) && player) mod.NudgeGrip(player.transform.forward * 0.005f);
            if (GUILayout.Button(UiText.Text("Tras")) && player) mod.NudgeGrip(-player.transform.forward * 0.005f);
            GUILayout.EndHorizontal();
            // Vector3 is a struct, so the three sliders edit a copy, which is then written back as
            // a whole.
            Vector3 rot = mod.GripRotation.Value;
            GUILayout.Label(UiText.Text("Rotacao X: ") + rot.x.ToString(UiText.Text("0")));
            rot.x = GUILayout.HorizontalSlider(rot.x, -180f, 180f);
            GUILayout.Label(UiText.Text("Rotacao Y: ") + rot.y.ToString(UiText.Text("0")));
            rot.y = GUILayout.HorizontalSlider(rot.y, -180f, 180f);
            GUILayout.Label(UiText.Text("Rotacao Z: ") + rot.z.ToString(UiText.Text("0")));
            rot.z = GUILayout.HorizontalSlider(rot.z, -180f, 180f);
            mod.GripRotation.Value = rot;
            Slider(UiText.Text("Tamanho do martelo"), mod.GripScale, 0.5f, 1.5f, UiText.Text("0.00"));
            // Restores the values captured when the panel was opened.
            if (GUILayout.Button(UiText.Text("Desfazer ajustes da pegada desta abertura")))
            {
                mod.GripPosition.Value = initialGrip; mod.GripRotation.Value = initialRotation; mod.GripScale.Value = initialScale;
            }
            GUILayout.Space(12);
            GUILayout.Label(UiText.Text("ARREMESSO"));
            Slider(UiText.Text("Multiplicador de dano"), mod.ThrowDamageMultiplier, 1f, 3f, UiText.Text("0.00"));
            Slider(UiText.Text("Alcance (m)"), mod.ThrowRange, 3f, 60f, UiText.Text("0.0"));
            Slider(UiText.Text("Vigor"), mod.ThrowStamina, 0f, 40f, UiText.Text("0.0"));
            Slider(UiText.Text("Velocidade de ida"), mod.ThrowSpeed, 5f, 80f, UiText.Text("0.0"));
            Slider(UiText.Text("Velocidade de volta"), mod.ReturnSpeed, 8f, 100f, UiText.Text("0.0"));
            GUILayout.Space(12);
            GUILayout.Label(UiText.Text(Keybinds.StrikeHint()));
            Slider(UiText.Text("Custo de Sobrecarga (%)"), mod.StrikeCost, 10f, 100f, UiText.Text("0"));
            Slider(UiText.Text("Recarga da habilidade (s)"), mod.StrikeCooldown, 2f, 30f, UiText.Text("0.0"));
            Slider(UiText.Text("Dano eletrico"), mod.StrikeDamage, 20f, 180f, UiText.Text("0"));
            Slider(UiText.Text("Alcance da mira (m)"), mod.StrikeRange, 5f, 60f, UiText.Text("0"));
            Slider(UiText.Text("Raio de impacto (m)"), mod.StrikeRadius, 0.5f, 4f, UiText.Text("0.0"));
            GUILayout.Label(UiText.Text("Funciona no chao e no voo. Energia infinita nao remove a recarga. Nao danifica construcoes."));
            GUILayout.Space(12);
            GUILayout.Label(UiText.Text("IMPACTO DA ATERRISSAGEM DO VOO"));
            Slider(UiText.Text("Dano eletrico central"), mod.JumpDamage, 20f, 180f, UiText.Text("0"));
            Slider(UiText.Text("Raio (m)"), mod.JumpRadius, 2f, 7f, UiText.Text("0.0"));
            mod.LandingDamagesStructures.Value = GUILayout.Toggle(mod.LandingDamagesStructures.Value, UiText.Text("Aterrissagem danifica construcoes proximas"));
            Slider(UiText.Text("Dano base nas estruturas"), mod.LandingStructureDamage, 0f, 200f, UiText.Text("0"));
            GUILayout.Space(12);
            GUILayout.Label(UiText.Text("SENHOR DO TROVÃO"));
            mod.BuffEnabled.Value = GUILayout.Toggle(mod.BuffEnabled.Value, UiText.Text("Ativar bonus de equipamento"));
            Slider(UiText.Text("Movimento (%)"), mod.MovementBonus, 0f, 10f, UiText.Text("0.0"));
            Slider(UiText.Text("Velocidade de ataque (%)"), mod.AttackBonus, 0f, 15f, UiText.Text("0.0"));
            GUILayout.Space(12);
            GUILayout.Label(UiText.Text("EFEITOS E HUD"));
            mod.NordicHud.Value = GUILayout.Toggle(mod.NordicHud.Value, UiText.Text(Keybinds.HudHint()));
            Slider(UiText.Text("Tamanho dos icones do Mjolnir"), mod.HudScale, 0.65f, 1.25f, UiText.Text("0.0"));
            mod.LightningEnabled.Value = GUILayout.Toggle(mod.LightningEnabled.Value, UiText.Text("Arcos no martelo"));
            mod.ThunderImpactEnabled.Value = GUILayout.Toggle(mod.ThunderImpactEnabled.Value, UiText.Text("Descarga de trovao no impacto"));
            Slider(UiText.Text("Vibracao da camera (0 desliga)"), mod.ImpactShake, 0f, 0.3f, UiText.Text("0.00"));
            Slider(UiText.Text("Volume do trovao"), mod.ThunderVolume, 0f, 1f, UiText.Text("0.00"));
            GUILayout.Label(UiText.Text("Raios por impacto: ") + mod.ImpactBolts.Value);
            // The slider returns a float; rounding stores a whole count from 1 to 8.
            mod.ImpactBolts.Value = Mathf.RoundToInt(GUILayout.HorizontalSlider(mod.ImpactBolts.Value, 1f, 8f));
            StormBalance.DrawSettings();
            GUILayout.EndScrollView();
            // Resets to balanced values but leaves the panel open.
            if (GUILayout.Button(UiText.Text("Restaurar valores balanceados")))
                StormBalance.RestoreDefaults();
            if (GUILayout.Button(UiText.Text("Salvar e fechar"))) Close();
            // Only a 20 px strip at the top drags the window; it is set up after the controls so
            // they get the clicks first.
            GUI.DragWindow(new Rect(0, 0, rect.width, 20));
        }
    }

    /// <summary>
    /// Postfix on Player.TakeInput that reports no input for the local player while the panel is
    /// open, so gameplay ignores keys and mouse.
    /// </summary>
    [HarmonyPatch(typeof(Player), "TakeInput")]
    internal static class StormMenuInput
    {
        private static void Postfix(Player __instance, ref bool __result)
        {
            MjolnirPlugin mod = MjolnirPlugin.Active;
            // Active or MenuPanel may not exist yet, hence the null checks before Open is read.
            if (mod && mod.MenuPanel != null && mod.MenuPanel.Open && __instance == Player.m_localPlayer) __result = false;
        }
    }

    /// <summary>Relampago direcional. A magia, o raio, o som, o dano e a tremida seguem o mesmo alvo.</summary>
    public sealed class TargetLightning
    {
        private readonly MjolnirPlugin mod;
        /// <summary>
        /// Cooldown tracker, replaced with a fresh one whenever the local player object changes.
        /// </summary>
        private LightningSkillClock clock = new LightningSkillClock();
        private Player sessionPlayer;
        private bool casting;
        /// <summary>
        /// castAt is when the strike resolves. gestureUntil keeps Busy true for 0.95 s after the
        /// press even once the cast is done.
        /// </summary>
        private float castAt;
        private float gestureUntil;
        /// <summary>
        /// Target chosen at the key press; effects and damage use it even if the player has turned
        /// by the time it lands.
        /// </summary>
        private RaycastHit selectedTarget;
        internal bool Casting => casting;
        internal bool Busy => casting || Time.time < gestureUntil;
        internal TargetLightning(MjolnirPlugin plugin) => mod = plugin;
        internal static bool ChordHeld => Keybinds.StrikeHeld();
        /// <summary>
        /// Cost and Cooldown go through Setting, where NaN or Infinity gives the fallback and
        /// anything else is clamped: a StrikeCost of 150 gives 100, NaN gives 30.
        /// </summary>
        internal float Cost => Setting(mod.StrikeCost.Value, 30f, 10f, 100f);
        internal float Cooldown => Setting(mod.StrikeCooldown.Value, 8f, 2f, 30f);
        internal float Remaining => clock.Remaining(Time.time);
        private static float Setting(float value, float fallback, float min, float max)
        {
            return float.IsNaN(value) || float.IsInfinity(value) ? fallback : Mathf.Clamp(value, min, max);
        }
        private static void Notice(string text)
        {
            if (MessageHud.instance) MessageHud.instance.ShowMessage(MessageHud.MessageType.Center, text, 0, null);
        }

        /// <summary>
        /// Each frame either resolves a pending cast or checks for a new one; both never happen in
        /// the same frame.
        /// </summary>
        internal void Update()
        {
            Player p = Player.m_localPlayer;
            if (p != sessionPlayer) { sessionPlayer = p; clock = new LightningSkillClock(); casting = false; }
            if (casting)
            {
                // The cast is cancelled with no effects if the player dies, teleports, leaves or
                // unequips the hammer; the cooldown already started keeps running.
                if (!p || p.IsDead() || p.IsTeleporting() || !MjolnirPlugin.IsMjolnir(p.GetCurrentWeapon())) { casting = false; return; }
                if (Time.time >= castAt)
                {
                    casting = false;
                    // Sound/impact, then the sky bolt only if arcs are enabled, then damage, all
                    // at the stored hit point.
                    mod.ThunderImpact(selectedTarget.point, 1f);
                    if (mod.LightningEnabled.Value) SkyBolt(selectedTarget.point);
                    Damage(p, selectedTarget);
                }
                return;
            }
            // Checks run from cheapest and quietest to costliest; only failures from the cooldown
            // check on show a centre message.
            if (!p || !ChordHeld || !Keybinds.StrikeDown(KeyCode.G) || mod.MenuPanel.Open || StormAbility.InterfaceOpen()) return;
            if (!MjolnirPlugin.IsMjolnir(p.GetCurrentWeapon())) return;
            if (p.IsDead() || p.IsTeleporting() || p.InCutscene() || p.IsAttached() || p.IsSwimming()) return;
            // The cooldown is checked before busy state and charge, so its message takes
            // precedence.
            if (!clock.Ready(Time.time)) { Notice("Relâmpago: recarga " + Remaining.ToString("0.0") + " s"); return; }
            if (p.InAttack() || p.InMinorAction() || mod.Request.Pending || mod.Flight || mod.Storm.Busy) { Notice("Aguarde terminar a ação para invocar o relâmpago."); return; }
            // The 0.00001 margin absorbs float rounding: 29.999995 % against a cost of 30 still
            // passes.
            if (!mod.InfiniteOvercharge.Value && mod.Storm.Meter.Percent + 0.00001f < Cost) { Notice("Relâmpago: requer " + Cost.ToString("0") + "% de Sobrecarga."); return; }
            float range = Setting(mod.StrikeRange.Value, 40f, 5f, 60f);
            int mask = LayerMask.GetMask("terrain", "piece", "Default", "Default_small", "static_solid", "vehicle", "character", "character_net", "character_ghost", "hitbox");
            RaycastHit[] hits = Physics.RaycastAll(p.GetEyePoint(), p.GetLookDir().normalized, range, mask, QueryTriggerInteraction.Ignore);
            // RaycastAll returns hits unordered, so they are sorted nearest first.
            Array.Sort(hits, (a, b) => a.distance.CompareTo(b.distance));
            RaycastHit target = default(RaycastHit); bool found = false;
            foreach (RaycastHit hit in hits)
                if (hit.collider && hit.collider.GetComponentInParent<Character>() != p) { target = hit; found = true; break; }
            if (!found) { Notice("Mire em um alvo ou superfície a até " + range.ToString("0") + " m."); return; }
            // If spending fails, it returns with no message and no cooldown.
            if (!mod.Storm.SpendSkillCharge(Cost)) return;
            // The cooldown starts at the press, not when the strike lands.
            clock.Begin(Time.time, Cooldown);
            selectedTarget = target;
            casting = true; gestureUntil = Time.time + 0.95f; castAt = Time.time + LightningCastTiming.ReleaseDelay;
            ThorFlightPose pose = p.GetComponent<ThorFlightPose>();
            // The pose component is added on first use and reused afterwards.
            if (!pose) pose = p.gameObject.AddComponent<ThorFlightPose>();
            pose.BeginLightning();
        }

        private static void SkyBolt(Vector3 point)
        {
            StormVfx.Sky(point);
        }

        /// <summary>
        /// The direct hit always takes full power; other enemies inside the radius with clear line
        /// of sight take damage falling linearly to half at the edge. With power 90, radius 2.5 and
        /// distance 1.25: Lerp(1, 0.5, 0.5) = 0.75, which gives 67.5.
        /// </summary>
        private void Damage(Player player, RaycastHit target)
        {
            Character hit = target.collider ? target.collider.GetComponentInParent<Character>() : null;
            float radius = Setting(mod.StrikeRadius.Value, 2.5f, 0.5f, 4f);
            float power = Setting(mod.StrikeDamage.Value, 90f, 20f, 180f);
            // The direct hit is dropped if its collider's closest point is farther than the radius
            // from the impact.
            if (hit && target.collider && Vector3.Distance(target.collider.ClosestPoint(target.point), target.point) > radius) hit = null;
            int sight = LayerMask.GetMask("terrain", "piece", "static_solid", "Default");
            var victims = new System.Collections.Generic.List<Character>(Character.GetAllCharacters());
            // The direct hit is added if the global character list lacks it, so it is still
            // considered.
            if (hit && !victims.Contains(hit)) victims.Add(hit);
            foreach (Character body in victims)
            {
                // Skips the caster, dead bodies, players, tamed creatures and anything not an
                // enemy, and this includes a direct hit.
                if (!body || body == player || body.IsDead() || body.IsPlayer() || body.IsTamed() || !BaseAI.IsEnemy(player, body)) continue;
                Vector3 point = body.GetCenterPoint();
                float distance = Vector3.Distance(target.point, point);
                // The line-of-sight ray starts 0.15 m off the surface along its normal, so it
                // doesn't start inside the struck surface.
                if (body != hit && (distance > radius || Physics.Linecast(target.point + target.normal * 0.15f, point, sight, QueryTriggerInteraction.Ignore))) continue;
                // Downward, unblockable but dodgeable lightning with a push force of 15.
                var data = new HitData { m_point = point, m_dir = Vector3.down, m_ranged = true, m_blockable = false, m_dodgeable = true, m_pushForce = 15f };
                data.m_damage.m_lightning = power * (body == hit ? 1f : Mathf.Lerp(1f, 0.5f, Mathf.Clamp01(distance / radius)));
                data.SetAttacker(player); body.Damage(data);
            }
        }

        /// <summary>
        /// Colour priority is cooling, then affordable, then grey. Status text: casting, then
        /// cooldown, then ready, then no energy. The fill is Remaining / max(2, Duration): 4 s left
        /// of 8 gives 0.5.
        /// </summary>
        internal void DrawHud(Rect r)
        {
            bool affordable = mod.InfiniteOvercharge.Value || mod.Storm.Meter.Percent + 0.00001f >= Cost;
            bool cooling = Remaining > 0f;
            Color color = cooling ? new Color(.55f, .65f, .72f) : affordable ? new Color(.55f, .9f, 1f) : new Color(.45f, .45f, .45f);
            NordicHud.Ability(r, mod.LightningIcon, color, UiText.Text("RELÂMPAGO | SHIFT + G"), casting ? UiText.Text("INVOCANDO...") : cooling ? UiText.Text("RECARGA: ") + Remaining.ToString(UiText.Text("0.0")) + UiText.Text(" s") : affordable ? UiText.Text("PRONTO") : UiText.Text("SEM ENERGIA"), UiText.Text("Custo: ") + Cost.ToString(UiText.Text("0")) + UiText.Text("% | Recarga: ") + Cooldown.ToString(UiText.Text("0.#")) + UiText.Text(" s"), cooling ? Mathf.Clamp01(Remaining / Mathf.Max(2f, clock.Duration)) : 0f);
        }
    }
}
