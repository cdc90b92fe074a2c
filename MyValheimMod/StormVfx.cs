/*
 * Spawns short-lived lightning effects. Each effect is a GameObject holding a StormVfx with a list
 * of arcs (glow and core line pairs), an optional point light and particle bursts, and it is
 * destroyed after 1.05 s. The static entry points (Impact, Burst, SmallImpact, Sky, HammerSky,
 * Gather) go through Make, which caps live effects and binds config, and then build geometry.
 * Update fades and wobbles every arc on a fixed step. Static fields hold the config entries, the
 * live and light counts, and the last impact and contact used to throttle and orient bursts. Tick
 * attaches StormCharge and StormTrail to the player or thrown hammer.
 */
using System.Collections.Generic;
using BepInEx.Configuration;
using UnityEngine;

namespace MyValheimMod
{
    public sealed class StormVfx : MonoBehaviour
    {
        private static MjolnirPlugin configured;
        private static ConfigEntry<int> quality;
        private static ConfigEntry<float> intensity;
        private static ConfigEntry<bool> trails;
        /// <summary>
        /// Effects created by Make and not yet destroyed; Make refuses new ones at 8.
        /// </summary>
        private static int live;
        private static int serial;
        /// <summary>
        /// Flash lights alive across all effects; Flash creates none at 2.
        /// </summary>
        private static int lights;
        private static Material soft;
        private static Vector3 lastPoint;
        private static Vector3 contactPoint;
        private static Vector3 contactNormal;
        /// <summary>
        /// Starts 10 s in the past so the first impact is never throttled.
        /// </summary>
        private static float lastImpact = -10f;
        /// <summary>
        /// -1 so no frame matches before MarkContact runs.
        /// </summary>
        private static int contactFrame = -1;

        private readonly List<Arc> arcs = new List<Arc>();
        private System.Random random;
        private Light flash;
        private float flashValue;
        /// <summary>
        /// Set only when this effect created a flash, so OnDestroy releases a light slot only then.
        /// </summary>
        private bool ownsLight;
        private float born;
        private float next;
        private int tick;
        /// <summary>
        /// Strength multiplier for light and arc fade; GroundBurst sets it, and other effects keep
        /// 1.
        /// </summary>
        private float gain = 1f;

        /// <summary>
        /// Binds the three config entries whenever a different plugin instance is passed; the same
        /// instance returns at once, so repeated calls are cheap.
        /// </summary>
        private static void Init(MjolnirPlugin m)
        {
            if (configured == m)
            {
                return;
            }
            configured = m;
            quality = m.Config.Bind("Visuals", "Detail", 1,
                new ConfigDescription("0: light VFX; 1: full branching lightning, sparks and dust.",
                    new AcceptableValueRange<int>(0, 1)));
            intensity = m.Config.Bind("Visuals", "Intensity", 1f, "Visual brightness and size only; no effect on damage.");
            trails = m.Config.Bind("Visuals", "HammerTrails", true, "Short energy trails during flight and hammer throws.");
        }

        /// <summary>
        /// False until Init has bound the entry.
        /// </summary>
        internal static bool Full => quality != null && quality.Value == 1;

        /// <summary>
        /// Clamped to 0.4..1.6, or 1 before Init.
        /// </summary>
        internal static float Power => intensity != null ? VfxRules.Intensity(intensity.Value) : 1f;

        internal static bool TrailEnabled => trails != null && trails.Value;

        /// <summary>
        /// Binds config, then adds a StormCharge to the local player while charging or casting.
        /// When trails are on, it adds one StormTrail to the player while wings are active and one
        /// to the thrown hammer. The GetComponent checks keep each object from getting a second
        /// copy.
        /// </summary>
        public static void Tick(MjolnirPlugin m)
        {
            Init(m);
            if (!m.LightningEnabled.Value || !MjolnirLightning.ArcMaterial())
            {
                return;
            }
            Player player = Player.m_localPlayer;
            if (!player || player.IsDead())
            {
                return;
            }
            if (LaunchFlight.Charging || m.Strike.Casting)
            {
                if (!player.GetComponent<StormCharge>())
                {
                    player.gameObject.AddComponent<StormCharge>().Begin(m);
                }
            }
            // trails is non-null here because Init ran above.
            if (!trails.Value)
            {
                return;
            }
            if (m.Wings.Active && !player.GetComponent<StormTrail>())
            {
                player.gameObject.AddComponent<StormTrail>().Begin(m, false);
            }
            if (m.Flight && !m.Flight.GetComponent<StormTrail>())
            {
                m.Flight.gameObject.AddComponent<StormTrail>().Begin(m, true);
            }
        }

        /// <summary>
        /// Records a hit surface for this frame only; Burst uses its normal when called in the same
        /// frame within 1 unit of the point.
        /// </summary>
        public static void MarkContact(Vector3 point, Vector3 normal)
        {
            contactPoint = point;
            contactNormal = normal;
            contactFrame = Time.frameCount;
        }

        /// <summary>
        /// Returns null when there is no active plugin, eight effects are live, or there is no arc
        /// material. Otherwise it returns a holder at the point with its own seeded random, counted
        /// in live and destroyed after 1.05 s.
        /// </summary>
        private static StormVfx Make(Vector3 point)
        {
            MjolnirPlugin plugin = MjolnirPlugin.Active;
            if (!plugin || live >= 8 || !MjolnirLightning.ArcMaterial())
            {
                return null;
            }
            Init(plugin);
            GameObject holder = new GameObject("Mjolnir_StormDischarge");
            holder.transform.position = point;
            StormVfx vfx = holder.AddComponent<StormVfx>();
            // The serial makes seeds differ between effects made in the same frame.
            vfx.random = new System.Random(++serial * 397 + Time.frameCount);
            vfx.born = Time.time;
            live++;
            Destroy(holder, 1.05f);
            return vfx;
        }

        public static void Impact(Vector3 point, Vector3 normal, float radius)
        {
            SpawnImpact(point, normal, radius, 1f);
        }

        private static void SpawnImpact(Vector3 point, Vector3 normal, float radius, float strength)
        {
            // Drops an impact within 0.1 s and 1 unit (squared distance under 1) of the previous
            // one, so a hit reported several times makes one burst. The timestamp is updated even
            // when Make then fails.
            if (Time.time - lastImpact < 0.1f && (point - lastPoint).sqrMagnitude < 1f)
            {
                return;
            }
            lastImpact = Time.time;
            lastPoint = point;
            StormVfx vfx = Make(point);
            if (vfx)
            {
                // Radius is clamped to 0.6..6.
                vfx.GroundBurst(normal, Mathf.Clamp(radius, 0.6f, 6f), strength);
            }
        }

        public static void Burst(Vector3 point, int count, float strength)
        {
            Vector3 normal = contactFrame == Time.frameCount && (contactPoint - point).sqrMagnitude < 1f
                ? contactNormal
                : Vector3.up;
            // Count maps to a radius in 2..4.5: count 3 gives 1.5, raised to 2; count 7 gives 3.5;
            // count 12 gives 6, cut to 4.5.
            SpawnImpact(point, normal, Mathf.Clamp(count * 0.5f, 2f, 4.5f), Mathf.Clamp(strength, 0.25f, 1.3f));
        }

        public static void SmallImpact(Vector3 point)
        {
            SpawnImpact(point, Vector3.up, 0.9f, 0.35f);
        }

        public static void Sky(Vector3 target)
        {
            SkyAt(target, null);
        }

        internal static void HammerSky(MeshRenderer head)
        {
            if (head)
            {
                SkyAt(head.bounds.center, head);
            }
        }

        /// <summary>
        /// Builds a 25-point bolt from 20 units above the target down to it, then 5 (full) or 2
        /// (light) side branches. The branches start at bolt points 4, 7, 10, 13 and 16 and fall 2
        /// to 5 units. When a head is given, HammerBoltFollow keeps the effect on the hammer.
        /// </summary>
        private static void SkyAt(Vector3 target, MeshRenderer head)
        {
            StormVfx vfx = Make(target);
            if (!vfx)
            {
                return;
            }
            if (head)
            {
                vfx.gameObject.AddComponent<HammerBoltFollow>().Begin(vfx, head);
            }
            Vector3 top = target + Vector3.up * 20f;
            Vector3[] bolt = vfx.Path(top, target, 25, 1.15f);
            vfx.Add(bolt, 0.055f, false, 0f);
            int branches = Full ? 5 : 2;
            for (int i = 0; i < branches; i++)
            {
                Vector3 start = bolt[4 + i * 3];
                Vector3 end = start + new Vector3(vfx.Noise() * 3f, -2f - vfx.Unit() * 3f, vfx.Noise() * 3f);
                vfx.Add(vfx.Path(start, end, 11, 0.4f), 0.017f, false, 0.025f);
            }
            vfx.Flash(2.2f, 9f);
            vfx.Particles(target, Vector3.up, false, Full ? 22 : 10);
        }

        /// <summary>
        /// Moves the effect and every arc's base shape and current points by the same offset. An
        /// offset over 4 units (squared 16) ends the effect instead of dragging a bolt across the
        /// world.
        /// </summary>
        internal void MoveHammerAnchor(Vector3 target)
        {
            Vector3 offset = target - transform.position;
            if (offset.sqrMagnitude > 16f)
            {
                Destroy(gameObject);
                return;
            }
            transform.position = target;
            foreach (Arc arc in arcs)
            {
                for (int i = 0; i < arc.Shape.Length; i++)
                {
                    arc.Shape[i] += offset;
                    arc.Points[i] += offset;
                }
                // Hidden arcs get their new positions at their next visible Update.
                if (arc.Core.enabled)
                {
                    arc.Glow.SetPositions(arc.Points);
                    arc.Core.SetPositions(arc.Points);
                }
            }
        }

        /// <summary>
        /// A 9-point arc with little jag, also scheduled for destruction at 0.26 s.
        /// </summary>
        internal static void Gather(Vector3 from, Vector3 to)
        {
            StormVfx vfx = Make(to);
            if (!vfx)
            {
                return;
            }
            vfx.Add(vfx.Path(from, to, 9, 0.12f), 0.014f, false, 0f);
            Destroy(vfx.gameObject, 0.26f);
        }

        private float Unit()
        {
            return (float)random.NextDouble();
        }

        private float Noise()
        {
            return Unit() * 2f - 1f;
        }

        /// <summary>
        /// Interpolates count points from start to end and offsets each by noise scaled by
        /// jagged·sin(tπ), so the endpoints stay exact and the middle deviates most. Vertical noise
        /// is cut to 30%. With jagged 1.15 the midpoint moves up to 1.15 units sideways. count must
        /// be at least 2.
        /// </summary>
        private Vector3[] Path(Vector3 from, Vector3 to, int count, float jagged)
        {
            Vector3[] path = new Vector3[count];
            for (int i = 0; i < count; i++)
            {
                float t = (float)i / (count - 1);
                path[i] = Vector3.Lerp(from, to, t)
                    + new Vector3(Noise(), Noise() * 0.3f, Noise()) * (jagged * Mathf.Sin(t * Mathf.PI));
            }
            return path;
        }

        /// <summary>
        /// Casts from 1.3 units out along the normal back toward the surface, up to 3.5 units,
        /// against terrain, piece, static_solid and Default, ignoring triggers. The hit is lifted
        /// 0.045 units so lines don't sink; on a miss the input point is lifted instead.
        /// </summary>
        private Vector3 Surface(Vector3 point, Vector3 normal)
        {
            int mask = LayerMask.GetMask("terrain", "piece", "static_solid", "Default");
            if (!Physics.Raycast(point + normal * 1.3f, -normal, out RaycastHit hit, 3.5f, mask, QueryTriggerInteraction.Ignore))
            {
                return point + normal * 0.045f;
            }
            return hit.point + hit.normal * 0.045f;
        }

        /// <summary>
        /// Lays 7 (full) or 4 (light) rays radially over the ground around the holder, each of 13
        /// points snapped by Surface. In full detail even rays get a fork. A flash and sparks
        /// follow, plus dust when full and strength exceeds 0.6.
        /// </summary>
        private void GroundBurst(Vector3 normal, float radius, float strength)
        {
            gain = strength;
            // A near-zero normal falls back to up.
            if (normal.sqrMagnitude < 0.2f)
            {
                normal = Vector3.up;
            }
            normal.Normalize();
            // Right and forward span the surface plane. Crossing with world forward vanishes when
            // the normal is parallel to it, so right falls back to world right.
            Vector3 right = Vector3.Cross(normal, Vector3.forward);
            if (right.sqrMagnitude < 0.1f)
            {
                right = Vector3.right;
            }
            right.Normalize();
            Vector3 forward = Vector3.Cross(right, normal);
            int rays = Full ? 7 : 4;
            for (int i = 0; i < rays; i++)
            {
                // Angles are evenly spaced with up to 0.6 of a step of jitter: with 4 rays the
                // step is 90°, so ray 1 lies between 90° and 144°.
                float angle = (i + Unit() * 0.6f) * Mathf.PI * 2f / rays;
                Vector3 direction = right * Mathf.Cos(angle) + forward * Mathf.Sin(angle);
                // Each ray covers 55% to 100% of the radius.
                float length = radius * (0.55f + Unit() * 0.45f);
                Vector3[] ray = new Vector3[13];
                for (int k = 0; k < ray.Length; k++)
                {
                    float t = (float)k / (ray.Length - 1);
                    // Starts 0.08 units out and wiggles sideways by up to 0.22, tapered to zero at
                    // both ends.
                    ray[k] = Surface(transform.position + direction * (0.08f + length * t)
                        + Vector3.Cross(normal, direction) * (Noise() * 0.22f * Mathf.Sin(t * Mathf.PI)), normal);
                }
                Add(ray, 0.036f, true, Unit() * 0.035f, normal);
                if (Full && i % 2 == 0)
                {
                    Vector3[] fork = new Vector3[7];
                    // Forks leave from the ray's middle point (index 6 of 13).
                    Vector3 start = ray[6];
                    Vector3 end = start + direction * 0.65f + Vector3.Cross(normal, direction) * (0.4f + Unit() * 0.5f);
                    for (int k = 0; k < 7; k++)
                    {
                        fork[k] = Surface(Vector3.Lerp(start, end, k / 6f) + right * Noise() * 0.1f, normal);
                    }
                    Add(fork, 0.015f, true, 0.035f, normal);
                }
            }
            Flash(1.7f, 6f);
            Particles(Surface(transform.position, normal), normal, false,
                Mathf.Max(6, Mathf.RoundToInt((Full ? 28 : 12) * Mathf.Clamp(strength, 0.3f, 1f))));
            if (Full && strength > 0.6f)
            {
                Particles(Surface(transform.position, normal), normal, true, 9);
            }
        }

        private void Add(Vector3[] points, float width, bool ground, float delay, Vector3 normal = default)
        {
            LineRenderer glow = MjolnirLightning.NewLine(transform, "StormGlow", width * 2.5f);
            LineRenderer core = MjolnirLightning.NewLine(transform, "StormCore", width * 0.48f);
            glow.positionCount = core.positionCount = points.Length;
            glow.useWorldSpace = core.useWorldSpace = true;
            glow.SetPositions(points);
            core.SetPositions(points);
            glow.enabled = core.enabled = false;
            Vector3 right = Vector3.Cross(normal, Vector3.forward);
            if (right.sqrMagnitude < 0.1f)
            {
                right = Vector3.right;
            }
            right.Normalize();
            Vector3 forward = Vector3.Cross(right, normal);
            arcs.Add(new Arc
            {
                Glow = glow,
                Core = core,
                Shape = points,
                Points = new Vector3[points.Length],
                Delay = delay,
                Width = width,
                Ground = ground,
                Right = right,
                Forward = forward
            });
        }

        /// <summary>
        /// Beyond two lights across all effects the call does nothing. Update ramps the intensity
        /// down from value·Power·gain.
        /// </summary>
        private void Flash(float value, float range)
        {
            if (lights >= 2)
            {
                return;
            }
            flash = gameObject.AddComponent<Light>();
            flash.type = LightType.Point;
            flash.color = new Color(0.55f, 0.8f, 1f);
            flash.range = range;
            flashValue = value;
            flash.intensity = value * Power * gain;
            flash.shadows = LightShadows.None;
            ownsLight = true;
            lights++;
        }

        /// <summary>
        /// Builds and caches once a 32×32 white texture on Sprites/Default whose alpha falls off
        /// quadratically from the center. Distance 0.5 gives 255·0.25, truncated to 63, and the
        /// corners get 0. It returns null without that shader, and Particles then skips.
        /// </summary>
        internal static Material Soft()
        {
            if (soft)
            {
                return soft;
            }
            Shader shader = Shader.Find("Sprites/Default");
            if (!shader)
            {
                return null;
            }
            Texture2D texture = new Texture2D(32, 32, TextureFormat.RGBA32, false);
            Color32[] pixels = new Color32[1024];
            for (int y = 0; y < 32; y++)
            {
                for (int x = 0; x < 32; x++)
                {
                    float distance = new Vector2((x - 15.5f) / 15.5f, (y - 15.5f) / 15.5f).magnitude;
                    pixels[y * 32 + x] = new Color32(255, 255, 255,
                        (byte)(255f * Mathf.Pow(Mathf.Clamp01(1f - distance), 2f)));
                }
            }
            texture.SetPixels32(pixels);
            texture.Apply(false, true);
            Material material = new Material(shader) { mainTexture = texture };
            material.name = "Mjolnir_SoftSpark";
            soft = material;
            return soft;
        }

        /// <summary>
        /// Emits one non-looping world-space burst of the given amount. It is parented to the
        /// effect so it dies with it, and rotated so the hemisphere faces along the normal.
        /// </summary>
        private void Particles(Vector3 point, Vector3 normal, bool dust, int amount)
        {
            Material material = Soft();
            if (!material)
            {
                return;
            }
            GameObject holder = new GameObject(dust ? "StormDust" : "StormSparks");
            holder.transform.SetParent(transform, false);
            holder.transform.position = point + normal * 0.1f;
            holder.transform.rotation = Quaternion.FromToRotation(Vector3.forward, normal);
            ParticleSystem system = holder.AddComponent<ParticleSystem>();
            // Stopped and cleared first, since settings such as duration can't change while the
            // system plays.
            system.Stop(true, ParticleSystemStopBehavior.StopEmittingAndClear);

            ParticleSystem.MainModule main = system.main;
            main.loop = false;
            main.playOnAwake = false;
            main.duration = 0.1f;
            main.maxParticles = amount;
            main.simulationSpace = ParticleSystemSimulationSpace.World;
            main.startLifetime = dust ? new ParticleSystem.MinMaxCurve(0.4f, 0.8f) : new ParticleSystem.MinMaxCurve(0.12f, 0.36f);
            main.startSpeed = dust ? new ParticleSystem.MinMaxCurve(0.2f, 0.8f) : new ParticleSystem.MinMaxCurve(3f, 8f);
            main.startSize = dust ? new ParticleSystem.MinMaxCurve(0.2f, 0.5f) : new ParticleSystem.MinMaxCurve(0.035f, 0.065f);
            main.startColor = dust ? new Color(0.35f, 0.4f, 0.45f, 0.25f) : new Color(0.6f, 0.9f, 1f, 0.9f);
            main.gravityModifier = dust ? 0.1f : 1.1f;

            ParticleSystem.EmissionModule emission = system.emission;
            emission.rateOverTime = 0f;
            // The burst count is cast to short; the whole amount is emitted at time 0.
            emission.SetBursts(new[] { new ParticleSystem.Burst(0f, (short)amount) });

            ParticleSystem.ShapeModule shape = system.shape;
            shape.shapeType = ParticleSystemShapeType.Hemisphere;
            shape.radius = dust ? 0.8f : 0.15f;

            ParticleSystem.ColorOverLifetimeModule colorOverLifetime = system.colorOverLifetime;
            colorOverLifetime.enabled = true;
            Gradient gradient = new Gradient();
            gradient.SetKeys(
                new[] { new GradientColorKey(Color.white, 0f), new GradientColorKey(Color.white, 1f) },
                new[] { new GradientAlphaKey(1f, 0f), new GradientAlphaKey(0f, 1f) });
            colorOverLifetime.color = gradient;

            ParticleSystem.SizeOverLifetimeModule sizeOverLifetime = system.sizeOverLifetime;
            sizeOverLifetime.enabled = true;
            sizeOverLifetime.size = new ParticleSystem.MinMaxCurve(1f,
                dust ? AnimationCurve.Linear(0f, 0.6f, 1f, 1.8f) : AnimationCurve.Linear(0f, 1f, 1f, 0f));

            ParticleSystemRenderer particleRenderer = holder.GetComponent<ParticleSystemRenderer>();
            particleRenderer.sharedMaterial = material;
            // Sparks stretch along their velocity; dust stays as billboards.
            if (!dust)
            {
                particleRenderer.renderMode = ParticleSystemRenderMode.Stretch;
                particleRenderer.lengthScale = 3f;
                particleRenderer.velocityScale = 0.08f;
            }
            system.Play();
        }

        private void Update()
        {
            float age = Time.time - born;
            if (flash)
            {
                // Each frame the flash falls linearly from its value·Power·gain to zero at 0.14 s.
                flash.intensity = Mathf.Max(0f, flashValue * Power * gain * (1f - age / 0.14f));
            }
            // Arc animation runs every 0.04 s (full) or 0.065 s (light), while the flash above
            // updates every frame.
            if (Time.time < next)
            {
                return;
            }
            next = Time.time + (Full ? 0.04f : 0.065f);
            tick++;
            foreach (Arc arc in arcs)
            {
                // Ground arcs fade over 0.45 s and air arcs over 0.28 s, counted from their delay,
                // both scaled by Power and gain. Below 0.015 the pair is hidden and skipped.
                float fade = VfxRules.Fade(age - arc.Delay, arc.Ground ? 0.45f : 0.28f) * Power * gain;
                bool visible = fade > 0.015f;
                arc.Core.enabled = arc.Glow.enabled = visible;
                if (!visible)
                {
                    continue;
                }
                for (int i = 0; i < arc.Points.Length; i++)
                {
                    float t = (float)i / (arc.Points.Length - 1);
                    // The waves depend on the point index and the tick count, so each step shifts
                    // the pattern. Ground arcs wobble in the surface plane by 0.018, and air arcs
                    // in world XZ by 0.1. Both are tapered by sin(tπ) to keep the endpoints fixed.
                    float waveA = Mathf.Sin(i * 13 + tick * 3);
                    float waveB = Mathf.Sin(i * 9 + tick * 5);
                    Vector3 wobble = arc.Ground
                        ? arc.Right * waveA + arc.Forward * waveB
                        : new Vector3(waveA, 0f, waveB);
                    arc.Points[i] = arc.Shape[i] + wobble * ((arc.Ground ? 0.018f : 0.1f) * Mathf.Sin(t * Mathf.PI));
                }
                arc.Glow.SetPositions(arc.Points);
                arc.Core.SetPositions(arc.Points);
                arc.Glow.startColor = new Color(0.12f, 0.48f, 1f, fade * 0.45f);
                arc.Glow.endColor = new Color(0.08f, 0.25f, 0.8f, fade * 0.06f);
                arc.Core.startColor = new Color(1.4f, 1.8f, 2.2f, fade);
                arc.Core.endColor = new Color(0.5f, 0.85f, 1f, fade * 0.28f);
            }
        }

        /// <summary>
        /// Frees the live slot and, if this effect made a flash, its light slot; Max keeps both
        /// counters from going negative.
        /// </summary>
        private void OnDestroy()
        {
            live = Mathf.Max(0, live - 1);
            if (ownsLight)
            {
                lights = Mathf.Max(0, lights - 1);
            }
        }

        /// <summary>
        /// Draws IMGUI controls that write straight back to the config entries on every call. The
        /// slider is fed the clamped intensity, so a stored value outside 0.4..1.6 is clamped once
        /// drawn.
        /// </summary>
        public static void DrawSettings()
        {
            MjolnirPlugin plugin = MjolnirPlugin.Active;
            if (!plugin)
            {
                return;
            }
            Init(plugin);
            GUILayout.Space(12f);
            GUILayout.Label(UiText.Text("EFEITOS DE TEMPESTADE"));
            quality.Value = GUILayout.Toolbar(quality.Value, new[] { UiText.Text("Leve"), UiText.Text("Completo") });
            GUILayout.Label(UiText.Text("Intensidade visual: ") + intensity.Value.ToString(UiText.Text("0.0")));
            intensity.Value = GUILayout.HorizontalSlider(VfxRules.Intensity(intensity.Value), 0.4f, 1.6f);
            trails.Value = GUILayout.Toggle(trails.Value, UiText.Text("Rastro de energia no voo e arremesso"));
            GUILayout.Label(UiText.Text("Ajusta somente os efeitos; dano e recargas permanecem iguais."));
        }

        /// <summary>
        /// State of one arc: Shape is the base path, Points the wobbled positions sent to both
        /// lines, Delay the seconds before its fade begins, and Right and Forward the surface basis
        /// for ground wobble.
        /// </summary>
        private sealed class Arc
        {
            internal LineRenderer Glow;
            internal LineRenderer Core;
            internal Vector3[] Shape;
            internal Vector3[] Points;
            internal float Delay;
            internal float Width;
            internal bool Ground;
            internal Vector3 Right;
            internal Vector3 Forward;
        }
    }
}
