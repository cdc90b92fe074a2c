/*
 * Pure clamped formulas for flight drain and landing impact; any non-finite input falls back to a
 * fixed default instead of propagating.
 */
using System;

namespace MyValheimMod
{
    /// <summary>Testable flight timing and impact-intensity rules.</summary>
    public static class FlightPolishRules
    {
        public static float DrainRate(float basic, float multiplier, bool sprint)
        {
            if (float.IsNaN(basic) || float.IsInfinity(basic)) basic = 2.5f;
            if (float.IsNaN(multiplier) || float.IsInfinity(multiplier)) multiplier = 1.5f;
            basic = Math.Max(0.5f, Math.Min(10f, basic));
            multiplier = Math.Max(1f, Math.Min(3f, multiplier));
            // Sprint multiplies after clamping and the product is capped again, so basic 8 with
            // multiplier 2 gives 16, returned as 10.
            return Math.Min(10f, basic * (sprint ? multiplier : 1f));
        }

        public static float ImpactStrength(float speed)
        {
            if (float.IsNaN(speed) || float.IsInfinity(speed)) return 0.2f;
            // Rises linearly from 0.2 at 5 m/s to 1.0 at 32 m/s, so 18.5 m/s gives 0.6.
            return 0.2f + 0.8f * Math.Max(0f, Math.Min(1f, (speed - 5f) / 27f));
        }
    }
}
