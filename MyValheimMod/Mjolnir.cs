/*
 * Adds a timed Consecration ability and remappable hotkeys for a hammer weapon, both configured
 * through BepInEx entries that are bound lazily on first use. Consecration spends the storm meter,
 * then broadcasts a routed RPC that carries the caster's ZDOID, duration and reduction. Every
 * client keeps a grant per caster ID and uses the strongest live grant to scale incoming damage in
 * a Harmony prefix on Character.RPC_Damage. Update fires the local aura pulse once per second.
 * Keybinds supplies edge-triggered and held key checks with exact modifier matching, runs the
 * in-menu capture UI, and patches crouch and guardian-power input so they do not clash with the
 * shortcuts.
 */
using BepInEx;
using BepInEx.Configuration;
using HarmonyLib;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using UnityEngine;
using UnityEngine.Rendering;
using UnityEngine.UI;
namespace MyValheimMod
{
    /// <summary>
    /// Static state runs from Prepare to Update to Receive to BeforeDamage. The config entries can
    /// be null until Prepare has run, so the public getters fall back to built-in defaults.
    /// </summary>
    public static class Consecration
    {
        const string Rpc = "Tallaza_Mjolnir_Consecration_v1";
        static MjolnirPlugin configured;
        static ConfigEntry<float> cost,duration,cooldown,reduction;
        /// <summary>
        /// registered remembers which ZRoutedRpc instance already holds the handler, so a new
        /// network session registers it again. recipient remembers the local player that the grants
        /// belong to.
        /// </summary>
        static Harmony harmony; static ZRoutedRpc registered;
        static Player caster,recipient; static float end,nextCast,nextPulse;
        /// <summary>
        /// Grants are keyed by the caster's ZDOID. A caster who casts again overwrites their own
        /// entry, so blessings from one source never stack.
        /// </summary>
        static readonly Dictionary<ZDOID,Grant> grants=new Dictionary<ZDOID,Grant>();
        sealed class Grant{public Player Source;public float End,Reduction;}
        /// <summary>
        /// True only on the casting client, and only while the timer runs and the caster is alive,
        /// not teleporting and still holding the hammer. If any of these fails, the next Update
        /// cancels the cast.
        /// </summary>
        public static bool Active{get{return caster&&caster==Player.m_localPlayer&&Time.time<end&&!caster.IsDead()&&!caster.IsTeleporting()&&MjolnirPlugin.IsMjolnir(caster.GetCurrentWeapon());}}
        /// <summary>
        /// NaN or infinity returns the fallback, and any other value is clamped. For example, a
        /// cost of 5 becomes 10, 200 becomes 80, and NaN becomes 30.
        /// </summary>
        static float Bound(float v,float lo,float hi,float fallback){return float.IsNaN(v)||float.IsInfinity(v)?fallback:Mathf.Clamp(v,lo,hi);}
        public static float Cost{get{return Bound(cost==null?30f:cost.Value,10f,80f,30f);}}
        public static float Cooldown{get{return Bound(cooldown==null?25f:cooldown.Value,10f,90f,25f);}}
        public static float Remaining{get{return Mathf.Max(0f,nextCast-Time.time);}}
        public static float DurationRemaining{get{return Active?Mathf.Max(0f,end-Time.time):0f;}}
        /// <summary>
        /// Call this before reading the config entries. It is safe to call repeatedly and only
        /// redoes the steps whose inputs have changed.
        /// </summary>
        public static void Prepare(MjolnirPlugin m)
        {
            if(configured!=m)
            {
                configured=m;
                cost=m.Config.Bind("Consecration","CostPercent",30f,"Activation cost in percent. No additional cost per pulse.");
                duration=m.Config.Bind("Consecration","DurationSeconds",8f,"Blessing and damaging aura duration.");
                cooldown=m.Config.Bind("Consecration","CooldownSeconds",25f,"Cooldown from activation; infinite energy does not bypass this.");
                reduction=m.Config.Bind("Consecration","DamageReductionPercent",10f,"Damage reduction for wielder and friendly players within 3m at cast. Multiple blessings use the strongest value, never add.");
            }
            if(harmony==null)
            {
                harmony=new Harmony("com.seunome.mjolnir.consecration");
                harmony.Patch(AccessTools.Method(typeof(Character),"RPC_Damage",new Type[]{typeof(long),typeof(HitData)}),prefix:new HarmonyMethod(typeof(Consecration),"BeforeDamage"));
            }
            // A new RPC instance means a new session, so stale grants are dropped. Setting
            // recipient to null forces the reset below whenever a local player exists.
            if(registered!=ZRoutedRpc.instance&&ZRoutedRpc.instance!=null)
            {
                registered=ZRoutedRpc.instance;
                registered.Register<ZDOID,float,float>(Rpc,Receive);
                grants.Clear();
                recipient=null;
            }
            // A different local player invalidates every grant and the caster timing, and it also
            // resets the cooldown to zero.
            if(recipient!=Player.m_localPlayer)
            {
                recipient=Player.m_localPlayer;
                grants.Clear();
                end=nextCast=0f;
                caster=null;
            }
            // Keys are gathered first and removed afterwards, because removing entries while
            // enumerating a Dictionary throws.
            var expired=new List<ZDOID>();
            foreach(var kv in grants)
                if(Time.time>=kv.Value.End||!kv.Value.Source||kv.Value.Source.IsDead()||!MjolnirPlugin.IsMjolnir(kv.Value.Source.GetCurrentWeapon())||!recipient||recipient.IsDead())
                    expired.Add(kv.Key);
            foreach(var id in expired)
                grants.Remove(id);
        }
        /// <summary>
        /// Handler for both cast and cancel messages. A message is accepted only when the ZDOID
        /// belongs to a loaded player whose owner is the sending peer, so a peer cannot act for
        /// another player's character.
        /// </summary>
        static void Receive(long sender,ZDOID id,float seconds,float percent)
        {
            Player who=null;
            foreach(Player p in Player.GetAllPlayers())
                if(p&&p.GetZDOID().Equals(id)&&p.GetOwner()==sender){who=p;break;}
            if(!who||float.IsNaN(seconds)||float.IsInfinity(seconds)||float.IsNaN(percent)||float.IsInfinity(percent))return;
            // Zero or a negative duration is the cancel signal sent by Cancel.
            if(seconds<=0f)
            {
                grants.Remove(id);
                return;
            }
            if(who.IsDead()||!MjolnirPlugin.IsMjolnir(who.GetCurrentWeapon()))return;
            // The effect plays for every valid caster, even on clients that are too far away to
            // receive the blessing.
            ConsecrationCast.Play(who);
            Player local=Player.m_localPlayer;
            if(!local||local.IsDead())return;
            // Other players are blessed only within 3 m of the caster at cast time, and never when
            // both have PvP enabled. Moving away later does not remove the grant.
            if(local!=who&&((local.IsPVPEnabled()&&who.IsPVPEnabled())||Vector3.Distance(local.GetCenterPoint(),who.GetCenterPoint())>3f))return;
            // Values are clamped again on receipt. For example, seconds=30 and percent=50 store
            // End=now+12 and Reduction=0.2.
            grants[id]=new Grant{Source=who,End=Time.time+Mathf.Clamp(seconds,1f,12f),Reduction=Mathf.Clamp(percent,0f,20f)*0.01f};
        }
        static void Broadcast(Player p,float seconds,float percent)
        {
            // Without a network instance, the handler is called directly, using the player's own
            // owner as sender so the ownership check passes.
            if(ZRoutedRpc.instance!=null)ZRoutedRpc.instance.InvokeRoutedRPC(0L,Rpc,p.GetZDOID(),seconds,percent);
            else Receive(p.GetOwner(),p.GetZDOID(),seconds,percent);
        }
        /// <summary>
        /// Sends the zero-duration message so clients drop this caster's grant. The cooldown timer
        /// is left untouched.
        /// </summary>
        public static void Cancel()
        {
            if(caster){Broadcast(caster,0f,0f);caster=null;}
            end=0f;
        }
        /// <summary>
        /// Call once per frame. It handles cancelling, key activation and the one-second damage
        /// pulse, in that order.
        /// </summary>
        public static void Update(MjolnirPlugin m,bool equipped,bool damageEnabled,float radius,float damage)
        {
            if(caster&&(!Active||!equipped))Cancel();
            Player p=Player.m_localPlayer;
            if(!p)return;
            // Activation needs the key edge, the hammer equipped, the cooldown expired, no active
            // cast, and no menu, strike, storm or flight charge in progress.
            if(Keybinds.ConsecrationDown()&&equipped&&!m.MenuPanel.Open&&!StormAbility.InterfaceOpen()&&!m.Strike.Busy&&!m.Storm.Busy&&!LaunchFlight.Charging&&Remaining<=0f&&!Active)
            {
                // Infinite overcharge skips both the meter check and the spending, but not the
                // cooldown.
                if(!m.InfiniteOvercharge.Value&&m.Storm.Meter.Percent<Cost){MessageHud.instance?.ShowMessage(MessageHud.MessageType.Center,UiText.Text("Sobrecarga insuficiente para Consagracao."));return;}
                if(!m.InfiniteOvercharge.Value&&!m.Storm.Meter.SpendPercent(Cost))return;
                m.Storm.Persist();
                caster=p;
                // end and nextCast both count from this moment. With defaults, the aura lasts 8 s
                // and the next cast is allowed 25 s after activation.
                end=Time.time+Bound(duration.Value,1f,12f,8f);
                nextCast=Time.time+Cooldown;
                // Setting nextPulse to now makes the first pulse fire in this same call.
                nextPulse=Time.time;
                Broadcast(p,end-Time.time,Bound(reduction.Value,0f,20f,10f));
                ThorFlightPose pose=p.GetComponent<ThorFlightPose>();
                // BeginLightning is looked up by name through reflection and invoked with no
                // arguments.
                if(pose)AccessTools.Method(typeof(ThorFlightPose),"BeginLightning").Invoke(pose,null);
                MessageHud.instance?.ShowMessage(MessageHud.MessageType.Center,UiText.Text("Consagracao: protecao e aura de raios!"));
            }
            // Pulses run only on the caster's client and cost no extra meter. radius and damage
            // come from the caller.
            if(!Active||Time.time<nextPulse)return;
            nextPulse=Time.time+1f;
            if(damageEnabled)StormBalance.Damage(p,StormBalance.Targets(p,p.GetCenterPoint(),radius),damage,false);
            if(m.LightningEnabled.Value)StormVfx.Gather(p.transform.position+Vector3.up*.2f+p.transform.right*.7f,p.transform.position+Vector3.up*1.6f);
        }
        /// <summary>
        /// Harmony prefix on RPC_Damage(long, HitData). __1 is the HitData argument, and it is
        /// scaled before the original method runs.
        /// </summary>
        public static void BeforeDamage(Character __instance,HitData __1)
        {
            Player local=Player.m_localPlayer;
            if(!local||__instance!=local||local.IsDead()||__1==null)return;
            float best=0f;
            // Expiry and the source's state are checked again here, because pruning only happens
            // when Prepare runs.
            foreach(var g in grants.Values)
                if(Time.time<g.End&&g.Source&&!g.Source.IsDead()&&MjolnirPlugin.IsMjolnir(g.Source.GetCurrentWeapon()))
                    best=Mathf.Max(best,g.Reduction);
            // Only the largest reduction applies. For example, grants of 0.1 and 0.2 give
            // ApplyModifier(0.8).
            if(best>0f)__1.ApplyModifier(1f-best);
        }
        public static string Help{get{return UiText.Text("CONSAGRACAO | ")+Keybinds.ConsecrationLabel+" | "+Cost.ToString("0")+UiText.Text("% de energia | ")+(duration==null?8f:Bound(duration.Value,1f,12f,8f)).ToString("0")+UiText.Text(" s | Recarga: ")+Cooldown.ToString("0")+UiText.Text(" s. Reducao de dano: ")+(reduction==null?10f:Bound(reduction.Value,0f,20f,10f)).ToString("0")+UiText.Text("%. Protege voce e aliados em 3 m na ativacao. Aura ofensiva acompanha apenas o portador, sem gasto por pulso. Nao acumula protecao. Regeneracao pausada enquanto ativa.");}}
        /// <summary>
        /// The slider writes straight into the config entry on every GUI pass. The label shows the
        /// value rounded to a whole number.
        /// </summary>
        static void Slider(string label,ConfigEntry<float> e,float lo,float hi){GUILayout.Label(UiText.Text(label)+": "+e.Value.ToString("0"));e.Value=GUILayout.HorizontalSlider(e.Value,lo,hi);}
        public static void DrawSettings()
        {
            // Prepare must run first, because Slider dereferences the entries and would fail on
            // null.
            Prepare(MjolnirPlugin.Active);
            GUILayout.Space(12);
            GUILayout.Label(UiText.Text("CONSAGRACAO"));
            ConsecrationSound.DrawSettings();
            GUILayout.Label(Help);
            Slider(UiText.Text("Custo de ativacao (%)"),cost,10f,80f);
            Slider(UiText.Text("Duracao da Consagracao (s)"),duration,1f,12f);
            Slider(UiText.Text("Recarga da Consagracao (s)"),cooldown,10f,90f);
            Slider(UiText.Text("Reducao de dano (%)"),reduction,0f,20f);
            GUILayout.Label(UiText.Text("Protecao de aliados requer o mod instalado em todos os clientes. Jogadores com PvP ativo entre si nao recebem protecao."));
        }
        /// <summary>
        /// Prepare binds the entries before they are assigned. The sound settings are reset
        /// together with these values.
        /// </summary>
        public static void Defaults(){Prepare(MjolnirPlugin.Active);cost.Value=30f;duration.Value=8f;cooldown.Value=25f;reduction.Value=10f;ConsecrationSound.Defaults();}
    }
    /// <summary>
    /// Modifier masks use bit 1 for Shift, 2 for Ctrl and 4 for Alt.
    /// </summary>
    public static class KeyRules
    {
        /// <summary>
        /// Recognises the old flight defaults: Space with exactly Shift or exactly Ctrl, or H with
        /// no modifier.
        /// </summary>
        public static bool LegacyFlight(bool space,bool h,int mask){return (space&&(mask==1||mask==2))||(h&&mask==0);}
        public static int Mask(bool shift,bool ctrl,bool alt){return (shift?1:0)|(ctrl?2:0)|(alt?4:0);}
        /// <summary>
        /// Matching is exact, so holding Shift+Ctrl does not fire a Shift-only shortcut.
        /// </summary>
        public static bool Match(int needed,int held){return needed==held;}
        /// <summary>
        /// Shortcuts clash only when the main key and the full modifier mask are both equal.
        /// </summary>
        public static bool Collides(int keyA,int maskA,int keyB,int maskB){return keyA==keyB&&maskA==maskB;}
    }
    public static class Keybinds
    {
        /// <summary>
        /// The slot order (flight, throw, lightning, menu, HUD, consecration) matches names and the
        /// indices used throughout.
        /// </summary>
        static readonly ConfigEntry<KeyboardShortcut>[] keys=new ConfigEntry<KeyboardShortcut>[6];
        static readonly string[] names=new []{"Voo / decolagem","Arremesso","Relampago","Abrir menu","Mostrar / ocultar HUD","Consagracao"};
        /// <summary>
        /// capture holds the slot index being rebound, or -1. quietUntil blocks key-down checks
        /// briefly after a rebind.
        /// </summary>
        static MjolnirPlugin configured; static int capture=-1; static string status=""; static float quietUntil;
        /// <summary>
        /// m_run and SetCrouch are private members, reached through reflection.
        /// </summary>
        static readonly FieldInfo Run=AccessTools.Field(typeof(Character),"m_run");
        static readonly MethodInfo SetCrouch=AccessTools.Method(typeof(Player),"SetCrouch",new[]{typeof(bool)});
        public struct RunState{public bool Changed,Value;}
        static Harmony harmony;
        /// <summary>
        /// Binds the entries once per plugin instance. It runs the one-time migration and installs
        /// the input patches.
        /// </summary>
        static void Init()
        {
            MjolnirPlugin m=MjolnirPlugin.Active;
            if(!m||configured==m)return;
            configured=m;
            keys[0]=m.Config.Bind("HammerFlight","LaunchShortcut",new KeyboardShortcut(KeyCode.F,KeyCode.LeftShift),"Hold Shift+F to prepare; release F to launch. Press again in flight to stop. Editable in the mod menu.");
            keys[1]=m.Config.Bind("Hotkeys","Throw",new KeyboardShortcut(m.ThrowKey.Value),"Throw/return animation shortcut. Supports Shift, Ctrl and Alt modifiers.");
            keys[2]=m.Config.Bind("Hotkeys","Lightning",new KeyboardShortcut(KeyCode.G,KeyCode.LeftShift),"Aimed lightning shortcut.");
            keys[3]=m.Config.Bind("Hotkeys","Menu",new KeyboardShortcut(KeyCode.F9),"Open/close mod settings.");
            keys[4]=m.Config.Bind("Hotkeys","ToggleHud",new KeyboardShortcut(KeyCode.F10),"Show/hide the Mjolnir HUD.");
            keys[5]=m.Config.Bind("Hotkeys","Consecration",new KeyboardShortcut(KeyCode.H),"Consecrate the hammer: protective blessing and enemy-only lightning aura. Editable in F9.");
            ConfigEntry<int> revision=m.Config.Bind("Hotkeys","Revision",0,"Migrates previous default flight shortcuts to Shift+F once.");
            // The migration runs once. Revision is set to 1 and saved whether or not the old
            // flight key matched.
            if(revision.Value<1)
            {
                KeyboardShortcut old=keys[0].Value;
                if(KeyRules.LegacyFlight(old.MainKey==KeyCode.Space,old.MainKey==KeyCode.H,Flags(old)))
                    keys[0].Value=new KeyboardShortcut(KeyCode.F,KeyCode.LeftShift);
                revision.Value=1;m.Config.Save();
            }
            if(harmony==null)
            {
                harmony=new Harmony("com.seunome.mjolnir.shortcuts");
                harmony.Patch(AccessTools.Method(typeof(Player),"UpdateCrouch",new[]{typeof(float)}),new HarmonyMethod(typeof(Keybinds),"BeforeCrouch"),new HarmonyMethod(typeof(Keybinds),"AfterCrouch"));
                harmony.Patch(AccessTools.Method(typeof(Player),"StartGuardianPower",Type.EmptyTypes),new HarmonyMethod(typeof(Keybinds),"GuardianPrefix"));
            }
        }
        public static ConfigEntry<KeyboardShortcut> Flight{get{Init();return keys[0];}}
        public static bool Capturing{get{return capture>=0&&MjolnirPlugin.Active&&MjolnirPlugin.Active.MenuPanel.Open;}}
        /// <summary>
        /// Key-down checks are muted while capturing, and for 0.2 s after a shortcut is saved, so
        /// the key press that set the shortcut does not also trigger its action.
        /// </summary>
        static bool Suppressed{get{return Capturing||Time.unscaledTime<quietUntil;}}
        static bool Shift{get{return Input.GetKey(KeyCode.LeftShift)||Input.GetKey(KeyCode.RightShift);}}
        static bool Ctrl{get{return Input.GetKey(KeyCode.LeftControl)||Input.GetKey(KeyCode.RightControl);}}
        static bool Alt{get{return Input.GetKey(KeyCode.LeftAlt)||Input.GetKey(KeyCode.RightAlt);}}
        /// <summary>
        /// Left and right variants map to the same bit. For example, RightCtrl plus LeftAlt gives
        /// 6.
        /// </summary>
        static int Flags(KeyboardShortcut shortcut)
        {
            int f=0;
            foreach(KeyCode k in shortcut.Modifiers)
            {
                if(k==KeyCode.LeftShift||k==KeyCode.RightShift)f|=1;
                if(k==KeyCode.LeftControl||k==KeyCode.RightControl)f|=2;
                if(k==KeyCode.LeftAlt||k==KeyCode.RightAlt)f|=4;
            }
            return f;
        }
        public static bool ModifiersMatch(KeyboardShortcut shortcut)
        {
            if(!KeyRules.Match(Flags(shortcut),KeyRules.Mask(Shift,Ctrl,Alt)))return false;
            // Non-modifier extra keys in the shortcut must also be held.
            foreach(KeyCode k in shortcut.Modifiers){if(!Modifier(k)&&!Input.GetKey(k))return false;}
            return true;
        }
        static bool Modifier(KeyCode k){return k==KeyCode.LeftShift||k==KeyCode.RightShift||k==KeyCode.LeftControl||k==KeyCode.RightControl||k==KeyCode.LeftAlt||k==KeyCode.RightAlt;}
        /// <summary>
        /// Held ignores suppression. StrikeHeld adds it, while GuardianPrefix deliberately reads
        /// raw held state.
        /// </summary>
        static bool Held(int i){Init();return keys[i]!=null&&keys[i].Value.MainKey!=KeyCode.None&&ModifiersMatch(keys[i].Value)&&Input.GetKey(keys[i].Value.MainKey);}
        static bool Down(int i){Init();return !Suppressed&&keys[i]!=null&&keys[i].Value.MainKey!=KeyCode.None&&ModifiersMatch(keys[i].Value)&&Input.GetKeyDown(keys[i].Value.MainKey);}
        public static bool ConsecrationDown(){return Down(5);}
        public static string ConsecrationLabel{get{return Label(5);}}
        public static bool FlightDown(){return Down(0);}
        /// <summary>
        /// Throw is refused while the lightning or flight combination is also held.
        /// </summary>
        public static bool ThrowDown(KeyCode ignored){return Down(1)&&!Held(2)&&!Held(0);}
        public static bool StrikeDown(KeyCode ignored){return Down(2);}
        public static bool StrikeHeld(){return !Suppressed&&Held(2);}
        /// <summary>
        /// Leaving capture mode with the menu closed stops a pending rebind from muting the other
        /// keys.
        /// </summary>
        public static bool MenuDown(KeyCode ignored){if(capture>=0&&MjolnirPlugin.Active&&!MjolnirPlugin.Active.MenuPanel.Open)capture=-1;return Down(3);}
        public static bool HudDown(KeyCode ignored){return Down(4);}
        /// <summary>
        /// Alpha keys show as their digit, for example Alpha3 shows as 3. Other keys show their
        /// enum name in upper case.
        /// </summary>
        static string Main(KeyCode k){if(k==KeyCode.Space)return UiText.Text("ESP");if(k>=KeyCode.Alpha0&&k<=KeyCode.Alpha9)return (k-KeyCode.Alpha0).ToString();return k.ToString().ToUpperInvariant();}
        static string Format(KeyboardShortcut shortcut){int f=Flags(shortcut);return (((f&1)!=0)?UiText.Text("SHIFT+"):UiText.Text(""))+(((f&2)!=0)?UiText.Text("CTRL+"):UiText.Text(""))+(((f&4)!=0)?UiText.Text("ALT+"):UiText.Text(""))+Main(shortcut.MainKey);}            
        static string Label(int i){Init();return keys[i]==null?"":Format(keys[i].Value);}            
        public static string FlightLabel{get{return Label(0);}}
        public static string ThrowLabel{get{return Label(1);}}
        public static string StrikeLabel{get{return Label(2);}}
        public static string MenuLabel{get{return Label(3);}}
        public static string HudLabel{get{return Label(4);}}
        public static string FlightMainLabel{get{Init();return Main(keys[0].Value.MainKey);}}
        public static string HeaderHint(){return ThrowLabel+UiText.Text(": arremesso | ")+HudLabel+UiText.Text(": mostrar/ocultar HUD | ")+MenuLabel+UiText.Text(": fechar");}
        public static string HudHint(){return UiText.Text("Exibir HUD do Mjolnir (")+HudLabel+UiText.Text(")");}
        public static string StrikeHint(){return UiText.Text("RELAMPAGO NA MIRA | ")+StrikeLabel;}
        /// <summary>
        /// Harmony prefix on UpdateCrouch. While flight is charging for the local player, it stores
        /// m_run, turns it off and forces crouch.
        /// </summary>
        public static void BeforeCrouch(Player __instance,ref RunState __state)
        {
            if(!MjolnirPlugin.Active||__instance!=Player.m_localPlayer||!LaunchFlight.Charging)return;
            __state.Changed=true;__state.Value=(bool)Run.GetValue(__instance);Run.SetValue(__instance,false);SetCrouch.Invoke(__instance,new object[]{true});
        }
        /// <summary>
        /// The postfix restores running only when the prefix changed it, because __state defaults
        /// to Changed=false.
        /// </summary>
        public static void AfterCrouch(Player __instance,RunState __state){if(__state.Changed&&__instance)Run.SetValue(__instance,__state.Value);}        
        /// <summary>
        /// Returning false skips StartGuardianPower. It is blocked during capture, and while the
        /// hammer is equipped and any mod shortcut is held.
        /// </summary>
        public static bool GuardianPrefix(Player __instance)
        {
            if(!MjolnirPlugin.Active||__instance!=Player.m_localPlayer)return true;
            if(Capturing)return false;
            if(!MjolnirPlugin.IsMjolnir(__instance.GetCurrentWeapon()))return true;
            return !Held(0)&&!Held(1)&&!Held(2)&&!Held(3)&&!Held(4)&&!Held(5);
        }
        public static void RestoreDefaults()
        {
            Init();
            keys[0].Value=new KeyboardShortcut(KeyCode.F,KeyCode.LeftShift);
            keys[1].Value=new KeyboardShortcut(KeyCode.G);
            keys[2].Value=new KeyboardShortcut(KeyCode.G,KeyCode.LeftShift);
            keys[3].Value=new KeyboardShortcut(KeyCode.F9);
            keys[4].Value=new KeyboardShortcut(KeyCode.F10);
            keys[5].Value=new KeyboardShortcut(KeyCode.H);
            // configured is non-null here because Init has run, provided a plugin is active.
            capture=-1;configured.Config.Save();
        }
        public static void DrawSettings()
        {
            Init();
            // Removing keyboard focus from GUI controls keeps captured keys from reaching text
            // fields.
            if(Capturing)GUIUtility.keyboardControl=0;
            GUILayout.Space(12);
            GUILayout.Label(UiText.Text("ATALHOS PERSONALIZAVEIS"));
            GUILayout.Label(UiText.Text("Clique em Alterar e pressione a combinacao. Shift, Ctrl e Alt sao aceitos. Escolha teclas livres no jogo e nos outros mods."));
            for(int i=0;i<keys.Length;i++)
            {
                GUILayout.BeginHorizontal();
                GUILayout.Label(UiText.Text(names[i]));GUILayout.FlexibleSpace();GUILayout.Label(Format(keys[i].Value),GUILayout.Width(150));
                if(GUILayout.Button(UiText.Text("Alterar"),GUILayout.Width(75))){capture=i;status=UiText.Text("Pressione o novo atalho. Esc cancela.");}
                GUILayout.EndHorizontal();
            }
            if(GUILayout.Button(UiText.Text("Restaurar atalhos padrao"))){RestoreDefaults();status=UiText.Text("Atalhos restaurados.");}
            GUILayout.Label(capture>=0?UiText.Text(names[capture])+UiText.Text(": ")+status:status);
            if(capture>=0)
            {
                Event e=Event.current;
                if(e.type==EventType.KeyDown)
                {
                    if(e.keyCode==KeyCode.Escape){capture=-1;status=UiText.Text("");e.Use();return;}
                    // A bare modifier press is ignored, and capture waits for a main key.
                    if(e.keyCode!=KeyCode.None&&!Modifier(e.keyCode))
                    {
                        List<KeyCode> mods=new List<KeyCode>();
                        // Modifiers are read from the event or the physical keys and always stored
                        // as left variants. Flags treats both sides the same.
                        if(e.shift||Shift)mods.Add(KeyCode.LeftShift);
                        if(e.control||Ctrl)mods.Add(KeyCode.LeftControl);
                        if(e.alt||Alt)mods.Add(KeyCode.LeftAlt);
                        KeyboardShortcut chosen=new KeyboardShortcut(e.keyCode,mods.ToArray());
                        bool taken=false;
                        for(int i=0;i<keys.Length;i++)
                            if(i!=capture&&KeyRules.Collides((int)chosen.MainKey,Flags(chosen),(int)keys[i].Value.MainKey,Flags(keys[i].Value))) taken=true;
                        // When the shortcut is taken, capture stays open so another key can be
                        // tried.
                        if(taken)status=UiText.Text("Esse atalho ja esta em uso por outra acao do Mjolnir.");
                        else{keys[capture].Value=chosen;configured.Config.Save();capture=-1;status=UiText.Text("Atalho salvo.");quietUntil=Time.unscaledTime+.2f;}
                        e.Use();
                    }
                }
            }
        }
    }
}
