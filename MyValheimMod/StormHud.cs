/*
 * Draws a 280x124 IMGUI panel of round ability icons and an overcharge meter. BeginLayout must run
 * first: it optionally finds another HUD bar, works out position and scale, and sets GUI.matrix.
 * Draw, Flight and Circle then use fixed local coordinates inside that panel. Icon textures and
 * radial cooldown masks are cached in static dictionaries for the life of the process. Config
 * entries bind lazily per plugin instance, as in the other settings code.
 */
using System.Collections.Generic;
using UnityEngine;
using BepInEx.Configuration;
using System.IO;

namespace MyValheimMod;

public static class StormHud
{
    /// <summary>
    /// Keyed by file name. Failed or missing loads are stored as null, so they are not retried each
    /// frame.
    /// </summary>
    private static readonly Dictionary<string, Texture2D> icons = new Dictionary<string, Texture2D>();
    /// <summary>
    /// Keyed by the quantised step 1–32, so at most 32 mask textures are ever built.
    /// </summary>
    private static readonly Dictionary<int, Texture2D> masks = new Dictionary<int, Texture2D>();
    private static readonly Color Gold = new Color(.94f,.70f,.31f), Cyan = new Color(.55f,.89f,1f);
    private const float W = 280f, H = 124f;
    private static MjolnirPlugin configured; private static ConfigEntry<bool> follow, left; private static ConfigEntry<float> horizontal, vertical;
    /// <summary>
    /// The anchor and the corners buffer are reused across frames. nextFind throttles the
    /// GameObject.Find search while no anchor is cached.
    /// </summary>
    private static RectTransform anchor; private static float nextFind; private static readonly Vector3[] corners = new Vector3[4];
    private static GUIStyle small, center, big;

    private static void Init(MjolnirPlugin m)
    {
        if (configured == m) return; configured = m;
        follow = m.Config.Bind("RoundHud", "FollowNorseDemigods", true, "Dock beside the visible DemigodAbilityBar. Reads its screen bounds only; does not modify the other mod.");
        left = m.Config.Bind("RoundHud", "DockLeft", true, "Place Mjolnir to the left of NorseDemigods. False places it to the right.");
        horizontal = m.Config.Bind("RoundHud", "HorizontalOffset", 0f, "Horizontal adjustment in screen pixels.");
        vertical = m.Config.Bind("RoundHud", "VerticalOffset", 0f, "Vertical adjustment in screen pixels. Positive moves down.");
    }
    private static void Styles()
    {
        if (small != null) return;
        small = new GUIStyle(GUI.skin.label) { fontSize = 10, fontStyle = FontStyle.Bold, alignment = TextAnchor.MiddleCenter, padding = new RectOffset(0, 0, 0, 0) };
        center = new GUIStyle(small) { fontSize = 11 }; big = new GUIStyle(small) { fontSize = 20 };
    }
    private static void Fill(Rect r, Color color) { Color old = GUI.color; GUI.color = color; GUI.DrawTexture(r, Texture2D.whiteTexture); GUI.color = old; }
    private static void Label(Rect r, string text, GUIStyle style, Color color)
    {
        // Draws a near-black copy one pixel down and right as a shadow, then the coloured text on
        // top. This overwrites the style's normal text colour each call.
        style.normal.textColor = new Color(0, 0, 0, .95f); GUI.Label(new Rect(r.x + 1, r.y + 1, r.width, r.height), text, style);
        style.normal.textColor = color; GUI.Label(r, text, style);
    }
    private static Texture2D Icon(string name)
    {
        if (icons.TryGetValue(name, out Texture2D value)) return value;
        try
        {
            string path = Path.Combine(Path.GetDirectoryName(typeof(MjolnirPlugin).Assembly.Location), name);
            // LoadImage replaces the 2x2 placeholder size with the image's real dimensions.
            if (File.Exists(path)) { value = new Texture2D(2, 2, TextureFormat.RGBA32, false); ImageConversion.LoadImage(value, File.ReadAllBytes(path)); }
        }
        catch (System.Exception ex) { Debug.LogWarning("[Mjolnir] HUD icon: " + ex.Message); }
        icons[name] = value; return value;
    }

    private static bool Anchor(out Rect r)
    {
        r = new Rect();
        // Searches by name at most once per second of unscaled time, so pausing does not stop the
        // retry.
        if (!anchor && Time.unscaledTime >= nextFind)
        {
            nextFind = Time.unscaledTime + 1f;
            GameObject go = GameObject.Find("DemigodAbilityBar");
            if (go) anchor = go.GetComponent<RectTransform>();
        }
        // A cached bar that is hidden or collapsed counts as no anchor, without clearing the
        // cache.
        if (!anchor || !anchor.gameObject.activeInHierarchy || anchor.rect.width < 1f) return false;
        anchor.GetWorldCorners(corners);
        Canvas canvas = anchor.GetComponentInParent<Canvas>();
        // Overlay canvases need a null camera for WorldToScreenPoint; other render modes use the
        // canvas camera.
        Camera camera = canvas && canvas.renderMode != RenderMode.ScreenSpaceOverlay ? canvas.worldCamera : null;
        Vector2 bottomLeft = RectTransformUtility.WorldToScreenPoint(camera, corners[0]);
        Vector2 topRight = RectTransformUtility.WorldToScreenPoint(camera, corners[2]);
        // Converts from screen coordinates, where y grows upward, to GUI coordinates, where y
        // grows downward, by subtracting from Screen.height.
        r = Rect.MinMaxRect(Mathf.Min(bottomLeft.x, topRight.x), Screen.height - Mathf.Max(bottomLeft.y, topRight.y), Mathf.Max(bottomLeft.x, topRight.x), Screen.height - Mathf.Min(bottomLeft.y, topRight.y));
        return r.width > 10f && r.height > 10f;
    }

    public static void BeginLayout(MjolnirPlugin m, ref float scale)
    {
        Init(m);
        Rect bar = default; bool attached = follow.Value && Anchor(out bar);
        // Rescales relative to an 86-pixel bar height at a base of 0.85. With scale 0.85 and an
        // 86-pixel bar, the result is 1.0. It is clamped to 0.5–1.8 and written back to the
        // caller.
        if (attached) scale = Mathf.Clamp(scale / .85f * (bar.height / 86f), .5f, 1.8f);
        float width = W * scale, height = H * scale;
        // When not attached, bar is a zero Rect, but HudDockRules ignores the anchor values in
        // that case. The gap and the 18-pixel icon top scale with the panel.
        float x = HudDockRules.X(Screen.width, width, left.Value ? bar.xMin : bar.xMax, left.Value, attached, 14f * scale, horizontal.Value);
        float y = HudDockRules.Y(Screen.height, height, bar.yMin, attached, 18f * scale, vertical.Value);
        GUI.matrix = Matrix4x4.TRS(new Vector3(x, y, 0), Quaternion.identity, new Vector3(scale, scale, 1));
    }

    private static Texture2D Mask(float amount)
    {
        // Rounds the covered fraction to 1/32 steps; 0.3 becomes step 10. Zero needs no overlay.
        int step = Mathf.Clamp(Mathf.RoundToInt(amount * 32f), 0, 32); if (step == 0) return null;
        if (masks.TryGetValue(step, out Texture2D cached)) return cached;
        const int size = 64; Texture2D t = new Texture2D(size, size, TextureFormat.RGBA32, false); Color32[] pixels = new Color32[size * size];
        for (int y = 0; y < size; y++) for (int x = 0; x < size; x++)
        {
            // Normalises each pixel to -1..1 around the texture centre and measures the angle from
            // the vertical axis, wrapped to 0–2π.
            float dx = (x - 31.5f) / 31.5f, dy = (y - 31.5f) / 31.5f; float angle = Mathf.Atan2(dx, dy); if (angle < 0) angle += Mathf.PI * 2f;
            // Pixels inside radius sqrt(0.83), about 0.91, and within step/32 of a full turn get a
            // translucent black. Step 16 darkens half the disc.
            if (dx * dx + dy * dy < .83f && angle <= step / 32f * Mathf.PI * 2f) pixels[y * size + x] = new Color32(0, 0, 0, 185);
        }
        // Uploads once and drops the CPU-side pixel copy; the texture is not modified later.
        t.SetPixels32(pixels); t.Apply(false, true); masks[step] = t; return t;
    }

    private static void Circle(float x, Texture2D icon, string key, float cost, bool usable, float shade, string count, bool active, string tooltip)
    {
        Styles();
        Rect r = new Rect(x, 18f, 64f, 64f);
        // Unusable icons are tinted grey by changing GUI.color; the previous colour is restored
        // after the draw.
        Color old = GUI.color; GUI.color = usable ? Color.white : new Color(.43f, .47f, .50f, .9f);
        if (icon) GUI.DrawTexture(r, icon, ScaleMode.ScaleToFit, true); GUI.color = old;
        Texture2D m = Mask(shade); if (m) GUI.DrawTexture(r, m);
        if (!string.IsNullOrEmpty(count)) Label(new Rect(x, 35f, 64f, 28f), count, big, Color.white);
        if (active) Fill(new Rect(x + 12f, 82f, 40f, 2f), Cyan);
        Label(new Rect(x - 12f, 86f, 88f, 16f), key, small, Gold);
        Texture2D badge = Icon("Mjolnir_Cost_Badge.png"); if (badge) GUI.DrawTexture(new Rect(x + 47f, 9f, 28f, 28f), badge);
        Label(new Rect(x + 47f, 9f, 28f, 28f), cost.ToString("0") + "%", small, Gold);
        // An empty, style-less label over the icon only carries the tooltip text.
        GUI.Label(r, new GUIContent(string.Empty, tooltip), GUIStyle.none);
    }

    public static void Flight(Texture2D ignored, string key, float cost, bool usable, bool active, bool emergency, bool charging, float progress)
    {
        // While charging, the count shows progress as a percentage, or OK at 1 and above.
        // Otherwise it shows ! for an emergency, or nothing.
        string count = charging ? (progress >= 1f ? UiText.Text("OK") : (progress * 100f).ToString(UiText.Text("0")) + UiText.Text("%")) : (emergency ? UiText.Text("!") : null);
        // While charging, the mask covers the part not yet charged: 0.25 progress shades 0.75.
        // Otherwise the icon is either fully shaded or clear, depending on usable.
        Circle(12f, Icon(UiText.Text("Mjolnir_Flight_Round.png")), key, cost, usable, charging ? 1f - progress : (usable ? 0f : 1f), count, active, UiText.Text("DECOLAGEM | ") + key);
    }

    public static void Draw(StormAbility ability, string detail)
    {
        Styles();
        MjolnirPlugin mod = MjolnirPlugin.Active;
        Label(new Rect(0, 0, W, 15), ForgeProgression.HudTitle(), small, Gold);
        LaunchFlight.DrawHud();

        var strike = mod.Strike;
        // With infinite overcharge enabled, the meter check is skipped.
        bool strikeReady = mod.InfiniteOvercharge.Value || ability.Meter.Percent >= strike.Cost;
        float strikeWait = strike.Remaining;
        // During cooldown, the shade is the remaining fraction; 3 s left of 10 gives 0.3. The
        // count shows the rounded-up seconds, or ... while casting. Cooldown is floored at 1 to
        // avoid dividing by zero.
        Circle(108f, Icon(UiText.Text("Mjolnir_Lightning_Round.png")), Keybinds.StrikeLabel, strike.Cost, strikeReady && strikeWait <= 0f, strikeWait > 0 ? strikeWait / Mathf.Max(1f, strike.Cooldown) : (strikeReady ? 0f : 1f), strikeWait > 0 ? Mathf.CeilToInt(strikeWait).ToString() : (strike.Casting ? UiText.Text("...") : null), strike.Casting, UiText.Text("RELAMPAGO | ") + Keybinds.StrikeLabel);

        float cooldown = Consecration.Remaining;
        bool ready = mod.InfiniteOvercharge.Value || ability.Meter.Percent >= Consecration.Cost;
        // While the effect is active, the icon stays usable and unshaded and counts down its
        // remaining duration instead of the cooldown.
        Circle(204f, Icon(UiText.Text("Mjolnir_Consecration_Round.png")), Keybinds.ConsecrationLabel, Consecration.Cost,
            Consecration.Active || (ready && cooldown <= 0f), Consecration.Active ? 0f : (cooldown > 0 ? cooldown / Mathf.Max(1f, Consecration.Cooldown) : (ready ? 0f : 1f)),
            Consecration.Active ? Mathf.CeilToInt(Consecration.DurationRemaining).ToString() : (cooldown > 0 ? Mathf.CeilToInt(cooldown).ToString() : null), Consecration.Active,
            UiText.Text("CONSAGRACAO | ") + Keybinds.ConsecrationLabel + UiText.Text("\n") + Consecration.Help);

        Fill(new Rect(4f, 106f, 272f, 15f), new Color(.025f, .045f, .070f, .9f));
        // The fill width is the meter fraction clamped to 0–1 across the 270-pixel track.
        Fill(new Rect(5f, 107f, 270f * Mathf.Clamp01(ability.Meter.Fraction), 13f), new Color(.25f, .67f, .92f, .96f));
        Fill(new Rect(5f, 107f, 270f, 1f), new Color(.65f, .9f, 1f, .7f));
        Label(new Rect(4f, 106f, 272f, 15f), UiText.Text("SOBRECARGA ") + ability.Meter.Percent.ToString(UiText.Text("0")) + UiText.Text("%"), small, Color.white);
        GUI.Label(new Rect(4f, 106f, 272f, 15f), new GUIContent(string.Empty, detail), GUIStyle.none);
    }

    public static void DrawSettings()
    {
        MjolnirPlugin m = MjolnirPlugin.Active; if (!m) return;
        Init(m);
        GUILayout.Space(12); GUILayout.Label(UiText.Text("HUD CIRCULAR DO MJOLNIR"));
        follow.Value = GUILayout.Toggle(follow.Value, UiText.Text("Acompanhar barra do NorseDemigods"));
        left.Value = GUILayout.Toggle(left.Value, UiText.Text("Colocar Mjolnir a esquerda (desmarque para direita)"));
        GUILayout.Label(UiText.Text("Sem barra do NorseDemigods visivel: centraliza na parte inferior."));
        // The vertical range is asymmetric. Positive offsets move the panel down, and it is
        // clamped to the screen anyway.
        Slider(UiText.Text("Ajuste horizontal (pixels)"), horizontal, -700f, 700f); Slider(UiText.Text("Ajuste vertical (pixels)"), vertical, -400f, 200f);
    }
    private static void Slider(string label, ConfigEntry<float> field, float min, float max)
    { GUILayout.Label(label + ": " + field.Value.ToString("0")); field.Value = GUILayout.HorizontalSlider(field.Value, min, max); }
}
