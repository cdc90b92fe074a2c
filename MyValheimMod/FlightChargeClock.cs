using System;

namespace MyValheimMod
{
    /// <summary>
    /// While airborne each freed charge needs a steady stretch of seconds
    /// rather than the instant a frame rate produces.
    /// </summary>
    public sealed class FlightChargeClock
    {
        public float Elapsed { get; private set; }

        /// <summary>Number of completed charges newly granted by <paramref name="dt"/>.</summary>
        public int Advance(float dt, float secondsPerUnit, int available)
        {
            // With nothing to free, leftover time is dropped so a later charge is never granted
            // instantly.
            if (available <= 0) { Elapsed = 0f; return 0; }
            if (float.IsNaN(dt) || float.IsInfinity(dt) || dt < 0f) return 0;
            if (float.IsNaN(secondsPerUnit) || float.IsInfinity(secondsPerUnit)) secondsPerUnit = 8f;
            secondsPerUnit = Math.Max(3f, Math.Min(30f, secondsPerUnit));
            Elapsed += dt;
            int units = (int)Math.Min(available, Math.Floor(Elapsed / secondsPerUnit));
            // Remainder carries over; e.g. 20 s at 8 s per unit grants 2 and keeps 4 s.
            Elapsed -= units * secondsPerUnit;
            // Granting every available unit discards the remainder.
            if (units == available) Elapsed = 0f;
            return units;
        }

        public void Reset() { Elapsed = 0f; }
    }
}
