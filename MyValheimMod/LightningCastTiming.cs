using System;

namespace MyValheimMod
{
    /// <summary>
    /// Timing of the sub-second raise-and-hold lightning cast gesture.
    /// </summary>
    public static class LightningCastTiming
    {
        public const float ReleaseDelay = 0.35f;

        /// <summary>Smoothstep raise, peak, and calm fade across 0.95 s.</summary>
        public static float GestureWeight(float age)
        {
            if (float.IsNaN(age) || float.IsInfinity(age) || age < 0f || age >= .95f) return 0f;
            // Rises over 0.30 s, holds until 0.55 s, then fades over 0.40 s; e.g. age 0.75 gives
            // linear 0.5, smoothed 0.5.
            float linear = age < .30f ? Math.Max(0f, Math.Min(1f, age / .30f)) :
                age < .55f ? 1f : Math.Max(0f, Math.Min(1f, (.95f - age) / .40f));
            return linear * linear * (3f - 2f * linear);
        }
    }
}
