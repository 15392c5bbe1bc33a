// Stand-in for the host game's items: item drops with their item data and damage per quality, the
// inventory, the item database, recipes and their requirements, and effect lists. Written from what the
// mod, the Jötunn stand-in and the host example call; not the game.
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using UnityEngine;

public class ItemDrop : MonoBehaviour
{
    public ItemData m_itemData = new ItemData();
    public bool m_autoPickup = true;

    /// <summary>A copy of the item's drop prefab at the point, holding this very item.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public static ItemDrop DropItem(ItemData item, int amount, Vector3 position, Quaternion rotation)
    {
        ItemDrop drop = Instantiate(item.m_dropPrefab, position, rotation).GetComponent<ItemDrop>();
        drop.m_itemData = item;
        return drop;
    }

    public class ItemData
    {
        /// <summary>Shared by every item made from the same prefab.</summary>
        public SharedData m_shared = new SharedData();
        public int m_quality = 1;
        public GameObject m_dropPrefab;

        public ItemData Clone() => (ItemData)MemberwiseClone();

        public HitData.DamageTypes GetDamage() => GetDamage(m_quality, 0f);

        /// <summary>The base damage plus the per-level damage for each level above 1.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public HitData.DamageTypes GetDamage(int quality, float worldLevel)
        {
            HitData.DamageTypes damage = m_shared.m_damages;
            HitData.DamageTypes perLevel = m_shared.m_damagesPerLevel;
            int levels = Mathf.Max(0, quality - 1);
            damage.m_blunt += perLevel.m_blunt * levels;
            damage.m_slash += perLevel.m_slash * levels;
            damage.m_pierce += perLevel.m_pierce * levels;
            damage.m_chop += perLevel.m_chop * levels;
            damage.m_pickaxe += perLevel.m_pickaxe * levels;
            damage.m_lightning += perLevel.m_lightning * levels;
            return damage;
        }

        public class SharedData
        {
            public string m_name = "";
            public string m_description = "";
            public int m_maxQuality = 1;
            public float m_movementModifier;
            public int m_toolTier;
            public string m_animationState = "";
            public HitData.DamageTypes m_damages;
            public HitData.DamageTypes m_damagesPerLevel;
            public Attack m_attack = new Attack();
            public Attack m_secondaryAttack = new Attack();
            public EffectList m_triggerEffect = new EffectList();
            public EffectList m_hitEffect = new EffectList();
            public EffectList m_hitTerrainEffect = new EffectList();
            public EffectList m_startEffect = new EffectList();
        }
    }
}

public class Inventory
{
    private readonly List<ItemDrop.ItemData> m_items = new List<ItemDrop.ItemData>();
    private readonly int m_slots;

    public Inventory(int slots = 32) => m_slots = slots;

    public List<ItemDrop.ItemData> GetAllItems() => m_items;

    public bool ContainsItem(ItemDrop.ItemData item) => m_items.Contains(item);

    /// <summary>One slot an item; false when every slot is taken.</summary>
    public bool AddItem(ItemDrop.ItemData item)
    {
        if (m_items.Count >= m_slots)
        {
            return false;
        }
        m_items.Add(item);
        return true;
    }

    /// <summary>A new item made from the prefab, sharing its shared data, or null when full.</summary>
    public ItemDrop.ItemData AddItem(GameObject prefab, int quality = 1)
    {
        ItemDrop.ItemData item = prefab.GetComponent<ItemDrop>().m_itemData.Clone();
        item.m_quality = quality;
        item.m_dropPrefab = prefab;
        return AddItem(item) ? item : null;
    }

    public bool RemoveItem(ItemDrop.ItemData item) => m_items.Remove(item);
}

public class ObjectDB : MonoBehaviour
{
    public static ObjectDB instance;
    public List<GameObject> m_items = new List<GameObject>();
    public List<Recipe> m_recipes = new List<Recipe>();

    private void Awake() => instance = this;

    public GameObject GetItemPrefab(string name) => m_items.FirstOrDefault(i => i.name == name);
}

public class Recipe
{
    public ItemDrop m_item;
    public CraftingStation m_craftingStation;
    public int m_minStationLevel = 1;
    public Piece.Requirement[] m_resources = new Piece.Requirement[0];
}

public class CraftingStation : MonoBehaviour
{
    public string m_name = "";
}

public class Piece : MonoBehaviour
{
    public class Requirement
    {
        public ItemDrop m_resItem;
        public int m_amount = 1;
        public int m_amountPerLevel = 1;
        public bool m_recover = true;

        /// <summary>The craft amount at quality 1, and the per-level amount for each level after.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public int GetAmount(int qualityLevel) => qualityLevel <= 1 ? m_amount : (qualityLevel - 1) * m_amountPerLevel;
    }
}

public class ItemStand : MonoBehaviour
{
    /// <summary>The item's model as held in a hand: its child named "attach".</summary>
    public static GameObject GetAttachPrefab(GameObject item)
    {
        Transform attach = item.transform.Find("attach");
        return attach ? attach.gameObject : null;
    }
}

public class EffectList
{
    public EffectData[] m_effectPrefabs = new EffectData[0];

    /// <summary>A copy of each effect prefab at the point, under the parent when one is given.</summary>
    public GameObject[] Create(Vector3 basePos, Quaternion baseRot, Transform baseParent = null, float scale = 1f, int variant = -1, int seed = 0) =>
        (m_effectPrefabs ?? new EffectData[0]).Where(e => e != null && e.m_prefab)
            .Select(e => Object.Instantiate(e.m_prefab, basePos, baseRot, baseParent)).ToArray();

    public class EffectData
    {
        public GameObject m_prefab;
    }
}
