// Stand-in for the game's items: ObjectDB, ItemDrop with its ItemData and SharedData, and the Vector2i grid position.
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using System.Text;
using UnityEngine;

public struct Vector2i
{
    public int x, y;
    public Vector2i(int x, int y) { this.x = x; this.y = y; }
}

// The database of item prefabs, recipes and status effects.
public class ObjectDB : MonoBehaviour
{
    public static ObjectDB instance;
    public List<GameObject> m_items = new List<GameObject>();
    public List<Recipe> m_recipes = new List<Recipe>();
    public List<StatusEffect> m_StatusEffects = new List<StatusEffect>();

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Awake()
    {
        instance = this;
        foreach (GameObject prefab in Vanilla.Prefabs.Values)
            if (prefab != null && prefab.GetComponent<ItemDrop>() != null && !m_items.Contains(prefab)) m_items.Add(prefab);
    }

    void OnDestroy() { if (instance == this) instance = null; }

    public GameObject GetItemPrefab(string name) => string.IsNullOrEmpty(name) ? null : m_items.Find(i => i != null && i.name == name);
    public StatusEffect GetStatusEffect(int nameHash) => m_StatusEffects.Find(s => s != null && s.NameHash() == nameHash);
}

// An item lying in the world; what it is and how many are kept on its ZDO.
public class ItemDrop : MonoBehaviour, Hoverable, Interactable
{
    public ItemData m_itemData = new ItemData();
    public ZNetView m_nview;
    public Rigidbody m_body;

    void Awake()
    {
        m_nview = GetComponent<ZNetView>();
        m_body = GetComponent<Rigidbody>();
        string prefabName = Utils.GetPrefabName(gameObject);
        GameObject prefab = ObjectDB.instance != null ? ObjectDB.instance.GetItemPrefab(prefabName) : null;
        if (prefab == null && ZNetScene.instance != null) prefab = ZNetScene.instance.GetPrefab(prefabName);
        if (prefab != null) m_itemData.m_dropPrefab = prefab;
        if (m_nview == null || !m_nview.IsValid()) return;
        // A spawned item shares its prefab's shared data, as every copy of one item does.
        ItemDrop source = prefab != null ? prefab.GetComponent<ItemDrop>() : null;
        if (source != null && source != this && source.m_itemData.m_shared != null) m_itemData.m_shared = source.m_itemData.m_shared;
        Load();
    }

    // Writes what this item is onto its ZDO, so it survives being picked up, saved or seen elsewhere.
    public void Save()
    {
        if (m_nview == null || !m_nview.IsValid() || !m_nview.IsOwner()) return;
        ZDO zdo = m_nview.GetZDO();
        zdo.Set(ZDOVars.s_durability, m_itemData.m_durability);
        zdo.Set(ZDOVars.s_stack, m_itemData.m_stack);
        zdo.Set(ZDOVars.s_quality, m_itemData.m_quality);
        zdo.Set(ZDOVars.s_variant, m_itemData.m_variant);
        zdo.Set(ZDOVars.s_crafterID, m_itemData.m_crafterID);
        zdo.Set(ZDOVars.s_crafterName, m_itemData.m_crafterName ?? "");
        zdo.Set(ZDOVars.s_worldLevel, m_itemData.m_worldLevel);
    }

    public void Load()
    {
        if (m_nview == null || !m_nview.IsValid()) return;
        ZDO zdo = m_nview.GetZDO();
        m_itemData.m_durability = zdo.GetFloat(ZDOVars.s_durability, m_itemData.m_durability);
        m_itemData.m_stack = zdo.GetInt(ZDOVars.s_stack, m_itemData.m_stack);
        m_itemData.m_quality = zdo.GetInt(ZDOVars.s_quality, m_itemData.m_quality);
        m_itemData.m_variant = zdo.GetInt(ZDOVars.s_variant, m_itemData.m_variant);
        m_itemData.m_crafterID = zdo.GetLong(ZDOVars.s_crafterID, m_itemData.m_crafterID);
        m_itemData.m_crafterName = zdo.GetString(ZDOVars.s_crafterName, m_itemData.m_crafterName);
        m_itemData.m_worldLevel = zdo.GetInt(ZDOVars.s_worldLevel, m_itemData.m_worldLevel);
    }

    // Puts the item (or amount of its stack; 0 for the whole stack) into the world as a new object.
    public static ItemDrop DropItem(ItemData item, int amount, Vector3 position, Quaternion rotation)
    {
        GameObject prefab = item.m_dropPrefab;
        if (prefab == null && ObjectDB.instance != null)
            prefab = ObjectDB.instance.m_items.Find(i => i != null && i.GetComponent<ItemDrop>() != null
                && i.GetComponent<ItemDrop>().m_itemData.m_shared.m_name == item.m_shared.m_name);
        if (prefab == null) { Debug.LogWarning("No drop prefab for " + item.m_shared.m_name); return null; }
        ItemDrop drop = UnityEngine.Object.Instantiate(prefab, position, rotation).GetComponent<ItemDrop>();
        drop.m_itemData = item.Clone();
        if (amount > 0) drop.m_itemData.m_stack = amount;
        drop.m_itemData.m_equipped = false;
        drop.m_itemData.m_dropPrefab = prefab;
        drop.Save();
        return drop;
    }

    // A new copy of an item prefab's data, which knows its prefab; null when the object is no item.
    public static ItemData CopyOf(GameObject prefab)
    {
        ItemDrop drop = prefab != null ? prefab.GetComponent<ItemDrop>() : null;
        if (drop == null) return null;
        ItemData item = drop.m_itemData.Clone();
        item.m_dropPrefab = prefab;
        return item;
    }

    public bool CanPickup() => m_nview != null && m_nview.IsValid();

    // Picking it up moves the item into the picker's inventory.
    public bool Pickup(Humanoid character)
    {
        if (!CanPickup() || character == null || !character.GetInventory().AddItem(m_itemData)) return false;
        m_nview.Destroy();
        return true;
    }

    public string GetHoverText()
    {
        string name = m_itemData.m_shared.m_name + (m_itemData.m_stack > 1 ? " x" + m_itemData.m_stack : "");
        return Localization.instance.Localize(name + "\n[<color=yellow><b>$KEY_Use</b></color>] $inventory_pickup");
    }

    public bool Interact(Humanoid user, bool hold, bool alt) => !hold && Pickup(user);
    public bool UseItem(Humanoid user, ItemData item) => false;

    // One stack of an item: how many, what quality, who made it; the shared part is the same for every copy.
    [Serializable]
    public class ItemData
    {
        public int m_stack = 1;
        public float m_durability = 100f;
        public int m_quality = 1;
        public int m_variant;
        public int m_worldLevel;
        public long m_crafterID;
        public string m_crafterName = "";
        public Vector2i m_gridPos;
        public bool m_equipped;
        public bool m_pickedUp;
        public GameObject m_dropPrefab;
        public SharedData m_shared = new SharedData();

        public ItemData Clone() => (ItemData)MemberwiseClone();

        [MethodImpl(MethodImplOptions.NoInlining)]
        public Sprite GetIcon()
        {
            // This stub clamps the variant into the icon array and gives null for no icons; the
            // game indexes the icons by variant directly, so a variant out of range throws there.
            Sprite[] icons = m_shared.m_icons;
            return icons == null || icons.Length == 0 ? null : icons[Mathf.Clamp(m_variant, 0, icons.Length - 1)];
        }

        public HitData.DamageTypes GetDamage() => m_shared.m_damages;
        /// <summary>
        /// Only one-handed weapons count as weapons in this stub, whose ItemType has just five
        /// kinds; in the game, two-handed weapons, bows and torches count as well.
        /// </summary>
        public bool IsWeapon() => m_shared.m_itemType == ItemType.OneHandedWeapon;

        // The game's own tooltip: the description, then quality, crafter, value and weight.
        [MethodImpl(MethodImplOptions.NoInlining)]
        public static string GetTooltip(ItemData item, int qualityLevel, bool crafting, float worldLevel, int stackOverride, bool _)
        {
            // This stub's tooltip shows only the description, quality, crafter, teleport note,
            // value, weight and armor, and ignores the last argument; the game's tooltip also
            // shows lines such as durability and weapon damage.
            SharedData s = item.m_shared;
            int stack = stackOverride >= 0 ? stackOverride : item.m_stack;
            var sb = new StringBuilder(256);
            sb.Append(s.m_description).Append('\n');
            if (s.m_maxQuality > 1 && !crafting) sb.Append("\n$item_quality: <color=orange>").Append(qualityLevel).Append("</color>");
            if (!string.IsNullOrEmpty(item.m_crafterName)) sb.Append("\n$item_crafter: <color=orange>").Append(item.m_crafterName).Append("</color>");
            if (!s.m_teleportable) sb.Append("\n<color=orange>$item_noteleport</color>");
            if (s.m_value > 0) sb.Append("\n$item_value: <color=orange>").Append(s.m_value * stack).Append("</color>");
            sb.Append("\n$item_weight: <color=orange>").Append((s.m_weight * stack).ToString("0.0", System.Globalization.CultureInfo.InvariantCulture)).Append("</color>");
            if (s.m_armor > 0f) sb.Append("\n$item_armor: <color=orange>").Append(s.m_armor + Mathf.Max(0, qualityLevel - 1) * s.m_armorPerLevel).Append("</color>");
            return Localization.instance.Localize(sb.ToString());
        }

        public enum ItemType { Material, Consumable, OneHandedWeapon, Trophy, Misc }

        // What every copy of one item has in common. Serializable: a cloned prefab gets its own copy, as in the engine.
        [Serializable]
        public class SharedData
        {
            public string m_name = "";
            public string m_description = "";
            public ItemType m_itemType = ItemType.Misc;
            public Sprite[] m_icons = new Sprite[0];
            public int m_maxStackSize = 1;
            public int m_maxQuality = 1;
            public float m_scaleByQuality;
            public float m_weight = 1f;
            public int m_value;
            public bool m_teleportable = true;
            public bool m_questItem;
            public string m_setName = "";
            public float m_movementModifier;
            public float m_armor;
            public float m_armorPerLevel;
            public bool m_useDurability;
            public float m_maxDurability = 100f;
            public float m_durabilityPerLevel = 50f;
            public bool m_canBeReparied = true;
            public int m_toolTier;
            public HitData.DamageTypes m_damages;
            public float m_attackForce = 30f;
            public Attack m_attack = new Attack();
            public float m_aiAttackRange = 2f;
            public float m_aiAttackRangeMin;
            public float m_aiAttackInterval = 2f;
            public float m_aiAttackMaxAngle = 5f;
            public EffectList m_hitEffect = new EffectList();
            public EffectList m_triggerEffect = new EffectList();
        }
    }
}
