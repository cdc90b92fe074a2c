/*
 * Finds how far down from the top of the screen the small minimap ends, reading Minimap's map
 * field and then its root by reflection, and falls back to 220 px when neither gives a plausible
 * rectangle.
 */
using System.Reflection;
using HarmonyLib;
using UnityEngine;

namespace MyValheimMod
{
    internal static class MinimapHudAnchor
    {
        private static readonly FieldInfo Map = AccessTools.Field(typeof(Minimap), "m_mapSmall");
        private static readonly FieldInfo Root = AccessTools.Field(typeof(Minimap), "m_smallRoot");
        private static readonly Vector3[] Corners = new Vector3[4];

        internal static float Bottom()
        {
            if (!Minimap.instance) return 220f;
            foreach (FieldInfo field in new[] { Map, Root })
            {
                GameObject obj = field?.GetValue(Minimap.instance) as GameObject;
                RectTransform rect = obj ? obj.GetComponent<RectTransform>() : null;
                if (!rect) continue;
                Canvas canvas = rect.GetComponentInParent<Canvas>();
                // Overlay canvases need a null camera so world corners map straight to screen
                // pixels.
                Camera camera = canvas && canvas.renderMode != RenderMode.ScreenSpaceOverlay ? canvas.worldCamera : null;
                rect.GetWorldCorners(Corners);
                float minY = Screen.height, maxY = 0f;
                foreach (Vector3 corner in Corners)
                {
                    float y = RectTransformUtility.WorldToScreenPoint(camera, corner).y;
                    minY = Mathf.Min(minY, y); maxY = Mathf.Max(maxY, y);
                }
                float height = maxY - minY;
                // Accepts rects from 40 px tall up to 65% of screen height and converts
                // bottom-origin y to top-origin: on a 1080 screen, minY 780 returns 300.
                if (height >= 40f && height < Screen.height * .65f) return Screen.height - minY;
            }
            return 220f; // conservative vanilla small-map bottom
        }
    }
}
