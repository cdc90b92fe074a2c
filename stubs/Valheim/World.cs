// Stand-in for the game's world services and items (global namespace, as the mod names them):
// ObjectDB with items, recipes and status effects by name hash, ItemDrop and its item data,
// building pieces and rocks as destructibles with health, the terrain marker, ZRoutedRpc
// delivering on this machine, the message HUD (printed), camera shake (counted), localization,
// and the interface visibility checks. Written for this project's host, not the game's code.
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

public class ItemDrop : MonoBehaviour
{
    public ItemData m_itemData = new ItemData();

    [Serializable]
    public class ItemData
    {
        public SharedData m_shared = new SharedData();
        public int m_quality = 1;
        public float m_durability = 100f;
        public bool m_equipped;
        [NonSerialized] public GameObject m_dropPrefab;
        public HitData.DamageTypes GetDamage() => GetDamage(m_quality);
        public HitData.DamageTypes GetDamage(int quality) => m_shared.m_damages.Plus(m_shared.m_damagesPerLevel, Math.Max(0, quality - 1));
        public float GetMaxDurability() => m_shared.m_maxDurability + Math.Max(0, m_quality - 1) * m_shared.m_durabilityPerLevel;

        [Serializable]
        public class SharedData
        {
            public string m_name = "", m_description = "";
            public int m_maxQuality = 1, m_toolTier;
            public HitData.DamageTypes m_damages, m_damagesPerLevel;
            public float m_maxDurability = 100f, m_durabilityPerLevel = 50f, m_movementModifier, m_attackForce;
            public bool m_useDurability = true;
            public Skills.SkillType m_skillType = Skills.SkillType.Clubs;
            public Attack m_attack = new Attack(), m_secondaryAttack = new Attack();
            public StatusEffect m_equipStatusEffect;
            public Sprite[] m_icons = new Sprite[0];
        }
    }
}

public class Piece : MonoBehaviour
{
    public string m_name = "";
    public long m_creator;
    public bool IsPlacedByPlayer() => m_creator != 0L;

    public class Requirement { public string m_resItem; public int m_amount, m_amountPerLevel; public bool m_recover; }
}

public class Recipe : ScriptableObject
{
    public ItemDrop m_item;
    public int m_amount = 1, m_minStationLevel = 1;
    public string m_craftingStation = "", m_repairStation = "";
    public Piece.Requirement[] m_resources = new Piece.Requirement[0];
}

public interface IDestructible { void Damage(HitData hit); }

/// <summary>A building piece or rock with health; it breaks at zero.</summary>
public class Destructible : MonoBehaviour, IDestructible
{
    public float m_health = 100f;
    public void Damage(HitData hit)
    {
        if (!this || m_health <= 0f) return;
        float total = hit.GetTotalDamage();
        m_health = Math.Max(0f, m_health - total);
        Stable.ReportDamage(name, hit, m_health);
        if (m_health <= 0f) { Debug.Log("[Destroyed] " + name); Destroy(gameObject); }
    }
}

public class Heightmap : MonoBehaviour { }

public class ZSFX : MonoBehaviour { public AudioClip[] m_audioClips = new AudioClip[0]; }

public class ObjectDB : MonoBehaviour
{
    public static ObjectDB instance;
    public List<GameObject> m_items = new List<GameObject>();
    public List<Recipe> m_recipes = new List<Recipe>();
    public List<StatusEffect> m_StatusEffects = new List<StatusEffect>();
    public GameObject GetItemPrefab(string name) => m_items.FirstOrDefault(i => i && i.name == name);
    public StatusEffect GetStatusEffect(int nameHash) => m_StatusEffects.FirstOrDefault(s => s && s.NameHash() == nameHash);
}

public class ZNetScene : MonoBehaviour
{
    public static ZNetScene instance;
    public List<GameObject> m_prefabs = new List<GameObject>();
    public GameObject GetPrefab(string name) => m_prefabs.FirstOrDefault(p => p && p.name == name);
}

public struct ZDOID : IEquatable<ZDOID>
{
    public long UserID; public uint ID;
    public ZDOID(long user, uint id) { UserID = user; ID = id; }
    public bool Equals(ZDOID o) => UserID == o.UserID && ID == o.ID;
    public override bool Equals(object o) => o is ZDOID z && Equals(z);
    public override int GetHashCode() => HashCode.Combine(UserID, ID);
}

/// <summary>Routed calls delivered on this machine, to the handler registered under the name.</summary>
public class ZRoutedRpc
{
    public static ZRoutedRpc instance;
    public const long Everybody = 0L;
    public readonly long m_id;
    readonly Dictionary<string, Action<long, object[]>> handlers = new Dictionary<string, Action<long, object[]>>();
    public ZRoutedRpc(long id) { m_id = id; }
    public void Register<T1, T2, T3>(string name, Action<long, T1, T2, T3> handler)
        => handlers[name] = (sender, args) => handler(sender, (T1)args[0], (T2)args[1], (T3)args[2]);
    public void InvokeRoutedRPC(long targetPeerID, string methodName, params object[] parameters)
    {
        // A call aimed at any other peer ID is dropped, and a matching handler runs at once with
        // this machine's ID as sender. The game's ZRoutedRpc instead sends calls over the network
        // to the target peers.
        if ((targetPeerID == Everybody || targetPeerID == m_id) && handlers.TryGetValue(methodName, out var handler)) handler(m_id, parameters);
    }
}

public class Localization
{
    public static Localization instance;
    public string language = "English";
    /// <summary>
    /// Returns the field as set, which defaults to English. The game's Localization reports the
    /// language chosen in its settings.
    /// </summary>
    public string GetSelectedLanguage() => language;
}

public class MessageHud : MonoBehaviour
{
    public enum MessageType { TopLeft = 1, Center = 2 }
    public static MessageHud instance;
    public void ShowMessage(MessageType type, string text, int amount = 0, Sprite icon = null) => Debug.Log("[Message:" + type + "] " + text);
}

public class GameCamera : MonoBehaviour
{
    public static GameCamera instance;
    public int m_shakes;
    public float m_lastShake;
    /// <summary>
    /// Position, range and the continuous flag are ignored and no camera moves; only a count and
    /// the last strength are kept. The game's GameCamera shakes the view by these values.
    /// </summary>
    public void AddShake(Vector3 point, float range, float strength, bool continous = false) { m_shakes++; m_lastShake = strength; }
}

public class Chat : MonoBehaviour
{
    public static Chat instance;
    public bool m_focus;
    public bool HasFocus() => m_focus;
}

public class Minimap : MonoBehaviour
{
    public static Minimap instance;
    GameObject m_mapSmall, m_smallRoot;
}

public static class InventoryGui { public static bool visible; public static bool IsVisible() => visible; }
public static class Menu { public static bool visible; public static bool IsVisible() => visible; }
public static class Console { public static bool visible; public static bool IsVisible() => visible; }
public static class TextInput { public static bool visible; public static bool IsVisible() => visible; }

namespace SoftReferenceableAssets
{
    /// <summary>A reference to a game asset that is loaded on request.</summary>
    public struct SoftReference<T> where T : UnityEngine.Object
    {
        readonly T asset; bool loaded;
        public SoftReference(T asset) { this.asset = asset; loaded = false; }
        public bool IsValid => asset;
        public void Load() => loaded = true;
        public void Release() => loaded = false;
        public T Asset => loaded ? asset : null;
    }
}
