/*
 * Immediate-mode GUI drawing for two panel styles: an ability tile with an icon, a cooldown shade
 * and three text rows, and a framed progress bar with segment dividers. Every shape is a tinted
 * white texture drawn by Fill, and both methods call GUI functions, so they must run inside an
 * OnGUI pass.
 */
using UnityEngine;

namespace MyValheimMod
{
    internal static class NordicHud
    {
        private static void Fill(Rect r, Color color)
        {
            // Restores the previous GUI.color so the tint does not leak into later draws.
            Color old = GUI.color; GUI.color = color; GUI.DrawTexture(r, Texture2D.whiteTexture); GUI.color = old;
        }

        internal static void Ability(Rect r, Sprite icon, Color tint, string title, string status, string info, float cooldown)
        {
            Fill(r, new Color(.035f, .045f, .055f, .94f));
            Color gilt = new Color(.65f, .47f, .21f);
            Fill(new Rect(r.x, r.yMax - 2, r.width, 2), gilt);
            Rect iconRect = new Rect(r.x + 8, r.y + 3, 38, 38);
            Fill(iconRect, new Color(.08f, .13f, .18f));
            Color oldColour = GUI.color; GUI.color = tint;
            // The cast to UnityEngine.Object makes a destroyed sprite count as missing too.
            if ((Object)icon != null)
            {
                Rect uv = icon.textureRect;
                // The sprite's pixel rectangle is divided by its texture size to give 0–1 UVs, so
                // an atlas sprite draws only its own region.
                uv.x /= icon.texture.width; uv.y /= icon.texture.height;
                uv.width /= icon.texture.width; uv.height /= icon.texture.height;
                GUI.DrawTextureWithTexCoords(iconRect, icon.texture, uv);
            }
            else for (int i = 0; i < 5; i++)
            {
                // Fallback glyph: two staircases of five 7×5 blocks stepping 3 px left and down,
                // starting at icon offsets 3 and 18.
                Fill(new Rect(iconRect.x + 21 - i * 3, iconRect.y + 3 + i * 3, 7, 5), tint);
                Fill(new Rect(iconRect.x + 21 - i * 3, iconRect.y + 18 + i * 3, 7, 5), tint);
            }
            GUI.color = oldColour;
            // Cooldown is a fraction of the icon height shaded from the top, so 0.25 darkens the
            // top 9.5 of 38 px.
            if (cooldown > 0) Fill(new Rect(iconRect.x, iconRect.y, iconRect.width, iconRect.height * cooldown), new Color(0, 0, 0, .6f));
            var label = new GUIStyle(GUI.skin.label) { fontSize = 11, fontStyle = FontStyle.Bold };
            label.normal.textColor = gilt;
            GUI.Label(new Rect(r.x + 53, r.y + 1, r.width - 56, 16), title, label);
            label.normal.textColor = tint;
            GUI.Label(new Rect(r.x + 53, r.y + 15, r.width - 56, 16), status, label);
            label.fontSize = 10; label.fontStyle = FontStyle.Normal; label.normal.textColor = new Color(.8f,.85f,.9f);
            GUI.Label(new Rect(r.x + 53, r.y + 29, r.width - 56, 16), info, label);
        }

        internal static void Draw(Rect r, float fraction, string title, string detail, int segments = 5)
        {
            Color gilt = new Color(.65f, .47f, .21f, 1), ice = new Color(.08f, .62f, .87f);
            Fill(r, new Color(.035f, .045f, .055f, .94f));
            Fill(new Rect(r.x, r.y, r.width, 2), gilt); Fill(new Rect(r.x, r.yMax - 2, r.width, 2), gilt);
            // Draws 3×20 bracket strips at the top and bottom of both side edges.
            foreach (float x in new[] { r.x, r.xMax - 3 }) { Fill(new Rect(x, r.y, 3, 20), gilt); Fill(new Rect(x, r.yMax - 20, 3, 20), gilt); }
            var label = new GUIStyle(GUI.skin.label) { alignment = TextAnchor.MiddleCenter, fontSize = 13, fontStyle = FontStyle.Bold };
            label.normal.textColor = new Color(.91f,.78f,.48f); GUI.Label(new Rect(r.x + 10, r.y + 4, r.width - 20, 22), title, label);
            // The bar is inset 24 px on each side, and the frame behind it is 2 px larger all
            // round.
            float pad = r.x + 24, y = r.y + 29, w = r.width - 48;
            Fill(new Rect(pad - 2, y - 2, w + 4, 15), gilt);
            Fill(new Rect(pad, y, w, 11), new Color(.06f, .1f, .13f));
            Fill(new Rect(pad, y, w * Mathf.Clamp01(fraction), 11), ice);
            // Dividers sit at i/segments of the width, so width 200 with 5 segments puts them at
            // 40, 80, 120 and 160; segments of 1 or less draw none.
            for (int i = 1; i < segments; i++) Fill(new Rect(pad + w * i / segments, y, 2, 11), new Color(.03f, .07f, .09f));
            label.fontSize = 11; label.fontStyle = FontStyle.Normal; label.normal.textColor = new Color(.8f,.9f,.94f);
            GUI.Label(new Rect(r.x + 4, r.y + 47, r.width - 8, 22), detail, label);
            // These ornaments stick out 5 px beyond the rectangle's left and right edges.
            Fill(new Rect(r.x - 5, r.y + 8, 13, 3), gilt); Fill(new Rect(r.xMax - 8, r.y + 8, 13, 3), gilt);
            Fill(new Rect(r.x + 8, r.y + 11, 3, 8), gilt); Fill(new Rect(r.xMax - 11, r.y + 11, 3, 8), gilt);
        }
    }
}
