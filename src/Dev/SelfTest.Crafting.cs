using System.Collections;
using System.Collections.Generic;
using System.Linq;
using BearRiding.Core;
using UnityEngine;

namespace BearRiding.Dev
{
    /// <summary>
    /// End-to-end test of what a player does: crafting TACK AT A STATION, and binding a
    /// harness out of tack. It stands at each station, opens its window and crafts -
    /// the same request the client makes. The raw tack comes out of the inventory and
    /// then it asks whether the cheapest parts that reach 4 were used and the ★5 saddle
    /// was kept.
    /// </summary>
    public partial class SelfTest : MonoBehaviour
    {
        private IEnumerator CraftScene()
        {
            Player p = Player.m_localPlayer;

            // Stand it at each station - its window only opens in range - and craft one
            // request per recipe.
            yield return StartCoroutine(Scene(p));
            p.SetGodMode(false);
            Inventory inv = p.GetInventory();
            // Emptied, so the "count is 0" checks below prove the station consumed the materials
            // and nothing left over from Scene hides that.
            inv.RemoveAll();

            Dictionary<string, CraftingStation> stations = new Dictionary<string, CraftingStation>();
            // The stations stand at x = −6, 0 and 6, all 6 m ahead in z.
            float x = -6f;
            foreach (string prefab in new[] { "forge", "piece_artisanstation", "blackforge" })
            {
                // The forge gets 1 extension, the black forge 2, the artisan table none. The ★5
                // check later depends on the black forge's resulting level.
                CraftingStation st = PlaceStation(prefab, _spot + new Vector3(x, 0f, 6f), extensions:
                    prefab == "forge" ? 1 : prefab == "blackforge" ? 2 : 0);
                stations[prefab] = st;
                x += 6f;
            }
            // Gives the extensions time to register before the levels are read.
            yield return new WaitForSecondsRealtime(3f);
            foreach (KeyValuePair<string, CraftingStation> kv in stations)
            {
                _report.Add("station " + kv.Key + ": level " + (kv.Value == null ? "" : kv.Value.GetLevel(true).ToString()));
            }

            // The recipes unlock with the item's discovery - add them to the list.
            foreach (TackKind kind in Items.Kinds)
                p.AddKnownItem(ObjectDB.instance.GetItemPrefab(Items.PrefabName(kind)).GetComponent<ItemDrop>().m_itemData);
            foreach (Recipe r in ObjectDB.instance.m_recipes.Where(r => r != null && r.name.StartsWith("Recipe_BearRiding_")))
                p.AddKnownRecipe(r);

            // Tier 1 - the FORGE, from the leather base, and the forge's own upgrade window.
            GiveMats(inv, Cfg.Recipes[TackKind.Saddle][0].Value);
            yield return StartCoroutine(UseStation(p, stations["forge"]));
            // ItemData == null picks the craft entry, not an upgrade of an existing saddle.
            Recipe q1 = Available().FirstOrDefault(pair => pair.Recipe.name == "Recipe_BearRiding_Saddle_Q1" && pair.ItemData == null).Recipe;
            Check(q1 != null, "the forge offers the bear saddle");
            // Ends early but still flushes, so the report is written.
            if (q1 == null) { Flush(); yield break; }
            Check(p.HaveRequirements(q1, false, 1, 1), "with the materials it can be crafted");
            DoCraft(q1, null);
            ItemDrop.ItemData saddle = inv.GetAllItems().FirstOrDefault(i => Items.KindOf(i) == TackKind.Saddle);
            Check(saddle != null && saddle.m_quality == 1, "crafted a quality 1 saddle");
            Check(inv.CountItems("$item_bronze", -1, true) == 0 && inv.CountItems("$item_bjornhide", -1, true) == 0,
                "the forge took the bronze and the bear hide");

            // Tier 2 - the FORGE upgrades an item already on the list; exactly the ★2
            // upgrade's materials are asked (wolf pelt + troll hide + iron + silver).
            GiveMats(inv, Cfg.Recipes[TackKind.Saddle][1].Value);
            yield return StartCoroutine(UseStation(p, stations["forge"]));
            List<InventoryGui.RecipeDataPair> forShown = InventoryGui.instance.m_availableRecipes
                .Where(pair => pair.ItemData == saddle).ToList();
            Check(forShown.Count == 1 && forShown[0].Recipe.name == "Recipe_BearRiding_Saddle_Q2",
                "the forge offers exactly the ★2 upgrade (" + string.Join(",", forShown.Select(u => u.Recipe.name)) + ")");
            if (forShown.Count > 0)
            {
                Check(p.HaveRequirements(forShown[0].Recipe, false, 2, 1),
                    "the ★2 upgrade is affordable with wolf pelt, troll hide, iron and silver");
                DoCraft(forShown[0].Recipe, saddle);
            }
            // Read again from the inventory, so the check sees whatever saddle the upgrade left
            // there.
            saddle = inv.GetAllItems().FirstOrDefault(i => Items.KindOf(i) == TackKind.Saddle);
            Check(saddle != null && saddle.m_quality == 2, "the saddle is now quality " + (saddle == null ? "" : saddle.m_quality.ToString()));
            // Only meaningful because GiveMats added exactly the ★2 list's amounts.
            Check(inv.CountItems("$item_wolfpelt", -1, true) == 0, "the upgrade took exactly its own list");

            // ★3 is NOT the forge's.
            yield return StartCoroutine(UseStation(p, stations["forge"]));
            Check(!InventoryGui.instance.m_availableRecipes.Any(pair => pair.ItemData == saddle), "the forge does not offer the ★3 upgrade");

            // Tier 3 - the ARTISAN TABLE's window. One recipe only.
            GiveMats(inv, Cfg.Recipes[TackKind.Saddle][2].Value);
            yield return StartCoroutine(UseStation(p, stations["piece_artisanstation"]));
            List<InventoryGui.RecipeDataPair> artisan = InventoryGui.instance.m_availableRecipes
                .Where(pair => pair.ItemData == saddle).ToList();
            Check(artisan.Count == 1 && artisan[0].Recipe.name == "Recipe_BearRiding_Saddle_Q3",
                "the artisan table offers exactly the ★3 upgrade (" + string.Join(",", artisan.Select(u => u.Recipe.name)) + ")");
            if (artisan.Count > 0) DoCraft(artisan[0].Recipe, saddle);
            saddle = inv.GetAllItems().FirstOrDefault(i => Items.KindOf(i) == TackKind.Saddle);
            Check(saddle != null && saddle.m_quality == 3, "the saddle is now quality " + (saddle == null ? "" : saddle.m_quality.ToString()));

            // At ★3 the table offers no further upgrade.
            GiveMats(inv, Cfg.Recipes[TackKind.Saddle][2].Value);
            yield return StartCoroutine(UseStation(p, stations["piece_artisanstation"]));
            Check(!InventoryGui.instance.m_availableRecipes.Any(pair => pair.ItemData == saddle), "no second ★3 upgrade for a ★3 saddle");

            // Tier 4 - binding a harness: from three part stacks, the cheapest four.
            inv.RemoveAll();
            GiveTack(p, TackKind.Saddle, 5);
            GiveTack(p, TackKind.Saddle, 4);
            GiveTack(p, TackKind.LightBarding, 5);
            GiveTack(p, TackKind.LightBarding, 2);
            GiveTack(p, TackKind.Saddlebags, 3);
            // Index k holds the ★(k+1) list, so [3] is the ★4 binding's materials.
            GiveMats(inv, Cfg.Recipes[TackKind.LightWarHarness][3].Value);
            yield return StartCoroutine(UseStation(p, stations["blackforge"]));
            // Taken from ObjectDB, not from the window, so the affordability checks do not depend
            // on what the black forge lists.
            Recipe q4 = ObjectDB.instance.m_recipes.FirstOrDefault(r => r != null && r.name == "Recipe_BearRiding_LightWarHarness_Q4");
            Check(q4 != null && !p.HaveRequirements(q4, false, 1, 1),
                "bags of quality 3 cannot be bound into a harness");

            GiveTack(p, TackKind.Saddlebags, 4);
            Check(q4 != null && p.HaveRequirements(q4, false, 1, 1), "with ★4 bags the harness can be bound");
            // The recipe offers a multi-craft amount, but binding takes parts that pile up -
            // so it binds ONE harness, whatever amount multi-crafting asked for. Asked for
            // FIVE here: afterwards the parts are gone, and four harnesses do not exist.
            InventoryGui.instance.m_multiCrafting = true;
            InventoryGui.instance.m_multiCraftAmount = 5;
            DoCraft(q4, null);
            // Reset so that later DoCraft calls craft a single item.
            InventoryGui.instance.m_multiCrafting = false;
            Check(inv.GetAllItems().Count(i => Items.KindOf(i) == TackKind.LightWarHarness) == 1,
                "multi-crafting binds one harness only");
            ItemDrop.ItemData harness = inv.GetAllItems().FirstOrDefault(i => Items.KindOf(i) == TackKind.LightWarHarness);
            Check(harness != null && harness.m_quality == 4, "the harness takes the quality all three reach (must be 4) = " + (harness == null ? "" : harness.m_quality.ToString()));
            // The CHEAPEST parts that reach four are used: the ★2 barding, the ★3 bags and the
            // ★5 saddle stay in the inventory.
            List<string> left = inv.GetAllItems().Where(i => Items.KindOf(i) != TackKind.None && !(Items.KindOf(i) == TackKind.LightWarHarness))
                .Select(i => Items.KindOf(i).ToString() + "q" + i.m_quality).OrderBy(s => s).ToList();
            _report.Add("left after binding: " + string.Join(" ", left));
            // Worked example: the harness used the ★4 saddle, the ★5 barding and the ★4 bags. The
            // ★2 barding and ★3 bags cannot reach 4, and the ★5 saddle costs more than the ★4. The
            // names are sorted, so stack order does not matter.
            Check(left.SequenceEqual(new[] { "LightBardingq2", "Saddlebagsq3", "Saddleq5" }),
                "the cheapest parts that reach ★4 were used, the ★5 saddle is kept");

            // Upgrading the harness to ★5 requires the BLACK FORGE level 3 in range.
            GiveMats(inv, Cfg.Recipes[TackKind.LightWarHarness][4].Value);
            yield return StartCoroutine(UseStation(p, stations["blackforge"]));
            List<InventoryGui.RecipeDataPair> bf = InventoryGui.instance.m_availableRecipes
                .Where(pair => pair.ItemData == harness).ToList();
            Check(bf.Count == 1 && bf[0].Recipe.name == "Recipe_BearRiding_LightWarHarness_Q5",
                "the black forge offers the ★5 harness upgrade");
            if (bf.Count > 0)
            {
                bool can = p.HaveRequirements(bf[0].Recipe, false, 5, 1);
                // This holds for whatever level the two extensions produced. Only the link between
                // level 3 and affordability is tested.
                Check(can == (stations["blackforge"].GetLevel(true) >= 3),
                    "the ★5 upgrade needs black forge level 3 (level " + stations["blackforge"].GetLevel(true) + ", can " + can + ")");
                if (can) DoCraft(bf[0].Recipe, harness);
            }
            InventoryGui.instance.Hide();
            Flush();
        }

        private static List<InventoryGui.RecipeDataPair> Available()
        {
            return InventoryGui.instance.m_availableRecipes;
        }

        private static void GiveMats(Inventory inv, string recipe)
        {
            foreach (KeyValuePair<string, int> m in RecipeText.Parse(recipe, null))
            {
                GameObject prefab = ObjectDB.instance.GetItemPrefab(m.Key);
                // Names with no prefab are skipped silently. An affordability check will then
                // fail.
                if (prefab != null) inv.AddItem(prefab, m.Value);
            }
        }

        /// <summary>
        /// A station at a distance from the player, with its extensions around it. Stays
        /// for the session - it dies with the world.
        /// </summary>
        private CraftingStation PlaceStation(string prefab, Vector3 at, int extensions)
        {
            // The y of the target is replaced by the ground height, so the station sits on the
            // terrain.
            at.y = ZoneSystem.instance.GetGroundHeight(at);
            GameObject stationObj = Instantiate(ZNetScene.instance.GetPrefab(prefab), at, Quaternion.identity);
            CraftingStation st = stationObj.GetComponent<CraftingStation>();
            // So that the upgrades are offered whether a roof or a fire is there - in the
            // test the objects are far from a hearth.
            st.m_craftRequireRoof = false;
            st.m_craftRequireFire = false;
            // Extensions are matched by their station's name. Take keeps the first matches in
            // prefab order, and fewer are placed if fewer exist. The report shows how many.
            List<GameObject> exts = ZNetScene.instance.m_prefabs
                .Where(pf => pf != null && pf.GetComponent<StationExtension>() != null
                    && pf.GetComponent<StationExtension>().m_craftingStation != null
                    && pf.GetComponent<StationExtension>().m_craftingStation.name == prefab)
                .Take(extensions).ToList();
            float a = 0f;
            foreach (GameObject pf in exts)
            {
                // Radius 1.6 m, with angles 0 and 1.2 rad (about 69° apart), so the extensions do
                // not overlap. They must stay within the reach printed below.
                Vector3 pos = at + new Vector3(Mathf.Cos(a) * 1.6f, 0f, Mathf.Sin(a) * 1.6f);
                pos.y = ZoneSystem.instance.GetGroundHeight(pos);
                Instantiate(pf, pos, Quaternion.identity);
                a += 1.2f;
            }
            _report.Add("placed " + prefab + " with " + exts.Count + " extensions: "
                + string.Join(",", exts.Select(e => e.name + " (reach " + e.GetComponent<StationExtension>().m_maxStationDistance + ")")));
            return st;
        }

        /// <summary>
        /// The player stands at the station and opens its window - and the window shows
        /// THAT station's own recipes and upgrades, nothing else.
        /// </summary>
        private IEnumerator UseStation(Player p, CraftingStation st)
        {
            // Hidden first, so the visibility wait below sees this station's window and not one
            // left open.
            if (InventoryGui.IsVisible()) InventoryGui.instance.Hide();
            yield return new WaitForSecondsRealtime(0.3f);
            // 1.5 m on the station's −z side, inside its use range.
            Stand(p, st.transform.position + new Vector3(0f, 0f, -1.5f));
            yield return new WaitForSecondsRealtime(0.3f);
            st.Interact(p, false, false);
            // Waits at most 3 s. If the window never opens, the test goes on and the report shows
            // "window False".
            float until = Time.realtimeSinceStartup + 3f;
            while (!InventoryGui.IsVisible() && Time.realtimeSinceStartup < until) yield return null;
            yield return null;
            // The window lists the upgrades on its upgrade tab and the recipes on its
            // craft tab - read both.
            InventoryGui.instance.OnTabUpgradePressed();
            // One frame for the tab switch to refill the list.
            yield return null;
            // Copied, because switching tabs refills this same list in place.
            List<InventoryGui.RecipeDataPair> upgrades = InventoryGui.instance.m_availableRecipes.ToList();
            InventoryGui.instance.OnTabCraftPressed();
            yield return null;
            List<InventoryGui.RecipeDataPair> crafts = InventoryGui.instance.m_availableRecipes.ToList();
            _report.Add("  at " + st.name + ": window " + InventoryGui.IsVisible() + ", station "
                + (p.GetCurrentCraftingStation() == null ? "none" : p.GetCurrentCraftingStation().name)
                + ", crafts [" + string.Join(",", crafts.Where(c => c.Recipe.name.StartsWith("Recipe_BearRiding")).Select(c => c.Recipe.name)) + "]"
                + " upgrades [" + string.Join(",", upgrades.Where(c => c.Recipe.name.StartsWith("Recipe_BearRiding")).Select(c => c.Recipe.name
                    + "/q" + c.ItemData?.m_quality)) + "]");
            // Both lists, the whole window - every test below runs on it.
            InventoryGui.instance.m_availableRecipes.Clear();
            // The GUI's list is replaced by crafts plus upgrades, so the checks below tell them
            // apart by ItemData: null for a craft, the item itself for an upgrade. The next
            // UseStation or tab switch rebuilds it.
            InventoryGui.instance.m_availableRecipes.AddRange(crafts.Concat(upgrades));
        }

        /// <summary>
        /// Crafts the way the window's craft button does, through InventoryGui.DoCrafting.
        /// </summary>
        private static void DoCraft(Recipe recipe, ItemDrop.ItemData upgrade)
        {
            InventoryGui window = InventoryGui.instance;
            // Set the way the craft button leaves them; cleared afterwards, so no recipe or
            // upgrade item stays selected in the window.
            window.m_craftRecipe = recipe;
            window.m_craftUpgradeItem = upgrade;
            window.m_craftVariant = 0;
            window.DoCrafting(Player.m_localPlayer);
            window.m_craftRecipe = null;
            window.m_craftUpgradeItem = null;
        }
    }
}
