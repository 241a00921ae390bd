// Stand-in for the game's Inventory: a width × height grid of item stacks, saved to and loaded from a ZPackage.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using UnityEngine;

public class Inventory
{
    public int m_width;
    public int m_height;
    public List<ItemDrop.ItemData> m_inventory = new List<ItemDrop.ItemData>();
    public Action m_onChanged;

    public Inventory(int w, int h) { m_width = w; m_height = h; }

    public List<ItemDrop.ItemData> GetAllItems() => m_inventory;
    public int NrOfItems() => m_inventory.Count;
    public int GetWidth() => m_width;
    public int GetHeight() => m_height;
    public bool ContainsItem(ItemDrop.ItemData item) => m_inventory.Contains(item);
    public ItemDrop.ItemData GetItemAt(int x, int y) => m_inventory.Find(i => i.m_gridPos.x == x && i.m_gridPos.y == y);
    public int GetEmptySlots() => Math.Max(0, m_width * m_height - m_inventory.Count(i => InGrid(i.m_gridPos)));
    public bool HaveEmptySlot() => FindEmptySlot().x >= 0;
    bool InGrid(Vector2i p) => p.x >= 0 && p.y >= 0 && p.x < m_width && p.y < m_height;

    public Vector2i FindEmptySlot()
    {
        for (int y = 0; y < m_height; y++)
            for (int x = 0; x < m_width; x++)
                if (GetItemAt(x, y) == null) return new Vector2i(x, y);
        return new Vector2i(-1, -1);
    }

    public void Changed() => m_onChanged?.Invoke();

    // Room for the whole stack: on top of stacks of the same item and quality, then in empty slots.
    public bool CanAddItem(ItemDrop.ItemData item, int stack = -1)
    {
        if (stack <= 0) stack = item.m_stack;
        int max = Math.Max(1, item.m_shared.m_maxStackSize);
        int room = GetEmptySlots() * max;
        if (max > 1) room += m_inventory.Where(i => Stacks(i, item)).Sum(i => Math.Max(0, max - i.m_stack));
        return room >= stack;
    }

    bool Stacks(ItemDrop.ItemData a, ItemDrop.ItemData b) =>
        a != b && a.m_shared.m_name == b.m_shared.m_name && a.m_quality == b.m_quality && a.m_worldLevel == b.m_worldLevel;

    // Places a stack (which may be bigger than one slot holds) at a position, onto equal stacks, then into free
    // slots; all or nothing. Returns the first stack that took some of it.
    ItemDrop.ItemData Place(ItemDrop.ItemData item, Vector2i pos)
    {
        if (item == null || !CanAddItem(item)) return null;
        int max = Math.Max(1, item.m_shared.m_maxStackSize);
        int left = item.m_stack;
        ItemDrop.ItemData first = null;
        bool used = false;
        if (InGrid(pos) && GetItemAt(pos.x, pos.y) == null)
        {
            item.m_stack = Math.Min(left, max);
            item.m_gridPos = pos;
            m_inventory.Add(item);
            left -= item.m_stack;
            first = item;
            used = true;
        }
        if (max > 1)
            foreach (ItemDrop.ItemData other in m_inventory.ToList())
            {
                if (left <= 0) break;
                if (!Stacks(other, item) || other.m_stack >= max) continue;
                int take = Math.Min(max - other.m_stack, left);
                other.m_stack += take;
                left -= take;
                if (first == null) first = other;
            }
        while (left > 0)
        {
            ItemDrop.ItemData piece = used ? item.Clone() : item;
            used = true;
            piece.m_stack = Math.Min(left, max);
            piece.m_gridPos = FindEmptySlot();
            m_inventory.Add(piece);
            left -= piece.m_stack;
            if (first == null) first = piece;
        }
        Changed();
        return first;
    }

    // A new stack of the named item prefab.
    ItemDrop.ItemData Create(string name, int stack, int quality, int variant, long crafterID, string crafterName)
    {
        ItemDrop.ItemData item = ItemDrop.CopyOf(ObjectDB.instance != null ? ObjectDB.instance.GetItemPrefab(name) : null);
        if (item == null) return null;
        item.m_stack = Math.Max(1, stack);
        item.m_quality = Math.Max(1, quality);
        item.m_variant = variant;
        item.m_crafterID = crafterID;
        item.m_crafterName = crafterName ?? "";
        item.m_equipped = false;
        item.m_durability = item.m_shared.m_maxDurability + Math.Max(0, item.m_quality - 1) * item.m_shared.m_durabilityPerLevel;
        return item;
    }

    public ItemDrop.ItemData AddItem(string name, int stack, int quality, int variant, long crafterID, string crafterName,
        bool pickedUp = false, bool worldLevelBased = false) =>
        AddItem(name, stack, quality, variant, crafterID, crafterName, new Vector2i(-1, -1), pickedUp, worldLevelBased, true);

    // The last flag lets the stack go elsewhere when the asked-for slot is taken or off the grid.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public ItemDrop.ItemData AddItem(string name, int stack, int quality, int variant, long crafterID, string crafterName,
        Vector2i position, bool pickedUp, bool worldLevelBased, bool anySlot)
    {
        ItemDrop.ItemData item = Create(name, stack, quality, variant, crafterID, crafterName);
        if (item == null) return null;
        item.m_pickedUp = pickedUp;
        if (worldLevelBased) item.m_worldLevel = Game.m_worldLevel;
        if (!anySlot && (!InGrid(position) || GetItemAt(position.x, position.y) != null)) return null;
        return Place(item, position);
    }

    public ItemDrop.ItemData AddItem(GameObject prefab, int amount)
    {
        ItemDrop.ItemData item = amount > 0 ? ItemDrop.CopyOf(prefab) : null;
        if (item == null) return null;
        item.m_stack = amount;
        item.m_equipped = false;
        return Place(item, new Vector2i(-1, -1));
    }

    public bool AddItem(ItemDrop.ItemData item) => Place(item, new Vector2i(-1, -1)) != null;

    public bool AddItem(ItemDrop.ItemData item, Vector2i position) => Place(item, position) != null;

    public bool RemoveItem(ItemDrop.ItemData item)
    {
        if (!m_inventory.Remove(item)) return false;
        Changed();
        return true;
    }

    public bool RemoveItem(ItemDrop.ItemData item, int amount)
    {
        if (!m_inventory.Contains(item)) return false;
        item.m_stack -= Math.Min(amount, item.m_stack);
        if (item.m_stack <= 0) m_inventory.Remove(item);
        Changed();
        return true;
    }

    // Takes that many of the named item, lowest quality first; itemQuality ≥ 0 takes only that quality.
    public void RemoveItem(string name, int amount, int itemQuality = -1, bool worldLevelBased = true)
    {
        // worldLevelBased is ignored here, as is matchWorldLevel in CountItems, while in the game
        // both make the item's world level part of the match.
        foreach (ItemDrop.ItemData item in m_inventory.Where(i => i.m_shared.m_name == name && (itemQuality < 0 || i.m_quality == itemQuality))
                     .OrderBy(i => i.m_quality).ToList())
        {
            if (amount <= 0) break;
            int take = Math.Min(item.m_stack, amount);
            item.m_stack -= take;
            amount -= take;
            if (item.m_stack <= 0) m_inventory.Remove(item);
        }
        Changed();
    }

    public void RemoveAll() { m_inventory.Clear(); Changed(); }

    public int CountItems(string name, int quality = -1, bool matchWorldLevel = true) =>
        m_inventory.Where(i => (name == null || i.m_shared.m_name == name) && (quality < 0 || i.m_quality == quality)).Sum(i => i.m_stack);

    public void Save(ZPackage pkg)
    {
        List<ItemDrop.ItemData> items = m_inventory.Where(i => i.m_dropPrefab != null).ToList();
        // The game writes its own newer version number here and also saves each item's custom
        // data, so a package from one is not laid out as the other expects.
        pkg.Write(1);
        pkg.Write(items.Count);
        foreach (ItemDrop.ItemData i in items)
        {
            pkg.Write(i.m_dropPrefab.name);
            pkg.Write(i.m_stack);
            pkg.Write(i.m_durability);
            pkg.Write(i.m_gridPos.x);
            pkg.Write(i.m_gridPos.y);
            pkg.Write(i.m_equipped);
            pkg.Write(i.m_quality);
            pkg.Write(i.m_variant);
            pkg.Write(i.m_crafterID);
            pkg.Write(i.m_crafterName ?? "");
            pkg.Write(i.m_worldLevel);
            pkg.Write(i.m_pickedUp);
        }
    }

    public void Load(ZPackage pkg)
    {
        // The version is read and ignored here, while the game picks which fields to read by it.
        pkg.ReadInt();
        int count = pkg.ReadInt();
        m_inventory.Clear();
        for (int n = 0; n < count; n++)
        {
            string name = pkg.ReadString();
            int stack = pkg.ReadInt();
            float durability = pkg.ReadSingle();
            var pos = new Vector2i(pkg.ReadInt(), pkg.ReadInt());
            bool equipped = pkg.ReadBool();
            int quality = pkg.ReadInt();
            int variant = pkg.ReadInt();
            long crafterID = pkg.ReadLong();
            string crafterName = pkg.ReadString();
            int worldLevel = pkg.ReadInt();
            bool pickedUp = pkg.ReadBool();
            ItemDrop.ItemData item = Create(name, stack, quality, variant, crafterID, crafterName);
            if (item == null) continue;
            item.m_durability = durability;
            item.m_gridPos = pos;
            item.m_equipped = equipped;
            item.m_worldLevel = worldLevel;
            item.m_pickedUp = pickedUp;
            m_inventory.Add(item);
        }
        Changed();
    }
}
