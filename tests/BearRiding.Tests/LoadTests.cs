using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text.RegularExpressions;
using BearRiding.Core;
using BearRiding.Gameplay;
using BepInEx;
using BepInEx.Bootstrap;
using BepInEx.Configuration;
using HarmonyLib;
using Jotunn.Managers;
using UnityEngine;
using Xunit;
using Object = UnityEngine.Object;

namespace BearRiding.Tests
{
    /// <summary>The Load job: the start loads the plugin, its config file and texts, and OnDestroy unloads its patches.</summary>
    [Collection("Game")]
    public class LoadTests
    {
        readonly GameFixture _game;
        public LoadTests(GameFixture game) { _game = game; }

        [Fact]
        public void TheStartLoadsThePluginWithItsConfigAndPatches()
        {
            // Loaded as BepInEx loads it: from its DLL, registered by GUID, on the manager object, without an error.
            PluginInfo info = Chainloader.PluginInfos[BearRidingPlugin.PluginGuid];
            Assert.IsType<BearRidingPlugin>(info.Instance);
            Assert.Same(BearRidingPlugin.Instance, info.Instance);
            Assert.Equal("BearRiding.dll", Path.GetFileName(info.Location));
            Assert.True(File.Exists(BearRidingPlugin.AssetPath("fur_d.png")));
            Assert.DoesNotContain(_game.StartProblems, p => p.Contains("Error") || p.Contains("Exception"));
            Assert.NotNull(ObjectDB.instance.GetItemPrefab(Items.PrefabName(TackKind.Saddle)));

            // Every patch class of the assembly holds its target.
            foreach (MethodBase target in PatchTargets())
                Assert.True(Harmony.GetPatchInfo(target)?.Owners.Contains(BearRidingPlugin.PluginGuid) == true, $"{target.DeclaringType}.{target.Name} is not patched");

            // The file holds every entry of Cfg under its section, with its value, type and range.
            var file = ReadCfg(_game.ConfigFile);
            List<ConfigEntryBase> entries = CfgEntries();
            Assert.Equal(entries.Count, file.Count);
            foreach (ConfigEntryBase e in entries)
            {
                Assert.True(file.TryGetValue((e.Definition.Section, e.Definition.Key), out var line), $"{e.Definition} is not in the file");
                Assert.Equal(e.GetSerializedValue(), line.Value);
                Assert.Contains("# Setting type: " + e.SettingType.Name, line.Comments);
            }
            var taming = file[("2 - Taming", "TamingMinutes")];
            Assert.Equal("30", taming.Value);
            Assert.Contains("# Acceptable value range: From 1 to 240", taming.Comments);
            Assert.StartsWith("## Minutes a fed, calm bear needs near you", taming.Comments[0]);
            Assert.Equal("F", file[("9 - Client", "RoarKey")].Value);
        }

        [Fact]
        public void TheTextsShowInEnglishAndInGermanWhenChosen()
        {
            Player p = _game.Player;
            BearGear tame = GameFixture.TameBear(new Vector3(20f, 0f, 20f));
            GameObject wild = GameFixture.Spawn("Bjorn", new Vector3(-20f, 0f, 20f));
            wild.GetComponent<ZNetView>().GetZDO().Set(Keys.Born, -1, false);
            GameFixture.Frames(2);
            try
            {
                // A saddle offered to a wild bear is refused; put on a tame one it shows in the hover text.
                Assert.True(wild.GetComponent<Tameable>().UseItem(p, _game.Give(Items.PrefabName(TackKind.Saddle), 2)));
                Assert.EndsWith("Only a tame bear lets you put tack on it.", _game.Messages.Last());
                Assert.True(tame.Tameable.UseItem(p, _game.Give(Items.PrefabName(TackKind.Saddle), 2)));
                Assert.Contains("Wears: Bear Saddle (quality 2)", tame.Tameable.GetHoverText());

                Localization.instance.SetLanguage("German");
                Assert.Contains("Trägt: Bärensattel (Stufe 2)", tame.Tameable.GetHoverText());
                wild.GetComponent<Tameable>().UseItem(p, p.GetInventory().GetAllItems().First(i => Items.KindOf(i) == TackKind.Saddle));
                Assert.EndsWith("Nur ein zahmer Bär lässt sich etwas anlegen.", _game.Messages.Last());
            }
            finally
            {
                Localization.instance.SetLanguage("English");
                foreach (var item in p.GetInventory().GetAllItems().Where(i => Items.KindOf(i) != TackKind.None).ToList()) p.GetInventory().RemoveItem(item);
                GameFixture.Remove(tame);
                GameFixture.Remove(wild.transform);
            }
        }

        [Fact]
        public void OnDestroyTakesOffTheOwnPatchesOnly()
        {
            var ours = PatchedBy(BearRidingPlugin.PluginGuid);
            var jotunn = PatchedBy(Jotunn.Main.ModGuid);
            // Every attribute patch, and Better Riding's mount attack where that mod is there (the tests bring a double of it).
            Assert.Subset(ours, PatchTargets().ToHashSet());
            Assert.Equal(PatchTargets().Distinct().Count() + (AccessTools.TypeByName("BetterRiding.Behaviour.MountAttackController") != null ? 1 : 0), ours.Count);
            Assert.Contains(typeof(ObjectDB).GetMethod(nameof(ObjectDB.Awake)), jotunn);
            BearGear bear = GameFixture.TameBear(new Vector3(30f, 0f, -20f));
            Assert.True(bear.Tameable.UseItem(_game.Player, _game.Give(Items.PrefabName(TackKind.Saddle), 1)));
            try
            {
                // As when the game shuts the plugin down: its OnDestroy runs.
                Object.DestroyImmediate(BearRidingPlugin.Instance);
                Assert.Empty(PatchedBy(BearRidingPlugin.PluginGuid));
                Assert.Equal(jotunn, PatchedBy(Jotunn.Main.ModGuid));
                Assert.DoesNotContain("Wears:", bear.Tameable.GetHoverText());
            }
            finally
            {
                // The rest of the run goes on with the plugin's patches, made again as its Awake makes them.
                var harmony = new Harmony(BearRidingPlugin.PluginGuid);
                harmony.PatchAll(typeof(BearRidingPlugin).Assembly);
                Gameplay.Patches.PatchSoftDependencies(harmony);
            }
            Assert.Equal(ours, PatchedBy(BearRidingPlugin.PluginGuid));
            Assert.Contains("Wears:", bear.Tameable.GetHoverText());
            GameFixture.Remove(bear);
        }

        static HashSet<MethodBase> PatchedBy(string owner) =>
            Harmony.GetAllPatchedMethods().Where(m => Harmony.GetPatchInfo(m).Owners.Contains(owner)).ToHashSet();

        /// <summary>The method each [HarmonyPatch] class of the plugin names.</summary>
        internal static IEnumerable<MethodBase> PatchTargets()
        {
            foreach (Type t in typeof(BearRidingPlugin).Assembly.GetTypes())
            {
                var attrs = t.GetCustomAttributes<HarmonyPatch>().ToList();
                if (attrs.Count == 0) continue;
                HarmonyMethod m = HarmonyMethod.Merge(attrs.Select(a => a.info).ToList());
                MethodBase target = m.argumentTypes != null
                    ? AccessTools.DeclaredMethod(m.declaringType, m.methodName, m.argumentTypes)
                    : AccessTools.DeclaredMethod(m.declaringType, m.methodName);
                Assert.True(target != null, $"{t}: no {m.declaringType}.{m.methodName}");
                yield return target;
            }
        }

        /// <summary>Every config entry Cfg holds (the war harnesses share one row).</summary>
        internal static List<ConfigEntryBase> CfgEntries()
        {
            var all = new List<ConfigEntryBase>();
            foreach (FieldInfo f in typeof(Cfg).GetFields(BindingFlags.Public | BindingFlags.Static))
            {
                object v = f.GetValue(null);
                if (v is ConfigEntryBase e) all.Add(e);
                else if (v is ConfigEntryBase[] row) all.AddRange(row);
                else if (v is Dictionary<TackKind, ConfigEntry<string>[]> rows) all.AddRange(rows.Values.SelectMany(r => r));
            }
            return all.Where(e => e != null).Distinct().ToList();
        }

        /// <summary>The .cfg as (section, key) → the value and the comment lines above it.</summary>
        internal static Dictionary<(string, string), (string Value, List<string> Comments)> ReadCfg(string path)
        {
            var result = new Dictionary<(string, string), (string, List<string>)>();
            string section = null;
            var comments = new List<string>();
            foreach (string raw in File.ReadAllLines(path))
            {
                string line = raw.Trim();
                if (line.Length == 0) { comments = new List<string>(); continue; }
                if (line.StartsWith("#")) { comments.Add(line); continue; }
                if (line.StartsWith("[")) { section = line.Trim('[', ']'); continue; }
                int eq = line.IndexOf('=');
                result[(section, line.Substring(0, eq).Trim())] = (line.Substring(eq + 1).Trim(), comments);
                comments = new List<string>();
            }
            return result;
        }
    }

    /// <summary>The Configure job: settings changed while the game runs take effect at once, edits in the file at the next start.</summary>
    [Collection("Game")]
    public class ConfigureTests
    {
        readonly GameFixture _game;
        public ConfigureTests(GameFixture game) { _game = game; }

        [Fact]
        public void ASettingChangedWhileTheGameRunsTakesEffect()
        {
            BearGear bear = GameFixture.TameBear(new Vector3(-30f, 0f, -30f));
            GameObject prefab = ZNetScene.instance.GetPrefab("Bjorn");
            float plain = bear.Character.GetMaxHealth();
            Assert.True(bear.Tameable.UseItem(_game.Player, _game.Give(Items.PrefabName(TackKind.HeavyBarding), 1)));
            float barded = bear.Character.GetMaxHealth();
            float armour = bear.Stats.Armor;
            Assert.True(barded > plain && armour > 0f);
            try
            {
                // Strength: the tunings are rebuilt (Cfg.Retune).
                Cfg.HealthScale.Value = 2f;
                Cfg.ArmorScale.Value = 2f;
                Assert.Equal(2f * (barded - plain), bear.Character.GetMaxHealth() - plain, 1f);
                Assert.Equal(2f * armour, bear.Stats.Armor, 0.01f);

                // Taming: the living bear and its prefab (Taming.Refit), also when a server hands the value down.
                Cfg.TamingMinutes.Value = 45;
                Assert.Equal(45 * 60f, bear.Tameable.m_tamingTime);
                Assert.Equal(45 * 60f, prefab.GetComponent<Tameable>().m_tamingTime);
                SynchronizationManager.Instance.ApplyFromServer(Cfg.TamingMinutes.ConfigFile,
                    new Dictionary<ConfigDefinition, string> { [Cfg.TamingMinutes.Definition] = "60" });
                Assert.Equal(60 * 60f, bear.Tameable.m_tamingTime);

                // Crafting: the recipe in the game's list changes cost and station (Recipes.Apply).
                Cfg.Recipes[TackKind.Saddle][0].Value = "Wood:3,Stone:2";
                Cfg.Stations[0].Value = "piece_artisanstation:2";
                Recipe r = RecipeOf(TackKind.Saddle, 1);
                Assert.Equal("Wood:3,Stone:2", Cost(r));
                Assert.Equal("$piece_artisanstation", r.m_craftingStation.m_name);
                Assert.Equal(2, r.GetRequiredStationLevel(1));
            }
            finally
            {
                Reset(Cfg.HealthScale, Cfg.ArmorScale, Cfg.TamingMinutes, Cfg.Recipes[TackKind.Saddle][0], Cfg.Stations[0]);
                GameFixture.Remove(bear);
            }
            Assert.Equal(30 * 60f, prefab.GetComponent<Tameable>().m_tamingTime);
            Assert.Equal("BjornHide:4,DeerHide:4,LeatherScraps:8,Bronze:4", Cost(RecipeOf(TackKind.Saddle, 1)));
        }

        [Fact]
        public void AValueEditedInTheFileTakesEffectAtTheNextStart()
        {
            // Here, with the hints on, mounting a saddled bear shows the riding keys.
            BearGear bear = GameFixture.TameBear(new Vector3(40f, 0f, 40f));
            Assert.True(bear.Tameable.UseItem(_game.Player, _game.Give(Items.PrefabName(TackKind.Saddle), 1)));
            Assert.True(_game.Mount(bear));
            string hint = Localization.instance.Localize(Lang.T("br_hint"));
            Assert.Contains(_game.Messages, m => m.EndsWith(hint));
            bear.Saddle.Interact(_game.Player, false, false);
            Assert.True(GameFixture.RunUntil(() => !_game.Player.IsRiding(), 5f));
            GameFixture.Remove(bear);

            // A player turns them off in the file, sets a taming time past the range and another roar key; then the game starts again.
            string dir = Path.Combine(Path.GetTempPath(), "BearRiding.Tests", Guid.NewGuid().ToString("N"));
            string cfg = Path.Combine(dir, "BepInEx", "config", BearRidingPlugin.PluginGuid + ".cfg");
            Directory.CreateDirectory(Path.GetDirectoryName(cfg));
            string text = File.ReadAllText(_game.ConfigFile);
            text = Regex.Replace(text, @"(?m)^ShowRidingHints = .*$", "ShowRidingHints = false");
            text = Regex.Replace(text, @"(?m)^TamingMinutes = .*$", "TamingMinutes = 999");
            text = Regex.Replace(text, @"(?m)^RoarKey = .*$", "RoarKey = LeftShift + G");
            File.WriteAllText(cfg, text);

            try
            {
                var (exit, output) = GameFixture.RunExample(null, "-batchmode", "-gamedir", dir);
                Assert.True(exit == 0, output);
                Assert.Contains("[Ok]    the player rides the bear", output);
                Assert.DoesNotContain(hint, output);
                var saved = LoadTests.ReadCfg(cfg);
                Assert.Equal("false", saved[("9 - Client", "ShowRidingHints")].Value);
                Assert.Equal("240", saved[("2 - Taming", "TamingMinutes")].Value);
                Assert.Equal("LeftShift + G", saved[("9 - Client", "RoarKey")].Value);
            }
            finally { Directory.Delete(dir, true); }
        }

        [Fact]
        public void AnUnknownItemOrStationFallsBackToTheDefault()
        {
            try
            {
                // One unknown name drops the whole configured line, with a warning.
                Cfg.Recipes[TackKind.Saddle][1].Value = "Wood:3,NoSuchThing:1";
                Assert.Equal("WolfPelt:3,TrollHide:3,Iron:4,Silver:2", Cost(RecipeOf(TackKind.Saddle, 2)));
                Assert.Contains(Host.Problems, p => p.Contains("SaddleQ2") && p.Contains("NoSuchThing"));
                // An unknown station takes the default station and its level.
                Cfg.Stations[2].Value = "nosuchbench:4";
                Recipe r = RecipeOf(TackKind.LightBarding, 3);
                Assert.Equal("$piece_artisanstation", r.m_craftingStation.m_name);
                Assert.Equal(1, r.m_minStationLevel);
                // No station at all is allowed: the recipe needs none.
                Cfg.Stations[2].Value = "";
                Assert.Null(RecipeOf(TackKind.LightBarding, 3).m_craftingStation);
            }
            finally { Reset(Cfg.Recipes[TackKind.Saddle][1], Cfg.Stations[2]); }
        }

        [Fact]
        public void ChangesEditTheSameRecipesAndDoNotCompound()
        {
            int count = ObjectDB.instance.m_recipes.Count;
            Recipe harnessLight = RecipeOf(TackKind.LightWarHarness, 4), harnessHeavy = RecipeOf(TackKind.HeavyWarHarness, 4);
            try
            {
                // A changed cost edits the listed recipe; both harnesses share the bind cost and keep their three parts.
                Cfg.Recipes[TackKind.LightWarHarness][3].Value = "Wood:5";
                Cfg.Recipes[TackKind.LightWarHarness][3].Value = "Wood:6";
                Assert.Equal(count, ObjectDB.instance.m_recipes.Count);
                Assert.Same(harnessLight, RecipeOf(TackKind.LightWarHarness, 4));
                Assert.Equal("BearRiding_Saddle:1,BearRiding_LightBarding:1,BearRiding_Saddlebags:1,Wood:6", Cost(harnessLight));
                Assert.Equal("BearRiding_Saddle:1,BearRiding_HeavyBarding:1,BearRiding_Saddlebags:1,Wood:6", Cost(harnessHeavy));

                // The smash tuning scales from the defaults each time, not from the last value.
                Cfg.SmashScale.Value = 2f;
                Cfg.SmashScale.Value = 3f;
                Assert.Equal(3f * new SmashTuning().RunChop, Cfg.Smash.RunChop, 0.001f);
            }
            finally { Reset(Cfg.Recipes[TackKind.LightWarHarness][3], Cfg.SmashScale); }
            Assert.Equal(new SmashTuning().RunChop, Cfg.Smash.RunChop, 0.001f);
        }

        static void Reset(params ConfigEntryBase[] entries)
        {
            foreach (ConfigEntryBase e in entries) e.BoxedValue = e.DefaultValue;
        }

        static Recipe RecipeOf(TackKind kind, int quality) =>
            ObjectDB.instance.m_recipes.Find(r => r != null && r.name == $"Recipe_BearRiding_{kind}_Q{quality}");

        static string Cost(Recipe r) =>
            string.Join(",", r.m_resources.Select(q => Utils.GetPrefabName(q.m_resItem.gameObject) + ":" + q.GetAmount(1)));
    }
}
