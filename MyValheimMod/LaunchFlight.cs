/*
 * Runs the hammer takeoff and mouse-steered flight for the local player, keeping all state in
 * static fields. Update works as a state machine. Holding the flight chord on the ground starts
 * charging and crouching. Releasing the main key after the minimum hold starts a rising phase, and
 * after a short settle BeginFlight spends the launch cost and starts the StormFlight. While
 * flying, Update drains the overcharge meter each frame, and Move sets the body's velocity each
 * step. Every entry point calls Init first, so the config entries are bound before they are read.
 */
using BepInEx.Configuration;
using UnityEngine;

namespace MyValheimMod {
 public static class LaunchFlight {
  static MjolnirPlugin configured;
  static Player pilot;
  static StormFlight wings;
  static ConfigEntry<float> cost,thrust,chargeTime;
  static ConfigEntry<KeyboardShortcut> key;
  /// <summary>
  /// began is when charging started, riseAt is when rising started, launchAt is the takeoff time,
  /// and heading is the steered direction that Move turns toward the aim.
  /// </summary>
  static bool charging,rising; static float began,launchAt,riseAt; static Vector3 heading; static Texture2D flightIcon; static bool iconTried;
  public static bool Charging=>charging;
  public static float TakeoffAge=>wings!=null&&wings.Active?Mathf.Max(0f,Time.time-launchAt):0f;
  static bool Blocked(MjolnirPlugin m)=>m.MenuPanel.Open||StormAbility.InterfaceOpen();
  public static bool Propelling=>wings!=null&&LaunchRules.CanPropel(wings.Active,wings.EmergencyLanding,Blocked(wings.mod),wings.mod.Strike.Busy,wings.mod.Request.Pending);
  /// <summary>
  /// Binds again only when the plugin instance changes, and cancels any pending launch before
  /// switching.
  /// </summary>
  static void Init(MjolnirPlugin m){ if(configured==m)return; Cancel(); configured=m;key=Keybinds.Flight; cost=m.Config.Bind("HammerFlight","LaunchCostPercent",20f,"Overcharge spent once on a successful takeoff.");thrust=m.Config.Bind("HammerFlight","ThrustCostPercentPerSecond",12f,"Overcharge consumed each second during continuous mouse-guided flight.");chargeTime=m.Config.Bind("HammerFlight","PreparationSeconds",0.7f,"Minimum hold duration before releasing the launch key.");}
  static bool ModifiersHeld=>Keybinds.ModifiersMatch(key.Value);
  static bool ChordDown=>Keybinds.FlightDown();
  public static string KeyLabel=>Keybinds.FlightLabel;
  /// <summary>
  /// Returns true when the flight modifiers and main key are held by the local player with flight
  /// allowed, so the caller can treat that jump as a launch input.
  /// </summary>
  public static bool InterceptGroundJump(Character c){var m=MjolnirPlugin.Active;if(!m||c!=Player.m_localPlayer||!m.FlightEnabled.Value||Blocked(m))return false;Init(m);return m.Wings.Valid(Player.m_localPlayer)&&ModifiersHeld&&Input.GetKey(key.Value.MainKey);}
  /// <summary>
  /// Falls back to the body's forward when the look direction is near zero (squared length at or
  /// below 0.5).
  /// </summary>
  static Vector3 Aim(Player p){Vector3 d=p.GetLookDir();return d.sqrMagnitude>.5f?d.normalized:p.transform.forward;}
  static void Cancel(){charging=false;rising=false;if(pilot){LaunchCrouch c=pilot.GetComponent<LaunchCrouch>();if(c)c.Release();}}
  public static void OnStop(StormFlight f){if(wings==f)Cancel();}
  /// <summary>
  /// During flight, W reports whether thrust applies, Space and Ctrl always read as up, and other
  /// keys pass through to real input.
  /// </summary>
  public static bool PoseKey(KeyCode k){if(k==KeyCode.W)return Propelling;if(k==KeyCode.Space||k==KeyCode.LeftControl||k==KeyCode.RightControl)return false;return Input.GetKey(k);}
  /// <summary>
  /// Passes thrust as both values with propelled true, so the result is thrust clamped to [0.1,
  /// 30]; for example, 12 gives 12%/s.
  /// </summary>
  public static float Rate(StormFlight f){Init(f.mod);return LaunchRules.Drain(true,thrust.Value,thrust.Value);}
  public static void Update(StormFlight f){
   // A change of local player cancels the launch and stops flight, so no state carries over to the
   // new player.
   var m=f.mod;Init(m);wings=f;var p=Player.m_localPlayer;if(pilot!=p){Cancel();if(f.Active)f.Stop();pilot=p;}
   if(!m.FlightEnabled.Value||!f.Valid(p)||p.InDebugFlyMode()){Cancel();if(f.Active)f.Stop();return;}
   if(m.InfiniteOvercharge.Value){m.Storm.RefillTestCharge();f.EmergencyLanding=false;}
   bool freeze=Blocked(m);
   if(f.Active){
    Cancel();
    // The frame time is capped at 0.1 s; at 12%/s and 0.05 s this spends 0.6%. If the meter holds
    // that much or less, it is set to zero and an emergency landing starts instead of going
    // negative.
    if(!m.InfiniteOvercharge.Value&&!freeze&&!f.EmergencyLanding){float cost=Rate(f)*Mathf.Clamp(Time.deltaTime,0,.1f);var meter=m.Storm.Meter;if(meter.Percent<=cost){meter.LoadPercent(0);f.EmergencyLanding=true;}else meter.SpendPercent(cost);m.Storm.Persist();}
    // Pressing the chord in the air ends flight, except while blocked or landing.
    if(!freeze&&ChordDown&&!f.EmergencyLanding)f.Stop();
    return;
   }
   if(freeze||p.InAttack()||m.Flight||m.Request.Pending||m.Storm.Busy||m.Strike.Busy){Cancel();return;}
   if(rising){
    if(!p.IsOnGround()||ChordDown||Input.GetMouseButton(0)||Input.GetMouseButton(1)||Input.GetKey(KeyCode.W)||Input.GetKey(KeyCode.A)||Input.GetKey(KeyCode.S)||Input.GetKey(KeyCode.D)){Cancel();return;}
    // Waits 0.22 s, or 0.4 s if the player still crouches, so the crouch can clear before takeoff.
    if(Time.time-riseAt<.22f||(p.IsCrouching()&&Time.time-riseAt<.4f))return;
    // Checks the meter again, because it may have dropped while rising; a failed check ends the
    // attempt silently.
    rising=false;if(!m.InfiniteOvercharge.Value&&m.Storm.Meter.Percent<Mathf.Clamp(cost.Value,1,80))return;
    BeginFlight(f,p);return;
   }
   if(charging){
    // Letting go of the modifiers aborts the charge, unless the main key is released in the same
    // frame.
    if(!ModifiersHeld&&!Input.GetKeyUp(key.Value.MainKey)){Cancel();return;}
    if(!p.IsOnGround()||Input.GetMouseButton(0)||Input.GetMouseButton(1)||Input.GetKey(KeyCode.W)||Input.GetKey(KeyCode.A)||Input.GetKey(KeyCode.S)||Input.GetKey(KeyCode.D)){Cancel();return;}
    if(Input.GetKeyUp(key.Value.MainKey)){
     float held=Time.time-began;Cancel();
     // Cancel has already released the crouch, so a charge that is too short or too costly just
     // ends here.
     if(!LaunchRules.Ready(held,Mathf.Clamp(chargeTime.Value,.2f,2),m.Storm.Meter.Percent,Mathf.Clamp(cost.Value,1,80),m.InfiniteOvercharge.Value))return;
     rising=true;riseAt=Time.time;return;
    }
   }else if(p.IsOnGround()&&ChordDown){
    if(!m.InfiniteOvercharge.Value&&m.Storm.Meter.Percent<Mathf.Clamp(cost.Value,1,80))return;
    // Adds the crouch component on first use and reuses it afterwards.
    charging=true;began=Time.time;var c=p.GetComponent<LaunchCrouch>();if(!c)c=p.gameObject.AddComponent<LaunchCrouch>();c.Begin();
   }
  }
  static void BeginFlight(StormFlight f,Player p){
   var m=f.mod; var r=p.GetComponent<Rigidbody>(); if(!r)return;
   f.Start(p);
   // Start can decline, so the cost is spent only if flight really began.
   if(!f.Active)return;
   // Only the spend depends on InfiniteOvercharge; Persist runs in both cases.
   if(!m.InfiniteOvercharge.Value)m.Storm.Meter.SpendPercent(Mathf.Clamp(cost.Value,1,80));m.Storm.Persist();
   heading=Aim(p);launchAt=Time.time;var c=p.GetComponent<LaunchCrouch>();if(c)c.BeginDeparture();
   // Starts from rest, so Move's acceleration limit shapes the whole ascent.
   r.linearVelocity=Vector3.zero;
   if(m.ThunderImpactEnabled.Value)ImpactVfx.Spawn(p.transform.position,Vector3.up,3);
  }
  public static Vector3 Move(StormFlight f,float dt,Rigidbody body){
   // A missing owner or body ends flight at once.
   if(!f.Active||!f.owner||!body){f.Stop();return Vector3.zero;}
   float delta=Mathf.Clamp(dt,0,.1f); bool freeze=Blocked(f.mod);
   Vector3 target=Vector3.zero;
   // An emergency landing targets a steady 5 units/s descent.
   if(f.EmergencyLanding)target=Vector3.down*5;
   else if(!freeze&&Propelling){heading=Vector3.RotateTowards(heading,Aim(f.owner),2.8f*delta,0).normalized;
    float speed=Mathf.Clamp(f.mod.FlightFastSpeed.Value,20,60);target=heading*speed;
    // For the first 0.22 s, upward speed is forced to at least 8, so aiming level or down still
    // lifts off.
    if(Time.time-launchAt<.22f)target.y=Mathf.Max(8, target.y);
   }
   // Speed changes by at most 90 units/s per second; from rest to 20 takes about 0.22 s. A frozen
   // flight hovers at zero velocity.
   Vector3 velocity=freeze?Vector3.zero:Vector3.MoveTowards(body.linearVelocity,target,90*delta);
   body.useGravity=false;
   // Sweep may stop flight, so Active is checked again before the velocity is applied.
   if(velocity.sqrMagnitude>1 && !freeze)f.Sweep(velocity,delta,velocity.magnitude);
   if(!f.Active)return Vector3.zero;
   body.linearVelocity=velocity;
   // Turns only the yaw, at up to 240 degrees/s, toward the horizontal aim.
   Vector3 face=Vector3.ProjectOnPlane(Aim(f.owner),Vector3.up); if(face.sqrMagnitude>.01f)body.MoveRotation(Quaternion.RotateTowards(body.rotation,Quaternion.LookRotation(face.normalized,Vector3.up),240*delta));
   return velocity;
  }
  static Texture2D Icon(){
   // Loading is tried only once; a missing file or an error leaves the icon null for good.
   if(iconTried)return flightIcon;iconTried=true;
   try{string path=System.IO.Path.Combine(System.IO.Path.GetDirectoryName(typeof(MjolnirPlugin).Assembly.Location),"Mjolnir_Flight_icon.png");
    // The 2x2 texture is a placeholder that LoadImage resizes to the image.
    if(System.IO.File.Exists(path)){flightIcon=new Texture2D(2,2,TextureFormat.RGBA32,false);ImageConversion.LoadImage(flightIcon,System.IO.File.ReadAllBytes(path));}
   }catch(System.Exception e){Debug.LogWarning("[Mjolnir] Flight icon: "+e.Message);}
   return flightIcon;
  }
  public static void DrawHud(){
  var m=MjolnirPlugin.Active;if(!m)return;Init(m);var p=Player.m_localPlayer;
  bool enough=m.InfiniteOvercharge.Value||m.Storm.Meter.Percent>=Mathf.Clamp(cost.Value,1,80);
  // Shown as usable while flying, or while on the ground with enough meter for the launch cost.
  bool usable=m.FlightEnabled.Value&&(m.Wings.Active||(p&&p.IsOnGround()&&enough));
  StormHud.Flight(Icon(),KeyLabel,cost.Value,usable,m.Wings.Active,m.Wings.EmergencyLanding,charging,ChargeFraction);
  }
  public static float ChargeFraction=>charging?LaunchRules.Progress(Time.time-began,Mathf.Clamp(chargeTime.Value,.2f,2)):0;
  public static void DrawSettings(){var m=MjolnirPlugin.Active;if(!m)return;Init(m);GUILayout.Space(12);GUILayout.Label(UiText.Text("DECOLAGEM COM O MARTELO | ")+KeyLabel);GUILayout.Label(UiText.Text("Segure ")+KeyLabel+UiText.Text(" no chao; solte apos carregar. No ar: voo direto, mouse guia, ")+KeyLabel+UiText.Text(" encerra. Sem WASD ou dois toques em Espaco."));Slider(UiText.Text("Custo da decolagem (%)"),cost,1,80);Slider(UiText.Text("Gasto do voo continuo (%/s)"),thrust,1,30);Slider(UiText.Text("Preparacao (s)"),chargeTime,.2f,2);}
  /// <summary>
  /// Clamps the value into range for the slider and writes the result back, so an out-of-range
  /// setting is corrected on first draw.
  /// </summary>
  static void Slider(string label,ConfigEntry<float> e,float min,float max){GUILayout.Label(label+UiText.Text(": ")+e.Value.ToString(UiText.Text("0.#")));e.Value=GUILayout.HorizontalSlider(Mathf.Clamp(e.Value,min,max),min,max);}
  public static void Defaults(){Init(MjolnirPlugin.Active);cost.Value=20;thrust.Value=12;chargeTime.Value=.7f;key.Value=new KeyboardShortcut(KeyCode.F,KeyCode.LeftShift);}
  public static string Help=>UiText.Text("Segure ")+KeyLabel+UiText.Text(" no chao por ")+chargeTime.Value.ToString(UiText.Text("0.#"))+UiText.Text(" s e solte: decolagem -")+cost.Value.ToString(UiText.Text("0.#"))+UiText.Text("%. Voo continuo: -")+thrust.Value.ToString(UiText.Text("0.#"))+UiText.Text("%/s, sem segurar teclas. Mouse guia; ")+KeyLabel+UiText.Text(" no ar encerra. Sem WASD; Espaco apenas salta no chao.");
 }
}
