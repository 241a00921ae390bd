// Stand-in for the game's Humanoid: a character with an inventory, default items, a weapon in the right hand and
// melee attacks advanced each physics step.
using UnityEngine;

public class Humanoid : Character
{
    public GameObject[] m_defaultItems = new GameObject[0];
    public GameObject[] m_randomWeapon = new GameObject[0];
    public ItemDrop m_unarmedWeapon;
    public int m_inventoryWidth = 8, m_inventoryHeight = 4;

    public Inventory m_inventory;
    public ItemDrop.ItemData m_rightItem;
    public Attack m_currentAttack;

    public override void Awake()
    {
        base.Awake();
        m_inventory = new Inventory(m_inventoryWidth, m_inventoryHeight);
        m_rightItem = null;
        m_currentAttack = null;
        GiveDefaultItems();
    }

    public override void FixedUpdate()
    {
        base.FixedUpdate();
        if (m_currentAttack == null) return;
        m_currentAttack.Update(Time.fixedDeltaTime);
        if (m_currentAttack != null && m_currentAttack.IsDone()) m_currentAttack = null;
    }

    // Each default item goes into the inventory (plus one random weapon), and the first weapon is held.
    public void GiveDefaultItems()
    {
        if (m_defaultItems != null)
            foreach (GameObject prefab in m_defaultItems) GiveDefaultItem(prefab);
        if (m_randomWeapon != null && m_randomWeapon.Length > 0)
            GiveDefaultItem(m_randomWeapon[Random.Range(0, m_randomWeapon.Length)]);
    }

    public ItemDrop.ItemData GiveDefaultItem(GameObject prefab)
    {
        ItemDrop.ItemData item = ItemDrop.CopyOf(prefab);
        if (item == null || !m_inventory.AddItem(item)) return null;
        if (m_rightItem == null && item.IsWeapon()) EquipItem(item, false);
        return item;
    }

    public Inventory GetInventory() => m_inventory;

    public bool EquipItem(ItemDrop.ItemData item, bool triggerEquipEffects = true)
    {
        if (item == null || m_inventory == null || !m_inventory.ContainsItem(item)) return false;
        if (m_rightItem != null) m_rightItem.m_equipped = false;
        m_rightItem = item;
        item.m_equipped = true;
        return true;
    }

    public ItemDrop.ItemData GetCurrentWeapon() =>
        m_rightItem ?? (m_unarmedWeapon != null ? m_unarmedWeapon.m_itemData : null);

    // A copy of the weapon's attack starts, unless an attack is still running; no weapon here has a secondary attack.
    public bool StartAttack(Character target, bool secondaryAttack)
    {
        if (secondaryAttack || InAttack() || IsDead() || IsStaggering()) return false;
        ItemDrop.ItemData weapon = GetCurrentWeapon();
        if (weapon == null) return false;
        Attack template = weapon.m_shared.m_attack;
        if (template == null) return false;
        Attack attack = template.Clone();
        if (!attack.Start(this, m_zanim, weapon)) return false;
        m_currentAttack = attack;
        return true;
    }

    public override bool InAttack() => m_currentAttack != null && !m_currentAttack.IsDone();
}
