/*
 * Rotates the character's bones directly. Align turns the hips upright and faces the shoulders
 * along the player's facing. Superman tilts the hips forward and the neck back while flying. Both
 * share one bone rig for each player transform, found once and then cached.
 */
using System.Runtime.CompilerServices;
using UnityEngine;
namespace MyValheimMod
{
    file static class TorsoStability
    {
        private sealed class Rig
        {
            internal Transform Hips, Neck, Left, Right; internal float FlightBlend;
            internal Rig(Transform root)
            {
                Animator a=root.GetComponentInChildren<Animator>(); if(!a)return;
                foreach(Transform t in a.GetComponentsInChildren<Transform>(true))
                {
                    // Bone names are lowercased with separators removed, and matched by their
                    // ending, so a name such as "Left_Upper_Arm" matches "leftupperarm".
                    string n=t.name.ToLowerInvariant().Replace("_","").Replace(":","").Replace(" ","");
                    if(n.EndsWith("hips")||n.EndsWith("pelvis"))Hips=t;
                    if(n.EndsWith("neck"))Neck=t;
                    if(n.EndsWith("leftarm")||n.EndsWith("leftupperarm"))Left=t;
                    if(n.EndsWith("rightarm")||n.EndsWith("rightupperarm"))Right=t;
                }
                // On humanoid rigs the animator's mapped bones replace the name matches, when the
                // animator returns them.
                if(a.isHuman){Hips=a.GetBoneTransform(HumanBodyBones.Hips)??Hips;Neck=a.GetBoneTransform(HumanBodyBones.Neck)??Neck;Left=a.GetBoneTransform(HumanBodyBones.LeftUpperArm)??Left;Right=a.GetBoneTransform(HumanBodyBones.RightUpperArm)??Right;}
            }
        }
        /// <summary>
        /// The weak table holds a rig for each transform without keeping the transform alive, so
        /// bone lookup runs once for each player.
        /// </summary>
        private static readonly ConditionalWeakTable<Transform,Rig> Rigs=new ConditionalWeakTable<Transform,Rig>();
        public static void Align(Transform player)
        {
            if(!player)return;
            Rig r=Rigs.GetValue(player,p=>new Rig(p));
            if(!r.Hips||!r.Neck||!r.Neck.IsChildOf(r.Hips))return;
            Vector3 up=r.Neck.position-r.Hips.position; if(up.sqrMagnitude<.01f)return;
            // Turns the hips so the hips-to-neck vector points straight up. Align skips rigs where
            // the neck is not under the hips, because that turn would not carry the neck.
            r.Hips.rotation=Quaternion.FromToRotation(up.normalized,Vector3.up)*r.Hips.rotation;
            if(r.Left&&r.Right)
            {
                Vector3 shoulders=Vector3.ProjectOnPlane(r.Right.position-r.Left.position,Vector3.up), forward=Vector3.ProjectOnPlane(player.right,Vector3.up);
                // Then a yaw around world up turns the flattened shoulder line onto the player's
                // flattened right vector.
                if(shoulders.sqrMagnitude>.01f&&forward.sqrMagnitude>.01f)r.Hips.rotation=Quaternion.AngleAxis(Vector3.SignedAngle(shoulders,forward,Vector3.up),Vector3.up)*r.Hips.rotation;
            }
        }

        public static void Superman(Transform player,float flightWeight,float lightningSince)
        {
            if(!player)return; Rig r=Rigs.GetValue(player,p=>new Rig(p)); if(!r.Hips||!r.Neck)return;
            Rigidbody body=player.GetComponent<Rigidbody>(); float speed=body?Vector3.Dot(body.linearVelocity,player.forward):0f;
            bool ascending=Input.GetKey(KeyCode.Space); bool casting=Time.time-lightningSince>=0f&&Time.time-lightningSince<.95f;
            float target=SupermanPoseRules.Target(speed,Input.GetKey(KeyCode.W),ascending,casting);
            // The blend eases toward the target at rate 5; at 60 fps each frame closes about 8% of
            // the gap. With full blend and weight the hips tilt 78° and the neck turns back 54.6°.
            r.FlightBlend=Mathf.Lerp(r.FlightBlend,target,1f-Mathf.Exp(-5f*Time.deltaTime)); float angle=78f*r.FlightBlend*Mathf.Clamp01(flightWeight);
            if(angle<.01f)return; r.Hips.rotation=Quaternion.AngleAxis(angle,player.right)*r.Hips.rotation; r.Neck.rotation=Quaternion.AngleAxis(-angle*.7f,player.right)*r.Neck.rotation;
        }
    }
}
