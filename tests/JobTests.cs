/*
 * Drives the Mjölnir plug-in end to end through the text host. Each test creates a Game, types
 * commands such as tap, press, wait, look and click, and then checks the captured output, the
 * config file, the storm meter and the health of spawned targets. Game.Started boots the plug-in
 * and spawns the player; commands passed as before run ahead of boot, which is how settings made
 * before start are tested. Each Game is disposed by using, and the expected numbers follow from
 * the item's listed damages and costs.
 */
using System;
using System.IO;
using System.Linq;
using MyValheimMod;
using UnityEngine;
using Xunit;

/// <summary>One short test a job, through the host as a user drives it.</summary>
public class JobTests
{
    [Fact]
    public void Start_binds_settings_and_registers_the_hammer_and_its_effects()
    {
        using var game = Game.Started();
        string status = game.Do("status");
        // Per-level figures in brackets are added once for each quality above 1, so quality 3
        // gives blunt 75 and lightning 30, as the forge-guide test checks.
        Assert.Contains("item ThorMjolnir1H \"Mjölnir\": damage blunt 55, lightning 20 (+blunt 10, lightning 5 a level), durability 200 (+50), quality up to 4", status);
        Assert.Contains("recipe: blackforge level 2: BlackMetal 40 (+8), Silver 20 (+6), FlametalNew 10 (+4), Eitr 10 (+4), Thunderstone 3 (+1)", status);
        Assert.Contains("status effects registered: SE_Mjolnir_LordOfThunder, SE_Mjolnir_Overcharge", status);
        // Range = 22 is written to the config file at boot, and it is the same value the restore
        // button returns to.
        Assert.Contains("Range = 22", game.Config);
    }

    [Fact]
    public void Start_without_the_asset_bundle_logs_an_error_and_registers_nothing()
    {
        // An empty temporary folder serves as the plug-in directory, so no asset bundle can be
        // found there.
        string empty = Directory.CreateTempSubdirectory().FullName;
        using var game = new Game(empty);
        string output = game.Do("boot", "status");
        Assert.Contains("Falta o AssetBundle", output);
        Assert.Contains("item ThorMjolnir1H: not registered", output);
        // Carriage returns are stripped so that the empty list line matches on any line ending.
        Assert.Contains("status effects registered: \n", output.Replace("\r", ""));
    }

    [Fact]
    public void Lord_of_thunder_speeds_movement_and_attacks_and_follows_the_menu()
    {
        using var game = Game.Started();
        Assert.Contains("effect SE_Mjolnir_LordOfThunder \"Senhor do Trovão\", movement 5%: +5% movimento / +8% velocidade de ataque", game.Do("status"));
        game.Do("press Mouse0", "wait 0.1");
        // The button is held for 0.1 s so the animator speed is read mid-attack: 1.08 is the 8%
        // attack-speed bonus named in the status text.
        Assert.Equal(1.08f, game.Host.Player.GetComponentInChildren<Animator>().speed, 3);
        // The slide asks for 25, but status then shows 10%, so the movement bonus ends at 10
        // rather than the requested value.
        game.Do("release Mouse0", "wait 1", "tap F9", "slide Movimento (%) 25", "click Salvar e fechar");
        Assert.Contains("movement 10%: +10% movimento", game.Do("status"));
    }

    [Fact]
    public void Throw_damages_the_enemy_ahead_costs_stamina_and_durability_and_comes_back()
    {
        using var game = Game.Started();
        string output = game.Do("enemy Greyling 0 0 8 200", "tap G", "wait 2", "status");
        // (55 + 20) x (0.4 + 0.6 x skill 0.5) x 1.4
        Assert.Contains("Greyling takes 73.5 (blunt 53.9, lightning 19.6)", output);
        // Stamina 85, durability one below 200 and the hammer back in hand after 2 s are the
        // throw's costs and its return.
        Assert.Contains("stamina 85", output);
        Assert.Contains("durability 199/200", output);
        Assert.Contains("thrown hammer: in hand", output);
    }

    [Fact]
    public void Throw_spares_player_buildings_breaks_rocks_and_needs_stamina()
    {
        using (var game = Game.Started())
        {
            // The trailing word marks the House as placed by a player, so the throw must leave it
            // at its full 300.
            game.Do("piece House 0 0 6 300 player", "tap G", "wait 2");
            Assert.Equal(300f, game.Health("House"));
            // Turning to face +x aims the second throw at the rock 6 m away, which does take
            // damage.
            game.Do("look 1 0 0", "rock 6 0 0 100", "wait 1", "tap G", "wait 2");
            Assert.True(game.Health("Rock") < 100f);
        }

        // With only 10 stamina the throw does not happen: the Greyling keeps 200 and no stamina is
        // spent.
        using var tired = Game.Started("player 0 0 0 stamina=10");
        string output = tired.Do("enemy Greyling 0 0 8 200", "tap G", "wait 2", "status");
        Assert.Equal(200f, tired.Health("Greyling"));
        Assert.Contains("stamina 10", output);
    }

    [Fact]
    public void Aimed_lightning_strikes_after_its_delay_with_splash_and_cooldown()
    {
        using (var game = Game.Started())
        {
            // The Greyling straight ahead is the target. Neck, 1.5 m to its side, tests the
            // splash; the tame Wolf must be spared; and Hidden stands behind the Fence, which
            // itself must not be hit. Shift is held only around the G tap.
            game.Do("enemy Greyling 0 0 8 200", "enemy Neck 1.5 0 8 200", "tame Wolf 1.5 0 7 50", "enemy Hidden 0 0 9.8 200", "piece Fence 0 0 8.9 300", "look 0 -0.1 1", "press LeftShift", "tap G", "release LeftShift");
            // No damage right after the cast shows that the strike is delayed; it lands within the
            // next 0.4 s.
            Assert.Equal(200f, game.Health("Greyling"));
            string later = game.Do("wait 0.4");
            Assert.Contains("Greyling takes 90 (lightning 90)", later);
            Assert.True(game.Health("Neck") is > 100f and < 200f);
            Assert.Equal(50f, game.Health("Wolf"));
            Assert.Equal(200f, game.Health("Hidden"));
            Assert.Equal(300f, game.Health("Fence"));
            // The meter drops from 100 to 60, which is the 40% cost also named in the refusal
            // below.
            Assert.Equal(60f, game.Meter, 1);
            Assert.Contains("Relâmpago: recarga", game.Do("press LeftShift", "tap G", "release LeftShift"));
            // After 8 s the cooldown has passed. Looking straight up with nothing in sight then
            // gives the aim-at-a-target refusal instead of a strike.
            Assert.Contains("Mire em um alvo", game.Do("wait 8", "look 0 1 0", "press LeftShift", "tap G", "release LeftShift"));
        }

        using var empty = Game.Started("player 0 0 0 charge=10");
        Assert.Contains("Relâmpago: requer 40% de Sobrecarga.", empty.Do("enemy Greyling 0 0 8 200", "press LeftShift", "tap G", "release LeftShift"));
    }

    /// <summary>
    /// Turns to the given direction, holds Shift and F together for one second, then releases both;
    /// the flight tests launch through this.
    /// </summary>
    static string Launch(Game game, string look) => game.Do("look " + look, "press LeftShift", "press F", "wait 1", "release F", "release LeftShift");

    [Fact]
    public void Hammer_flight_lifts_off_drains_the_meter_ends_on_the_shortcut_and_descends_when_empty()
    {
        using (var game = Game.Started())
        {
            Launch(game, "0 0.3 1");
            game.Do("wait 0.6");
            Assert.True(game.Host.Plugin.Wings.Active);
            Assert.True(game.Host.Player.transform.position.y > 1f);
            // Starting from 100, the meter has lost more than 20 points in the 1.6 s since the
            // launch began.
            Assert.True(game.Meter < 80f);
            // Shift+F while flying ends the flight at once.
            game.Do("press LeftShift", "tap F", "release LeftShift");
            Assert.False(game.Host.Plugin.Wings.Active);
        }

        // Starting at 25, the meter runs dry within 1.8 s of the launch, which forces the
        // emergency landing and leaves it at exactly 0.
        using var low = Game.Started("player 0 0 0 charge=25");
        Launch(low, "0 0.3 1");
        low.Do("wait 0.8");
        Assert.True(low.Host.Plugin.Wings.EmergencyLanding);
        Assert.Equal(0f, low.Meter);
    }

    [Fact]
    public void Hammer_flight_landing_hits_enemies_and_unprotected_pieces_and_shakes_the_ground()
    {
        using var game = Game.Started();
        // The Greyling and an unowned Wall stand near the landing spot 24 m ahead; the House at 27
        // m is player-built and must stay at 300.
        game.Do("enemy Greyling 2 0 24 200", "piece Wall -2.5 0 24 300", "piece House 0 0 27 300 player");
        Launch(game, "0 1 0.2");
        // Looking almost straight down after 0.6 s in the air turns the flight into a dive, and
        // 2.5 s more are allowed for it to land.
        string landing = game.Do("wait 0.6", "look 0 -1 0.05", "wait 2.5");
        // The landing output and the status are passed as the failure message, so a flight that
        // never ends shows what happened.
        Assert.False(game.Host.Plugin.Wings.Active, landing + game.Do("status"));
        // The three 8-point blunt hits sum to 24, so health below 176 requires damage beyond those
        // three hits.
        Assert.True(game.Health("Greyling") < 200f - 24f);
        Assert.Equal(3, landing.Split('\n').Count(l => l.Contains("Greyling takes 8 (blunt 8)")));
        Assert.True(game.Health("Wall") < 300f);
        Assert.Equal(300f, game.Health("House"));
    }

    [Fact]
    public void Flight_collision_smashes_an_enemy_in_the_way()
    {
        using var game = Game.Started();
        game.Do("enemy Troll 0 0 10 2000");
        // A launch only 0.02 up per unit forward keeps the flight almost level, straight into the
        // Troll 10 m ahead.
        Launch(game, "0 0.02 1");
        game.Do("wait 1.5");
        Assert.True(game.Health("Troll") < 2000f);
    }

    [Fact]
    public void Overcharge_regenerates_saves_reloads_empties_on_death_and_stays_full_in_test_mode()
    {
        using (var game = Game.Started("player 0 0 0 charge=50"))
        {
            Assert.Contains("SE_Mjolnir_Overcharge", game.Do("status"));
            // At charge 50 the meter is still 50 after 2.5 s but above 51 after 4 s, so
            // regeneration starts only after a pause of between 2.5 and 4 s.
            game.Do("wait 2.5");
            Assert.Equal(50f, game.Meter, 1);
            game.Do("wait 1.5");
            Assert.True(game.Meter > 51f);
            // The meter is saved in the player's custom data under this key as pct: followed by a
            // value; here the value begins with 5, since the meter is just over 51.
            string saved = game.Host.Player.m_customData["mjolnir.storm-charge.v1"];
            Assert.StartsWith("pct:5", saved);
            // Death empties the meter, writes pct:0 and removes the Overcharge effect within 0.1
            // s.
            game.Host.Player.SetHealth(0f);
            game.Do("wait 0.1");
            Assert.Equal(0f, game.Meter);
            Assert.Equal("pct:0", game.Host.Player.m_customData["mjolnir.storm-charge.v1"]);
            Assert.DoesNotContain("effect SE_Mjolnir_Overcharge", game.Do("status"));
        }

        // With the test switch set before boot, a Shift+G cast made at only 10 charge still leaves
        // the meter at 100.
        using var test = Game.Started("player 0 0 0 charge=10", "config Tests.InfiniteOvercharge true");
        test.Do("press LeftShift", "tap G", "release LeftShift", "wait 0.5");
        Assert.Equal(100f, test.Meter);
    }

    [Fact]
    public void Consecration_blesses_the_wielder_burns_nearby_enemies_and_ends_on_weapon_switch()
    {
        using (var game = Game.Started())
        {
            // The Greyling 1.5 m away is inside the aura and Far at 10 m is outside it; 2.1 s of
            // aura costs the Greyling 36.
            string output = game.Do("enemy Greyling 0 0 1.5 200", "enemy Far 0 0 10 200", "tap H", "wait 2.1");
            Assert.Contains("Consagracao: protecao e aura de raios!", output);
            // The whole output is the failure message, so a missing hit line can be read when the
            // check fails.
            Assert.True(output.Contains("Viking takes 9 (blunt 9)"), output);
            // Consecration takes 30 from the full meter, leaving 70.
            Assert.Equal(70f, game.Meter, 1);
            Assert.Equal(200f - 36f, game.Health("Greyling"));
            Assert.Equal(200f, game.Health("Far"));
            // Switching weapons with Alpha1 ends the aura, so the Greyling stays at 164 over two
            // more seconds.
            game.Do("tap Alpha1", "wait 2");
            Assert.Equal(200f - 36f, game.Health("Greyling"));
        }

        using var empty = Game.Started("player 0 0 0 charge=10");
        Assert.Contains("Sobrecarga insuficiente para Consagracao.", empty.Do("tap H"));
    }

    [Fact]
    public void Settings_window_draws_every_section_changes_settings_and_saves_on_close()
    {
        using var game = Game.Started();
        string screen = game.Do("tap F9", "screen");
        // Every section heading must be drawn once F9 has opened the window.
        foreach (string heading in new[] { "== MJOLNIR - TALLAZA ==", "ARREMESSO", "RELAMPAGO NA MIRA | SHIFT+G", "SENHOR DO TROVÃO", "ATALHOS PERSONALIZAVEIS", "HUD CIRCULAR DO MJOLNIR", "DECOLAGEM COM O MARTELO | SHIFT+F", "PROGRESSAO NA FORJA NEGRA", "RUNAS VIVAS", "CONSAGRACAO", "REGENERACAO E AURA" })
            Assert.Contains(heading, screen);
        game.Do("slide Multiplicador de dano 2.5", "toggle Arcos no martelo off");
        // Slider and toggle changes are not yet in the file: DamageMultiplier still reads 1.4
        // until the window is saved and closed.
        Assert.Contains("DamageMultiplier = 1.4", game.Config);
        // Holding W for 0.5 s while the window is open leaves the player at the origin, so
        // movement input is held back meanwhile.
        game.Do("press W", "wait 0.5", "release W");
        Assert.Equal(Vector3.zero, game.Host.Player.transform.position);
        game.Do("click Salvar e fechar");
        Assert.Contains("DamageMultiplier = 2.5", game.Config);
        Assert.Contains("Lightning = false", game.Config);
    }

    [Fact]
    public void Settings_window_nudges_and_undoes_the_grip_restores_defaults_and_waits_for_a_throw()
    {
        using var game = Game.Started();
        // Two nudges up give a grip offset of length 0.01, which is 0.005 each if both move along
        // one axis.
        game.Do("tap F9", "click Subir", "click Subir");
        Assert.Equal(0.01f, game.Host.Plugin.GripPosition.Value.magnitude, 4);
        Transform visual = game.Host.Player.GetComponentsInChildren<Transform>().First(t => t.name == "MjolnirVisual");
        // The hammer visual's local position follows the grip setting at once.
        Assert.Equal(game.Host.Plugin.GripPosition.Value, visual.localPosition);
        // Undo returns the grip to zero, and restoring the balanced values sets the range back to
        // 22 from the 50 just slid.
        game.Do("click Desfazer ajustes da pegada desta abertura");
        Assert.Equal(Vector3.zero, game.Host.Plugin.GripPosition.Value);
        game.Do("slide Alcance (m) 50", "click Restaurar valores balanceados");
        Assert.Equal(22f, game.Host.Plugin.ThrowRange.Value);
        // F9 is pressed right after a throw and the window stays closed.
        game.Do("click Salvar e fechar", "tap G", "tap F9");
        Assert.False(game.Host.Plugin.MenuPanel.Open);
    }

    [Fact]
    public void Hud_shows_the_title_and_circles_and_F10_hides_it_for_good()
    {
        using var game = Game.Started("player 0 0 0 charge=100 quality=2");
        string hud = game.Do("screen");
        // Quality 2 shows as the numeral II in the title.
        foreach (string line in new[] { "MJÖLNIR II | DESPERTO", "SHIFT+F", "SHIFT+G", "H", "40%", "SOBRECARGA 100%" }) Assert.Contains(line, hud);
        Assert.DoesNotContain("MJÖLNIR", game.Do("tap F10", "screen"));
        // The pattern requires Enabled = false after [HUD] with no other section header between
        // them.
        Assert.Matches(@"\[HUD\][^\[]*Enabled = false", game.Config);
    }

    [Fact]
    public void Shortcuts_are_captured_refused_when_taken_cancelled_and_restored()
    {
        using var game = Game.Started();
        // Alterar#2 is the second change button, bound to Throw here, and the next key pressed is
        // captured as the new shortcut.
        game.Do("tap F9", "click Alterar#2", "key J");
        Assert.Contains("Throw = J", game.Config);
        // H is refused because another action of the plug-in already uses it.
        Assert.Contains("Esse atalho ja esta em uso por outra acao do Mjolnir.", game.Do("click Alterar#2", "key H", "screen"));
        // Escape cancels the capture, so the K that follows is not bound and Throw stays J.
        game.Do("key Escape", "key K");
        Assert.Contains("Throw = J", game.Config);
        game.Do("click Restaurar atalhos padrao");
        Assert.Contains("Throw = G", game.Config);
    }

    [Fact]
    public void A_legacy_flight_shortcut_migrates_once_to_shift_F()
    {
        // Space + LeftShift set before boot is rewritten to F + LeftShift, and a Revision of 1 is
        // recorded.
        using var game = Game.Started(before: "config HammerFlight.LaunchShortcut Space + LeftShift");
        Assert.Contains("LaunchShortcut = F + LeftShift", game.Config);
        Assert.Contains("Revision = 1", game.Config);
    }

    [Fact]
    public void Language_English_reads_the_translations_and_Portuguese_keeps_the_originals()
    {
        using var game = Game.Started();
        Assert.Contains("ARREMESSO", game.Do("tap F9", "screen"));
        string english = game.Do("click English", "screen");
        // The version line is translated as well. Portugues switches back, and Reload rereads the
        // file while keeping English.
        Assert.Contains("Created by Tallaza | v1.2.4", english);
        Assert.Contains("THROW", english);
        Assert.Contains("Language = English", game.Config);
        Assert.Contains("Criado por Tallaza | v1.2.4", game.Do("click Portugues", "screen"));
        Assert.Contains("Created by Tallaza", game.Do("click English", "click Recarregar traducao / Reload translation", "screen"));
    }

    [Fact]
    public void Language_English_falls_back_to_Portuguese_when_the_translation_file_is_broken()
    {
        // The translation file beside the plug-in assembly is overwritten here and restored in
        // finally. Tests in this assembly run one at a time, so no other test reads the file
        // meanwhile.
        string path = Path.Combine(Path.GetDirectoryName(typeof(MjolnirPlugin).Assembly.Location), "Translations", "English.json");
        string good = File.ReadAllText(path);
        try
        {
            // An empty translation is ignored, which keeps ARREMESSO. When one original appears
            // twice, the later translation wins, giving Stamina.
            File.WriteAllText(path, "{\"entries\": [{\"original\": \"ARREMESSO\", \"translation\": \"\"}, {\"original\": \"Vigor\", \"translation\": \"A\"}, {\"original\": \"Vigor\", \"translation\": \"Stamina\"}]}");
            using (var game = Game.Started(before: "config General.Language English"))
            {
                string screen = game.Do("tap F9", "screen");
                Assert.Contains("ARREMESSO", screen);
                Assert.Contains("Stamina: 15.0", screen);
            }
            // A file without an entries array logs a warning and leaves the Portuguese text in
            // place.
            File.WriteAllText(path, "{\"other\": 1}");
            using var broken = new Game();
            string output = broken.Do("config General.Language English", "boot", "player 0 0 0", "tap F9", "screen");
            Assert.Contains("[Warning] [Mjolnir] English.json: Missing entries array", output);
            Assert.Contains("Criado por Tallaza", output);
        }
        finally { File.WriteAllText(path, good); }
    }

    [Fact]
    public void Forge_guide_follows_the_weapon_quality()
    {
        using var game = Game.Started("player 0 0 0 quality=3");
        string screen = game.Do("tap F9", "screen");
        // At quality 3: blunt 55 + 2 × 10 = 75, lightning 20 + 2 × 5 = 30, and durability 200 + 2
        // × 50 = 300.
        Assert.Contains("Estagio atual: 3/4 - TEMPESTADE", screen);
        Assert.Contains("Dano base: 75 contundente + 30 eletrico | Durabilidade: 300", screen);
        // Each amount is the per-level figure times 4: 8 × 4 = 32 black metal, 6 × 4 = 24 silver,
        // 4 × 4 = 16 flametal and 16 eitr, and 1 × 4 = 4 thunderstones.
        Assert.Contains("32 Metal negro | 24 Prata | 16 Flametal | 16 Eitr refinado | 4 Pedra do trovao", screen);
    }

    [Fact]
    public void Visuals_follow_the_grip_and_create_their_effects_without_errors()
    {
        using var game = Game.Started();
        // The grip scale is set directly on the setting, without opening the window, and the
        // visual picks it up.
        game.Host.Plugin.GripScale.Value = 1.2f;
        string output = game.Do("enemy Greyling 0 0 8 200", "wait 0.1", "tap G", "wait 0.5");
        Transform visual = game.Host.Player.GetComponentsInChildren<Transform>().First(t => t.name == "MjolnirVisual");
        Assert.Equal(1.2f, visual.localScale.x, 3);
        Assert.Contains(visual.GetComponentsInChildren<LineRenderer>(true), l => l.name == "Mjolnir_ElectricArc");
        Assert.Contains(visual.GetComponentsInChildren<MeshRenderer>(true), l => l.name == "Mjolnir_RuneGlow");
        Assert.NotNull(game.Host.Plugin.Flight.GetComponent<StormTrail>());
        output += game.Do("wait 0.3");
        // The storm effect object is present 0.8 s after the throw.
        Assert.NotEmpty(UnityEngine.Object.FindObjectsOfType<StormVfx>());
        output += game.Do("wait 2") + Launch(game, "0 0.5 1") + game.Do("wait 0.5");
        Assert.NotNull(game.Host.Player.GetComponent<StormTrail>());
        Assert.NotNull(game.Host.Player.GetComponent<ThorFlightPose>());
        // The cloth component was reset at least once during the flight.
        Assert.True(game.Host.Player.GetComponentInChildren<MagicaCloth2.MagicaCloth>().resets > 0);
        // No line from the whole run may carry the error tag.
        Assert.DoesNotContain("[Error]", output);
    }
}
