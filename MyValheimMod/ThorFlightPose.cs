/*
 * Poses the local player's model during flight by overwriting bone rotations after the animator
 * has run: two-bone solves bend the arms and legs, and the hammer transform is turned to match.
 * Awake finds the bones, either from a humanoid animator or by name suffix, records each bone's
 * base rotation, and reads rest rotations from the skinned mesh bind poses. Each LateUpdate works
 * out the flying and action state, freezes or resumes the animator, ramps a 0..1 blend weight,
 * resets the bones to their bases, solves the limbs and then saves what it wrote. A lightning
 * gesture can also raise the right arm; the next Update undoes those writes wherever nothing else
 * has changed the transform since.
 */
using System.Collections.Generic;
using UnityEngine;

namespace MyValheimMod
{
    // Late-stage bone solver. Where the animator exposes no humanoid bone
    // transforms, bones are found by name aliases in the model hierarchy.
    [DefaultExecutionOrder(15000)]
    public sealed class ThorFlightPose : MonoBehaviour
    {
        /// <summary>
        /// Per-transform record: Base is the rotation the solver resets to, Last is the rotation
        /// the solver left at the end of its previous LateUpdate, and Written says whether Last
        /// holds a valid value.
        /// </summary>
        private sealed class Bone
        {
            internal Transform T;
            internal Quaternion Base;
            internal Quaternion Last;
            internal bool Written;

            internal void RestoreBase()
            {
                if (!T) return;
                // A change of more than 0.1 degrees from Last means something other than the
                // solver wrote this transform, so that new rotation becomes the base; otherwise
                // the earlier base is put back, so the solver never adopts its own output as a
                // base.
                if (!Written || Quaternion.Angle(T.localRotation, Last) > 0.1f) Base = T.localRotation;
                T.localRotation = Base;
            }

            /// <summary>
            /// Called only after every write in LateUpdate, so the next RestoreBase can tell the
            /// solver's own output apart from a fresh animator pose.
            /// </summary>
            internal void Save()
            {
                if (!T) return;
                Last = T.localRotation;
                Written = true;
            }
        }

        /// <summary>
        /// One gesture write: Before is taken before the lightning gesture solves, and After once
        /// all gesture writes are done.
        /// </summary>
        private sealed class GestureWrite
        {
            internal Transform T;
            internal Quaternion Before, After;

            internal void Restore()
            {
                // Undoes the write only while the rotation still matches After to within 0.1
                // degrees; if something has rewritten the transform since, that newer rotation is
                // kept.
                if (T && Quaternion.Angle(T.localRotation, After) < 0.1f) T.localRotation = Before;
            }
        }

        /// <summary>
        /// Holds each tracked transform once, because Track returns the existing entry for a
        /// transform; it includes the visual root and the torso bones that Awake finds but stores
        /// in no field.
        /// </summary>
        private readonly List<Bone> bones = new List<Bone>();
        private Player owner;
        private Animator animator;
        private Bone visual, rightUpperArm, rightLowerArm, rightHand, leftUpperArm, leftLowerArm, leftHand, rightUpperLeg, rightLowerLeg, rightFoot, leftUpperLeg, leftLowerLeg, leftFoot;
        private bool paused;
        /// <summary>
        /// resumeSpeed is the animator speed to restore after a pause, weight is the flight blend,
        /// and lightningSince is the time of the last BeginLightning; its default of -10 puts the
        /// gesture start at least ten seconds in the past.
        /// </summary>
        private float resumeSpeed = 1, weight, lightningSince = -10f;
        private readonly List<GestureWrite> gestureWrites = new List<GestureWrite>();
        /// <summary>
        /// Clears the list after restoring, so each recorded write is undone at most once.
        /// </summary>
        private void RestoreGesture()
        {
            foreach (var w in gestureWrites) w.Restore();
            gestureWrites.Clear();
        }

        private void Update()
        {
            // Undo the previous frame's gesture writes on transforms that
            // nothing else has changed since.
            RestoreGesture();
        }

        /// <summary>
        /// Records only Before; After is filled in at the end of ApplyLightningGesture.
        /// </summary>
        private void RememberGesture(Transform target)
        {
            if (target) gestureWrites.Add(new GestureWrite { T = target, Before = target.localRotation });
        }

        /// <summary>
        /// Undoes any pending gesture writes and moves the start time back to the default, so later
        /// gesture weights are computed from an elapsed time of at least ten seconds.
        /// </summary>
        internal void CancelLightning()
        {
            RestoreGesture();
            lightningSince = -10f;
        }
        /// <summary>
        /// Restores first, so the new Before snapshots are not taken on top of a gesture that has
        /// not yet been undone.
        /// </summary>
        internal void BeginLightning()
        {
            RestoreGesture();
            lightningSince = Time.time;
            SetClothPaused(true); // start pausing before the settled storm pose
        }

        /// <summary>
        /// Opens a 0.65 second window in which catchBlend ramps toward 1 and the right arm reaches
        /// toward mod.Flight.
        /// </summary>
        internal void BeginCatch() { catchUntil = Time.time + 0.65f; }

        private Vector3 lastVelocity;
        private Vector3 visualPosition;
        private Transform hammer;
        private bool wasFlying, wasAction;
        /// <summary>
        /// Yaw-only rotation of the visual root taken in Awake; pitch and roll are dropped. Flight
        /// rebases the visual root to it.
        /// </summary>
        private Quaternion neutralVisual;
        private float ascentWeight;
        /// <summary>
        /// catchDirection keeps the last direction seen while mod.Flight existed, so the reach can
        /// still blend out after the object is gone.
        /// </summary>
        private float catchUntil, catchBlend;
        private Vector3 catchDirection, smoothVelocity;
        private Cloth[] cloth;
        private bool[] clothEnabled;
        /// <summary>
        /// Bind-pose local rotations keyed by transform, filled by CaptureBindPose and used as
        /// bases when flight starts.
        /// </summary>
        private readonly Dictionary<Transform, Quaternion> restPose = new Dictionary<Transform, Quaternion>();
        /// <summary>
        /// Turns itself off when there is no Player or Animator, or when the visual root is the
        /// player's own transform, because LateUpdate rotates and moves the visual root.
        /// </summary>
        private void Awake()
        {
            owner = GetComponent<Player>();
            animator = GetComponentInChildren<Animator>();
            if (!owner || !animator) { enabled = false; return; }
            // Reads Character's non-public m_visual field by reflection; if it is missing or not a
            // GameObject, the animator's transform stands in as the visual root.
            var visualObj = HarmonyLib.AccessTools.Field(typeof(Character), "m_visual")?.GetValue(owner) as GameObject;
            var visualRoot = visualObj ? visualObj.transform : animator.transform;
            if (visualRoot == owner.transform) { enabled = false; Debug.LogWarning("[Mjolnir] Raiz visual separada indisponivel para a pose."); return; }
            visual = Track(visualRoot);
            visualPosition = visualRoot.localPosition;
            neutralVisual = Quaternion.Euler(0f, visualRoot.localEulerAngles.y, 0f);
            rightUpperArm = Find(HumanBodyBones.RightUpperArm, "rightarm", "rightupperarm", "rupperarm", "upperarmr");
            rightLowerArm = Find(HumanBodyBones.RightLowerArm, "rightforearm", "rightlowerarm", "rforearm", "lowerarmr");
            rightHand = Find(HumanBodyBones.RightHand, "righthand", "rhand", "handr");
            leftUpperArm = Find(HumanBodyBones.LeftUpperArm, "leftarm", "leftupperarm", "lupperarm", "upperarml");
            leftLowerArm = Find(HumanBodyBones.LeftLowerArm, "leftforearm", "leftlowerarm", "lforearm", "lowerarml");
            leftHand = Find(HumanBodyBones.LeftHand, "lefthand", "lhand", "handl");
            rightUpperLeg = Find(HumanBodyBones.RightUpperLeg, "rightupleg", "rightthigh", "rthigh", "thighr");
            rightLowerLeg = Find(HumanBodyBones.RightLowerLeg, "rightleg", "rightcalf", "rcalf", "calfr");
            rightFoot = Find(HumanBodyBones.RightFoot, "rightfoot", "rfoot", "footr");
            leftUpperLeg = Find(HumanBodyBones.LeftUpperLeg, "leftupleg", "leftthigh", "lthigh", "thighl");
            leftLowerLeg = Find(HumanBodyBones.LeftLowerLeg, "leftleg", "leftcalf", "lcalf", "calfl");
            leftFoot = Find(HumanBodyBones.LeftFoot, "leftfoot", "lfoot", "footl");
            // These torso bones are kept only in the list, so they are reset to their bases each
            // frame but are never solved directly.
            Find(HumanBodyBones.Hips, "hips", "pelvis");
            Find(HumanBodyBones.Spine, "spine");
            Find(HumanBodyBones.Chest, "spine1", "chest");
            Find(HumanBodyBones.UpperChest, "spine2", "upperchest");
            Find(HumanBodyBones.Neck, "neck");
            Find(HumanBodyBones.Head, "head");
            Find(HumanBodyBones.RightShoulder, "rightshoulder", "rclavicle");
            Find(HumanBodyBones.LeftShoulder, "leftshoulder", "lclavicle");
            // Snapshot the rest pose from the mesh bind poses before the
            // solver touches any bone.
            try { CaptureBindPose(); } catch (System.Exception e) { Debug.LogWarning("[Mjolnir] Leitura da pose neutra: " + e.Message); }
            // Includes inactive Cloth components.
            cloth = owner.GetComponentsInChildren<Cloth>(true);
            Debug.Log("[Mjolnir] Pose Thor: braco direito=" + (rightUpperArm != null && rightLowerArm != null && rightHand != null) + ", pernas=" + (rightUpperLeg != null && rightLowerLeg != null && rightFoot != null && leftUpperLeg != null && leftLowerLeg != null && leftFoot != null));
        }

        // Derives each tracked bone's rest local rotation from the mesh bind
        // poses, relative to its parent's bind pose where that is known.
        private void CaptureBindPose()
        {
            // Meshes with the most bones go first; a bone keeps the first rest
            // rotation found for it.
            var skins = owner.GetComponentsInChildren<SkinnedMeshRenderer>(true);
            // Sorts by bone count, descending.
            System.Array.Sort(skins, (a, b) => b.bones.Length.CompareTo(a.bones.Length));
            foreach (var skin in skins)
            {
                if (!skin.sharedMesh) continue;
                var skinBones = skin.bones;
                var bindPoses = skin.sharedMesh.bindposes;
                // A mesh whose bone array and bind pose array differ in length is skipped, because
                // the index pairing between them would be meaningless.
                if (skinBones.Length != bindPoses.Length) continue;
                var bindWorld = new Dictionary<Transform, Matrix4x4>();
                for (int i = 0; i < skinBones.Length; i++)
                    if (skinBones[i]) bindWorld[skinBones[i]] = skin.transform.localToWorldMatrix * bindPoses[i].inverse;
                foreach (var bn in bones)
                {
                    // The visual root is skipped because its base comes from neutralVisual
                    // instead.
                    if (bn == visual || !bn.T) continue;
                    if (restPose.ContainsKey(bn.T)) continue;
                    if (!bindWorld.TryGetValue(bn.T, out Matrix4x4 world)) continue;
                    // Falls back to the parent's current world matrix when the parent has no bind
                    // entry in this mesh, and to identity for a root bone.
                    Matrix4x4 parentWorld = bn.T.parent ? bn.T.parent.localToWorldMatrix : Matrix4x4.identity;
                    if (bn.T.parent && bindWorld.TryGetValue(bn.T.parent, out Matrix4x4 parentBind)) parentWorld = parentBind;
                    // Local rest rotation is the parent's bind matrix inverted times the bone's
                    // own; for example, if the parent and the bone are both turned 90 degrees
                    // about Y at bind time, the result is identity.
                    restPose[bn.T] = (parentWorld.inverse * world).rotation;
                }
            }
            Debug.Log("[Mjolnir] Pose neutra: " + restPose.Count + " ossos obtidos das malhas.");
        }
        private void SetClothPaused(bool pause)
        {
            CapeMotion.Set(transform, pause);
        }

        /// <summary>
        /// Returns the existing entry for a transform already tracked; a new entry takes the
        /// current local rotation as its base, and null in gives null out.
        /// </summary>
        private Bone Track(Transform t)
        {
            if (!t) return null;
            foreach (var b in bones) if (b.T == t) return b;
            var created = new Bone { T = t, Base = t.localRotation };
            bones.Add(created);
            return created;
        }

        /// <summary>
        /// The humanoid lookup wins when the animator is humanoid and the bone is mapped. Otherwise
        /// names are lowercased, with underscores, colons and spaces removed, and suffix-matched in
        /// hierarchy order, so the first matching transform wins over alias order. For example,
        /// "mixamorig:RightArm" becomes "mixamorigrightarm" and matches "rightarm". Returns null
        /// when nothing matches.
        /// </summary>
        private Bone Find(HumanBodyBones human, params string[] aliases)
        {
            if (animator.isHuman)
            {
                var t = animator.GetBoneTransform(human);
                if (t) return Track(t);
            }
            foreach (var t in animator.GetComponentsInChildren<Transform>(true))
            {
                string n = t.name.ToLowerInvariant().Replace("_", "").Replace(":", "").Replace(" ", "");
                foreach (var a in aliases) if (n.EndsWith(a, System.StringComparison.Ordinal)) return Track(t);
            }
            return null;
        }

        /// <summary>
        /// The speed is captured only on the first freeze, and a speed of 0 is stored as 1, so
        /// resuming never leaves the animator stopped. A repeated freeze sets the speed to 0 again,
        /// and unfreezing does nothing unless this class paused the animator.
        /// </summary>
        private void Pause(bool freeze)
        {
            if (!animator) return;
            if (freeze && !paused)
            {
                resumeSpeed = animator.speed > 0 ? animator.speed : 1f;
                animator.speed = 0f;
                paused = true;
            }
            else if (freeze) animator.speed = 0f;
            else if (!freeze && paused)
            {
                animator.speed = resumeSpeed;
                paused = false;
            }
        }

        internal void EndFlight() { Pause(false); }

        /// <summary>
        /// The execution order of 15000 in the attribute places this LateUpdate after scripts with
        /// a lower order, so it overwrites their poses.
        /// </summary>
        private void LateUpdate()
        {
            var mod = MjolnirPlugin.Active;
            bool flying = mod && mod.Wings != null && mod.Wings.Active && owner == Player.m_localPlayer;
            // An attack or a pending request counts as an action, which keeps the animator playing
            // and skips the arm and hammer pose.
            bool action = flying && (owner.InAttack() || mod.Request.Pending);
            // Bases are reset to the bind-pose rest, or to the current rotation where no rest
            // rotation is known, when flight starts and when an action ends, so the frozen pose
            // starts from a neutral stance.
            if (flying && (!wasFlying || (wasAction && !action)))
            {
                foreach (var bn in bones) if (bn.T) bn.Base = restPose.TryGetValue(bn.T, out var rp) ? rp : bn.T.localRotation;
                visual.Base = neutralVisual;
            }
            // Cloth stays paused while flying or while the gesture has weight, and is unpaused
            // here only once the flight blend has reached zero.
            bool lightningAllows = LightningCastTiming.GestureWeight(Time.time - lightningSince) > 0f;
            if (flying || lightningAllows) SetClothPaused(true);
            else if (weight <= 0f) SetClothPaused(false);
            wasFlying = flying; wasAction = action;
            Pause(flying && !action);
            float previous = weight;
            // The weight changes at 5 per second, so a full blend in or out takes 0.2 s; at 60 fps
            // each frame moves it by about 0.083.
            weight = Mathf.MoveTowards(weight, flying ? 1f : 0f, Time.deltaTime * 5f);
            if (weight <= 0f)
            {
                // On the single frame the weight reaches zero, the bones are restored and Written
                // is cleared, so the next RestoreBase adopts whatever the animator writes.
                if (previous > 0f)
                {
                    foreach (var bn in bones)
                    {
                        bn.RestoreBase();
                        bn.Written = false;
                    }
                    visual.T.localPosition = visualPosition;
                    SetClothPaused(false);
                }
                // The gesture still runs on the ground, so lightning can raise the arm when not
                // flying.
                ApplyLightningGesture();
                return;
            }

            // With the animator frozen the bases are written directly; during an action the visual
            // root is forced to neutral and the other bones go through RestoreBase, which picks up
            // the animator's output.
            foreach (var bn in bones)
            {
                if (flying && !action)
                {
                    if (bn.T) bn.T.localRotation = bn.Base;
                }
                else if (bn == visual)
                {
                    bn.T.localRotation = neutralVisual;
                }
                else bn.RestoreBase();
            }
            // Velocity is sampled only while flying; after landing, the last flight velocity keeps
            // feeding the smoother while the weight fades out.
            if (flying) lastVelocity = mod.Wings.Velocity;
            // The step 1 - e^(-6·dt) makes the smoothing independent of frame rate; at dt = 1/60
            // it moves about 9.5% of the way each frame.
            smoothVelocity = Vector3.Lerp(smoothVelocity, lastVelocity, 1f - Mathf.Exp(-6f * Time.deltaTime));
            Vector3 velocity = smoothVelocity;
            // Below 2 m/s (sqrMagnitude 4) the player's forward is used instead. speedWeight
            // reaches 1 at 8 m/s, so 4 m/s gives 0.5.
            Vector3 direction = velocity.sqrMagnitude > 4f ? velocity.normalized : owner.transform.forward;
            float speedWeight = Mathf.Clamp01(velocity.magnitude / 8f);
            Vector3 local = owner.transform.InverseTransformDirection(direction);
            bool ascending = flying && LaunchFlight.PoseKey(KeyCode.Space) &&
                             !LaunchFlight.PoseKey(KeyCode.LeftControl) && !LaunchFlight.PoseKey(KeyCode.RightControl) &&
                             !mod.MenuPanel.Open && !StormAbility.InterfaceOpen();
            // The ascent blend changes at 4 per second.
            ascentWeight = Mathf.MoveTowards(ascentWeight, ascending ? 1f : 0f, Time.deltaTime * 4f);
            visual.T.localRotation = neutralVisual;
            visual.T.localPosition = visualPosition;
            TorsoStability.Align(owner.transform);
            Vector3 up = visual.T.up;
            if (!action)
            {
                // The forward share of the flight direction, scaled by speed, blends toward 0.8 as
                // ascentWeight rises; flying straight ahead at 8 m/s gives 1 with no ascent and
                // 0.8 at full ascent.
                float banking = Mathf.Lerp(Mathf.Clamp01(local.z) * speedWeight, 0.8f, ascentWeight);
                Vector3 side = owner.transform.right;
                Vector3 forward = visual.T.forward;
                Vector3 glideCrown = Vector3.Slerp(Vector3.up, visual.T.up, banking).normalized;
                if (rightUpperArm != null && rightLowerArm != null && rightHand != null)
                {
                    // Reach is the sum of the two segment lengths in the current pose, so
                    // direction vectors scaled by it give targets at a known fraction of full
                    // extension.
                    float reach = Vector3.Distance(rightUpperArm.T.position, rightLowerArm.T.position) + Vector3.Distance(rightLowerArm.T.position, rightHand.T.position);
                    Vector3 glide = forward * 0.46f + side * 0.23f + up * 0.04f;
                    Vector3 ascent = Vector3.Slerp(visual.T.up, Vector3.up, ascentWeight) * 0.93f + side * 0.08f;
                    bool catching = Time.time < catchUntil;
                    catchBlend = Mathf.MoveTowards(catchBlend, catching ? 1f : 0f, Time.deltaTime * 6f);
                    if (mod.Flight) catchDirection = (mod.Flight.transform.position - rightUpperArm.T.position).normalized;
                    // The 0.5 check rejects a zero catchDirection, which normalizing coincident
                    // positions would produce.
                    if (catchBlend > 0f && catchDirection.sqrMagnitude > 0.5f)
                    {
                        Vector3 extended = catchDirection * 0.87f;
                        glide = Vector3.Lerp(glide, extended, catchBlend);
                        ascent = Vector3.Lerp(ascent, extended, catchBlend);
                    }
                    Vector3 target = rightUpperArm.T.position + Vector3.Lerp(glide, ascent, banking) * reach;
                    // This bend hint pushes the elbow outward and down.
                    Solve(rightUpperArm, rightLowerArm, rightHand, target, side * 0.65f - up * 0.8f, weight);
                }
                if (leftUpperArm != null && leftLowerArm != null && leftHand != null)
                {
                    float reach = Vector3.Distance(leftUpperArm.T.position, leftLowerArm.T.position) + Vector3.Distance(leftLowerArm.T.position, leftHand.T.position);
                    // The left arm hangs down at 0.84 of its reach, a little inward and forward,
                    // with the elbow pointed back and inward.
                    Solve(leftUpperArm, leftLowerArm, leftHand, leftUpperArm.T.position + (-up * 0.84f - side * 0.12f + forward * 0.12f) * reach, -side * 0.3f - forward * 0.3f, weight);
                }

                // The hammer is looked up by name among active children until it is found, then
                // cached.
                if (!hammer)
                {
                    foreach (var t in owner.GetComponentsInChildren<Transform>())
                        if (t.name == "MjolnirVisual") { hammer = t; break; }
                }
                if (hammer)
                {
                    // Switching the reference axis when glideCrown is within about 11 degrees of
                    // world up (dot above 0.98) keeps LookRotation from getting nearly parallel
                    // axes.
                    Vector3 reference = Mathf.Abs(Vector3.Dot(glideCrown, Vector3.up)) > 0.98f ? owner.transform.forward : Vector3.up;
                    // The extra 90-degree turn about X maps the hammer's local up axis onto
                    // glideCrown.
                    Quaternion target = Quaternion.LookRotation(glideCrown, reference) * Quaternion.Euler(90f, 0f, 0f);
                    hammer.rotation = Quaternion.Slerp(hammer.rotation, target, weight);
                }
            }
            // The two legs get different extension and offset values, so they are not posed as
            // mirror images.
            PoseLeg(rightUpperLeg, rightLowerLeg, rightFoot, up, visual.T.forward, 0.91f, 0.06f, weight);
            PoseLeg(leftUpperLeg, leftLowerLeg, leftFoot, up, visual.T.forward, 0.85f, -0.08f, weight);
            TorsoStability.Superman(owner.transform, weight, lightningSince, action, catchBlend);
            ApplyLightningGesture();

            // Saved after every write, including the torso and gesture passes, so the next
            // RestoreBase treats all of them as the solver's own output.
            foreach (var bn in bones) bn.Save();
        }


        /// <summary>
        /// Raises the right arm to 95% of its reach, nearly straight up and slightly forward, with
        /// the hammer's up axis lifted along the same line, all blended by the gesture weight. It
        /// runs on both the flying and grounded paths of LateUpdate, so the Update restore pass
        /// sees at most one set of writes per frame.
        /// </summary>
        private void ApplyLightningGesture()
        {
            float g = LightningCastTiming.GestureWeight(Time.time - lightningSince);
            if (g <= 0f || rightUpperArm == null || rightLowerArm == null || rightHand == null) return;
            RememberGesture(rightUpperArm.T); RememberGesture(rightLowerArm.T); RememberGesture(rightHand.T);
            float reach = Vector3.Distance(rightUpperArm.T.position, rightLowerArm.T.position) + Vector3.Distance(rightLowerArm.T.position, rightHand.T.position);
            Vector3 target = (Vector3.up + owner.transform.forward * 0.12f).normalized;
            Solve(rightUpperArm, rightLowerArm, rightHand, rightUpperArm.T.position + target * reach * 0.95f, owner.transform.right * 0.7f - owner.transform.forward * 0.3f, g);
            if (!hammer)
            {
                foreach (var t in owner.GetComponentsInChildren<Transform>())
                    if (t.name == "MjolnirVisual") { hammer = t; break; }
            }
            if (hammer)
            {
                RememberGesture(hammer);
                Quaternion lift = Quaternion.LookRotation(target, owner.transform.forward) * Quaternion.Euler(90f, 0f, 0f);
                hammer.rotation = Quaternion.Slerp(hammer.rotation, lift, g);
            }
            // Recording After last lets the next Update undo only the transforms that nothing has
            // touched since.
            foreach (var w in gestureWrites)
                if (w.T) w.After = w.T.localRotation;
        }

        /// <summary>
        /// Reversing means S is held without W, or the velocity along the player's forward is below
        /// -1 m/s; for example, drifting backward at 2 m/s gives -2.
        /// </summary>
        internal static bool IsReversing(MjolnirPlugin mod, Player player)
        {
            if (!player) return false;
            return (Input.GetKey(KeyCode.S) && !Input.GetKey(KeyCode.W)) || Vector3.Dot(mod.Wings.Velocity, player.transform.forward) < -1f;
        }

        private static void PoseLeg(Bone upper, Bone lower, Bone foot, Vector3 up, Vector3 forward, float extension, float offset, float blend)
        {
            if (upper == null || lower == null || foot == null || !upper.T || !lower.T || !foot.T) return;
            float reach = Vector3.Distance(upper.T.position, lower.T.position) + Vector3.Distance(lower.T.position, foot.T.position);
            // The foot target lies down along the given up axis, shifted along forward, both
            // scaled by the leg's reach.
            Solve(upper, lower, foot, upper.T.position + (-up * TakeoffLegs.Extension(extension) + forward * TakeoffLegs.Offset(offset)) * reach, forward, blend);
        }

        /// <summary>
        /// Skips the solve for segments shorter than 0.08 or longer than 0.8, for repeated
        /// transforms, and for bones that are not a parent-child chain. The reach from TwoBoneReach
        /// replaces the target distance along the same direction. The upper bone turns so its
        /// segment points at the elbow offset; the lower bone then turns toward the target from its
        /// newly moved position, and both are slerped by blend.
        /// </summary>
        private static void Solve(Bone upper, Bone lower, Bone end, Vector3 target, Vector3 bendHint, float blend)
        {
            if (upper == null || lower == null || end == null || !upper.T || !lower.T || !end.T) return;
            float lengthA = Vector3.Distance(upper.T.position, lower.T.position);
            float lengthB = Vector3.Distance(lower.T.position, end.T.position);
            if (lengthA < .08f || lengthB < .08f || lengthA > .8f || lengthB > .8f || upper.T == lower.T || lower.T == end.T || !lower.T.IsChildOf(upper.T) || !end.T.IsChildOf(lower.T)) return;
            Vector3 toTarget = target - upper.T.position;
            var (along, height, reach) = TwoBoneReach.Compute(lengthA, lengthB, toTarget.magnitude);
            Vector3 direction = toTarget.normalized;
            // A target at the upper joint normalizes to zero, so the solve stops here.
            if (direction.sqrMagnitude < .5f) return;
            Vector3 bend = Vector3.ProjectOnPlane(bendHint, direction).normalized;
            // When the hint is parallel to the reach direction its projection is zero, so a bend
            // perpendicular to the direction and world right is used instead.
            if (bend.sqrMagnitude < .5f) bend = Vector3.Cross(direction, Vector3.right).normalized;
            target = upper.T.position + direction * reach;
            // The middle joint is placed along the reach direction by along and toward the bend
            // by height.
            Vector3 elbow = direction * along + bend * height;

            Quaternion upperPose = Quaternion.FromToRotation(lower.T.position - upper.T.position, elbow) * upper.T.rotation;
            upper.T.rotation = Quaternion.Slerp(upper.T.rotation, upperPose, blend);

            Quaternion lowerPose = Quaternion.FromToRotation(end.T.position - lower.T.position, target - lower.T.position) * lower.T.rotation;
            lower.T.rotation = Quaternion.Slerp(lower.T.rotation, lowerPose, blend);
        }

        /// <summary>
        /// Passes the local player's collisions to the flight's CollisionStop.
        /// </summary>
        private void OnCollisionEnter(Collision collision)
        {
            MjolnirPlugin mod = MjolnirPlugin.Active;
            if (mod && owner == Player.m_localPlayer) mod.Wings?.CollisionStop(collision);
        }
        private void OnDisable() { RestoreGesture(); Pause(false); SetClothPaused(false); }
        /// <summary>
        /// Besides the OnDisable cleanup, puts back the base of every bone the solver wrote and the
        /// visual root's original position.
        /// </summary>
        private void OnDestroy() { RestoreGesture(); Pause(false); SetClothPaused(false); foreach (var bn in bones) if (bn.T && bn.Written) bn.T.localRotation = bn.Base; if (visual != null && visual.T) visual.T.localPosition = visualPosition; }
    }
}
