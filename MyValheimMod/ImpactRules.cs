/*
 * Computes flight-collision damage for the hammer and writes it into a HitData. ImpactRules.Total
 * turns weapon damage, flight speed and a multiplier into one clamped number.
 * ImpactBalance.Configure reads the owner's weapon and body speed and splits that number into
 * damage types, with one split for characters and another for anything else. The config entries
 * are bound lazily by Init, which Configure and DrawSettings both call first. HudDockRules is
 * separate: it places the round HUD next to an anchor rectangle or at the bottom centre of the
 * screen.
 */
using System;
using UnityEngine;

namespace MyValheimMod;

public static class ImpactRules
{
    public static float Total(float weapon, float speed, float multiplier)
    {
        // Negative or non-finite weapon damage and non-finite speed give no damage. Negative speed
        // is still allowed and falls to the 0.35 floor.
        if (float.IsNaN(weapon) || float.IsInfinity(weapon) || weapon < 0f) return 0f;
        if (float.IsNaN(speed) || float.IsInfinity(speed)) return 0f;
        // The multiplier is clamped to 0.5–2.5 and speed/32 to 0.35–1.15, and the product is
        // capped at 360. For example, weapon 75 at 32 m/s with multiplier 1.8 gives 75*1.8*1.0 =
        // 135; at 50 m/s the speed factor caps at 1.15, giving 155.25.
        return Math.Max(0f, Math.Min(360f, weapon * Math.Max(0.5f, Math.Min(2.5f, multiplier)) * Math.Max(0.35f, Math.Min(1.15f, speed / 32f))));
    }
}

public static class ImpactBalance
{
    private static MjolnirPlugin configured; private static BepInEx.Configuration.ConfigEntry<float> multiplier;
    private static BepInEx.Configuration.ConfigEntry<float> structure;
    private static void Init(MjolnirPlugin m)
    {
        // Binds again only when the plugin instance changes, so the entries stay tied to the
        // current plugin's config file.
        if (configured == m) return; configured = m;
        multiplier = m.Config.Bind("HammerFlight", "ImpactWeaponMultiplier", 1.8f, "Collision damage scales with the hammer damage and actual flight speed. Default: 1.8x at 32 m/s; maximum total damage is 360.");
        structure = m.Config.Bind("HammerFlight", "ImpactStructureMultiplier", 0.5f, "Damage multiplier against structures and resources. Player-building protection remains active.");
    }
    public static void Configure(StormFlight f, global::HitData hit)
    {
        Init(f.mod);
        global::ItemDrop.ItemData weapon = f.owner ? f.owner.GetCurrentWeapon() : null;
        var d = weapon == null ? default : weapon.GetDamage();
        float blunt = d.m_blunt, lightning = d.m_lightning, weaponTotal = blunt + lightning;
        // A weapon with no blunt or lightning damage, or no owner, falls back to 55 blunt + 20
        // lightning. This also keeps the later divisions by weaponTotal away from zero.
        if (weaponTotal <= 0f) { weaponTotal = 75f; blunt = 55f; lightning = 20f; }
        float speed = f.body ? f.body.linearVelocity.magnitude : 0f;
        float total = ImpactRules.Total(weaponTotal, speed, multiplier.Value);
        global::Character target = hit.m_hitCollider ? hit.m_hitCollider.GetComponentInParent<global::Character>() : null;
        // Clears any damage already on the hit, so only the values set below apply.
        hit.m_damage = default(global::HitData.DamageTypes);
        hit.m_pushForce = 35f; hit.m_toolTier = 3;
        // Characters get the total split in the weapon's own blunt:lightning ratio; 135 with 55/20
        // gives 99 blunt and 36 lightning. Anything else is scaled by the structure multiplier
        // clamped to 0–1, then split 50% blunt, 25% pickaxe and 25% chop. At 0.5, 135 becomes
        // 33.75/16.875/16.875.
        if (target) { hit.m_damage.m_blunt = total * blunt / weaponTotal; hit.m_damage.m_lightning = total * lightning / weaponTotal; }
        else { total *= UnityEngine.Mathf.Clamp(structure.Value, 0f, 1f); hit.m_damage.m_blunt = total * 0.5f; hit.m_damage.m_pickaxe = total * 0.25f; hit.m_damage.m_chop = total * 0.25f; }
    }
    public static void DrawSettings()
    {
        var m = MjolnirPlugin.Active; if (!m) return; Init(m);
        GUILayout.Space(12); GUILayout.Label(UiText.Text("IMPACTO DO IMPULSO"));
        GUILayout.Label(UiText.Text("Dano acompanha a qualidade do martelo e a velocidade. A 32 m/s: qualidade 1 = 135; qualidade 4 = 216, antes de resistencias."));
        GUILayout.Label(UiText.Text("Multiplicador do dano da arma: ") + multiplier.Value.ToString(UiText.Text("0.0"))); multiplier.Value = GUILayout.HorizontalSlider(multiplier.Value, .5f, 2.5f);
        GUILayout.Label(UiText.Text("Dano contra estruturas: ") + (structure.Value * 100f).ToString(UiText.Text("0")) + UiText.Text("%")); structure.Value = GUILayout.HorizontalSlider(structure.Value, 0f, 1f);
    }
}

public static class HudDockRules
{
    public static float X(float screen, float width, float anchorLeft, bool dockLeft, bool found, float gap, float offset)
    {
        // With no anchor, the panel is centred. With one, it sits gap pixels left of the anchor's
        // left edge or right of the given edge.
        float raw = found ? (dockLeft ? anchorLeft - gap - width : anchorLeft + gap) : (screen - width) * .5f;
        // Clamps to an 8-pixel margin on both sides. When the panel is wider than the screen, the
        // lower bound of 8 wins.
        return Math.Max(8f, Math.Min(Math.Max(8f, screen - width - 8f), raw + offset));
    }
    public static float Y(float screen, float height, float anchorTop, bool found, float iconTop, float offset)
    {
        // Attached, the top is shifted up by iconTop so the icon row lines up with the anchor's
        // top. Otherwise the panel sits 12 pixels above the screen bottom.
        float raw = found ? anchorTop - iconTop : screen - height - 12f;
        return Math.Max(8f, Math.Min(Math.Max(8f, screen - height - 8f), raw + offset));
    }
}
