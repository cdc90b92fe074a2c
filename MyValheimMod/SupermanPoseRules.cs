/*
 * Gives the flight lean target from 0 to 1. It is 0 unless moving forward, not ascending or
 * casting, and rises linearly from speed 1 to 12.
 */
namespace MyValheimMod
{
    file static class SupermanPoseRules
    {
        public static float Target(float forwardSpeed,bool forward,bool ascending,bool casting)
        {
            if(!forward||ascending||casting||float.IsNaN(forwardSpeed)||float.IsInfinity(forwardSpeed))return 0f;
            return System.Math.Max(0f,System.Math.Min(1f,(forwardSpeed-1f)/11f));
        }
    }
}
