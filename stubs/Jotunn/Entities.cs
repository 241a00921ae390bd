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

        public override string ToString() => ItemPrefab != null ? ItemPrefab.name : "(no prefab)";
    }

    public class CustomStatusEffect
    {
        public StatusEffect StatusEffect { get; }
        /// <summary>Whether Jotunn should swap placeholder references for vanilla ones (nothing to fix here).</summary>
        public bool FixReference { get; }

        public CustomStatusEffect(StatusEffect statusEffect, bool fixReference = false)
        {
            StatusEffect = statusEffect;
            FixReference = fixReference;
        }
    }

    public class CustomLocalization
    {
        readonly Dictionary<string, Dictionary<string, string>> m_translations = new Dictionary<string, Dictionary<string, string>>();

        /// <summary>Adds the texts of one language (keys without "$") and feeds them to the game's Localization.</summary>
        public void AddTranslation(string language, Dictionary<string, string> translations)
        {
            if (!m_translations.TryGetValue(language, out var words)) m_translations[language] = words = new Dictionary<string, string>();
            foreach (var kv in translations)
            {
                words[kv.Key] = kv.Value;
                Localization.instance.AddWord(language, kv.Key, kv.Value);
            }
        }

        public bool TryTranslate(string language, string key, out string value)
        {
            value = null;
            return m_translations.TryGetValue(language, out var words) && words.TryGetValue(key, out value);
        }
    }
}
