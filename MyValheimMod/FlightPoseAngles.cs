using System;

namespace MyValheimMod
{
    /// <summary>Pure visual angle policy for Valhalla Wings body pose.</summary>
    public static class FlightPoseAngles
    {
        public static float AscentPitch(float pitch, float weight)
        {
            if (float.IsNaN(pitch) || float.IsInfinity(pitch) || float.IsNaN(weight) ||
                float.IsInfinity(weight)) return 0f;
            // Weight 1 flattens the pitch fully; e.g. pitch 40 at weight 0.25 yields 30.
            return pitch * (1f - Math.Max(0f, Math.Min(1f, weight)));
        }

        public static float Pitch(float horizontal, float vertical, float forward)
        {
            if (float.IsNaN(horizontal) || float.IsNaN(vertical) || float.IsNaN(forward) ||
                float.IsInfinity(horizontal) || float.IsInfinity(vertical) ||
                float.IsInfinity(forward)) return 0f;

            float speed = Math.Max(0f, Math.Min(1f, horizontal / 8f));
            float facing = Math.Max(-1f, Math.Min(1f, forward));
            // Full 68 degrees needs 8 m/s horizontal and full forward facing; e.g. 4 m/s facing
            // forward gives 34.
            float pitch = 68f * speed * Math.Max(0f, facing);
            // When facing backward, the reverse pose below overwrites this dive blend entirely.
            if (vertical < -3f)
            {
                // Falls faster than 3 m/s blend toward a 110 degree dive,
                // reached at 21 m/s.
                float linear = Math.Max(0f, Math.Min(1f, (-vertical - 3f) / 18f));
                pitch += (110f - pitch) * linear;
            }
            // Reverse flight stands up and leans back; zero horizontal speed
            // yields an upright pose.
            if (facing < 0f) pitch = -22f * speed * -facing;
            return pitch;
        }
    }
}
