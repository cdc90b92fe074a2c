/*
 * Runs an F9-toggled in-game settings window that edits the plugin's config entries live while the
 * game is running. Update decides whether the window opens or closes and keeps the cursor free.
 * Draw shows the window through GUI.Window, which calls Window to lay out every control. Close
 * puts the cursor back, saves the config once, and restores the config's auto-save flag. While the
 * window is open, a Harmony postfix on Player.TakeInput makes it return false for the local
 * player. This keeps the game from treating clicks and keys in the window as player input.
 */
using BepInEx;
using BepInEx.Configuration;
using HarmonyLib;
using Jotunn.Configs;
using Jotunn.Managers;
using UnityEngine;
using UnityEngine.EventSystems;
using Object = UnityEngine.Object;
using PluginAssembly = System.Reflection.Assembly;
using PluginMethod = System.Reflection.MethodInfo;

namespace MyValheimMod;

public sealed class StormMenu
{
    private readonly MjolnirPlugin mod;
    private readonly ConfigFile config;
    /// <summary>
    /// Holds the config's SaveOnConfigSet value from the moment of opening. Close writes it back,
    /// so per-change disk writes are switched off only while the window is open.
    /// </summary>
    private bool saveOnSet;
    /// <summary>
    /// Cursor visibility and lock mode are captured on open and restored by Close.
    /// </summary>
    private bool oldCursorVisible;
    private CursorLockMode oldLock;
    /// <summary>
    /// Draw reassigns this from GUI.Window's return value, so a dragged window keeps its new
    /// position from one frame to the next.
    /// </summary>
    private Rect rect;
    private Vector2 scroll;
    /// <summary>
    /// Grip values are recorded when the window opens; the undo button goes back to these values,
    /// not to defaults.
    /// </summary>
    private Vector3 initialGrip, initialRotation;
    private float initialScale;
    internal bool Open { get; private set; }
    private bool showHelp = true;

    internal StormMenu(MjolnirPlugin plugin, ConfigFile file)
    {
        mod = plugin;
        config = file;
    }

    internal void Update()
    {
        // Close returns at once when the window is not open, so running this every call without a
        // living local player costs only that check; F9 is also ignored then.
        if (!Player.m_localPlayer || Player.m_localPlayer.IsDead())
        {
            Close();
            return;
        }
        // A second F9 press closes the window before any of the opening conditions are checked.
        if (Input.GetKeyDown(KeyCode.F9))
        {
            if (Open)
            {
                Close();
                return;
            }
            // Opening is refused, with no message, while flying, during a pending request, while
            // the storm ability is busy, mid-attack, or while another interface is open.
            if (mod.Flight || mod.Request.Pending || mod.Storm.Busy || Player.m_localPlayer.InAttack() ||
                StormAbility.InterfaceOpen())
                return;
            initialGrip = mod.GripPosition.Value;
            initialRotation = mod.GripRotation.Value;
            initialScale = mod.GripScale.Value;
            Open = true;
            // The current auto-save setting is stored before it is switched off, so Close can
            // restore exactly what was there.
            saveOnSet = config.SaveOnConfigSet;
            config.SaveOnConfigSet = false;
            oldCursorVisible = Cursor.visible;
            oldLock = Cursor.lockState;
            // The window is centred horizontally and is 460 wide; its height is capped at 680 but
            // leaves 30 px top and bottom. At 1920x1080 that gives x = 730 and height 680; on a
            // 700-tall screen the height becomes 640.
            rect = new Rect((Screen.width - 460) / 2f, 30f, 460f,
                Mathf.Min(680, Screen.height - 60));
        }
        // The cursor is unlocked on every call while the window is open, not just once, so any
        // relock in between lasts only until the next call.
        if (Open)
        {
            Cursor.lockState = CursorLockMode.None;
            Cursor.visible = true;
        }
    }
    internal void Close()
    {
        if (!Open) return;
        // Open is cleared first. The buff refresh and storm persist then run before the single
        // explicit Save, and auto-save is restored only after that write.
        Open = false;
        mod.RefreshBuff();
        mod.Storm.Persist();
        config.Save();
        config.SaveOnConfigSet = saveOnSet;
        Cursor.lockState = oldLock;
        Cursor.visible = oldCursorVisible;
    }

    internal void Draw()
    {
        if (!Open) return;
        Cursor.lockState = CursorLockMode.None;
        Cursor.visible = true;
        // GUI.Window returns the rect after any drag; 178081 is the fixed window id passed to it.
        rect = GUI.Window(178081, rect, Window, "MJOLNIR - TALLAZA");
    }

    /// <summary>
    /// The value is clamped before it reaches the slider, and the result is written back on every
    /// draw. An out-of-range value such as a range of 80 against a maximum of 60 is therefore
    /// stored as 60 the first time the window draws.
    /// </summary>
    private void Slider(string title, ConfigEntry<float> entry, float min, float max, string format = "0.0")
    {
        GUILayout.Label(title + ": " + entry.Value.ToString(format));
        entry.Value = GUILayout.HorizontalSlider(Mathf.Clamp(entry.Value, min, max), min, max);
    }

    /// <summary>
    /// Builds the layout from top to bottom inside GUI.Window. The header labels and the bottom
    /// buttons sit outside the scroll view; everything else scrolls.
    /// </summary>
    private void Window(int id)
    {
        GUILayout.Label("Criado por Tallaza | v1.16.0");
        GUILayout.Label("G: arremesso | F10: mostrar/ocultar medidor | F9: fechar");
        scroll = GUILayout.BeginScrollView(scroll);

        showHelp = GUILayout.Toggle(showHelp, "Mostrar guia de comandos da Sobrecarga");
        if (showHelp)
            GUILayout.Label(mod.Storm.HelpText(),
                new GUIStyle(GUI.skin.label) { wordWrap = true, richText = true });

        GUILayout.Space(12);
        GUILayout.Label("TESTES");
        mod.InfiniteOvercharge.Value = GUILayout.Toggle(mod.InfiniteOvercharge.Value,
            "Sobrecarga infinita - testes");
        GUILayout.Label("Mantem a carga cheia. O vigor continua normal.");

        GUILayout.Space(12);
        GUILayout.Label("VOO - DOIS TOQUES EM ESPACO");
        mod.FlightEnabled.Value = GUILayout.Toggle(mod.FlightEnabled.Value,
            "Ativar voo com Mjolnir equipado");
        mod.FlightDestruction.Value = GUILayout.Toggle(mod.FlightDestruction.Value,
            "Voo destrutivo em alta velocidade");
        mod.FlightTerrain.Value = StormBalance.TerrainToggle(mod.FlightTerrain.Value,
            "Escavar terreno (ALTERACAO PERMANENTE)");
        Slider("Consumo da Sobrecarga (% por segundo)", mod.FlightDrainPercent, 0.5f, 10f, "0.00");
        Slider("Consumo com Shift (multiplicador)", mod.SprintDrainMultiplier, 1f, 3f, "0.00");
        mod.ProtectPlayerBuildings.Value = GUILayout.Toggle(
            mod.ProtectPlayerBuildings.Value,
            "Proteger construcoes de jogadores (arremesso, voo e salto)");
        Slider("Velocidade do voo", mod.FlightSpeed, 5f, 25f, "0.0");
        Slider("Velocidade maxima com Shift", mod.FlightFastSpeed, 20f, 60f, "0.0");
        Slider("Dano bruto das colisoes", mod.FlightSmashDamage, 100f, 3000f, "0");

        GUILayout.Space(12);
        GUILayout.Label("PEGADA DO MARTELO - AJUSTE AO VIVO");
        GUILayout.Label("Passo: 5 mm. Posicao e rotacao ja salvas foram mantidas.");
        Player local = Player.m_localPlayer;
        GUILayout.BeginHorizontal();
        // Each nudge moves 5 mm (0.005 units). Up and down use world up. Left/right and front/back
        // use the local player's own axes, so they follow the way the player faces, and they do
        // nothing without a local player.
        if (GUILayout.Button("Subir")) mod.NudgeGrip(Vector3.up * .005f);
        if (GUILayout.Button("Descer")) mod.NudgeGrip(Vector3.down * .005f);
        GUILayout.EndHorizontal();
        GUILayout.BeginHorizontal();
        if (GUILayout.Button("Esquerda") && local) mod.NudgeGrip(-local.transform.right * .005f);
        if (GUILayout.Button("Direita") && local) mod.NudgeGrip(local.transform.right * .005f);
        GUILayout.EndHorizontal();
        GUILayout.BeginHorizontal();
        if (GUILayout.Button("Frente") && local) mod.NudgeGrip(local.transform.forward * .005f);
        if (GUILayout.Button("Tras") && local) mod.NudgeGrip(-local.transform.forward * .005f);
        GUILayout.EndHorizontal();
        // The rotation is copied out, each axis is edited, and the whole vector is written back,
        // because Vector3 is a value type. The write happens on every draw.
        Vector3 rot = mod.GripRotation.Value;
        GUILayout.Label("Rotacao X: " + rot.x.ToString("0"));
        rot.x = GUILayout.HorizontalSlider(rot.x, -180f, 180f);
        GUILayout.Label("Rotacao Y: " + rot.y.ToString("0"));
        rot.y = GUILayout.HorizontalSlider(rot.y, -180f, 180f);
        GUILayout.Label("Rotacao Z: " + rot.z.ToString("0"));
        rot.z = GUILayout.HorizontalSlider(rot.z, -180f, 180f);
        mod.GripRotation.Value = rot;
        Slider("Tamanho do martelo", mod.GripScale, .5f, 1.5f, "0.00");
        if (GUILayout.Button("Desfazer ajustes da pegada desta abertura"))
        {
            mod.GripPosition.Value = initialGrip;
            mod.GripRotation.Value = initialRotation;
            mod.GripScale.Value = initialScale;
        }

        GUILayout.Space(12);
        GUILayout.Label("ARREMESSO");
        Slider("Multiplicador de dano", mod.ThrowDamageMultiplier, 1f, 3f, "0.00");
        Slider("Alcance (m)", mod.ThrowRange, 3f, 60f, "0.0");
        Slider("Vigor", mod.ThrowStamina, 0f, 40f, "0.0");
        Slider("Velocidade de ida", mod.ThrowSpeed, 5f, 80f, "0.0");
        Slider("Velocidade de volta", mod.ReturnSpeed, 8f, 100f, "0.0");

        GUILayout.Space(12);
        GUILayout.Label("RELAMPAGO NA MIRA - SHIFT + G");
        Slider("Custo de Sobrecarga (%)", mod.StrikeCost, 10f, 100f, "0");
        Slider("Recarga da habilidade (s)", mod.StrikeCooldown, 2f, 30f, "0.0");
        Slider("Dano eletrico", mod.StrikeDamage, 20f, 180f, "0");
        Slider("Alcance da mira (m)", mod.StrikeRange, 5f, 60f, "0");
        Slider("Raio de impacto (m)", mod.StrikeRadius, .5f, 4f, "0.0");
        GUILayout.Label("Funciona no chao e no voo. Energia infinita nao remove a recarga. Nao danifica construcoes.");

        GUILayout.Space(12);
        GUILayout.Label("SALTO ELETRICO");
        Slider("Dano eletrico central", mod.JumpDamage, 20f, 180f, "0");
        Slider("Raio (m)", mod.JumpRadius, 2f, 7f, "0.0");
        Slider("Impulso vertical", mod.JumpVelocity, 9f, 16f, "0.0");
        Slider("Impulso frontal correndo com Shift", mod.SprintLeapSpeed, 10f, 18f, "0.0");
        mod.LandingDamagesStructures.Value = GUILayout.Toggle(
            mod.LandingDamagesStructures.Value,
            "Aterrissagem danifica construcoes proximas");
        Slider("Dano base nas estruturas", mod.LandingStructureDamage, 0f, 200f, "0");

        GUILayout.Space(12);
        GUILayout.Label("SENHOR DO TROVÃO");
        mod.BuffEnabled.Value = GUILayout.Toggle(mod.BuffEnabled.Value, "Ativar bonus de equipamento");
        Slider("Movimento (%)", mod.MovementBonus, 0f, 10f, "0.0");
        Slider("Velocidade de ataque (%)", mod.AttackBonus, 0f, 15f, "0.0");

        GUILayout.Space(12);
        GUILayout.Label("EFEITOS E HUD");
        mod.NordicHud.Value = GUILayout.Toggle(mod.NordicHud.Value, "Exibir HUD do Mjolnir (atalho F10)");
        Slider("Escala do medidor compacto", mod.HudScale, .65f, 1.25f, "0.0");
        Slider("Posicao vertical abaixo do mapa", mod.HudVerticalOffset, -150f, 250f, "0");
        mod.LightningEnabled.Value = GUILayout.Toggle(mod.LightningEnabled.Value,
            "Arcos no martelo");
        mod.ThunderImpactEnabled.Value = GUILayout.Toggle(mod.ThunderImpactEnabled.Value,
            "Descarga de trovao no impacto");
        Slider("Vibracao da camera (0 desliga)", mod.ImpactShake, 0f, .3f, "0.00");
        Slider("Volume do trovao", mod.ThunderVolume, 0f, 1f, "0.00");
        // The slider gives a float in 1–8 and it is rounded for the int entry; for example 4.6 is
        // stored as 5.
        GUILayout.Label("Raios por impacto: " + mod.ImpactBolts.Value);
        mod.ImpactBolts.Value = Mathf.RoundToInt(GUILayout.HorizontalSlider(mod.ImpactBolts.Value, 1, 8));
        StormBalance.DrawSettings();
        GUILayout.EndScrollView();
        // These buttons are outside the scroll view, so they stay visible however far the settings
        // are scrolled.
        if (GUILayout.Button("Restaurar valores balanceados")) StormBalance.RestoreDefaults();
        if (GUILayout.Button("Salvar e fechar")) Close();
        // Only the top 20 px strip of the window works as a drag handle.
        GUI.DragWindow(new Rect(0, 0, rect.width, 20));
    }
}

[HarmonyPatch(typeof(Player), "TakeInput")]
internal static class StormMenuInput
{
    /// <summary>
    /// Runs after the original TakeInput and forces false only for the local player while the menu
    /// is open; other Player instances keep their own result.
    /// </summary>
    private static void Postfix(Player __instance, ref bool __result)
    {
        MjolnirPlugin mod = MjolnirPlugin.Active;
        if (mod && mod.MenuPanel != null && mod.MenuPanel.Open && __instance == Player.m_localPlayer)
            __result = false;
    }
} // End of StormMenuInput
