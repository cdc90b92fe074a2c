/*
 * Holds the player in a crouch while a launch charges. It calls the player's non-public crouch
 * setter and then a zero-time crouch update through reflection. Begin starts the crouch, Release
 * ends it only once, and Update lets go when the plugin or the charge stops.
 */
using System.Reflection;
using UnityEngine;
namespace MyValheimMod {
 public sealed class LaunchCrouch:MonoBehaviour {
  static readonly MethodInfo Set=typeof(Player).GetMethod("SetCrouch",BindingFlags.Instance|BindingFlags.NonPublic,null,new[]{typeof(bool)},null);
  static readonly MethodInfo Tick=typeof(Player).GetMethod("UpdateCrouch",BindingFlags.Instance|BindingFlags.NonPublic,null,new[]{typeof(float)},null);
  Player owner;bool active; void Play(bool value){if(!owner)return;Set.Invoke(owner,new object[]{value});Tick.Invoke(owner,new object[]{0f});}
  /// <summary>
  /// Begin releases any earlier crouch first, so calling it twice never leaves the pose stuck.
  /// </summary>
  public void Begin(){Release();if(Set==null||Tick==null)throw new System.InvalidOperationException("Native crouch API unavailable");owner=GetComponent<Player>();if(!owner)return;active=true;Play(true);}
  public void Release(){if(!active)return;active=false;Play(false);}
  /// <summary>
  /// Unlike Release, this always stands the player up, even when the crouch was already released.
  /// </summary>
  public void BeginDeparture(){active=false;Play(false);}
  void Update(){if(active&&(!MjolnirPlugin.Active||!LaunchFlight.Charging))Release();}
  void OnDisable()=>Release(); void OnDestroy()=>Release();
 }
}
