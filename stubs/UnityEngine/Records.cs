// Stand-in for UnityEngine's rendering, particles, animation, cloth, audio and UI canvas types.
// Nothing is drawn or played here: each keeps the values the mod sets so the host and the tests
// can follow them.
using System;
using System.Collections.Generic;
using UnityEngine.Audio;
using UnityEngine.Rendering;

namespace UnityEngine.Rendering
{
    public enum ShadowCastingMode { Off, On, TwoSided, ShadowsOnly }
    public enum LightProbeUsage { Off, BlendProbes }
    public enum ReflectionProbeUsage { Off, BlendProbes }
}

namespace UnityEngine.Audio
{
    public class AudioMixerGroup : Object { }
}

namespace UnityEngine.UI
{
    public class Image : Behaviour { public Sprite sprite; }
}

namespace UnityEngine
{
    public enum TextureFormat { RGBA32 = 4 }
    public enum TextureWrapMode { Repeat, Clamp }
    public enum FilterMode { Point, Bilinear, Trilinear }
    public enum SpriteMeshType { FullRect, Tight }
    public enum LightType { Spot, Directional, Point }
    public enum LightShadows { None, Hard, Soft }
    public enum HumanBodyBones { Hips, LeftUpperLeg, RightUpperLeg, LeftLowerLeg, RightLowerLeg, LeftFoot, RightFoot, Spine, Chest, Neck, Head, LeftShoulder, RightShoulder, LeftUpperArm, RightUpperArm, LeftLowerArm, RightLowerArm, LeftHand, RightHand, UpperChest = 54 }
    public enum AudioRolloffMode { Logarithmic, Linear, Custom }
    public enum RenderMode { ScreenSpaceOverlay, ScreenSpaceCamera, WorldSpace }

    public class Shader : Object
    {
        static readonly string[] known = { "Sprites/Default", "Legacy Shaders/Particles/Additive", "Standard" };
        /// <summary>
        /// Only these three names are found, and each call gives a new Shader, whereas Unity finds
        /// any shader in the build.
        /// </summary>
        public static Shader Find(string name) => Array.IndexOf(known, name) >= 0 ? new Shader { name = name } : null;
    }

    public class Material : Object
    {
        public Shader shader; public Texture mainTexture; public int renderQueue; public Color color = Color.white;
        public readonly Dictionary<string, Color> colors = new Dictionary<string, Color>();
        public Material(Shader shader) { this.shader = shader; }
        /// <summary>
        /// The value is kept apart from color, so setting the main color property here leaves color
        /// as it was, unlike Unity.
        /// </summary>
        public void SetColor(string property, Color value) => colors[property] = value;
    }

    public class Texture : Object
    {
        protected int w, h;
        public int width => w; public int height => h;
        public TextureWrapMode wrapMode; public FilterMode filterMode;
    }

    public class Texture2D : Texture
    {
        Color32[] pixels; bool readable = true;
        static Texture2D white;
        /// <summary>
        /// Its pixels stay zero, which is transparent black, though Unity's white texture is white.
        /// </summary>
        public static Texture2D whiteTexture => white ??= new Texture2D(4, 4);
        public Texture2D(int width, int height, TextureFormat format = TextureFormat.RGBA32, bool mipChain = true) { Resize(width, height); }
        internal void Resize(int width, int height) { w = width; h = height; pixels = new Color32[width * height]; }
        public void SetPixels(Color[] colors) { for (int i = 0; i < colors.Length && i < pixels.Length; i++) pixels[i] = new Color32((byte)(Mathf.Clamp01(colors[i].r) * 255), (byte)(Mathf.Clamp01(colors[i].g) * 255), (byte)(Mathf.Clamp01(colors[i].b) * 255), (byte)(Mathf.Clamp01(colors[i].a) * 255)); }
        public void SetPixels32(Color32[] colors) => Array.Copy(colors, pixels, Math.Min(colors.Length, pixels.Length));
        public Color32[] GetPixels32()
        {
            if (!readable) throw new InvalidOperationException("Texture '" + name + "' is not readable.");
            return (Color32[])pixels.Clone();
        }
        public void Apply(bool updateMipmaps = true, bool makeNoLongerReadable = false) { if (makeNoLongerReadable) readable = false; }
    }

    public class Sprite : Object
    {
        public Texture2D texture { get; private set; }
        public Rect textureRect { get; private set; }
        /// <summary>
        /// Pivot, pixelsPerUnit, extrude and meshType are dropped, where Unity keeps them on the
        /// sprite.
        /// </summary>
        public static Sprite Create(Texture2D texture, Rect rect, Vector2 pivot, float pixelsPerUnit = 100f, uint extrude = 0, SpriteMeshType meshType = SpriteMeshType.Tight)
            => new Sprite { texture = texture, textureRect = rect };
    }

    public class Mesh : Object { public Matrix4x4[] bindposes = new Matrix4x4[0]; public int subMeshCount = 1; }
    public class MeshFilter : Component { public Mesh sharedMesh; }

    public class Renderer : Component
    {
        public bool enabled = true;
        /// <summary>
        /// These are two separate fields here, whereas in Unity sharedMaterial is the first entry
        /// of sharedMaterials.
        /// </summary>
        public Material sharedMaterial; public Material[] sharedMaterials = new Material[0];
        public ShadowCastingMode shadowCastingMode = ShadowCastingMode.On; public bool receiveShadows = true;
        public LightProbeUsage lightProbeUsage; public ReflectionProbeUsage reflectionProbeUsage;
        /// <summary>A blank model: a 0.3 m box around the object's position.</summary>
        public virtual Bounds bounds => new Bounds(transform.position, Vector3.Scale(Vector3.one * 0.3f, transform.lossyScale));
    }
    public class MeshRenderer : Renderer { }
    public class SkinnedMeshRenderer : Renderer { public Transform[] bones = new Transform[0]; public Mesh sharedMesh; }

    public class LineRenderer : Renderer
    {
        Vector3[] points = new Vector3[0];
        public bool useWorldSpace = true; public float startWidth, endWidth; public Color startColor, endColor; public int numCapVertices;
        public int positionCount { get => points.Length; set => Array.Resize(ref points, Math.Max(0, value)); }
        public void SetPosition(int index, Vector3 position) { if (index >= 0 && index < points.Length) points[index] = position; else Debug.LogError("LineRenderer.SetPosition index out of bounds"); }
        public void SetPositions(Vector3[] positions) => Array.Copy(positions, points, Math.Min(positions.Length, points.Length));
        public int GetPositions(Vector3[] positions) { int n = Math.Min(positions.Length, points.Length); Array.Copy(points, positions, n); return n; }
        public Vector3 GetPosition(int index) => points[index];
    }

    public class Light : Behaviour { public LightType type; public Color color; public float range, intensity; public LightShadows shadows; }

    public class AnimationCurve { public float start, end; public static AnimationCurve Linear(float t0, float v0, float t1, float v1) => new AnimationCurve { start = v0, end = v1 }; }
    public struct GradientColorKey { public Color color; public float time; public GradientColorKey(Color c, float t) { color = c; time = t; } }
    public struct GradientAlphaKey { public float alpha, time; public GradientAlphaKey(float a, float t) { alpha = a; time = t; } }
    public class Gradient { public GradientColorKey[] colorKeys; public GradientAlphaKey[] alphaKeys; public void SetKeys(GradientColorKey[] c, GradientAlphaKey[] a) { colorKeys = c; alphaKeys = a; } }

    public enum ParticleSystemStopBehavior { StopEmittingAndClear, StopEmitting }
    public enum ParticleSystemSimulationSpace { Local, World, Custom }
    public enum ParticleSystemShapeType { Sphere, Hemisphere = 2, Cone = 4, Box = 5 }
    public enum ParticleSystemRenderMode { Billboard, Stretch }

    public class ParticleSystemRenderer : Renderer { public ParticleSystemRenderMode renderMode; public float lengthScale, velocityScale; }

    public class ParticleSystem : Component
    {
        public struct MinMaxCurve
        {
            public float min, max; public AnimationCurve curve;
            public MinMaxCurve(float value) { min = max = value; curve = null; }
            public MinMaxCurve(float min, float max) { this.min = min; this.max = max; curve = null; }
            public MinMaxCurve(float multiplier, AnimationCurve curve) { min = max = multiplier; this.curve = curve; }
            public static implicit operator MinMaxCurve(float value) => new MinMaxCurve(value);
        }
        public struct MinMaxGradient
        {
            public Color color; public Gradient gradient;
            public static implicit operator MinMaxGradient(Color c) => new MinMaxGradient { color = c };
            public static implicit operator MinMaxGradient(Gradient g) => new MinMaxGradient { gradient = g };
        }
        public struct Burst { public float time; public short count; public Burst(float time, short count) { this.time = time; this.count = count; } }
        public class MainModule { public bool loop = true, playOnAwake = true; public float duration = 5f; public MinMaxCurve startLifetime, startSpeed, startSize, gravityModifier; public MinMaxGradient startColor; public ParticleSystemSimulationSpace simulationSpace; public int maxParticles = 1000; }
        public class ShapeModule { public bool enabled = true; public ParticleSystemShapeType shapeType; public float radius = 1f; }
        public class EmissionModule { public MinMaxCurve rateOverTime; public Burst[] bursts = new Burst[0]; public void SetBursts(Burst[] b) => bursts = b; }
        public class ColorOverLifetimeModule { public bool enabled; public MinMaxGradient color; }
        public class SizeOverLifetimeModule { public bool enabled; public MinMaxCurve size; }
        public MainModule main { get; } = new MainModule();
        public ShapeModule shape { get; } = new ShapeModule();
        public EmissionModule emission { get; } = new EmissionModule();
        public ColorOverLifetimeModule colorOverLifetime { get; } = new ColorOverLifetimeModule();
        public SizeOverLifetimeModule sizeOverLifetime { get; } = new SizeOverLifetimeModule();
        public bool isPlaying { get; private set; }
        /// <summary>
        /// The system is marked as playing when added, whatever main.playOnAwake holds, while Unity
        /// starts it on awake only when that is set.
        /// </summary>
        internal override void OnAdded() { isPlaying = true; if (!GetComponent<ParticleSystemRenderer>()) gameObject.AddComponent<ParticleSystemRenderer>(); }
        public void Play() => isPlaying = true;
        public void Stop(bool withChildren = true, ParticleSystemStopBehavior behavior = ParticleSystemStopBehavior.StopEmitting) => isPlaying = false;
    }

    public class Animator : Behaviour
    {
        public float speed = 1f;
        public bool isHuman;
        public readonly List<string> triggers = new List<string>();
        /// <summary>
        /// This is always null, even with isHuman set, where Unity gives the mapped bone of a
        /// humanoid rig.
        /// </summary>
        public Transform GetBoneTransform(HumanBodyBones bone) => null;
        /// <summary>
        /// Triggers are only appended and never consumed, unlike Unity, where a transition clears
        /// the trigger it used.
        /// </summary>
        public void SetTrigger(string name) => triggers.Add(name);
    }

    public class Cloth : Component { public bool enabled = true; }

    public class AudioClip : Object
    {
        public int samples, channels, frequency;
        public float length => frequency > 0 ? (float)samples / frequency : 0f;
        public static AudioClip Create(string name, int lengthSamples, int channels, int frequency, bool stream)
            => new AudioClip { name = name, samples = lengthSamples, channels = channels, frequency = frequency };
        /// <summary>
        /// The samples are ignored and success is reported, while Unity writes them into the clip.
        /// </summary>
        public bool SetData(float[] data, int offsetSamples) => true;
    }

    public class AudioSource : Behaviour
    {
        public AudioClip clip; public AudioMixerGroup outputAudioMixerGroup; public float spatialBlend, minDistance = 1, maxDistance = 500, volume = 1, dopplerLevel = 1;
        public AudioRolloffMode rolloffMode; public bool playOnAwake = true;
        public bool isPlaying { get; private set; }
        /// <summary>
        /// The source stays playing for good, even with no clip, where Unity stops when the clip
        /// ends.
        /// </summary>
        public void Play() => isPlaying = true;
    }

    public class Camera : Behaviour { }
    public class Canvas : Behaviour { public RenderMode renderMode; public Camera worldCamera; }

    public class RectTransform : Component
    {
        public Rect rect;
        /// <summary>
        /// Rotation and scale are ignored and rect is treated as offsets from the position, unlike
        /// Unity, which gives the corners of the transformed rect.
        /// </summary>
        public void GetWorldCorners(Vector3[] corners)
        {
            Vector3 p = transform.position;
            corners[0] = p + new Vector3(rect.x, rect.y, 0); corners[1] = p + new Vector3(rect.x, rect.yMax, 0);
            corners[2] = p + new Vector3(rect.xMax, rect.yMax, 0); corners[3] = p + new Vector3(rect.xMax, rect.y, 0);
        }
    }

    public static class RectTransformUtility { public static Vector2 WorldToScreenPoint(Camera camera, Vector3 point) => new Vector2(point.x, point.y); }
}
