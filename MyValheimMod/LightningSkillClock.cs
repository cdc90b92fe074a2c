/*
 * Cooldown clock: Begin starts a clamped cooldown only once the previous one has run out, and
 * Remaining and Ready measure it against a time the caller supplies.
 */
using System;

namespace MyValheimMod
{
    /// <summary>Deterministic readiness state for Mjölnir's natural lightning.</summary>
    public sealed class LightningSkillClock
    {
        private float readyAt;
        public float Duration { get; private set; }

        public float Remaining(float now)
        {
            // A non-finite time reports the full Duration rather than a NaN remainder.
            return float.IsNaN(now) || float.IsInfinity(now) ? Duration : Math.Max(0f, readyAt - now);
        }

        public bool Ready(float now)
        {
            return !float.IsNaN(now) && !float.IsInfinity(now) && Remaining(now) <= 0f;
        }

        public bool Begin(float now, float duration)
        {
            if (!Ready(now) || float.IsNaN(duration) || float.IsInfinity(duration) || duration <= 0f)
                return false;
            // Clamped to 2–30 s, so Begin(10, 45) sets Duration 30 and readyAt 40; a fresh clock
            // is ready at any time ≥ 0.
            Duration = Math.Max(2f, Math.Min(30f, duration));
            readyAt = now + Duration;
            return true;
        }
    }
}
