// Stand-in for the game's character classes (global namespace, as the mod names them): health
// and the damage path Damage -> RPC_Damage -> ApplyDamage, factions, taming, stamina, equipment
// with its status effect, attacks that fire OnAttackTrigger at their trigger time, and motion on
// each fixed step through UpdateMotion. The methods the mod's Harmony patches name keep those
// names and parameters and are never inlined.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using UnityEngine;

public class Skills
{
    public enum SkillType { None, Swords, Knives, Clubs, Polearms, Spears, Blocking, Axes, Bows, ElementalMagic, BloodMagic, Unarmed, Pickaxes, WoodCutting }
}

public class HitData
{
    public enum HitType { Undefined, EnemyHit, PlayerHit, Fall, Drowning, Burning, Freezing, Poisoned, Water, Smoke, EdgeOfWorld, Impact }

    [Serializable]
    public struct DamageTypes
    {
        public float m_damage, m_blunt, m_slash, m_pierce, m_chop, m_pickaxe, m_fire, m_frost, m_lightning, m_poison, m_spirit;
        public void Modify(float f)
        {
            m_damage *= f; m_blunt *= f; m_slash *= f; m_pierce *= f; m_chop *= f; m_pickaxe *= f;
            m_fire *= f; m_frost *= f; m_lightning *= f; m_poison *= f; m_spirit *= f;
        }
        public float GetTotalDamage() => m_damage + m_blunt + m_slash + m_pierce + m_chop + m_pickaxe + m_fire + m_frost + m_lightning + m_poison + m_spirit;
        internal DamageTypes Plus(DamageTypes o, float times)
        {
            var d = this;
            d.m_damage += o.m_damage * times; d.m_blunt += o.m_blunt * times; d.m_slash += o.m_slash * times; d.m_pierce += o.m_pierce * times;
            d.m_chop += o.m_chop * times; d.m_pickaxe += o.m_pickaxe * times; d.m_fire += o.m_fire * times; d.m_frost += o.m_frost * times;
            d.m_lightning += o.m_lightning * times; d.m_poison += o.m_poison * times; d.m_spirit += o.m_spirit * times;
            return d;
        }
        public override string ToString()
        {
            var parts = new List<string>();
            void Add(string n, float v) { if (v > 0) parts.Add(n + " " + v.ToString("0.##", System.Globalization.CultureInfo.InvariantCulture)); }
            Add("damage", m_damage); Add("blunt", m_blunt); Add("slash", m_slash); Add("pierce", m_pierce); Add("chop", m_chop); Add("pickaxe", m_pickaxe);
            Add("fire", m_fire); Add("frost", m_frost); Add("lightning", m_lightning); Add("poison", m_poison); Add("spirit", m_spirit);
            return string.Join(", ", parts);
        }
    }

    public DamageTypes m_damage;
    public Vector3 m_point, m_dir;
    public float m_pushForce;
    public bool m_dodgeable, m_blockable, m_ranged;
    public Collider m_hitCollider;
    public short m_toolTier, m_itemLevel;
    public Skills.SkillType m_skill;
    public HitType m_hitType;
    Character attacker;
    public void SetAttacker(Character c) => attacker = c;
    public Character GetAttacker() => attacker;
    public float GetTotalDamage() => m_damage.GetTotalDamage();
    public void ApplyModifier(float multiplier) => m_damage.Modify(multiplier);
}

public class StatusEffect : ScriptableObject
{
    public string m_name = "", m_tooltip = "";
    public Sprite m_icon;
    public float m_ttl;
    public bool m_hidden;
    public int NameHash() => Stable.Hash(name);
    public StatusEffect Clone() { var copy = (StatusEffect)MemberwiseClone(); copy.name = name; return copy; }
}

public class SE_Stats : StatusEffect { public float m_speedModifier; }

static class Stable
{
    /// <summary>A string hash that is the same on every run (FNV-1a).</summary>
    internal static int Hash(string text) { unchecked { uint h = 2166136261; foreach (char c in text ?? "") h = (h ^ c) * 16777619; return (int)h; } }

    /// <summary>The printed line for damage taken by a character, piece or rock.</summary>
    internal static void ReportDamage(string name, HitData hit, float health)
    {
        var inv = System.Globalization.CultureInfo.InvariantCulture;
        Debug.Log("[Damage] " + name + " takes " + hit.GetTotalDamage().ToString("0.##", inv) + " (" + hit.m_damage + ") -> health " + health.ToString("0.##", inv));
    }
}

public class SEMan
{
    readonly Character owner;
    readonly List<StatusEffect> effects = new List<StatusEffect>();
    public SEMan(Character owner) { this.owner = owner; }
    public List<StatusEffect> GetStatusEffects() => effects;
    public bool HaveStatusEffect(int nameHash) => effects.Any(e => e.NameHash() == nameHash);
    public StatusEffect AddStatusEffect(int nameHash, bool resetTime = false)
    {
        var template = ObjectDB.instance ? ObjectDB.instance.GetStatusEffect(nameHash) : null;
        return template ? AddStatusEffect(template, resetTime) : null;
    }
    /// <summary>
    /// resetTime is ignored and m_ttl never counts down here, so an effect stays until it is
    /// removed, whereas the game's timed status effects run out.
    /// </summary>
    public StatusEffect AddStatusEffect(StatusEffect template, bool resetTime = false)
    {
        var existing = effects.FirstOrDefault(e => e.NameHash() == template.NameHash());
        if (existing) return existing;
        var effect = template.Clone();
        effects.Add(effect);
        return effect;
    }
    public bool RemoveStatusEffect(int nameHash, bool quiet = false) => effects.RemoveAll(e => e.NameHash() == nameHash) > 0;
    internal float SpeedModifier => effects.OfType<SE_Stats>().Sum(e => e.m_speedModifier);
}

public class BaseAI : MonoBehaviour
{
    /// <summary>Different factions are enemies, except tamed creatures and the players' side.</summary>
    public static bool IsEnemy(Character a, Character b)
    {
        if (!a || !b || a == b) return false;
        Character.Faction fa = a.GetFaction(), fb = b.GetFaction();
        if (fa == fb) return false;
        if ((fa == Character.Faction.Players && b.IsTamed()) || (fb == Character.Faction.Players && a.IsTamed())) return false;
        return true;
    }
}

/// <summary>A monster's melee: it strikes the nearest enemy within reach every two seconds.</summary>
public class MonsterAI : BaseAI
{
    public float m_damage = 10f, m_reach = 2f, m_interval = 2f;
    Character self; float next;
    void Awake() => self = GetComponent<Character>();
    void Update()
    {
        if (!self || self.IsDead() || Time.time < next) return;
        Character target = Character.GetAllCharacters().Where(c => c && !c.IsDead() && IsEnemy(self, c) && Vector3.Distance(c.transform.position, transform.position) <= m_reach)
            .OrderBy(c => Vector3.Distance(c.transform.position, transform.position)).FirstOrDefault();
        if (!target) return;
        next = Time.time + m_interval;
        var hit = new HitData { m_point = target.GetCenterPoint(), m_dir = (target.transform.position - transform.position).normalized, m_blockable = true, m_dodgeable = true };
        hit.m_damage.m_blunt = m_damage;
        hit.SetAttacker(self);
        target.Damage(hit);
    }
}

public class ZSyncAnimation : MonoBehaviour
{
    Animator animator;
    void Awake() => animator = GetComponentInChildren<Animator>();
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void SetTrigger(string name) { if (animator) animator.SetTrigger(name); }
}

public class CharacterAnimEvent : MonoBehaviour
{
    Character m_character;
    Animator m_animator;
    float m_pauseTimer;
    void Awake() { m_character = GetComponentInParent<Character>(); m_animator = GetComponent<Animator>(); }
    void FixedUpdate() => CustomFixedUpdate(Time.fixedDeltaTime);
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void CustomFixedUpdate(float fixedDeltaTime)
    {
        if (m_pauseTimer <= 0f) return;
        m_pauseTimer -= fixedDeltaTime;
        if (m_pauseTimer <= 0f && m_animator) m_animator.speed = 1f;
    }
    /// <summary>The hit pause: the animator all but stops for a moment.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void FreezeFrame(float delay) { m_pauseTimer = delay; if (m_animator) m_animator.speed = 0.0001f; }
}

[Serializable]
public class Attack
{
    public enum AttackType { Horizontal, Vertical, Projectile, None, Area, TriggerProjectile }
    /// <summary>Stand-in timing of every attack animation, in seconds at animator speed 1.</summary>
    internal const float TriggerTime = 0.35f, Length = 0.9f;
    public AttackType m_attackType;
    public string m_attackAnimation = "";
    public bool m_consumeItem;
    public float m_attackStamina, m_attackEitr, m_attackAdrenaline, m_attackUseAdrenaline, m_attackHealth, m_attackRange = 2f;
    public GameObject m_attackProjectile, m_spawnOnTrigger, m_spawnOnHit;
    public int m_attackChainLevels, m_attackRandomAnimations;
    [NonSerialized] Humanoid m_character;
    [NonSerialized] ItemDrop.ItemData m_weapon;
    [NonSerialized] float time;
    [NonSerialized] bool triggered;
    public Attack Clone() => (Attack)MemberwiseClone();
    internal void Start(Humanoid character, ItemDrop.ItemData weapon)
    {
        m_character = character; m_weapon = weapon;
        character.GetZAnim()?.SetTrigger(m_attackAnimation);
    }
    /// <summary>Advances the animation; false once it has ended.</summary>
    internal bool Update(float dt, float speed)
    {
        time += dt * speed;
        if (!triggered && time >= TriggerTime) { triggered = true; OnAttackTrigger(); }
        return time < Length;
    }
    [MethodImpl(MethodImplOptions.NoInlining)]
    void OnAttackTrigger()
    {
        if (m_attackType == AttackType.Horizontal || m_attackType == AttackType.Vertical) DoMeleeAttack();
    }
    /// <summary>Hits the enemies within range in front of the attacker.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    void DoMeleeAttack()
    {
        Vector3 origin = m_character.GetCenterPoint(), forward = m_character.transform.forward;
        // Targets are picked by the distance between centre points and a forward dot of at least
        // 0.3, with no physics query, whereas the game's melee sweeps for colliders.
        foreach (Character target in Character.GetAllCharacters().ToList())
        {
            Vector3 to = target.GetCenterPoint() - origin;
            if (target == m_character || target.IsDead() || to.magnitude > m_attackRange || Vector3.Dot(to.normalized, forward) < 0.3f || !BaseAI.IsEnemy(m_character, target)) continue;
            var hit = new HitData { m_damage = m_weapon.GetDamage(), m_point = target.GetCenterPoint(), m_dir = forward, m_skill = m_weapon.m_shared.m_skillType, m_blockable = true, m_dodgeable = true };
            hit.m_damage.Modify(0.4f + 0.6f * m_character.GetSkillFactor(m_weapon.m_shared.m_skillType));
            hit.SetAttacker(m_character);
            target.Damage(hit);
            m_character.GetComponentInChildren<CharacterAnimEvent>()?.FreezeFrame(0.15f);
        }
    }
}

public class Character : MonoBehaviour, IDestructible
{
    public enum Faction { Players, AnimalsVeg, ForestMonsters, Undead, Demon, MountainMonsters, SeaMonsters, PlainsMonsters, Boss, MistlandsMonsters, Dverger, PlayerSpawned }
    static readonly List<Character> characters = new List<Character>();
    public string m_name = "";
    public Faction m_faction = Faction.ForestMonsters;
    public bool m_tamed;
    public float m_health = 100f;
    public float m_speed = 4f, m_runSpeed = 7f, m_jumpForce = 8f;
    protected float health = -1f;
    protected Rigidbody m_body;
    protected Vector3 m_currentVel, m_rootMotion, m_moveDir;
    protected float m_lastGroundTouch, m_maxAirAltitude;
    protected bool m_run, wasGrounded = true;
    protected GameObject m_visual;
    protected Animator m_animator;
    protected ZSyncAnimation m_zanim;
    protected SEMan m_seman;
    protected Transform m_eye;
    public Vector3 m_lookDir = Vector3.forward;

    protected virtual void Awake()
    {
        m_body = GetComponent<Rigidbody>();
        m_visual = transform.Find("Visual")?.gameObject;
        m_animator = GetComponentInChildren<Animator>();
        m_zanim = GetComponent<ZSyncAnimation>();
        m_eye = transform.Find("Visual/Eye");
        m_seman = new SEMan(this);
        if (health < 0) health = m_health;
        m_maxAirAltitude = transform.position.y;
        characters.Add(this);
    }
    protected virtual void OnDestroy() => characters.Remove(this);
    public static List<Character> GetAllCharacters() => characters;

    public Faction GetFaction() => m_faction;
    public virtual bool IsPlayer() => false;
    public bool IsTamed() => m_tamed;
    public float GetHealth() => health;
    public void SetHealth(float value) => health = value;
    public bool IsDead() => health <= 0f;
    public virtual bool IsTeleporting() => false;
    public bool InCutscene() => false;
    public bool CanMove() => !IsDead();
    public virtual bool InAttack() => false;
    public bool IsDodgeInvincible() => false;
    public bool InMinorAction() => false;
    public bool IsSwimming() => false;
    public bool IsAttached() => false;
    public bool IsOnGround() => m_body ? m_body.IsGrounded : true;
    public Vector3 GetCenterPoint() => transform.position + Vector3.up * 0.9f;
    public Vector3 GetEyePoint() => m_eye ? m_eye.position : transform.position + Vector3.up * 1.6f;
    public Vector3 GetLookDir() => m_lookDir;
    public SEMan GetSEMan() => m_seman;
    public ZSyncAnimation GetZAnim() => m_zanim;
    public virtual float GetSkillFactor(Skills.SkillType skill) => 0f;
    public long GetOwner() => ZRoutedRpc.instance != null ? ZRoutedRpc.instance.m_id : 0L;
    public ZDOID GetZDOID() => new ZDOID(GetOwner(), (uint)GetInstanceID());

    void FixedUpdate()
    {
        if (IsDead()) return;
        float dt = Time.fixedDeltaTime;
        UpdateGroundContact(dt);
        UpdateMotion(dt);
        OnFixedStep(dt);
    }
    protected virtual void OnFixedStep(float dt) { }

    /// <summary>Landing, air time and fall damage, from the ground contact of the last physics step.</summary>
    void UpdateGroundContact(float dt)
    {
        bool grounded = IsOnGround();
        if (grounded)
        {
            if (!wasGrounded)
            {
                float fall = m_maxAirAltitude - transform.position.y;
                if (fall > 4f)
                {
                    var hit = new HitData { m_hitType = HitData.HitType.Fall, m_point = transform.position, m_dir = Vector3.down };
                    hit.m_damage.m_damage = Mathf.Clamp01((fall - 4f) / 16f) * 100f;
                    Damage(hit);
                }
                Land();
            }
            m_lastGroundTouch = 0f;
            m_maxAirAltitude = transform.position.y;
        }
        else { m_lastGroundTouch += dt; m_maxAirAltitude = Math.Max(m_maxAirAltitude, transform.position.y); }
        wasGrounded = grounded;
    }

    /// <summary>Walk or run along the move direction; gravity and ground come from the body.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    void UpdateMotion(float dt)
    {
        if (!m_body) return;
        float speed = (m_run ? m_runSpeed : m_speed) * (1f + m_seman.SpeedModifier);
        Vector3 v = m_body.linearVelocity, move = m_moveDir * speed;
        m_body.linearVelocity = new Vector3(move.x, v.y, move.z);
        m_currentVel = m_body.linearVelocity;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    protected void Jump(bool force = false)
    {
        if (!m_body || (!force && !IsOnGround())) return;
        m_zanim?.SetTrigger("jump");
        m_body.linearVelocity = new Vector3(m_body.linearVelocity.x, m_jumpForce, m_body.linearVelocity.z);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    void Land() { }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Damage(HitData hit)
    {
        if (!this || IsDead()) return;
        RPC_Damage(GetOwner(), hit);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    void RPC_Damage(long sender, HitData hit)
    {
        if (IsDead()) return;
        ApplyDamage(hit, true, true);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    void ApplyDamage(HitData hit, bool showDamageText, bool triggerEffects)
    {
        float total = hit.GetTotalDamage();
        if (total <= 0f) return;
        health -= total;
        Stable.ReportDamage(m_name, hit, Math.Max(0f, health));
        if (health <= 0f) { health = 0f; Debug.Log("[Death] " + m_name + " died"); }
    }
}

public class Humanoid : Character
{
    protected ItemDrop.ItemData m_rightItem;
    protected Attack m_currentAttack;
    GameObject rightVisual;
    public ItemDrop.ItemData GetCurrentWeapon() => m_rightItem;
    public override bool InAttack() => m_currentAttack != null;

    /// <summary>
    /// Every item goes to the right hand whatever its kind, whereas the game picks a slot by item
    /// type.
    /// </summary>
    public void EquipItem(ItemDrop.ItemData item)
    {
        UnequipItem();
        m_rightItem = item;
        item.m_equipped = true;
        Transform hand = GetComponentsInChildren<Transform>().FirstOrDefault(t => t.name == "RightHand_Attach");
        Transform attach = item.m_dropPrefab ? item.m_dropPrefab.transform.Find("attach") : null;
        if (hand && attach)
        {
            rightVisual = Instantiate(attach.gameObject, hand, false);
            rightVisual.name = "attach";
        }
        if (item.m_shared.m_equipStatusEffect) m_seman.AddStatusEffect(item.m_shared.m_equipStatusEffect);
    }

    public void UnequipItem()
    {
        if (m_rightItem == null) return;
        if (m_rightItem.m_shared.m_equipStatusEffect) m_seman.RemoveStatusEffect(m_rightItem.m_shared.m_equipStatusEffect.NameHash());
        m_rightItem.m_equipped = false;
        m_rightItem = null;
        m_currentAttack = null;
        if (rightVisual) DestroyImmediate(rightVisual);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool StartAttack(Character target, bool secondaryAttack)
    {
        if (InAttack() || IsDead() || m_rightItem == null) return false;
        Attack source = secondaryAttack ? m_rightItem.m_shared.m_secondaryAttack : m_rightItem.m_shared.m_attack;
        if (source == null || string.IsNullOrEmpty(source.m_attackAnimation)) return false;
        m_currentAttack = source.Clone();
        m_currentAttack.Start(this, m_rightItem);
        return true;
    }

    protected override void OnFixedStep(float dt)
    {
        if (m_currentAttack != null && !m_currentAttack.Update(dt, m_animator ? m_animator.speed : 1f)) m_currentAttack = null;
    }
}

public class Player : Humanoid
{
    public static Player m_localPlayer;
    static readonly List<Player> players = new List<Player>();
    public Dictionary<string, string> m_customData = new Dictionary<string, string>();
    public float m_stamina = 100f, m_maxStamina = 100f;
    public readonly Dictionary<Skills.SkillType, float> m_skillLevels = new Dictionary<Skills.SkillType, float>();
    public readonly List<ItemDrop.ItemData> m_hotbar = new List<ItemDrop.ItemData>();
    bool m_crouchToggled;

    protected override void Awake() { m_faction = Faction.Players; base.Awake(); players.Add(this); }
    protected override void OnDestroy() { players.Remove(this); base.OnDestroy(); }
    public static List<Player> GetAllPlayers() => players;
    public override bool IsPlayer() => true;
    public bool IsPVPEnabled() => false;
    public bool InDebugFlyMode() => false;
    public bool IsCrouching() => m_crouchToggled;
    public bool HaveStamina(float amount = 0f) => m_stamina >= amount;
    public void UseStamina(float amount) => m_stamina = Math.Max(0f, m_stamina - amount);
    public override float GetSkillFactor(Skills.SkillType skill) => m_skillLevels.TryGetValue(skill, out float level) ? Mathf.Clamp01(level / 100f) : 0f;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool TakeInput() => !IsDead() && !InventoryGui.IsVisible() && !Menu.IsVisible() && !Console.IsVisible() && !TextInput.IsVisible();

    [MethodImpl(MethodImplOptions.NoInlining)]
    void SetCrouch(bool crouch) => m_crouchToggled = crouch;

    /// <summary>Running stands the player up.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    void UpdateCrouch(float dt) { if (m_crouchToggled && m_run) SetCrouch(false); }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void StartGuardianPower() => Debug.Log("[Game] " + m_name + " uses the guardian power");

    /// <summary>Input for the local player: WASD, Shift to run, Space, mouse attacks, F, Ctrl, hotbar 1-8.</summary>
    void Update()
    {
        if (this != m_localPlayer || IsDead()) return;
        bool input = TakeInput();
        m_run = input && (Input.GetKey(KeyCode.LeftShift) || Input.GetKey(KeyCode.RightShift));
        Vector3 forward = Vector3.ProjectOnPlane(m_lookDir, Vector3.up).normalized, right = Vector3.Cross(Vector3.up, forward);
        Vector3 move = Vector3.zero;
        if (input)
        {
            if (Input.GetKey(KeyCode.W)) move += forward;
            if (Input.GetKey(KeyCode.S)) move -= forward;
            if (Input.GetKey(KeyCode.D)) move += right;
            if (Input.GetKey(KeyCode.A)) move -= right;
        }
        m_moveDir = move.normalized;
        if (input && Input.GetKeyDown(KeyCode.LeftControl)) SetCrouch(!m_crouchToggled);
        UpdateCrouch(Time.deltaTime);
        if (!input) return;
        if (Input.GetKeyDown(KeyCode.Space)) Jump();
        if (Input.GetKeyDown(KeyCode.Mouse0)) StartAttack(null, false);
        if (Input.GetKeyDown(KeyCode.Mouse1)) StartAttack(null, true);
        if (Input.GetKeyDown(KeyCode.F)) StartGuardianPower();
        for (int i = 0; i < m_hotbar.Count && i < 8; i++)
            if (Input.GetKeyDown(KeyCode.Alpha1 + i))
            {
                if (m_rightItem == m_hotbar[i]) UnequipItem(); else EquipItem(m_hotbar[i]);
            }
    }
}
