/*
 * Math for the lightning effects: the arc fade envelope, intensity clamping and teleport
 * detection, with NaN or infinite input mapped to 0, 1 or true.
 */
namespace MyValheimMod
{
    public static class VfxRules
    {
        /// <summary>
        /// Rises linearly over the first 8% of life, then decays as (1−p)^1.4: p 0.04 gives about
        /// 0.47, and p 0.5 about 0.38.
        /// </summary>
        public static float Fade(float age, float life)
        {
            if (float.IsNaN(age) || float.IsInfinity(age) || life <= 0f || age < 0f)
            {
                return 0f;
            }
            float progress = System.Math.Max(0f, System.Math.Min(1f, age / life));
            return System.Math.Min(1f, progress / 0.08f) * (float)System.Math.Pow(1f - progress, 1.4f);
        }

        public static float Intensity(float value)
        {
            if (float.IsNaN(value) || float.IsInfinity(value))
            {
                return 1f;
            }
            return System.Math.Max(0.4f, System.Math.Min(1.6f, value));
        }

        public static bool Teleport(float distance)
        {
            return distance > 12f || float.IsNaN(distance) || float.IsInfinity(distance);
        }
    }
}
