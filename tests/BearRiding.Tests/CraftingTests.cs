using System.Collections.Generic;
using System.Linq;
using BearRiding.Core;
using UnityEngine;
using Xunit;

namespace BearRiding.Tests
{
    /// <summary>Issue 6: tack crafted at its station, upgraded one quality at a time, war harnesses bound from three parts.</summary>
    [Collection("Game")]
    public class CraftingTests
    {
        readonly GameFixture _game;
        public CraftingTests(GameFixture game) => _game = game;

        Inventory Inv => _game.Player.GetInventory();

        [Fact]
        public void TackIsCraftedUpgradedAndBoundAtItsStations()
        {
            // The recipes the ObjectDB postfix put in: four kinds at qualities 1-5, the two harnesses at 4 and 5.
            Assert.Equal(24, ObjectDB.instance.m_recipes.Count(r => r != null && r.name.StartsWith("Recipe_BearRiding_")));
            Assert.Contains(ObjectDB.instance.m_recipes, r => r.name == "Recipe_BearRiding_HeavyWarHarness_Q4");

            var saved = Inv.GetAllItems().ToList();
            Inv.RemoveAll();
            var spawned = new List<GameObject>();
            try
            {
                CraftingStation forge = Place("forge", new Vector3(200f, 0f, 0f), 1, spawned);
                CraftingStation black = Place("blackforge", new Vector3(200f, 0f, 10f), 2, spawned);

                // Quality 1 at the forge, from exactly the listed materials.
                GiveMats(Cfg.Recipes[TackKind.Saddle][0].Value);
                Use(forge);
                Recipe q1 = InventoryGui.instance.m_availableRecipes.Single(p => p.Recipe.name == "Recipe_BearRiding_Saddle_Q1").Recipe;
                Craft(q1, null);
                ItemDrop.ItemData saddle = Held(TackKind.Saddle).Single();
                Assert.Equal(1, saddle.m_quality);
                Assert.Same(saddle, Assert.Single(Inv.GetAllItems()));

                // The upgrade list offers the quality-2 recipe only, at the forge of level 2; the same amounts are taken.
                GiveMats(Cfg.Recipes[TackKind.Saddle][1].Value);
                InventoryGui.instance.OnTabUpgradePressed();
                var offered = InventoryGui.instance.m_availableRecipes.Where(p => p.ItemData == saddle).ToList();
                Assert.Equal(new[] { "Recipe_BearRiding_Saddle_Q2" }, offered.Select(p => p.Recipe.name));
                Assert.True(offered[0].CanCraft);
                Craft(offered[0].Recipe, saddle);
                Assert.Equal(2, saddle.m_quality);
                Assert.Same(saddle, Assert.Single(Inv.GetAllItems()));

                // Binding at the black forge: the cheapest copy of each part that reaches 4; the harness is of quality 4.
                Inv.RemoveAll();
                foreach (var (kind, q) in new[] { (TackKind.Saddle, 5), (TackKind.Saddle, 4), (TackKind.LightBarding, 5),
                             (TackKind.LightBarding, 2), (TackKind.Saddlebags, 3), (TackKind.Saddlebags, 4) })
                    _game.Give(Items.PrefabName(kind), q);
                GiveMats(Cfg.Recipes[TackKind.LightWarHarness][3].Value);
                Use(black);
                var bind = InventoryGui.instance.m_availableRecipes.Single(p => p.Recipe.name == "Recipe_BearRiding_LightWarHarness_Q4");
                Assert.True(bind.CanCraft);
                // Multi-crafting asks for five; the parts bind one.
                InventoryGui.instance.m_multiCrafting = true;
                InventoryGui.instance.m_multiCraftAmount = 5;
                Craft(bind.Recipe, null);
                Assert.Equal(new[] { 4 }, Held(TackKind.LightWarHarness).Select(i => i.m_quality));
                Assert.Equal(new[] { "LightBarding2", "Saddle5", "Saddlebags3" },
                    Inv.GetAllItems().Where(i => Items.KindOf(i) != TackKind.LightWarHarness)
                        .Select(i => Items.KindOf(i).ToString() + i.m_quality).OrderBy(s => s));
            }
            finally { PutBack(saved, spawned); }
        }

        [Fact]
        public void PartsMakingNoCombinationOrAStationTooLowAreRefused()
        {
            var saved = Inv.GetAllItems().ToList();
            Inv.RemoveAll();
            var spawned = new List<GameObject>();
            try
            {
                // A black forge of level 2: enough to bind, not for the quality-5 upgrade (blackforge:3).
                CraftingStation black = Place("blackforge", new Vector3(210f, 0f, 0f), 1, spawned);
                foreach (var (kind, q) in new[] { (TackKind.Saddle, 5), (TackKind.LightBarding, 4), (TackKind.Saddlebags, 3), (TackKind.LightWarHarness, 4) })
                    _game.Give(Items.PrefabName(kind), q);
                GiveMats(Cfg.Recipes[TackKind.LightWarHarness][3].Value);
                GiveMats(Cfg.Recipes[TackKind.LightWarHarness][4].Value);
                ItemDrop.ItemData harness = Held(TackKind.LightWarHarness).Single();
                var before = Inv.GetAllItems().Select(i => (i, i.m_stack)).ToList();
                Use(black);

                // Bags only of quality 3: the parts reach no quality 4, so nothing is bound.
                var bind = InventoryGui.instance.m_availableRecipes.Single(p => p.Recipe.name == "Recipe_BearRiding_LightWarHarness_Q4");
                Assert.False(bind.CanCraft);
                Craft(bind.Recipe, null);

                // The quality-5 upgrade is offered, but the station is a level short.
                InventoryGui.instance.OnTabUpgradePressed();
                var up = InventoryGui.instance.m_availableRecipes.Single(p => p.ItemData == harness);
                Assert.Equal("Recipe_BearRiding_LightWarHarness_Q5", up.Recipe.name);
                Assert.False(up.CanCraft);
                Craft(up.Recipe, harness);

                Assert.Equal(4, harness.m_quality);
                Assert.Equal(before, Inv.GetAllItems().Select(i => (i, i.m_stack)));
            }
            finally { PutBack(saved, spawned); }
        }

        IEnumerable<ItemDrop.ItemData> Held(TackKind kind) => Inv.GetAllItems().Where(i => Items.KindOf(i) == kind).ToList();

        void GiveMats(string cost)
        {
            foreach (var m in RecipeText.Parse(cost, null)) _game.Give(m.Key, 1, m.Value);
        }

        /// <summary>A station with that many of its extensions around it, usable without roof or fire.</summary>
        static CraftingStation Place(string prefab, Vector3 at, int extensions, List<GameObject> spawned)
        {
            GameObject go = GameFixture.Spawn(prefab, at);
            spawned.Add(go);
            CraftingStation st = go.GetComponent<CraftingStation>();
            st.m_craftRequireRoof = st.m_craftRequireFire = false;
            for (int i = 1; i <= extensions; i++)
                spawned.Add(GameFixture.Spawn(prefab + "_ext" + i, at + new Vector3(1.6f * i, 0f, 1f)));
            GameFixture.Frames(1);
            Assert.Equal(1 + extensions, st.GetLevel(true));
            return st;
        }

        /// <summary>The player steps up to the station and uses it, which opens its crafting window.</summary>
        void Use(CraftingStation st)
        {
            _game.Stand(st.transform.position + new Vector3(0f, 0f, -1.5f), st.transform.position);
            InventoryGui.instance.Hide();
            Assert.True(st.Interact(_game.Player, false, false));
            Assert.True(InventoryGui.IsVisible());
        }

        /// <summary>The craft button: the window's selected recipe (and item to upgrade) made by DoCrafting.</summary>
        void Craft(Recipe recipe, ItemDrop.ItemData upgrade)
        {
            InventoryGui gui = InventoryGui.instance;
            gui.m_craftRecipe = recipe;
            gui.m_craftUpgradeItem = upgrade;
            gui.m_craftVariant = 0;
            gui.DoCrafting(_game.Player);
            gui.m_craftRecipe = null;
            gui.m_craftUpgradeItem = null;
            gui.m_multiCrafting = false;
            gui.m_multiCraftAmount = 1;
        }

        void PutBack(List<ItemDrop.ItemData> saved, List<GameObject> spawned)
        {
            InventoryGui.instance.Hide();
            _game.Player.SetCraftingStation(null);
            foreach (GameObject go in spawned) GameFixture.Remove(go.transform);
            Inv.RemoveAll();
            foreach (ItemDrop.ItemData item in saved) Inv.AddItem(item, item.m_gridPos);
        }
    }
}
