namespace MyValheimMod
{
    /// <summary>
    /// Two separate short inputs within a small window count as a double tap.
    /// The window rejects keyboard repeat and a late second press.
    /// </summary>
    public sealed class FlightTap
    {
        private float previous = float.NegativeInfinity;

        public bool Tap(float now)
        {
            if (float.IsNaN(now) || float.IsInfinity(now)) { Reset(); return false; }
            float gap = now - previous;
            previous = now;
            // Gaps under 0.055 s count as key repeat. The reset after a hit stops a third press
            // pairing with the second.
            if (gap >= 0.055f && gap <= 0.32f)
            {
                Reset();
                return true;
            }
            return false;
        }

        public void Reset() { previous = float.NegativeInfinity; }
    }
}
