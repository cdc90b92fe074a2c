/*
 * Animates concentric line rings that expand and fade over 0.8 s around a stored landing point,
 * laid flat by the stored plane rotation and lifted slightly along the normal; creation is handed
 * to ImpactVfx.Spawn.
 */
using UnityEngine;

namespace MyValheimMod
{
    /// <summary>Scene-camera ripple rings around a landing point.</summary>
    public sealed class LandingShockwave : MonoBehaviour
    {
        private LineRenderer[] rings;
        private Vector3 point, normal;
        private Quaternion plane;
        private float age, radius;

        internal static void Spawn(Vector3 point, Vector3 normal, float radius)
            => ImpactVfx.Spawn(point, normal, radius);

        private void Update()
        {
            if (rings == null) return;
            age += Time.deltaTime;
            float progress = Mathf.Clamp01(age / .8f);
            for (int ring = 0; ring < rings.Length; ring++)
            {
                LineRenderer line = rings[ring];
                // Radius grows from 15% to full over the animation and each inner ring is 22%
                // smaller, so ring 1 at progress 0.5 uses radius × 0.575 × 0.78.
                float r = radius * Mathf.Lerp(.15f, 1f, progress) * (1f - ring * .22f);
                line.startColor = new Color(.3f, .85f, 1f, 1f - progress);
                line.endColor = line.startColor;
                for (int i = 0; i < 48; i++)
                {
                    // A ±3.5% wobble whose pattern steps 20 times per second; each LineRenderer
                    // needs at least 48 positions for the loop below.
                    float contour = 1f + .035f * Mathf.Sin(i * 13 + Mathf.Floor(age * 20f));
                    float angle = i * Mathf.PI * 2f / 48f;
                    line.SetPosition(i, point + normal * .09f +
                        plane * new Vector3(Mathf.Cos(angle) * r * contour, 0f,
                                            Mathf.Sin(angle) * r * contour));
                }
            }
        }
    }
}
