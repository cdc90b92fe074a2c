/*
 * Applies a percentage bonus to a value and undoes it later. Remove returns the recorded original
 * only while the value still equals what Apply wrote, within 0.0001; otherwise it keeps the
 * outside change.
 */
using System;

namespace MyValheimMod
{
    file sealed class TempoFactor
    {
        private float baseline, written;
        private bool applied;
        public float Remove(float current)
        {
            float restored = applied && Math.Abs(current - written) < 0.0001f ? baseline : current;
            applied = false; return restored;
        }
        public float Apply(float current, float bonus, bool enabled)
        {
            if (!enabled || current < 0.01f || float.IsNaN(current) || float.IsInfinity(current)) return current;
            baseline = current;
            // The bonus is clamped to 0–15 %: 100 with 20 gives 115.
            bonus = float.IsNaN(bonus) || float.IsInfinity(bonus) ? 0f : Math.Max(0f, Math.Min(15f, bonus));
            written = current * (1f + bonus / 100f); applied = true; return written;
        }
    }
}
