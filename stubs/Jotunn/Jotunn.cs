// Stand-in for the Jotunn library: item and recipe configs, CustomItem (clones a vanilla prefab
// and applies name, description and recipe), CustomStatusEffect, and the managers that register
// them into the game's ObjectDB. The host raises OnVanillaPrefabsAvailable as Jotunn does.
using System;
using System.Linq;
using Jotunn.Configs;
using Jotunn.Entities;
using UnityEngine;

namespace Jotunn
{
    public static class Main { public const string ModGuid = "com.jotunn.jotunn"; }
    /// <summary>Jotunn's own logger; the mod only names the type.</summary>
    public static class Logger { }
}

namespace Jotunn.Utils { public static class AssetUtils { } }
namespace Jotunn.Extensions { public static class ObjectExtension { } }

namespace Jotunn.Configs
{
    public class RequirementConfig
    {
        public string Item; public int Amount, AmountPerLevel; public bool Recover;
        public RequirementConfig(string item, int amount, int amountPerLevel = 0, bool recover = false) { Item = item; Amount = amount; AmountPerLevel = amountPerLevel; Recover = recover; }
    }

    public class ItemConfig
    {
        public string Name, Description, CraftingStation, RepairStation;
        public int MinStationLevel = 1, Amount = 1;
        public RequirementConfig[] Requirements = new RequirementConfig[0];
    }
}

namespace Jotunn.Entities
{
    public class CustomItem
    {
        public GameObject ItemPrefab { get; }
        public ItemDrop ItemDrop { get; }
        public Recipe Recipe { get; }
        public CustomItem(string name, string basePrefabName, ItemConfig config)
        {
            GameObject source = Managers.PrefabManager.Instance.GetPrefab(basePrefabName) ?? throw new ArgumentException("No prefab " + basePrefabName);
            ItemPrefab = UnityEngine.Object.Instantiate(source, Managers.PrefabManager.Container, false);
            ItemPrefab.name = name;
            ItemDrop = ItemPrefab.GetComponent<ItemDrop>();
            ItemDrop.m_itemData.m_shared.m_name = config.Name;
            ItemDrop.m_itemData.m_shared.m_description = config.Description;
            ItemDrop.m_itemData.m_dropPrefab = ItemPrefab;
            Recipe = ScriptableObject.CreateInstance<Recipe>();
            Recipe.name = "Recipe_" + name;
            Recipe.m_item = ItemDrop; Recipe.m_amount = config.Amount; Recipe.m_minStationLevel = config.MinStationLevel;
            Recipe.m_craftingStation = config.CraftingStation ?? ""; Recipe.m_repairStation = config.RepairStation ?? config.CraftingStation ?? "";
            Recipe.m_resources = config.Requirements.Select(r => new Piece.Requirement { m_resItem = r.Item, m_amount = r.Amount, m_amountPerLevel = r.AmountPerLevel, m_recover = r.Recover }).ToArray();
        }
    }

    public class CustomStatusEffect
    {
        public StatusEffect StatusEffect { get; }
        public CustomStatusEffect(StatusEffect statusEffect, bool fixReference) { StatusEffect = statusEffect; }
    }
}

namespace Jotunn.Managers
{
    public class PrefabManager
    {
        public static PrefabManager Instance { get; } = new PrefabManager();
        static GameObject container;
        /// <summary>An inactive holder, so cloned prefabs do not run in the world.</summary>
        internal static Transform Container { get { if (!container) { container = new GameObject("Jotunn_Prefabs"); container.SetActive(false); } return container.transform; } }
        public static event Action OnVanillaPrefabsAvailable;
        /// <summary>Host side: the game's prefabs are loaded.</summary>
        public static void RaiseVanillaPrefabsAvailable() => OnVanillaPrefabsAvailable?.Invoke();
        public GameObject GetPrefab(string name)
            => (ObjectDB.instance ? ObjectDB.instance.GetItemPrefab(name) : null) ?? (ZNetScene.instance ? ZNetScene.instance.GetPrefab(name) : null);
    }

    public class ItemManager
    {
        public static ItemManager Instance { get; } = new ItemManager();
        public bool AddItem(CustomItem item)
        {
            var db = ObjectDB.instance;
            if (!db || db.GetItemPrefab(item.ItemPrefab.name)) return false;
            db.m_items.Add(item.ItemPrefab);
            db.m_recipes.Add(item.Recipe);
            return true;
        }
        public bool AddStatusEffect(CustomStatusEffect effect)
        {
            var db = ObjectDB.instance;
            if (!db || db.GetStatusEffect(effect.StatusEffect.NameHash())) return false;
            db.m_StatusEffects.Add(effect.StatusEffect);
            return true;
        }
    }

    public class AssetManager
    {
        public static AssetManager Instance { get; } = new AssetManager();
        public SoftReferenceableAssets.SoftReference<T> GetSoftReference<T>(string name) where T : UnityEngine.Object
            => new SoftReferenceableAssets.SoftReference<T>(PrefabManager.Instance.GetPrefab(name) as T);
    }
}
