using System;

namespace MyValheimMod
{
    /// <summary>Pure HUD placement policy.</summary>
    public static class HudPlacement
    {
        /// <summary>Top-left origin for a HUD placed below the small map.</summary>
        public static (float x, float y) Compute(
            float width, float height, float mapBottom, float hudWidth, float hudHeight, float offset)
        {
            if (float.IsNaN(mapBottom) || float.IsInfinity(mapBottom)) mapBottom = 220f;
            if (float.IsNaN(offset) || float.IsInfinity(offset)) offset = 0f;
            // X stays 10..18 px from the left, shrinking only on narrow screens.
            float x = Math.Max(10f, Math.Min(18f, width - hudWidth - 10f));
            // Y sits 12 px below the map, pulled up to stay 10 px above the screen bottom, never
            // above 10.
            float y = Math.Max(10f, Math.Min(mapBottom + 12f + offset, height - hudHeight - 10f));
            return (x, y);
        }
    }
}
