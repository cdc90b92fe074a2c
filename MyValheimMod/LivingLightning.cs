/*
 * Animates a lightning bolt: Start records each child line's positions and the light's intensity
 * as baselines, and Update fades both over 0.36 s while re-jittering the lines around those
 * baselines at a fixed step.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace MyValheimMod
{
    /// <summary>Flickers child lightning lines around their original points and fades the flash.</summary>
    public sealed class LivingLightning : MonoBehaviour
    {
        private LineRenderer[] lines;
        private readonly List<Vector3[]> points = new List<Vector3[]>();
        private readonly System.Random random = new System.Random();
        private float born, next;
        private Light flash;
        private float brightness;

        private void Start()
        {
            born = Time.time;
            lines = GetComponentsInChildren<LineRenderer>();
            foreach (LineRenderer line in lines)
            {
                Vector3[] p = new Vector3[line.positionCount];
                line.GetPositions(p);
                // One baseline array per line in the same order, so points[l] matches lines[l] in
                // Update.
                points.Add(p);
            }
            flash = GetComponent<Light>();
            if (flash) brightness = flash.intensity;
        }

        private float Noise() { return (float)random.NextDouble() * 2f - 1f; }

        private void Update()
        {
            float age = Time.time - born;
            float alpha = Mathf.Clamp01(1f - age / .36f);
            // The flash follows the fade and flickers between zero and the faded brightness with
            // sin(age × 95).
            if (flash) flash.intensity = brightness * alpha * (.5f + .5f * Mathf.Sin(age * 95f));
            // Jitter refreshes at most every 0.035 s whatever the frame rate, while the flash
            // above updates every frame.
            if (Time.time < next) return;
            next = Time.time + .035f;
            for (int l = 0; l < lines.Length; l++)
            {
                LineRenderer line = lines[l];
                if (!line) continue;
                // Each step hides a line with about 18% chance, giving a broken flicker.
                line.enabled = random.NextDouble() > .18;
                line.startColor = new Color(1.8f, 3f, 4f, alpha);
                line.endColor = new Color(.1f, 1f, 3f, alpha * .35f);
                for (int i = 0; i < points[l].Length; i++)
                {
                    float taper = (float)i / (points[l].Length - 1);
                    // The offset scales with sin(taper × π), so it is zero at both ends and up to
                    // 0.14 per axis at the middle, keeping endpoints anchored.
                    line.SetPosition(i, points[l][i] + new Vector3(Noise(), Noise(), Noise()) *
                                     (.14f * Mathf.Sin(taper * Mathf.PI)));
                }
            }
        }
    }
}
