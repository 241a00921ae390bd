// Stand-in for the game's Player, crafting half: the current station, known items and recipes, and whether the
// player has (and then spends) what a recipe needs. The rest of Player is in Player.cs.
using System.Collections.Generic;
using System.Runtime.CompilerServices;

public partial class Player
{
    public CraftingStation m_currentStation;
    public HashSet<string> m_knownMaterial = new HashSet<string>();

    public CraftingStation GetCurrentCraftingStation() => m_currentStation != null ? m_currentStation : null;
    public void SetCraftingStation(CraftingStation station) => m_currentStation = station;

    public void AddKnownItem(ItemDrop.ItemData item) { if (item != null) m_knownMaterial.Add(item.m_shared.m_name); }
    // Recipes are not discovered here: every recipe is listed (InventoryGui.UpdateCraftingPanel).
    public void AddKnownRecipe(Recipe recipe) { }

    // At the recipe's station, at the level this quality needs, and with the items in the inventory.
    public bool HaveRequirements(Recipe piece, bool discover, int qualityLevel, int amount = 1)
    {
        if (piece == null) return false;
        if (!discover && piece.m_craftingStation != null)
        {
            CraftingStation station = GetCurrentCraftingStation();
            if (station == null || station.m_name != piece.m_craftingStation.m_name || !station.CheckUsable(this, false)) return false;
            if (station.GetLevel(true) < piece.GetRequiredStationLevel(qualityLevel)) return false;
        }
        return HaveRequirementItems(piece, discover, qualityLevel, amount);
    }

    // Discovering asks whether every material has been seen; otherwise whether enough of each is carried.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool HaveRequirementItems(Recipe piece, bool discover, int qualityLevel, int amount = 1)
    {
        foreach (Piece.Requirement req in piece.m_resources)
        {
            if (req == null || req.m_resItem == null) continue;
            string name = req.m_resItem.m_itemData.m_shared.m_name;
            if (discover) { if (req.m_amount > 0 && !m_knownMaterial.Contains(name)) return false; continue; }
            if (GetInventory().CountItems(name) < req.GetAmount(qualityLevel) * amount) return false;
        }
        return true;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void ConsumeResources(Piece.Requirement[] requirements, int qualityLevel, int itemQuality = -1, int multiplier = 1)
    {
        foreach (Piece.Requirement req in requirements)
        {
            if (req == null || req.m_resItem == null) continue;
            int amount = req.GetAmount(qualityLevel) * multiplier;
            if (amount > 0) GetInventory().RemoveItem(req.m_resItem.m_itemData.m_shared.m_name, amount, itemQuality, true);
        }
    }
}
