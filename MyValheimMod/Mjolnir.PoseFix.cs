/*
 * Drives the Mjolnir mod's cosmetic takeoff and consecration effects. Pure rule classes turn a
 * takeoff age into smoothed leg pose values and a speed or frame time into cape drag and blend
 * factors. CapeMotion lives on the local player and snapshots each enabled MagicaCloth under it,
 * clamps its inertia, damping and wind while flight or a requested strike is active, and writes
 * the snapshots back afterwards. ConsecrationCast waits briefly after a nearby cast, then plays a
 * 3D sound built by ConsecrationSound from a WAV file that PcmWave parses, and triggers a sky
 * effect at the hammer head.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using BepInEx;
using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;
using UnityEngine.Audio;

namespace MyValheimMod
{
    public static class TakeoffPoseRules
    {
        /// <summary>
        /// Smoothstep over the first 0.45 seconds of age, clamped to 0..1 and returning 0 for NaN
        /// or infinite input; for example age 0.225 gives x = 0.5 and 0.5·0.5·(3−1) = 0.5.
        /// </summary>
        public static float Blend(float age)
        {
            if (float.IsNaN(age) || float.IsInfinity(age)) return 0f;
            var x = Math.Max(0f, Math.Min(1f, age / 0.45f));
            return x * x * (3f - 2f * x);
        }
        /// <summary>
        /// Caps the starting extension at 0.7071068, then blends it toward 0.992; an initial 0.9
        /// starts at 0.7071068 and reaches 0.992 once age is 0.45 or more.
        /// </summary>
        public static float Extension(float initial, float age)
            => Math.Min(initial, 0.7071068f) + (0.992f - Math.Min(initial, 0.7071068f)) * Blend(age);
        /// <summary>
        /// Blends the offset toward ±0.01 with the target taking the initial's sign, so −0.2 ends
        /// at −0.01 and 0 ends at +0.01.
        /// </summary>
        public static float Offset(float initial, float age) => initial + ((initial < 0f ? -0.01f : 0.01f) - initial) * Blend(age);
    }
    public static class TakeoffLegs
    {
        /// <summary>
        /// Evaluates the pose rules at the takeoff age currently held by LaunchFlight.
        /// </summary>
        public static float Extension(float initial) => TakeoffPoseRules.Extension(initial, LaunchFlight.TakeoffAge);
        public static float Offset(float initial) => TakeoffPoseRules.Offset(initial, LaunchFlight.TakeoffAge);
    }

    /// Keeps cape/hair cloth stable during procedural poses and restores the original
    /// MagicaCloth settings afterwards.
    [DefaultExecutionOrder(12000)]
    public sealed class CapeMotion : MonoBehaviour
    {
        /// <summary>
        /// Snapshot of one cloth's runtime properties and serialized data, taken before any change,
        /// so Restore can put back exactly what was there.
        /// </summary>
        private sealed class Original
        {
            internal readonly MagicaCloth2.MagicaCloth C;
            private readonly MagicaCloth2.ClothUpdateMode mode;
            private readonly float world, local, damping, wind, moving, centrifugal, stabilization;
            private readonly float dataWorld, dataLocal, dataWind, dataDamping;
            /// <summary>
            /// The inertia and wind data blocks may be null; these flags keep Apply and Restore
            /// from touching blocks that did not exist at snapshot time.
            /// </summary>
            private readonly bool hasInertia, hasWind;
            internal Original(MagicaCloth2.MagicaCloth c)
            {
                C = c; var s = c.SerializeData;
                mode = s.updateMode; world = c.worldInertiaProperty; local = c.localInertiaProperty;
                damping = c.dampingProperty; wind = c.windInfluenceProperty;
                stabilization = s.stablizationTimeAfterReset; dataDamping = s.damping.value;
                hasInertia = s.inertiaConstraint != null; hasWind = s.wind != null;
                if (hasInertia) { dataWorld = s.inertiaConstraint.worldInertia; dataLocal = s.inertiaConstraint.localInertia; centrifugal = s.inertiaConstraint.centrifualAcceleration; }
                if (hasWind) { dataWind = s.wind.influence; moving = s.wind.movingWind; }
            }
            /// <summary>
            /// Clamps the cloth toward a calm state: inertia at most 0.05, damping at least 0.6,
            /// wind at most 0.25 and moving wind at most 0.1, with centrifugal acceleration zeroed.
            /// The clamps use the snapshot, so repeated calls every frame never drift.
            /// </summary>
            internal void Apply()
            {
                if (!C || !C.IsValid()) return;
                var s = C.SerializeData;
                s.updateMode = MagicaCloth2.ClothUpdateMode.Normal;
                s.stablizationTimeAfterReset = 0.25f;
                C.worldInertiaProperty = Mathf.Min(world, 0.05f); C.localInertiaProperty = Mathf.Min(local, 0.05f);
                C.dampingProperty = Mathf.Max(damping, 0.6f); C.windInfluenceProperty = Mathf.Min(wind, 0.25f);
                if (hasInertia) {
                    // Copies the clamped runtime values into the serialized data so both agree
                    // before SetParameterChange pushes them.
                    s.inertiaConstraint.worldInertia = C.worldInertiaProperty;
                    s.inertiaConstraint.localInertia = C.localInertiaProperty;
                    s.inertiaConstraint.centrifualAcceleration = 0f;
                }
                if (hasWind) { s.wind.influence = C.windInfluenceProperty; s.wind.movingWind = Mathf.Min(moving, 0.1f); }
                s.damping.value = C.dampingProperty; C.SetParameterChange();
            }
            internal void Reset() { if (C && C.IsValid()) C.ResetCloth(false); }
            /// <summary>
            /// Unlike Apply it only needs the component to exist, and it resets the cloth last so
            /// the restored settings start from a fresh simulation.
            /// </summary>
            internal void Restore()
            {
                if (!C) return;
                var s = C.SerializeData;
                s.updateMode = mode; s.stablizationTimeAfterReset = stabilization;
                C.worldInertiaProperty = world; C.localInertiaProperty = local;
                C.dampingProperty = damping; C.windInfluenceProperty = wind; s.damping.value = dataDamping;
                if (hasInertia) {
                    s.inertiaConstraint.worldInertia = dataWorld; s.inertiaConstraint.localInertia = dataLocal;
                    s.inertiaConstraint.centrifualAcceleration = centrifugal;
                }
                if (hasWind) { s.wind.influence = dataWind; s.wind.movingWind = moving; }
                C.SetParameterChange(); Reset();
            }
        }
        private static MjolnirPlugin configured;
        private static ConfigEntry<bool> enabledCape;
        /// <summary>
        /// phase −1 means no phase yet, so the first active frame resets every cloth; lastCount −1
        /// forces the first count log.
        /// </summary>
        private int phase = -1, lastCount = -1;
        private bool requested;
        /// <summary>
        /// nextScan throttles child scans to every 0.5 s; activeUntil holds stabilization on for a
        /// short tail after the trigger ends.
        /// </summary>
        private float nextScan, activeUntil;
        private readonly List<Original> originals = new List<Original>();
        /// <summary>
        /// Binds the config entry once per plugin instance; a new plugin instance rebinds.
        /// </summary>
        private static void Init(MjolnirPlugin m)
        {
            if (configured == m) return;
            configured = m;
            enabledCape = m.Config.Bind("Effects", "CapeStabilization", true,
                "Stabilize the game's MagicaCloth simulation during procedural poses. Keeps the native renderer and restores original cloth settings afterwards.");
        }
        /// <summary>
        /// A component is added only when stabilization is requested or a charge is in progress;
        /// otherwise a missing component stays missing.
        /// </summary>
        public static void Set(Transform owner, bool active)
        {
            if (!owner) return;
            var c = owner.GetComponent<CapeMotion>();
            if (!c && !active && !LaunchFlight.Charging) return;
            if (!c) c = owner.gameObject.AddComponent<CapeMotion>();
            c.requested = active;
        }
        public static void DrawSettings()
        {
            var m = MjolnirPlugin.Active;
            if (!m) return;
            Init(m);
            enabledCape.Value = GUILayout.Toggle(enabledCape.Value, UiText.Text("Estabilizar capa apenas durante o voo"));
        }
        /// <summary>
        /// Works only for the local, living player's own object and never while charging or with
        /// the option off. Wings, or a requested busy strike, push activeUntil 0.35 s ahead, so
        /// turning them off keeps the cloth calm for that long.
        /// </summary>
        private bool Active()
        {
            var m = MjolnirPlugin.Active;
            if (!m || !Player.m_localPlayer || transform != Player.m_localPlayer.transform || Player.m_localPlayer.IsDead()) return false;
            Init(m);
            if (LaunchFlight.Charging || !enabledCape.Value) return false;
            if (m.Wings.Active || (requested && m.Strike.Busy)) activeUntil = Time.time + 0.35f;
            return Time.time < activeUntil;
        }
        private void LateUpdate()
        {
            // Leaving the active state restores every snapshot and clears them, so the next
            // activation takes fresh snapshots.
            if (!Active()) { Restore(); return; }
            if (Time.time >= nextScan) {
                nextScan = Time.time + 0.5f;
                var cloths = GetComponentsInChildren<MagicaCloth2.MagicaCloth>(true);
                foreach (var c in cloths) {
                    // Skips disabled, invalid and already captured cloths, so each cloth is
                    // snapshotted once per active period.
                    if (!c || !c.enabled || !c.IsValid() || originals.Exists(x => x.C == c)) continue;
                    var o = new Original(c); originals.Add(o); o.Apply(); o.Reset();
                    Debug.Log("[Mjolnir] MagicaCloth estabilizado: " + c.name);
                }
                if (lastCount != originals.Count) {
                    lastCount = originals.Count;
                    Debug.Log("[Mjolnir] MagicaCloth detectados: " + cloths.Length + "; estabilizados: " + lastCount);
                }
            }
            var m = MjolnirPlugin.Active;
            int p = LaunchFlight.Charging ? 0 : m.Wings.Active ? 1 : 2;
            // Settings are reapplied each frame; the cloth is reset only when the phase changes,
            // to avoid resetting every frame.
            foreach (var o in originals) { o.Apply(); if (p != phase) o.Reset(); }
            phase = p;
        }
        private void Restore()
        {
            foreach (var x in originals) x.Restore();
            // Clearing the timers makes a later activation scan immediately instead of waiting out
            // the old 0.5 s.
            originals.Clear(); nextScan = 0f; activeUntil = 0f; phase = -1; lastCount = -1;
        }
        /// <summary>
        /// Restoring on disable and destroy keeps cloth settings from staying clamped when the
        /// component goes away.
        /// </summary>
        private void OnDisable() { Restore(); }
        private void OnDestroy() { Restore(); }
    }
    public static class CapeRules
    {
        public static float Drag(float speed)
        {
            if (float.IsNaN(speed) || float.IsInfinity(speed)) return 0f;
            // 0.65 per unit of speed, clamped to 0..18: speed 10 gives 6.5 and speed 30 gives 18.
            return Math.Max(0f, Math.Min(18f, speed * 0.65f));
        }
        /// <summary>
        /// Frame-rate-independent smoothing factor 1 − e^(−6·dt) with dt capped at 0.1: 1/60 s
        /// gives about 0.095, and the cap limits it to about 0.451.
        /// </summary>
        public static float Blend(float dt)
        {
            if (float.IsNaN(dt) || float.IsInfinity(dt) || dt <= 0f) return 0f;
            return 1f - (float)Math.Exp(-6f * Math.Min(0.1f, dt));
        }
    }
    public static class ConsecrationSound
    {
        /// <summary>
        /// Reflection lookup of a field on the plugin; when it finds nothing, the sound plays with
        /// no mixer group.
        /// </summary>
        private static readonly FieldInfo Mixer = AccessTools.Field(typeof(MjolnirPlugin), "thunderMixer");
        private static MjolnirPlugin configured;
        private static ConfigEntry<float> volume;
        private static AudioClip clip;
        private static bool attempted;
        private static void Init()
        {
            var m = MjolnirPlugin.Active;
            if (!m || configured == m) return;
            configured = m;
            volume = m.Config.Bind("Consecration", "ActivationSoundVolume", 0.8f,
                new ConfigDescription("Protective thunder activation sound multiplier. Also follows the mod thunder volume and the game's native thunder mixer. Zero mutes this sound.",
                    new AcceptableValueRange<float>(0f, 1.5f)));
        }
        /// <summary>
        /// Loads the WAV beside the plugin assembly at most once; attempted stays set after a
        /// failure, so a missing or bad file is warned about once and never retried.
        /// </summary>
        private static AudioClip Clip()
        {
            if (clip || attempted) return clip;
            attempted = true;
            try
            {
                var wave = PcmWave.Read(File.ReadAllBytes(Path.Combine(
                    Path.GetDirectoryName(typeof(MjolnirPlugin).Assembly.Location), "Consecration_Activate.wav")));
                // AudioClip.Create takes frames per channel, so interleaved sample count is
                // divided by channels.
                clip = AudioClip.Create("Mjolnir_ProtectiveThunder", wave.Samples.Length / wave.Channels, wave.Channels, wave.Rate, false);
                clip.SetData(wave.Samples, 0);
            }
            catch (Exception error) { Debug.LogWarning("[Mjolnir] Consecration sound: " + error.Message); }
            return clip;
        }
        internal static void Play(Vector3 point)
        {
            Init();
            var mod = MjolnirPlugin.Active;
            if (!mod || volume == null) return;
            // The config multiplier times the mod-wide thunder volume; zero, negative or
            // non-finite products skip playback entirely.
            float gain = volume.Value * mod.ThunderVolume.Value;
            if (float.IsNaN(gain) || float.IsInfinity(gain) || gain <= 0f) return;
            var source = Clip();
            if (!source) return;
            // A throwaway object at the cast point carries a fully 3D source with linear falloff
            // from 3 to 35 m and no doppler.
            var obj = new GameObject("Mjolnir_ConsecrationSound") { transform = { position = point } };
            var audio = obj.AddComponent<AudioSource>();
            audio.playOnAwake = false; audio.clip = source;
            audio.outputAudioMixerGroup = Mixer == null ? null : Mixer.GetValue(mod) as AudioMixerGroup;
            audio.spatialBlend = 1f; audio.rolloffMode = AudioRolloffMode.Linear;
            audio.minDistance = 3f; audio.maxDistance = 35f; audio.dopplerLevel = 0f;
            // Unity volume is capped at 1, so gains above 1 play at full volume.
            audio.volume = Mathf.Clamp01(gain); audio.Play();
            // The extra 0.25 s lets playback finish before the object is destroyed.
            UnityEngine.Object.Destroy(obj, source.length + 0.25f);
        }
        public static void DrawSettings() { Init(); GUILayout.Label(UiText.Text("Volume do som de protecao: ") + volume.Value.ToString(UiText.Text("0.0"))); volume.Value = GUILayout.HorizontalSlider(volume.Value, 0f, 1.5f); }
        public static void Defaults() { Init(); volume.Value = .8f; }
    }
    /// Validated PCM16 WAV data, mono or stereo, 8 to 48 kHz, up to 5 seconds.
    public sealed class PcmWave
    {
        public readonly int Channels, Rate; public readonly float[] Samples;
        private PcmWave(int c, int r, float[] s) { Channels = c; Rate = r; Samples = s; }
        public static PcmWave Read(byte[] bytes)
        {
            // Rejects anything below a 44-byte minimal header or above 1,000,000 bytes; 5 s of 48
            // kHz stereo is 960,000 bytes and fits.
            if (bytes == null || bytes.Length < 44 || bytes.Length > 1000000)
                throw new InvalidDataException("Invalid WAV size");
            using (var stream = new MemoryStream(bytes)) using (var r = new BinaryReader(stream)) {
                string Four() { return System.Text.Encoding.ASCII.GetString(r.ReadBytes(4)); }
                if (Four() != "RIFF") throw new InvalidDataException("Not RIFF");
                r.ReadUInt32();
                if (Four() != "WAVE") throw new InvalidDataException("Not WAVE");
                int ch = 0, rate = 0, bits = 0, format = 0; byte[] data = null;
                // Walks RIFF chunks by id and size, keeping only "fmt " and "data" and skipping
                // others.
                while (stream.Position + 8 <= stream.Length) {
                    string id = Four(); uint size = r.ReadUInt32(); long next = stream.Position + size;
                    if (next > stream.Length) throw new InvalidDataException("Truncated chunk");
                    if (id == "fmt ") {
                        if (size < 16) throw new InvalidDataException("Invalid format");
                        // Reads format, channels and sample rate, skips byte rate and block align,
                        // then reads bits per sample.
                        format = r.ReadUInt16(); ch = r.ReadUInt16(); rate = r.ReadInt32(); r.ReadInt32(); r.ReadUInt16(); bits = r.ReadUInt16();
                    } else if (id == "data") data = r.ReadBytes((int)size);
                    // Jumping to the recorded end handles longer fmt chunks, and the size & 1 term
                    // skips RIFF's pad byte after odd-sized chunks.
                    stream.Position = next + (size & 1);
                }
                // Duration is bytes / (channels·2·rate); 441,000 bytes of 44.1 kHz stereo is 2.5 s
                // and passes.
                if (format != 1 || bits != 16 || ch != 1 && ch != 2 || rate < 8000 || rate > 48000 || data == null || data.Length == 0 ||
                    data.Length % (ch * 2) != 0 || (double)data.Length / (ch * 2 * rate) > 5)
                    throw new InvalidDataException("Expected PCM16 WAV up to 5 seconds");
                var samples = new float[data.Length / 2];
                // Little-endian signed 16-bit pairs scaled by 1/32768 give interleaved floats in
                // −1..<1.
                for (int i = 0; i < samples.Length; i++) samples[i] = (short)(data[i * 2] | data[i * 2 + 1] << 8) / 32768f;
                return new PcmWave(ch, rate, samples);
            }
        }
    }
    /// Plays the delayed consecration sound and sky effect on a nearby player's hammer.
    [DefaultExecutionOrder(1000)]
    public sealed class ConsecrationCast : MonoBehaviour
    {
        private global::Player owner;
        private MeshRenderer head;
        private float release;
        private float expiry;
        private bool sounded;
        /// <summary>
        /// Only casts within 80 m (6400 is 80 squared) of the local player play; a newer cast
        /// replaces an older pending one on the same player.
        /// </summary>
        internal static void Play(global::Player source)
        {
            var m = MjolnirPlugin.Active; var local = global::Player.m_localPlayer;
            if (!m || !source || !local || (source.transform.position - local.transform.position).sqrMagnitude > 6400f) return;
            var old = source.GetComponent<ConsecrationCast>(); if (old) Destroy(old);
            var cast = source.gameObject.AddComponent<ConsecrationCast>(); cast.owner = source;
            // Sound and sky fire 0.35 s after the cast, and the component gives up 0.25 s after
            // that.
            cast.head = StormTrail.FindHead(source.transform); cast.release = Time.time + .35f; cast.expiry = cast.release + .25f;
        }
        private void LateUpdate()
        {
            var m = MjolnirPlugin.Active;
            // Cancels if the caster dies, teleports, stops holding Mjolnir, or the window has
            // passed.
            if (!m || !owner || owner.IsDead() || owner.IsTeleporting() || !MjolnirPlugin.IsMjolnir(owner.GetCurrentWeapon()) || Time.time > expiry) { Destroy(this); return; }
            if (Time.time < release) return;
            // The sound plays once even if the head is hidden or lightning is off; without a head
            // it uses the player's center.
            if (!sounded) { ConsecrationSound.Play(head ? head.bounds.center : owner.GetCenterPoint()); sounded = true; }
            if (!head) head = StormTrail.FindHead(owner.transform);
            // A hidden head keeps the component waiting until the head shows up or the window
            // expires.
            if (!head || !head.enabled || !head.gameObject.activeInHierarchy) return;
            if (m.LightningEnabled.Value) StormVfx.HammerSky(head);
            Destroy(this);
        }
    }
    /// Keeps the bolt origin aligned with the hammer head.
    [DefaultExecutionOrder(1100)]
    public sealed class HammerBoltFollow : MonoBehaviour
    {
        private StormVfx effect;
        private MeshRenderer head;
        /// <summary>
        /// Must be called right after adding the component; until then the next LateUpdate destroys
        /// the object.
        /// </summary>
        internal void Begin(StormVfx fx, MeshRenderer source) { effect = fx; head = source; }
        private void LateUpdate()
        {
            // Destroys the whole host object, not just this component, once the effect or a
            // visible head is gone.
            if (!effect || !head || !head.enabled || !head.gameObject.activeInHierarchy) { Destroy(gameObject); return; }
            effect.MoveHammerAnchor(head.bounds.center);
        }
    }
}
