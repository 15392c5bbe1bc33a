// Stand-in for the Jötunn modding library: cloned prefabs kept out of the scene, custom items with their
// recipes registered in the game's item database and scene once the game has loaded, translations, and
// the two events mods wait on. It loads as a plugin of its own, as the library does. Written from what
// the mod and the host example call; not the library.
using System;
using System.Collections.Generic;
using System.Linq;
using BepInEx;
using Jotunn.Configs;
using Jotunn.Entities;
using Jotunn.Managers;
using UnityEngine;
using Object = UnityEngine.Object;

namespace Jotunn
{
    [BepInPlugin("jotunn.standin", "Jotunn", "2.0.0")]
    public class Main : BaseUnityPlugin
    {
        private void Awake() => Game.Loaded += OnGameLoaded;

        private static void OnGameLoaded()
        {
            PrefabManager.Instance.RegisterPrefabs();
            ItemManager.Instance.RegisterItems();
        }
    }
}

namespace Jotunn.Managers
{
    public class PrefabManager
    {
        private readonly List<GameObject> added = new List<GameObject>();
        private Transform holder;

        public static PrefabManager Instance { get; } = new PrefabManager();

        public static event Action OnVanillaPrefabsAvailable;

        /// <summary>A prefab of the game's scene, else one added here.</summary>
        public GameObject GetPrefab(string name) =>
            (ZNetScene.instance ? ZNetScene.instance.GetPrefab(name) : null) ?? added.FirstOrDefault(p => p.name == name);

        public GameObject CreateClonedPrefab(string name, string baseName)
        {
            GameObject source = GetPrefab(baseName);
            return source ? CreateClonedPrefab(name, source) : null;
        }

        /// <summary>A copy under an inactive object, out of the scene, so that none of its components runs.</summary>
        public GameObject CreateClonedPrefab(string name, GameObject baseObject)
        {
            if (!holder)
            {
                holder = new GameObject("_JotunnPrefabs").transform;
                holder.gameObject.SetActive(false);
            }
            GameObject clone = Object.Instantiate(baseObject, holder, false);
            clone.name = name;
            return clone;
        }

        /// <summary>Registered in the game's scene, at once when it exists, else when the game loads.</summary>
        public void AddPrefab(GameObject prefab)
        {
            added.Add(prefab);
            if (ZNetScene.instance)
            {
                ZNetScene.instance.m_prefabs.Add(prefab);
            }
        }

        internal void RegisterPrefabs()
        {
            ZNetScene.instance.m_prefabs.AddRange(added.Except(ZNetScene.instance.m_prefabs));
            OnVanillaPrefabsAvailable?.Invoke();
        }
    }

    public class ItemManager
    {
        private readonly List<CustomItem> items = new List<CustomItem>();

        public static ItemManager Instance { get; } = new ItemManager();

        public static event Action OnItemsRegistered;

        /// <summary>False for an item whose prefab or item drop is missing.</summary>
        public bool AddItem(CustomItem customItem)
        {
            if (!customItem.ItemPrefab || !customItem.ItemDrop)
            {
                return false;
            }
            items.Add(customItem);
            return true;
        }

        /// <summary>Puts each item into the item database and the scene, and its recipe into the database.</summary>
        internal void RegisterItems()
        {
            foreach (CustomItem item in items)
            {
                ObjectDB.instance.m_items.Add(item.ItemPrefab);
                ZNetScene.instance.m_prefabs.Add(item.ItemPrefab);
                item.Recipe.Resolve();
                ObjectDB.instance.m_recipes.Add(item.Recipe.Recipe);
            }
            OnItemsRegistered?.Invoke();
        }
    }

    public class LocalizationManager
    {
        private readonly CustomLocalization localization = new CustomLocalization();

        public static LocalizationManager Instance { get; } = new LocalizationManager();

        public CustomLocalization GetLocalization() => localization;
    }
}

namespace Jotunn.Entities
{
    public class CustomItem
    {
        /// <summary>A clone of the base prefab carrying the config's name, description and recipe.</summary>
        public CustomItem(string name, string basePrefabName, ItemConfig itemConfig)
        {
            ItemPrefab = PrefabManager.Instance.CreateClonedPrefab(name, basePrefabName);
            ItemDrop = ItemPrefab ? ItemPrefab.GetComponent<ItemDrop>() : null;
            if (ItemDrop)
            {
                ItemDrop.m_itemData.m_shared.m_name = itemConfig.Name;
                ItemDrop.m_itemData.m_shared.m_description = itemConfig.Description;
                Recipe = new CustomRecipe(new Recipe { m_item = ItemDrop, m_minStationLevel = itemConfig.MinStationLevel }, itemConfig);
            }
        }

        public GameObject ItemPrefab { get; }

        public ItemDrop ItemDrop { get; }

        public CustomRecipe Recipe { get; }
    }

    public class CustomRecipe
    {
        private readonly ItemConfig config;

        public CustomRecipe(Recipe recipe, ItemConfig config)
        {
            Recipe = recipe;
            this.config = config;
        }

        public Recipe Recipe { get; }

        /// <summary>The crafting station and the requirements' items looked up in the loaded game.</summary>
        internal void Resolve()
        {
            GameObject station = ZNetScene.instance.GetPrefab(config.CraftingStation ?? "");
            Recipe.m_craftingStation = station ? station.GetComponent<CraftingStation>() : null;
            Recipe.m_resources = config.Requirements.Select(r => new Piece.Requirement
            {
                m_resItem = ObjectDB.instance.GetItemPrefab(r.Item)?.GetComponent<ItemDrop>(),
                m_amount = r.Amount,
                m_amountPerLevel = r.AmountPerLevel,
                m_recover = r.Recover,
            }).ToArray();
        }
    }

    public class CustomLocalization
    {
        private readonly Dictionary<string, Dictionary<string, string>> languages = new Dictionary<string, Dictionary<string, string>>();

        public void AddTranslation(string language, Dictionary<string, string> translations)
        {
            if (!languages.TryGetValue(language, out Dictionary<string, string> words))
            {
                languages[language] = words = new Dictionary<string, string>();
            }
            foreach (KeyValuePair<string, string> pair in translations)
            {
                words[pair.Key] = pair.Value;
            }
        }

        /// <summary>The translation of a token such as "$item_x", or the token itself when there is none.</summary>
        public string Translate(string token, string language = "English") =>
            languages.TryGetValue(language, out Dictionary<string, string> words) && words.TryGetValue(token.TrimStart('$'), out string word) ? word : token;
    }
}

namespace Jotunn.Configs
{
    public static class CraftingStations
    {
        public const string Forge = "forge";
    }

    public class ItemConfig
    {
        public string Name { get; set; }

        public string Description { get; set; }

        public string CraftingStation { get; set; }

        public int MinStationLevel { get; set; } = 1;

        public RequirementConfig[] Requirements { get; set; } = new RequirementConfig[0];
    }

    public class RequirementConfig
    {
        public RequirementConfig(string item, int amount = 1, int amountPerLevel = 0, bool recover = false)
        {
            Item = item;
            Amount = amount;
            AmountPerLevel = amountPerLevel;
            Recover = recover;
        }

        public string Item { get; }

        public int Amount { get; }

        public int AmountPerLevel { get; }

        public bool Recover { get; }
    }
}
