// Stand-in for Jotunn.Entities: the custom item, status effect and localization a mod hands to the managers.
using System.Collections.Generic;
using Jotunn.Managers;
using UnityEngine;

namespace Jotunn.Entities
{
    public class CustomItem
    {
        public GameObject ItemPrefab { get; }
        public ItemDrop ItemDrop { get; }

        /// <summary>An item made as a copy of the vanilla prefab <paramref name="basePrefabName"/>; ItemPrefab is null if there is none.</summary>
        public CustomItem(string name, string basePrefabName)
        {
            ItemPrefab = PrefabManager.Instance.CreateClonedPrefab(name, basePrefabName);
            if (ItemPrefab != null) ItemDrop = ItemPrefab.GetComponent<ItemDrop>();
        }
    }

    public class CustomStatusEffect
    {
        public StatusEffect StatusEffect { get; }
        public CustomStatusEffect(StatusEffect statusEffect) { StatusEffect = statusEffect; }
    }

    public class CustomLocalization
    {
        /// <summary>Feeds the texts of one language (keys without "$") to the game's Localization.</summary>
        public void AddTranslation(string language, Dictionary<string, string> translations)
        {
            foreach (var kv in translations) Localization.instance.AddWord(language, kv.Key, kv.Value);
        }
    }
}
