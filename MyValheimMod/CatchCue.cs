/*
 * Fires a one-shot catch signal when a returning object comes close enough, rejecting non-finite
 * or negative distance and non-positive speed.
 */
using System;
using System.Linq;

namespace MyValheimMod
{
    public sealed class CatchCue
    {
        public bool Fired { get; private set; }
        public bool TryFire(bool returning, float distance, float speed)
        {
            if (Fired || !returning || float.IsNaN(distance) || float.IsInfinity(distance) || float.IsNaN(speed) || float.IsInfinity(speed) || distance < 0f || speed <= 0f) return false;
            // The catch radius grows with speed: 10 gives 3, while anything below about 3.33 stays
            // at 1.
            if (distance > Math.Max(1f, speed * .3f)) return false;
            Fired = true;
            return true;
        }
    }
}
