// Stand-in for UnityEngine's runtime services: Time, Input (key and mouse state set by the host
// each frame), Screen, Cursor, Debug (to the host's output), LayerMask with the game's layer
// names, JsonUtility (handed on to System.Text.Json), AssetBundle (a text file of asset names)
// and ImageConversion (PNG signature and size only).
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;

namespace UnityEngine
{
    public static class Time
    {
        static float now, delta, unscaled; static int frames;
        internal static bool inFixed;
        public static float time => now;
        public static float deltaTime => inFixed ? fixedDeltaTime : delta;
        public static float unscaledTime => unscaled;
        public static int frameCount => frames;
        public static float fixedDeltaTime { get; set; } = 0.02f;
        internal static void Advance(float dt) { delta = dt; now += dt; unscaled += dt; frames++; }
    }

    public static class Input
    {
        static readonly HashSet<KeyCode> held = new HashSet<KeyCode>(), down = new HashSet<KeyCode>(), up = new HashSet<KeyCode>();
        /// <summary>Host side: a key goes down (GetKeyDown is true for this frame).</summary>
        public static void Press(KeyCode key) { if (held.Add(key)) down.Add(key); }
        /// <summary>Host side: a key comes up (GetKeyUp is true for this frame).</summary>
        public static void Release(KeyCode key) { if (held.Remove(key)) up.Add(key); }
        public static bool GetKey(KeyCode key) => held.Contains(key);
        public static bool GetKeyDown(KeyCode key) => down.Contains(key);
        public static bool GetKeyUp(KeyCode key) => up.Contains(key);
        public static bool GetMouseButton(int button) => GetKey(KeyCode.Mouse0 + button);
        internal static void EndFrame() { down.Clear(); up.Clear(); }
        internal static void Reset() { held.Clear(); EndFrame(); }
    }

    public static class Screen { public static int width = 1920, height = 1080; }

    public enum CursorLockMode { None, Locked, Confined }
    public static class Cursor { public static bool visible; public static CursorLockMode lockState = CursorLockMode.Locked; }

    public static class Debug
    {
        public static void Log(object message) => Engine.Log("[Info] " + message);
        public static void LogWarning(object message) => Engine.Log("[Warning] " + message);
        public static void LogError(object message) => Engine.Log("[Error] " + message);
    }

    public struct LayerMask
    {
        static readonly string[] names =
        {
            "Default", "TransparentFX", "Ignore Raycast", "", "Water", "UI", "", "", "effect", "character",
            "piece", "terrain", "item", "ghost", "character_trigger", "static_solid", "piece_nonsolid",
            "character_net", "character_ghost", "hitbox", "character_noenv", "vehicle", "Default_small",
            "smoke", "viewblock", "pathblock", "blocker", "WaterVolume", "skybox", "Hidden", "ui_flora"
        };
        public static int NameToLayer(string name) => Array.IndexOf(names, name);
        public static int GetMask(params string[] layers) => layers.Select(NameToLayer).Where(l => l >= 0).Aggregate(0, (m, l) => m | 1 << l);
    }

    public static class JsonUtility
    {
        public static T FromJson<T>(string json) => JsonSerializer.Deserialize<T>(json, new JsonSerializerOptions { IncludeFields = true });
    }

    /// <summary>The placeholder bundle: a text file of asset names, one a line.</summary>
    public sealed class AssetBundle : Object
    {
        static readonly HashSet<string> Loaded = new HashSet<string>();
        string[] assets;
        string file;
        /// <summary>As in Unity, a file already loaded and not unloaded gives null and an error.</summary>
        public static AssetBundle LoadFromFile(string path)
        {
            if (!File.Exists(path)) return null;
            string file = Path.GetFullPath(path);
            if (!Loaded.Add(file)) { Debug.LogError("The AssetBundle '" + path + "' can't be loaded because another AssetBundle with the same files is already loaded."); return null; }
            return new AssetBundle { name = Path.GetFileName(path), file = file, assets = File.ReadAllLines(path).Select(l => l.Trim()).Where(l => l.Length > 0).ToArray() };
        }
        public void Unload(bool unloadAllLoadedObjects) => Loaded.Remove(file);
        /// <summary>A blank model of that name (a child with a MeshRenderer), null for a name it lacks.</summary>
        public T LoadAsset<T>(string name) where T : Object
        {
            if (!assets.Contains(name) || typeof(T) != typeof(GameObject)) return null;
            var root = new GameObject(name);
            root.SetActive(false);
            var mesh = new GameObject(name + "_Mesh");
            mesh.transform.SetParent(root.transform, false);
            mesh.AddComponent<MeshFilter>().sharedMesh = new Mesh { name = name };
            mesh.AddComponent<MeshRenderer>();
            root.SetActive(true);
            return (T)(Object)root;
        }
    }

    public static class ImageConversion
    {
        static readonly byte[] Signature = { 137, 80, 78, 71, 13, 10, 26, 10 };
        /// <summary>Checks the PNG signature and reads the IHDR size; pixels stay blank.</summary>
        public static bool LoadImage(this Texture2D texture, byte[] data, bool markNonReadable = false)
        {
            if (texture == null || data == null || data.Length < 24 || !data.Take(8).SequenceEqual(Signature)) return false;
            int Big(int at) => data[at] << 24 | data[at + 1] << 16 | data[at + 2] << 8 | data[at + 3];
            texture.Resize(Big(16), Big(20));
            return true;
        }
    }
}
