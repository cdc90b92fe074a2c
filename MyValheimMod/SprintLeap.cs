/*
 * Long-jump boost that adds horizontal speed along the facing direction, with a hard 18 m/s cap on
 * the result.
 */
using System;

namespace MyValheimMod
{
    /// <summary>Pure shift-sprint long-jump velocity rule.</summary>
    public static class SprintLeap
    {
        public static (float x, float z) Compute(float vx, float vz, float fx, float fz, bool shift, float requested)
        {
            float length = (float)Math.Sqrt(fx * fx + fz * fz);
            if (!shift || length < .001f || float.IsNaN(requested) || float.IsInfinity(requested))
                return (vx, vz);
            fx /= length; fz /= length;
            float forward = vx * fx + vz * fz;
            // Below 2 m/s forward speed the velocity is returned unchanged.
            if (forward < 2f) return (vx, vz);
            float target = Math.Max(10f, Math.Min(18f, requested));
            // Adds only the missing forward speed toward a 10–18 target, so (0,6) facing +z with a
            // request of 14 becomes (0,14).
            float add = Math.Max(0f, target - forward);
            float x = vx + fx * add, z = vz + fz * add;
            float final = (float)Math.Sqrt(x * x + z * z);
            // Sideways speed can push the total past 18, so the whole vector is rescaled; (10,5)
            // with a request of 18 gives (10,18), which becomes about (8.74,15.73).
            if (final > 18f) { x *= 18f / final; z *= 18f / final; }
            return (x, z);
        }
    }
}
