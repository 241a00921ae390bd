// Stand-in for the game's crafting: Recipe, Piece.Requirement, CraftingStation with its extensions, and the crafting
// part of InventoryGui (the recipe and upgrade lists, and crafting itself). No window is drawn.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using UnityEngine;

public class Recipe : ScriptableObject
{
    public ItemDrop m_item;
    public int m_amount = 1;
    public bool m_enabled = true;
    public CraftingStation m_craftingStation;
    public CraftingStation m_repairStation;
    public int m_minStationLevel = 1;
    public Piece.Requirement[] m_resources = new Piece.Requirement[0];
    public bool m_noCraftOnlyUpgrade;
    public int m_listSortWeight = 100;

    // Each quality above the first needs one more station level.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public int GetRequiredStationLevel(int quality) => Mathf.Max(1, m_minStationLevel) + quality - 1;
}

// A buildable piece; here it is only the holder of Requirement.
public class Piece
{
    [Serializable]
    public class Requirement
    {
        public ItemDrop m_resItem;
        public int m_amount = 1;
        public int m_amountPerLevel = 1;
        public bool m_recover = true;

        // Quality 1 costs the base amount; an upgrade to quality q costs (q − 1) × the per-level amount.
        [MethodImpl(MethodImplOptions.NoInlining)]
        public int GetAmount(int qualityLevel) => qualityLevel <= 1 ? m_amount : (qualityLevel - 1) * m_amountPerLevel;
    }
}

public class CraftingStation : MonoBehaviour, Hoverable, Interactable
{
    public string m_name = "";
    public bool m_craftRequireRoof = true;
    public bool m_craftRequireFire = true;

    // 1, plus one for each kind of extension of this station standing within its reach.
    public int GetLevel(bool checkExtensions = true)
    {
        if (!checkExtensions) return 1;
        return 1 + StationExtension.m_allExtensions
            .Where(e => e != null && e.m_craftingStation != null && e.m_craftingStation.m_name == m_name
                        && Vector3.Distance(e.transform.position, transform.position) <= e.m_maxStationDistance)
            .Select(e => Utils.GetPrefabName(e.gameObject)).Distinct().Count();
    }

    // This world has no roofs and no fires, so a station that needs one cannot be used.
    public bool CheckUsable(Player player, bool showMessage)
    {
        if (m_craftRequireRoof) { if (showMessage) player.Message(MessageHud.MessageType.Center, "$msg_stationneedroof"); return false; }
        if (m_craftRequireFire) { if (showMessage) player.Message(MessageHud.MessageType.Center, "$msg_needfire"); return false; }
        return true;
    }

    // Using the station makes it the player's current one and opens the crafting window.
    public bool Interact(Humanoid user, bool repeat, bool alt)
    {
        if (repeat || !(user is Player player) || !CheckUsable(player, true)) return false;
        player.SetCraftingStation(this);
        if (InventoryGui.instance != null) InventoryGui.instance.Show(null);
        return true;
    }

    public bool UseItem(Humanoid user, ItemDrop.ItemData item) => false;
    public string GetHoverText() => Localization.instance.Localize(m_name + "\n[<color=yellow><b>$KEY_Use</b></color>] $piece_use");
}

// A piece that raises the level of a station nearby.
public class StationExtension : MonoBehaviour, Hoverable
{
    public static readonly List<StationExtension> m_allExtensions = new List<StationExtension>();
    public CraftingStation m_craftingStation;
    public float m_maxStationDistance = 5f;

    void Awake() { if (!m_allExtensions.Contains(this)) m_allExtensions.Add(this); }
    void OnDestroy() => m_allExtensions.Remove(this);

    public string GetHoverText() => Localization.instance.Localize(GetHoverName());
    public string GetHoverName() => m_craftingStation != null ? m_craftingStation.m_name : "";
}

// The inventory and crafting window; its state is kept, nothing is drawn.
public class InventoryGui : MonoBehaviour
{
    public static InventoryGui instance;
    public enum Tab { Craft, Upgrade }

    public struct RecipeDataPair
    {
        public Recipe Recipe { get; }
        public ItemDrop.ItemData ItemData { get; }
        public bool CanCraft { get; }
        public RecipeDataPair(Recipe recipe, ItemDrop.ItemData itemData, bool canCraft) { Recipe = recipe; ItemData = itemData; CanCraft = canCraft; }
    }

    public bool m_visible;
    public Tab m_tab = Tab.Craft;
    public Container m_currentContainer;
    public Recipe m_craftRecipe;
    public ItemDrop.ItemData m_craftUpgradeItem;
    public int m_craftVariant;
    public bool m_multiCrafting;
    public int m_multiCraftAmount = 1;
    public List<RecipeDataPair> m_availableRecipes = new List<RecipeDataPair>();

    void Awake() => instance = this;
    void OnDestroy() { if (instance == this) instance = null; }

    public static bool IsVisible() => instance != null && instance.m_visible;

    public void Show(Container container)
    {
        m_visible = true;
        m_currentContainer = container;
        m_tab = Tab.Craft;
        UpdateCraftingPanel();
    }

    // Closing lets go of the open container.
    public void Hide()
    {
        if (!m_visible) return;
        m_visible = false;
        if (m_currentContainer != null) m_currentContainer.SetInUse(false);
        m_currentContainer = null;
        m_craftRecipe = null;
        m_craftUpgradeItem = null;
    }

    public void OnTabCraftPressed() { m_tab = Tab.Craft; UpdateCraftingPanel(); }
    public void OnTabUpgradePressed() { m_tab = Tab.Upgrade; UpdateCraftingPanel(); }

    // The recipes of the station the player stands at (or those made by hand, without one). Discovery is not
    // modelled: every such recipe is listed, and canCraft says whether the player can make it now.
    public void UpdateCraftingPanel()
    {
        m_availableRecipes.Clear();
        Player player = Player.m_localPlayer;
        if (player == null || ObjectDB.instance == null) return;
        CraftingStation station = player.GetCurrentCraftingStation();
        IEnumerable<Recipe> recipes = ObjectDB.instance.m_recipes
            .Where(r => r != null && r.m_enabled && r.m_item != null
                        && (station == null ? r.m_craftingStation == null
                                            : r.m_craftingStation != null && r.m_craftingStation.m_name == station.m_name))
            .OrderBy(r => r.m_listSortWeight).ToList();
        foreach (Recipe recipe in recipes)
        {
            if (m_tab == Tab.Craft)
            {
                if (recipe.m_noCraftOnlyUpgrade) continue;
                AddRecipeToList(player, recipe, null, player.HaveRequirements(recipe, false, 1));
                continue;
            }
            foreach (ItemDrop.ItemData item in player.GetInventory().GetAllItems().ToList())
                if (item.m_shared.m_name == recipe.m_item.m_itemData.m_shared.m_name && item.m_quality < item.m_shared.m_maxQuality)
                    AddRecipeToList(player, recipe, item, player.HaveRequirements(recipe, false, item.m_quality + 1));
        }
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void AddRecipeToList(Player player, Recipe recipe, ItemDrop.ItemData item, bool canCraft)
    {
        m_availableRecipes.Add(new RecipeDataPair(recipe, item, canCraft));
    }

    // The craft button: makes the selected recipe (or upgrades the selected item) if the player has what it takes.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void DoCrafting(Player player)
    {
        if (m_craftRecipe == null || m_craftRecipe.m_item == null) return;
        Inventory inventory = player.GetInventory();
        ItemDrop.ItemData upgrade = m_craftUpgradeItem;
        int quality = upgrade != null ? upgrade.m_quality + 1 : 1;
        if (quality > m_craftRecipe.m_item.m_itemData.m_shared.m_maxQuality) return;
        if (upgrade != null && !inventory.ContainsItem(upgrade)) return;
        int amount = upgrade == null && m_multiCrafting ? Mathf.Max(1, m_multiCraftAmount) : 1;
        if (!player.HaveRequirements(m_craftRecipe, false, quality, amount)) return;
        if (upgrade == null && !inventory.HaveEmptySlot())
        {
            player.Message(MessageHud.MessageType.Center, "$inventory_full");
            return;
        }
        player.ConsumeResources(m_craftRecipe.m_resources, quality, -1, amount);
        if (upgrade != null)
        {
            upgrade.m_quality = quality;
            upgrade.m_variant = m_craftVariant;
            upgrade.m_durability = upgrade.m_shared.m_maxDurability + (quality - 1) * upgrade.m_shared.m_durabilityPerLevel;
            upgrade.m_crafterID = player.GetPlayerID();
            upgrade.m_crafterName = player.GetPlayerName();
            inventory.Changed();
        }
        else
        {
            inventory.AddItem(m_craftRecipe.m_item.gameObject.name, m_craftRecipe.m_amount * amount, quality, m_craftVariant,
                player.GetPlayerID(), player.GetPlayerName(), false, true);
        }
        UpdateCraftingPanel();
    }
}
