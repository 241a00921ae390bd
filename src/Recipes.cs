/*
 * Builds the game recipes for each tack kind that has a configured cost row, at each quality, and
 * patches the game so those recipes behave differently from its own. Apply runs after
 * ObjectDB.Awake and again whenever a cost or station entry changes or the configuration is
 * synchronised; it reuses one Recipe object per kind and quality from Pool, so repeated runs
 * rewrite recipes in place instead of adding new ones. Ours maps each built recipe to its kind and
 * quality, which is how the Harmony patches tell our recipes apart. A bind, a combo at quality 4,
 * is crafted from its part items: BindStart sets _binding for one DoCrafting call, and the AddItem
 * and ConsumeResources patches read it during that call.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using BepInEx.Configuration;
using HarmonyLib;
using Jotunn.Managers;
using UnityEngine;
using UnityEngine.SceneManagement;

namespace BearRiding
{
    public static class Recipes
    {
        /// <summary>A requirement whose amount does not grow with quality; a part of a combo names its kind.</summary>
        public sealed class FixedRequirement : Piece.Requirement
        {
            /// <summary>
            /// The amount GetAmount reports for this requirement at every quality, through the
            /// FixedAmount patch; m_amount is set to the same value where these are built.
            /// </summary>
            public int Fixed;
            /// <summary>The part of a combo this requirement is; 0 for anything else.</summary>
            public Core.TackKind Part;
        }

        /// <summary>
        /// Every recipe Fill has produced, keyed by the Recipe object itself; the patches below act
        /// only on recipes found here.
        /// </summary>
        static readonly Dictionary<Recipe, Info> Ours = new Dictionary<Recipe, Info>();
        /// <summary>
        /// One Recipe instance per kind and quality, kept across Apply runs so a config change
        /// edits the recipe already registered in ObjectDB rather than adding a second one.
        /// </summary>
        static readonly Dictionary<(Core.TackKind, int), Recipe> Pool = new Dictionary<(Core.TackKind, int), Recipe>();

        /// <summary>
        /// What a built recipe makes: its tack kind and the quality it produces (1 for a new item,
        /// higher for an upgrade).
        /// </summary>
        sealed class Info
        {
            public Core.TackKind Kind;
            public int Makes;
            /// <summary>A combo made at quality 4 is bound from its parts.</summary>
            public bool Bind => Core.TackRules.IsCombo(Kind) && Makes == 4;
        }

        /// <summary>
        /// Wires Apply to every cost entry, every station entry and server config sync, so a change
        /// takes effect without a restart; null cost entries in a row are skipped.
        /// </summary>
        public static void Init()
        {
            foreach (var rows in Cfg.Recipes.Values)
            {
                foreach (var e in rows) { if (e != null) e.SettingChanged += (_, __) => Apply(); }
            }
            foreach (var s in Cfg.Stations) s.SettingChanged += (_, __) => Apply();
            SynchronizationManager.OnConfigurationSynchronized += (_, __) => Apply();
        }

        /// <summary>
        /// Runs after other ObjectDB.Awake postfixes, so the item prefabs Apply looks up are
        /// already registered.
        /// </summary>
        [HarmonyPatch(typeof(ObjectDB), "Awake")]
        static class AddToObjectDB
        {
            [HarmonyPriority(Priority.Last)]
            static void Postfix() => Apply();
        }

        [HarmonyPatch(typeof(Piece.Requirement), nameof(Piece.Requirement.GetAmount))]
        static class FixedAmount
        {
            /// <summary>
            /// Returning false skips the game's GetAmount, so a FixedRequirement costs Fixed at
            /// every quality instead of growing with m_amountPerLevel.
            /// </summary>
            static bool Prefix(Piece.Requirement __instance, ref int __result)
            {
                if (!(__instance is FixedRequirement f)) return true;
                __result = f.Fixed;
                return false;
            }
        }

        /// <summary>
        /// Refreshes the station name cache and rebuilds or updates each configured recipe, then
        /// registers any recipe not yet in db.m_recipes.
        /// </summary>
        public static void Apply()
        {
            ObjectDB db = ObjectDB.instance;
            // Before ObjectDB has its items, prefab lookups would fail, so nothing is built yet; a
            // later Awake or config change calls again.
            if (db == null || db.m_items == null || db.m_items.Count == 0) return;
            // Only the game scene gets the recipes; in other scenes Apply does nothing.
            if (SceneManager.GetActiveScene().name != "main") return;
            try
            {
                // StationNames is filled for every quality, even for kinds with no row, because
                // StationName reads it by quality alone.
                for (int q = 1; q <= Core.TackRules.MaxQuality; q++)
                {
                    CraftingStation s = StationFor(q, out _);
                    StationNames[q - 1] = s != null ? s.m_name : "";
                }
                foreach (Core.TackKind kind in Items.Kinds)
                {
                    if (!Cfg.Recipes.TryGetValue(kind, out var row)) continue;
                    for (int q = 1; q <= Core.TackRules.MaxQuality; q++)
                    {
                        // A null entry leaves that kind without a recipe at that quality.
                        if (row[q - 1] == null) continue;
                        Recipe r = Fill(db, kind, q, row[q - 1]);
                        // The Contains check matters because Fill hands back the pooled object; on
                        // a second Apply the recipe is already listed and is only updated.
                        if (r != null && !db.m_recipes.Contains(r)) db.m_recipes.Add(r);
                    }
                }
            }
            catch (Exception ex) { BearRidingPlugin.Log.LogError("Could not set up the tack recipes: " + ex); }
        }

        /// <summary>
        /// One recipe for a kind and quality. A cost line with unknown entries is replaced by the
        /// entry's default.
        /// </summary>
        static Recipe Fill(ObjectDB db, Core.TackKind kind, int makes, ConfigEntry<string> costEntry)
        {
            GameObject prefab = Items.Prefab(kind);
            if (prefab == null) return null;
            var info = new Info { Kind = kind, Makes = makes };

            var req = new List<Piece.Requirement>();
            // A bind needs one of each part item first; m_recover false means those parts are not
            // given back when the result is broken down.
            if (info.Bind)
            {
                foreach (Core.TackKind part in Core.TackRules.Parts(kind))
                {
                    GameObject pref = Items.Prefab(part);
                    if (pref != null)
                        req.Add(new FixedRequirement { m_resItem = pref.GetComponent<ItemDrop>(), m_amount = 1, Fixed = 1, Part = part, m_recover = false });
                }
            }
            // If any name in the configured cost is unknown, the whole line is replaced by the
            // entry's default, not just the bad names; unknown names in the default are dropped
            // without a warning.
            List<Piece.Requirement> cost = Costs(db, costEntry.Value, out List<string> bad);
            if (bad.Count > 0)
            {
                BearRidingPlugin.Log.LogWarning(
                    $"Recipe {costEntry.Definition.Key}: unknown entries {string.Join(", ", bad)}; using the default \"{costEntry.DefaultValue}\".");
                cost = Costs(db, (string)costEntry.DefaultValue, out _);
            }
            req.AddRange(cost);

            // A missing or null pooled entry gets a fresh Recipe; DontUnloadUnusedAsset keeps it
            // from being unloaded while nothing else references it.
            if (!Pool.TryGetValue((kind, makes), out Recipe r) || r == null)
            {
                r = ScriptableObject.CreateInstance<Recipe>();
                r.name = "Recipe_BearRiding_" + kind + "_Q" + makes;
                r.hideFlags = HideFlags.DontUnloadUnusedAsset;
                Pool[(kind, makes)] = r;
            }
            // The station level comes out of the same config entry as the station, or out of its
            // default when that station is not found.
            CraftingStation station = StationFor(makes, out int stationLevel);
            r.m_item = prefab.GetComponent<ItemDrop>();
            r.m_amount = 1;
            r.m_enabled = true;
            r.m_craftingStation = station;
            r.m_repairStation = null;
            r.m_minStationLevel = stationLevel;
            r.m_resources = req.ToArray();
            // Qualities above 1 can only upgrade an existing item, except a bind, which is crafted
            // new from its parts.
            r.m_noCraftOnlyUpgrade = makes > 1 && !info.Bind;
            // Sorts our recipes together in the list, ordered by the numeric value of the kind.
            r.m_listSortWeight = 100 + (int)kind;
            Ours[r] = info;
            return r;
        }

        /// <summary>The cost row as game requirements; item names that do not exist go to <paramref name="bad"/>.</summary>
        static List<Piece.Requirement> Costs(ObjectDB db, string cost, out List<string> bad)
        {
            bad = new List<string>();
            var req = new List<Piece.Requirement>();
            // Parse gets the same bad list, so it can report entries it cannot read as well as
            // this loop reporting names with no prefab.
            foreach (var line in Core.RecipeText.Parse(cost, bad))
            {
                GameObject res = db.GetItemPrefab(line.Key);
                // A name with no item prefab is reported and skipped, so the returned list may be
                // shorter than the parsed cost.
                if (res == null) { bad.Add(line.Key); continue; }
                req.Add(new FixedRequirement
                {
                    m_resItem = res.GetComponent<ItemDrop>(),
                    m_amount = line.Value, Fixed = line.Value,
                    m_amountPerLevel = 0
                });
            }
            return req;
        }

        /// <summary>The configured station and level for a quality, or the default when the station does not exist.</summary>
        static CraftingStation StationFor(int quality, out int level)
        {
            // The station entry for quality q sits at index q - 1; Parse gives the prefab name as
            // Key and the minimum level as Value.
            ConfigEntry<string> entry = Cfg.Stations[quality - 1];
            var s = Core.RecipeText.Station(entry.Value);
            level = s.Value;
            CraftingStation st = Station(s.Key);
            // An empty station name is returned as null on purpose (no station needed); only a
            // named but missing station falls back to the default.
            if (st != null || string.IsNullOrEmpty(s.Key)) return st;
            var fallback = Core.RecipeText.Station((string)entry.DefaultValue);
            BearRidingPlugin.Log.LogWarning(
                $"No crafting station '{s.Key}' for quality {quality}; using {fallback.Key}:{fallback.Value}.");
            level = fallback.Value;
            return Station(fallback.Key);
        }

        static CraftingStation Station(string prefab)
        {
            if (string.IsNullOrEmpty(prefab)) return null;
            GameObject st = null;
            // A failed lookup is treated the same as a missing prefab, giving null.
            try { st = PrefabManager.Instance.GetPrefab(prefab); } catch (Exception) { }
            return st != null ? st.GetComponent<CraftingStation>() : null;
        }

        /// <summary>The station name of our recipe made at this quality.</summary>
        public static string StationName(int quality)
            => quality >= Core.TackRules.MinQuality && quality <= Core.TackRules.MaxQuality ? StationNames[quality - 1] ?? "" : "";

        /// <summary>
        /// Station display names by quality, indexed quality - 1; filled by Apply and empty where
        /// no station applies.
        /// </summary>
        static readonly string[] StationNames = new string[Core.TackRules.MaxQuality];

        static bool IsOurs(Recipe r, out Info info)
        {
            info = null;
            return r != null && Ours.TryGetValue(r, out info);
        }

        /// <summary>Our recipes need exactly the station level they were given, at least 1.</summary>
        [HarmonyPatch(typeof(Recipe), nameof(Recipe.GetRequiredStationLevel))]
        static class StationLevel
        {
            static bool Prefix(Recipe __instance, ref int __result)
            {
                if (!IsOurs(__instance, out _)) return true;
                // Our recipes need at least level 1, or the configured minimum if higher;
                // returning false skips the game's own calculation of the level.
                __result = Mathf.Max(1, __instance.m_minStationLevel);
                return false;
            }
        }

        /// <summary>When upgrading, only the recipe for the next quality is listed.</summary>
        [HarmonyPatch(typeof(InventoryGui), "AddRecipeToList")]
        static class OnlyTheNextQuality
        {
            static bool Prefix(Recipe recipe, ItemDrop.ItemData item)
            {
                // item is the item being upgraded; when it is null the list is for new crafting
                // and our recipes pass through unchanged.
                if (item == null || !IsOurs(recipe, out var i)) return true;
                // Only the recipe one quality above the item is listed, and binds never appear as
                // upgrades; for an item at quality 2 only the quality 3 recipe shows.
                return !i.Bind && i.Makes == item.m_quality + 1;
            }
        }

        /// <summary>Binding also needs parts whose qualities make a combination.</summary>
        [HarmonyPatch(typeof(Player), nameof(Player.HaveRequirementItems))]
        static class BindNeedsGoodParts
        {
            static void Postfix(Player __instance, Recipe piece, bool discover, ref bool __result)
            {
                // Only a bind that already passed the normal check is narrowed further; discovery
                // checks stay untouched.
                if (!__result || discover || !IsOurs(piece, out var i) || !i.Bind) return;
                // Having the part items is not enough: BindQuality must find qualities that form a
                // combination, or the bind is refused.
                __result = BindQuality(__instance.GetInventory(), i.Kind) > 0;
            }
        }

        /// <summary>The quality of the item being bound, while a bind is in progress; 0 otherwise.</summary>
        static int _binding;

        [HarmonyPatch(typeof(InventoryGui), nameof(InventoryGui.DoCrafting))]
        static class BindStart
        {
            static void Prefix(InventoryGui __instance, Player player)
            {
                // Cleared first, so a craft that is not a bind never sees a value left over from
                // an earlier call.
                _binding = 0;
                // A bind is a new craft, never an upgrade of an item already selected.
                if (__instance.m_craftUpgradeItem == null && IsOurs(__instance.m_craftRecipe, out var i) && i.Bind)
                {
                    __instance.m_multiCrafting = false;
                    // Multi-crafting is turned off so one call makes one bind; the result quality
                    // is at least 4 even if BindQuality reports less.
                    _binding = Math.Max(BindQuality(player.GetInventory(), i.Kind), 4);
                }
            }
            /// <summary>
            /// Runs whether DoCrafting returns or throws, so _binding never outlives the craft.
            /// </summary>
            static void Finalizer() => _binding = 0;
        }

        /// <summary>The bound harness is added with the binding quality.</summary>
        [HarmonyPatch(typeof(Inventory), nameof(Inventory.AddItem), new[]
        {
            typeof(string), typeof(int), typeof(int), typeof(int), typeof(long), typeof(string), typeof(Vector2i), typeof(bool), typeof(bool), typeof(bool)
        })]
        static class BindQualityOut
        {
            static void Prefix(string name, ref int quality)
            {
                if (_binding <= 0) return;
                // Only the two war harness prefabs take the binding quality; any other item added
                // during the same craft keeps its quality.
                if (name == Items.PrefabName(Core.TackKind.LightWarHarness) || name == Items.PrefabName(Core.TackKind.HeavyWarHarness))
                    quality = _binding;
            }
        }

        /// <summary>The parts are taken by quality from the inventory; the other resources are consumed as usual.</summary>
        [HarmonyPatch(typeof(Player), nameof(Player.ConsumeResources))]
        static class BindTakesParts
        {
            static bool Prefix(Player __instance, Piece.Requirement[] requirements)
            {
                // Falls back to the game's consumption unless a bind is in progress and the
                // requirements include a part.
                if (_binding <= 0 || requirements == null || !requirements.Any(r => r is FixedRequirement f && f.Part != Core.TackKind.None)) return true;
                Inventory inv = __instance.GetInventory();
                foreach (Piece.Requirement r in requirements)
                {
                    if (r.m_resItem == null) continue;
                    if (r is FixedRequirement f && f.Part != Core.TackKind.None)
                    {
                        string name = r.m_resItem.m_itemData.m_shared.m_name;
                        // All items of this part are collected so PickPart can choose which one to
                        // take by quality, given the binding quality.
                        List<ItemDrop.ItemData> items = inv.GetAllItems().Where(i => i.m_shared.m_name == name).ToList();
                        int at = Core.TackRules.PickPart(items.Select(i => i.m_quality).ToList(), _binding);
                        // One part item is removed; when PickPart returns a negative index nothing
                        // is taken for this part.
                        if (at >= 0) inv.RemoveItem(items[at]);
                        continue;
                    }
                    // Other resources are removed by name; GetAmount on a FixedRequirement gives
                    // its fixed amount.
                    inv.RemoveItem(r.m_resItem.m_itemData.m_shared.m_name, r.GetAmount(1), -1, true);
                }
                // The game's own consumption is skipped, since it would take parts without regard
                // to quality.
                return false;
            }
        }

        internal static int BindQuality(Inventory inv, Core.TackKind combo)
        {
            Core.TackKind[] parts = Core.TackRules.Parts(combo);
            // Reads the combo's first three parts and lets ComboQuality turn their available
            // qualities into a result quality; a positive value is what BindNeedsGoodParts
            // accepts.
            return Core.TackRules.ComboQuality(Qualities(inv, parts[0]), Qualities(inv, parts[1]), Qualities(inv, parts[2]));
        }

        static List<int> Qualities(Inventory inv, Core.TackKind part)
        {
            var q = new List<int>();
            GameObject prefab = Items.Prefab(part);
            // An unknown part prefab or a missing inventory gives an empty list.
            if (prefab == null || inv == null) return q;
            string name = prefab.GetComponent<ItemDrop>().m_itemData.m_shared.m_name;
            // Items are matched by shared display name, so every stack of that part counts, one
            // quality entry per item.
            foreach (ItemDrop.ItemData i in inv.GetAllItems()) if (i.m_shared.m_name == name) q.Add(i.m_quality);
            return q;
        }
    }
}
