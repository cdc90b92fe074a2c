/*
 * Adjusts bones after animation for the flying player. Each player transform gets a cached Rig of
 * bones found by name suffix, with humanoid Animator mappings taking priority. The rigs sit in a
 * ConditionalWeakTable keyed by transform, so an entry goes away with its transform. Align tilts
 * the hips so the hips-to-neck axis points straight up, then yaws them so the shoulder line
 * matches the player's right axis. Superman eases a lean weight through SupermanPoseRules. It
 * pitches the hips by the velocity's angle from vertical and counter-rotates the neck, with a
 * slight knee bend when the lean is low.
 */
using System.Runtime.CompilerServices;
using UnityEngine;
namespace MyValheimMod {
 public static class TorsoStability {
  sealed class Rig {
   internal Transform Hips,Neck,Left,Right;internal float FlightBlend;internal Transform LeftKnee,RightKnee;
   internal Rig(Transform root){
    Animator a=root.GetComponentInChildren<Animator>(); if(!a)return;
    foreach(Transform bone in a.GetComponentsInChildren<Transform>(true)){
     // Names are lowercased with underscores, colons and spaces removed, so "Left_Arm" becomes
     // "leftarm". A later match overwrites an earlier one.
     string n=bone.name.ToLowerInvariant().Replace("_","").Replace(":","").Replace(" ","");
     if(n.EndsWith("leftleg")||n.EndsWith("leftlowerleg"))LeftKnee=bone;
     if(n.EndsWith("rightleg")||n.EndsWith("rightlowerleg"))RightKnee=bone;
     if(n.EndsWith("hips")||n.EndsWith("pelvis"))Hips=bone;
     if(n.EndsWith("neck"))Neck=bone;
     if(n.EndsWith("leftarm")||n.EndsWith("leftupperarm"))Left=bone;
     if(n.EndsWith("rightarm")||n.EndsWith("rightupperarm"))Right=bone;
    }
    // Bones mapped by a humanoid avatar replace the name matches, which remain only as fallbacks.
    if(a.isHuman){LeftKnee=a.GetBoneTransform(HumanBodyBones.LeftLowerLeg)??LeftKnee;RightKnee=a.GetBoneTransform(HumanBodyBones.RightLowerLeg)??RightKnee;Hips=a.GetBoneTransform(HumanBodyBones.Hips)??Hips;Neck=a.GetBoneTransform(HumanBodyBones.Neck)??Neck;Left=a.GetBoneTransform(HumanBodyBones.LeftUpperArm)??Left;Right=a.GetBoneTransform(HumanBodyBones.RightUpperArm)??Right;}
   }
  }
  static readonly ConditionalWeakTable<Transform,Rig> Rigs=new ConditionalWeakTable<Transform,Rig>();
  public static void Align(Transform player) {
   if(!player)return;
   var rig=Rigs.GetValue(player,p=>new Rig(p));
   // Requires the neck to sit under the hips, so rotating the hips also carries the neck along the
   // measured axis.
   if(!rig.Hips||!rig.Neck||!rig.Neck.IsChildOf(rig.Hips))return;
   Vector3 axis=rig.Neck.position-rig.Hips.position;
   if(axis.sqrMagnitude<.01f)return;
   // Multiplying on the left applies the correction in world space.
   rig.Hips.rotation=Quaternion.FromToRotation(axis.normalized,Vector3.up)*rig.Hips.rotation;
   // Align the shoulders with the player's facing by adding only yaw.
   if(!rig.Left||!rig.Right)return;
   Vector3 shoulders=Vector3.ProjectOnPlane(rig.Right.position-rig.Left.position,Vector3.up);
   Vector3 forward=Vector3.ProjectOnPlane(player.right,Vector3.up);
   if(shoulders.sqrMagnitude<.01f||forward.sqrMagnitude<.01f)return;
   // If the shoulders are 10 degrees off the right axis, the hips yaw 10 degrees around world up.
   float yaw=Vector3.SignedAngle(shoulders,forward,Vector3.up);
   rig.Hips.rotation=Quaternion.AngleAxis(yaw,Vector3.up)*rig.Hips.rotation;
  }
  public static void Superman(Transform player,float flightWeight,float lightningSince,bool action,float catchBlend){
   if(!player)return;var rig=Rigs.GetValue(player,p=>new Rig(p));
   if(!rig.Hips||!rig.Neck)return;
   var body=player.GetComponent<Rigidbody>();
   float speed=body?body.linearVelocity.magnitude:0;
   // The finale is the 0.95 s window after lightningSince; a future timestamp gives a negative
   // difference and is excluded.
   bool finale=Time.time-lightningSince>=0&&Time.time-lightningSince<.95f;
   float target=SupermanPoseRules.Target(speed,LaunchFlight.Propelling,false,finale|| action);
   // A catchBlend of 1 removes the lean target entirely.
   target*=1-Mathf.Clamp01(catchBlend);
   rig.FlightBlend=SupermanPoseRules.Approach(rig.FlightBlend,target,Time.deltaTime);
   // The lean weight keeps easing during an action or finale, but no bones are posed.
   if(action||finale)return;
   // The bend is strongest when the lean is zero and fades as the lean grows.
   float weight=Mathf.Clamp01(flightWeight),bend=(1-rig.FlightBlend)*weight;
   // Gently break vertical stance before pitching the torso.
   if(rig.LeftKnee)rig.LeftKnee.rotation=Quaternion.AngleAxis(-5f*bend,player.right)*rig.LeftKnee.rotation;
   if(rig.RightKnee)rig.RightKnee.rotation=Quaternion.AngleAxis(-8f*bend,player.right)*rig.RightKnee.rotation;
   // The angle of velocity from straight up: 0 when climbing vertically, 90 when level, clamped to
   // 145 when diving. For example, horizontal speed 10 with no vertical speed gives 90, scaled by
   // blend and weight. Without a Rigidbody, 72 is used.
   float angle=Mathf.Clamp(body? Mathf.Atan2(new Vector2(body.linearVelocity.x,body.linearVelocity.z).magnitude,body.linearVelocity.y)*Mathf.Rad2Deg:72f,0f,145f)*rig.FlightBlend*weight;
   angle*=1-Mathf.Clamp01(catchBlend);
   if(angle<.01f)return;
   rig.Hips.rotation=Quaternion.AngleAxis(angle,player.right)*rig.Hips.rotation;
   // The neck turns back by 70% of the hip pitch, so the head stays more upright than the torso.
   rig.Neck.rotation=Quaternion.AngleAxis(-angle*.7f,player.right)*rig.Neck.rotation;
  }
 }
}
