/*
 * Draws a fading wake of two world-space lines, a wide glow and a thin core, behind the hammer
 * head: on the local player while wings are active, or on the thrown hammer object. Every 0.025 s
 * LateUpdate samples a point and derives speed from the previous sample. At 4 units/s or faster
 * the point is pushed onto the front of the list; slower, the oldest point is dropped, so the wake
 * shrinks as the hammer slows. Hide clears the samples and turns both lines off, and OnDestroy
 * removes the line objects.
 */
using System.Collections.Generic;
using UnityEngine;

namespace MyValheimMod
{
    public sealed class StormTrail : MonoBehaviour
    {
        private readonly List<Vector3> points = new List<Vector3>(10);
        private MjolnirPlugin mod;
        private bool projectile;
        private LineRenderer glow;
        private LineRenderer core;
        private MeshRenderer source;
        private float next;
        private Vector3 previous;
        private bool hadPoint;

        public void Begin(MjolnirPlugin m, bool thrown)
        {
            mod = m;
            projectile = thrown;
            source = FindHead(transform);
            glow = MjolnirLightning.NewLine(transform, "HammerWakeGlow", 0.055f);
            core = MjolnirLightning.NewLine(transform, "HammerWakeCore", 0.012f);
            glow.useWorldSpace = core.useWorldSpace = true;
            Hide();
        }

        /// <summary>
        /// Finds the first transform named MjolnirVisual, inactive ones included, and returns its
        /// MeshRenderer with the largest bounds diagonal. It returns null when that child or any
        /// renderer is missing.
        /// </summary>
        internal static MeshRenderer FindHead(Transform owner)
        {
            Transform visual = null;
            foreach (Transform child in owner.GetComponentsInChildren<Transform>(true))
            {
                if (child.name == "MjolnirVisual")
                {
                    visual = child;
                    break;
                }
            }
            MeshRenderer largest = null;
            if (visual)
            {
                float largestSize = -1f;
                foreach (MeshRenderer meshRenderer in visual.GetComponentsInChildren<MeshRenderer>(true))
                {
                    float size = meshRenderer.bounds.size.sqrMagnitude;
                    if (size > largestSize)
                    {
                        largestSize = size;
                        largest = meshRenderer;
                    }
                }
            }
            return largest;
        }

        private void Hide()
        {
            points.Clear();
            hadPoint = false;
            if (glow)
            {
                glow.enabled = false;
            }
            if (core)
            {
                core.enabled = false;
            }
        }

        private void LateUpdate()
        {
            if (!mod || !StormVfx.TrailEnabled || !mod.LightningEnabled.Value)
            {
                Hide();
                return;
            }
            Player player = Player.m_localPlayer;
            // A player trail needs active wings, no emergency landing and no thrown hammer; a
            // projectile trail needs this object to be the current flight.
            bool attached = projectile
                ? mod.Flight && mod.Flight.gameObject == gameObject
                : player && player.gameObject == gameObject && mod.Wings.Active && !mod.Wings.EmergencyLanding && !mod.Flight;
            if (!attached || !player || player.IsDead())
            {
                Hide();
                // A player trail stays hidden but alive while wings remain active, so it can
                // resume after a throw; in every other case the component removes itself.
                if (projectile || !mod.Wings.Active)
                {
                    Destroy(this);
                }
                return;
            }
            if (Time.time < next)
            {
                return;
            }
            next = Time.time + 0.025f;
            // Falls back to the hammer transform for throws, or to a point 0.65 units ahead of the
            // player's center.
            Vector3 point = source && source.enabled
                ? source.bounds.center
                : projectile
                    ? transform.position
                    : player.GetCenterPoint() + player.transform.forward * 0.65f;
            // A jump of more than 12 units counts as a teleport, and the wake is cleared so no
            // line spans it. Because Hide resets hadPoint, speed below becomes 0.
            if (hadPoint && VfxRules.Teleport(Vector3.Distance(point, previous)))
            {
                Hide();
            }
            // Assumes samples exactly 0.025 s apart: 0.2 units moved gives 8 units/s and adds a
            // point, while 0.05 units gives 2 units/s and trims one.
            float speed = hadPoint ? Vector3.Distance(point, previous) / 0.025f : 0f;
            previous = point;
            hadPoint = true;
            if (speed < 4f)
            {
                if (points.Count > 0)
                {
                    points.RemoveAt(points.Count - 1);
                }
            }
            else
            {
                points.Insert(0, point);
                // The wake keeps 9 points in full detail, 6 in light.
                if (points.Count > (StormVfx.Full ? 9 : 6))
                {
                    points.RemoveAt(points.Count - 1);
                }
            }
            // A line needs at least two points.
            if (points.Count < 2)
            {
                if (glow)
                {
                    glow.enabled = false;
                }
                if (core)
                {
                    core.enabled = false;
                }
                return;
            }
            glow.enabled = core.enabled = true;
            glow.positionCount = core.positionCount = points.Count;
            for (int i = 0; i < points.Count; i++)
            {
                glow.SetPosition(i, points[i]);
                core.SetPosition(i, points[i]);
            }
            // Only the glow scales with the intensity setting; the core keeps a fixed width.
            glow.startWidth = 0.055f * StormVfx.Power;
            glow.endWidth = 0f;
            core.startWidth = 0.013f;
            core.endWidth = 0f;
            glow.startColor = new Color(0.12f, 0.5f, 1f, 0.38f);
            glow.endColor = new Color(0.05f, 0.15f, 0.6f, 0f);
            core.startColor = new Color(1.2f, 1.7f, 2f, 0.85f);
            core.endColor = new Color(0.3f, 0.6f, 1f, 0f);
        }

        private void OnDestroy()
        {
            if (glow)
            {
                Destroy(glow.gameObject);
            }
            if (core)
            {
                Destroy(core.gameObject);
            }
        }
    }
}
