/*
 * While a launch charge or strike cast is under way and no hammer is in flight, a component on the
 * local player sends a short arc into the hammer head every 0.09 s (full detail) or 0.16 s
 * (light). It removes itself once lightning is off, the plugin is gone, or neither charge nor cast
 * is active.
 */
using UnityEngine;

namespace MyValheimMod
{
    public sealed class StormCharge : MonoBehaviour
    {
        private MjolnirPlugin mod;
        private MeshRenderer head;
        private float next;
        private System.Random random;

        public void Begin(MjolnirPlugin m)
        {
            mod = m;
            head = StormTrail.FindHead(transform);
            random = new System.Random(Time.frameCount + 17);
        }

        private void LateUpdate()
        {
            if (!mod || !mod.LightningEnabled.Value || !LaunchFlight.Charging && !mod.Strike.Casting)
            {
                Destroy(this);
                return;
            }
            if (mod.Flight || !head || !head.enabled || Time.time < next)
            {
                return;
            }
            next = Time.time + (StormVfx.Full ? 0.09f : 0.16f);
            Vector3 center = head.bounds.center;
            Vector3 direction = new Vector3(
                (float)random.NextDouble() * 2f - 1f,
                (float)random.NextDouble() * 2f - 1f,
                (float)random.NextDouble() * 2f - 1f).normalized;
            // The arc starts 0.55 units from the head's bounds center in a random direction and
            // ends at that center.
            StormVfx.Gather(center + direction * 0.55f, center);
        }
    }
}
