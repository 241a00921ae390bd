/*
 * Declares the mod's settings on a BepInEx ConfigFile and turns some of them into tuning objects
 * that other code reads. Bind must run once, before anything reads the entries. It creates every
 * ConfigEntry, fills the per-quality station and recipe tables from the built-in defaults, and
 * then calls Retune. Retune copies eight numeric settings into fresh Tuning, BornTuning and
 * SmashTuning objects. It is hooked to those entries' SettingChanged events, so edits to them
 * reach the tunings while the game runs. Until Bind has run, the entries are null and the three
 * tuning properties hold their default-constructed values.
 */
using System.Collections.Generic;
using BearRiding.Core;
using BepInEx.Configuration;
using Jotunn.Configs;
using UnityEngine;

namespace BearRiding
{
    /// <summary>
    /// All members are static, so the whole mod shares one set of entries and one set of tunings.
    /// </summary>
    public static class Cfg
    {
        /// <summary>
        /// Every entry below stays null until Bind assigns it; code that may run earlier has to
        /// allow for that, as Retune does with its null-conditional reads.
        /// </summary>
        public static ConfigEntry<string> Bears;
        public static ConfigEntry<bool> MountFightsOnItsOwn;
        public static ConfigEntry<int> TamingMinutes;
        public static ConfigEntry<string> BearFood;
        public static ConfigEntry<float> HungerBySize;
        public static ConfigEntry<float> HungerPerLevel;
        public static ConfigEntry<bool> Breeding;
        public static ConfigEntry<int> MaxBearsNearby;
        public static ConfigEntry<int> PregnancySeconds;
        public static ConfigEntry<int> CubGrowMinutes;
        public static ConfigEntry<float> BearbornChance;
        public static ConfigEntry<float> BearbornInheritChance;
        public static ConfigEntry<float> BearbornMaxGrowth;
        public static ConfigEntry<float> BearbornHealthPerLevel;
        public static ConfigEntry<float> BearbornDamagePerLevel;
        public static ConfigEntry<float> BearbornXpScale;
        public static ConfigEntry<bool> Hibernation;
        public static ConfigEntry<int> HibernationSeconds;
        public static ConfigEntry<float> ClawStamina;
        public static ConfigEntry<float> SlamStamina;
        public static ConfigEntry<float> LeapStamina;
        public static ConfigEntry<float> LeapUp;
        public static ConfigEntry<float> LeapForward;
        public static ConfigEntry<float> RunStaminaDrain;
        public static ConfigEntry<bool> BreakTrees;
        public static ConfigEntry<float> RoarStamina;
        public static ConfigEntry<float> RoarCooldown;
        public static ConfigEntry<float> RoarSeconds;
        public static ConfigEntry<float> RoarWeaken;
        public static ConfigEntry<float> RoarRadius;
        public static ConfigEntry<KeyboardShortcut> RoarKey;
        public static ConfigEntry<float> SmashMinSize;
        public static ConfigEntry<float> SmashScale;
        public static ConfigEntry<float> ArmorScale;
        public static ConfigEntry<float> HealthScale;
        public static ConfigEntry<float> SizeHealth;
        public static ConfigEntry<float> SizeToughness;
        /// <summary>
        /// Index q holds the station for quality q + 1, so index 0 is the crafting station and the
        /// rest are upgrade stations; the length is fixed at TackRules.MaxQuality when the class
        /// loads.
        /// </summary>
        public static readonly ConfigEntry<string>[] Stations = new ConfigEntry<string>[TackRules.MaxQuality];
        /// <summary>
        /// Maps each tack kind to one entry per quality, with index q meaning quality q + 1; a null
        /// slot means that quality has no cost of its own, as for the war harness's first three.
        /// </summary>
        public static readonly Dictionary<TackKind, ConfigEntry<string>[]> Recipes = new Dictionary<TackKind, ConfigEntry<string>[]>();
        public static ConfigEntry<bool> ShowHints;
        /// <summary>
        /// The three tunings have private setters, so only Retune replaces them; each starts as a
        /// default-constructed object until the first Retune.
        /// </summary>
        public static Tuning Current { get; private set; } = new Tuning();
        public static BornTuning Born { get; private set; } = new BornTuning();
        public static SmashTuning Smash { get; private set; } = new SmashTuning();

        /// <summary>
        /// Default costs for binding a war harness at quality 4 and upgrading it to quality 5, in
        /// the same comma-separated "Item:amount" form as the other recipes.
        /// </summary>
        const string DefaultHarnessBind = "LinenThread:10,JuteBlue:4,BlackMetal:4";
        const string DefaultHarnessUpgrade = "FlametalNew:8,AskHide:6,MorgenSinew:2";

        /// <summary>
        /// Each array lists five costs: the first crafts at quality 1 and each later one upgrades
        /// to the next quality. Bind reads index q for every q below TackRules.MaxQuality, so every
        /// array needs at least that many strings.
        /// </summary>
        static readonly Dictionary<TackKind, string[]> DefaultRecipes = new Dictionary<TackKind, string[]>
        {
            [TackKind.Saddle] = new[] { "BjornHide:4,DeerHide:4,LeatherScraps:8,Bronze:4", "WolfPelt:3,TrollHide:3,Iron:4,Silver:2", "LoxPelt:3,LinenThread:10,BlackMetal:4", "ScaleHide:3,Carapace:6,JuteBlue:3", "AskHide:4,FlametalNew:4,MorgenSinew:2" },
            [TackKind.LightBarding] = new[] { "BjornHide:6,DeerHide:4,Bronze:4", "WolfPelt:4,TrollHide:4,Silver:4", "LinenThread:15,LoxPelt:3,BlackMetal:4", "JuteBlue:4,ScaleHide:3,Carapace:8", "AskHide:6,LinenThread:10,FlametalNew:4" },
            [TackKind.HeavyBarding] = new[] { "Bronze:16,BjornHide:4,LeatherScraps:8,BronzeNails:20", "Iron:16,Silver:6,WolfPelt:3,Chain:2", "BlackMetal:14,LoxPelt:3,LinenThread:10", "Carapace:18,ScaleHide:4,Eitr:4", "FlametalNew:16,AskHide:4,CharredBone:6" },
            [TackKind.Saddlebags] = new[] { "BjornHide:4,DeerHide:4,LeatherScraps:6,Bronze:2", "TrollHide:4,WolfPelt:2,Iron:2", "LoxPelt:3,LinenThread:15,BlackMetal:2", "JuteBlue:6,ScaleHide:3,YggdrasilWood:4", "AskHide:6,LinenThread:15,FlametalNew:2" },
        };
        /// <summary>
        /// Paired by index with Biomes and with the Stations slots, so quality 1 defaults to
        /// "forge:1" and quality 5 to "blackforge:3". Bind indexes both arrays by q, so each needs
        /// at least TackRules.MaxQuality entries.
        /// </summary>
        static readonly string[] DefaultStations = { "forge:1", "forge:2", "piece_artisanstation:1", "blackforge:1", "blackforge:3" };
        /// <summary>
        /// Used only to name the biome in each station's description text.
        /// </summary>
        static readonly string[] Biomes = { "Black Forest", "Mountains", "Plains", "Mistlands", "Ashlands" };

        public static void Bind(ConfigFile c)
        {
            // One attributes object is shared by every entry in sections 1 to 8 and marks them
            // admin-only for the configuration manager; the two client entries at the end are
            // bound without it.
            var admin = new ConfigurationManagerAttributes { IsAdminOnly = true };

            // Each Bind call returns the value already stored in the file for this key, or writes
            // the default if the key is absent. Where a range is given below, values outside it
            // are clamped to that range.
            Bears = c.Bind("1 - General", "Bears", "Bjorn,Bjorn_sleeping",
                new ConfigDescription(
                    "Prefab names of the bears that can be tamed, bred and wear bear tack, comma separated, '*' as wildcard. " +
                    "The spirit caller's summoned bear is never included. Takes effect after a restart; on a server every player should use the same list.", null, admin));
            MountFightsOnItsOwn = c.Bind("1 - General", "MountFightsOnItsOwn", false,
                new ConfigDescription("A ridden bear that stands still may run after enemies by itself. " +
                    "Off: while you sit in the saddle, the bear only does what you tell it.", null, admin));

            TamingMinutes = c.Bind("2 - Taming", "TamingMinutes", 30,
                new ConfigDescription("Minutes a fed, calm bear needs near you to grow tame (the wolf needs 30). A Bearborn needs half as long again.", new AcceptableValueRange<int>(1, 240), admin));
            BearFood = c.Bind("2 - Taming", "BearFood", "Blueberries,Raspberry,Honey,FishRaw,RawMeat,DeerMeat",
                new ConfigDescription("What a bear eats, comma separated item prefab names.", null, admin));
            HungerBySize = c.Bind("2 - Taming", "HungerBySize", 1f,
                new ConfigDescription("Big bears eat more: a bear needs its size to this power in portions (eaten items or trough meals) before it is fed " +
                    "(1: a plain bear 1, ★1 1.3, ★2 1.5, the biggest Bearborn about 2; 0 = one for all, as in the game). " +
                    "Fractions carry over to the next feeding.", new AcceptableValueRange<float>(0f, 3f), admin));
            HungerPerLevel = c.Bind("2 - Taming", "HungerPerLevel", 0.03f,
                new ConfigDescription("A Bearborn needs this much more per feeding for every level above the first (0.03: level 10 +27 %).", new AcceptableValueRange<float>(0f, 0.5f), admin));

            Breeding = c.Bind("3 - Breeding", "Breeding", true,
                new ConfigDescription("Tame, fed bears that stand near each other have cubs.", null, admin));
            MaxBearsNearby = c.Bind("3 - Breeding", "MaxBearsNearby", 4,
                new ConfigDescription("No more cubs once this many bears and cubs live within 10 m (lox and wolves use 4).", new AcceptableValueRange<int>(2, 20), admin));
            PregnancySeconds = c.Bind("3 - Breeding", "PregnancySeconds", 120,
                new ConfigDescription("Seconds from the bears' courtship to the birth (the lox takes 120).", new AcceptableValueRange<int>(10, 3600), admin));
            CubGrowMinutes = c.Bind("3 - Breeding", "CubGrowMinutes", 75,
                new ConfigDescription("Minutes a cub needs to grow into a bear (a wolf cub takes 50, a lox calf 100).", new AcceptableValueRange<int>(1, 600), admin));

            BearbornChance = c.Bind("4 - Bearborn", "BearbornChance", 0.1f,
                new ConfigDescription("Chance that a wild bear is a Bearborn, rolled once per bear (0.10 = 1 in 10).", new AcceptableValueRange<float>(0f, 1f), admin));
            BearbornInheritChance = c.Bind("4 - Bearborn", "BearbornInheritChance", 0.25f,
                new ConfigDescription("Chance that a cub of a Bearborn grows into a Bearborn itself.", new AcceptableValueRange<float>(0f, 1f), admin));
            BearbornMaxGrowth = c.Bind("4 - Bearborn", "MaxGrowth", 0.3f,
                new ConfigDescription("How much bigger a Bearborn grows by level 10, on top of its star size (0.30 = 30 %).", new AcceptableValueRange<float>(0f, 1f), admin));
            BearbornHealthPerLevel = c.Bind("4 - Bearborn", "HealthPerLevel", 0.1f,
                new ConfigDescription("Extra health per level, as a share of the bear's own (level 1 starts with +25 %).", new AcceptableValueRange<float>(0f, 1f), admin));
            BearbornDamagePerLevel = c.Bind("4 - Bearborn", "DamagePerLevel", 0.05f,
                new ConfigDescription("Extra damage per level.", new AcceptableValueRange<float>(0f, 1f), admin));
            BearbornXpScale = c.Bind("4 - Bearborn", "ExperienceScale", 1f,
                new ConfigDescription("Multiplies the experience a Bearborn gains (2 for every 25 m beside you, 15 for a kill).", new AcceptableValueRange<float>(0f, 20f), admin));
            Hibernation = c.Bind("4 - Bearborn", "Hibernation", true,
                new ConfigDescription("A tame Bearborn that falls does not die: it sleeps off its wounds and wakes with 30 % health. A butcher knife still kills it.", null, admin));
            HibernationSeconds = c.Bind("4 - Bearborn", "HibernationSeconds", 60,
                new ConfigDescription("How long a fallen Bearborn sleeps.", new AcceptableValueRange<int>(5, 600), admin));

            RunStaminaDrain = c.Bind("5 - Riding", "RunStaminaDrain", 1f,
                new ConfigDescription("Mount stamina a running bear uses per second (halved at full riding skill, like the lox).", new AcceptableValueRange<float>(0f, 20f), admin));
            ClawStamina = c.Bind("5 - Riding", "ClawStamina", 10f,
                new ConfigDescription("Mount stamina for a claw strike or bite (attack button).", new AcceptableValueRange<float>(0f, 100f), admin));
            SlamStamina = c.Bind("5 - Riding", "SlamStamina", 25f,
                new ConfigDescription("Mount stamina for the slam (secondary attack button): both paws on the ground, hitting everything around.", new AcceptableValueRange<float>(0f, 100f), admin));
            LeapStamina = c.Bind("5 - Riding", "LeapStamina", 15f,
                new ConfigDescription("Mount stamina for a leap (jump button).", new AcceptableValueRange<float>(0f, 100f), admin));
            LeapUp = c.Bind("5 - Riding", "LeapUp", 6f,
                new ConfigDescription("Upward push of a leap in m/s (6 clears about 1 m; the bear's own jump is 10).", new AcceptableValueRange<float>(0f, 20f), admin));
            LeapForward = c.Bind("5 - Riding", "LeapForward", 5f,
                new ConfigDescription("Forward push of a leap in m/s (a bigger bear leaps higher and further for its size).", new AcceptableValueRange<float>(0f, 20f), admin));
            BreakTrees = c.Bind("5 - Riding", "BigBearsBreakTrees", true,
                new ConfigDescription("A big ridden bear breaks the forest like a lox: running into trees chops them, claws chop, the slam chops and breaks rocks. " +
                    "The bigger the bear, the harder the wood and stone (tool tier 1 at size 1.3 up to 5).", null, admin));
            SmashMinSize = c.Bind("5 - Riding", "BreakTreesMinSize", 1.3f,
                new ConfigDescription("Size from which a bear breaks trees and rocks (1 = plain bear, ★1 1.3, ★2 1.5, a grown Bearborn ×1.3 on top).", new AcceptableValueRange<float>(1f, 3f), admin));
            SmashScale = c.Bind("5 - Riding", "BreakTreesDamage", 1f,
                new ConfigDescription("Multiplies the chop and pickaxe damage of big bears (run 25, claws 30, slam 45, each per size).", new AcceptableValueRange<float>(0f, 10f), admin));
            RoarStamina = c.Bind("5 - Riding", "RoarStamina", 30f,
                new ConfigDescription("Mount stamina for a Bearborn's roar (roar key, F): foes around are shaken and take more damage for a few seconds.", new AcceptableValueRange<float>(0f, 100f), admin));
            RoarCooldown = c.Bind("5 - Riding", "RoarCooldown", 20f,
                new ConfigDescription("Seconds between two roars.", new AcceptableValueRange<float>(1f, 300f), admin));
            RoarSeconds = c.Bind("5 - Riding", "RoarSeconds", 6f,
                new ConfigDescription("How long a roar shakes the foes (takes effect after a restart).", new AcceptableValueRange<float>(1f, 60f), admin));
            RoarWeaken = c.Bind("5 - Riding", "RoarWeaken", 0.3f,
                new ConfigDescription("How much more damage a shaken foe takes (0.3 = 30 %).", new AcceptableValueRange<float>(0f, 2f), admin));
            // Worked example: a bear of size 2 roars 10 × √2 = 14.1 m with the default radius.
            RoarRadius = c.Bind("5 - Riding", "RoarRadius", 10f,
                new ConfigDescription("Reach of the roar in m for a bear of plain size; a bigger bear is heard further (× square root of its size).", new AcceptableValueRange<float>(1f, 50f), admin));

            SizeHealth = c.Bind("6 - Strength", "StarBulkHealth", 0.6f,
                new ConfigDescription("Extra health of a tame bear for its star size, per size step above a plain bear (0.6: ★1 +18 %, ★2 +30 %, ★2 with Starborn's StarGrowth 2 +60 %), on top of the game's star health.", new AcceptableValueRange<float>(0f, 5f), admin));
            // Worked example for the formula: at the default 0.4 and size 1.5, the bear takes 1 /
            // (1 + 0.4 × 0.5) = 1 / 1.2 of a hit, about 83 %, the ★2 figure.
            SizeToughness = c.Bind("6 - Strength", "StarBulkToughness", 0.4f,
                new ConfigDescription("How much of a hit a big tame bear shrugs off for its star size: it takes 1 / (1 + this × (size − 1)) of the damage " +
                    "and stagger (0.4: ★1 89 %, ★2 83 %, StarGrowth 2 ★2 71 %).", new AcceptableValueRange<float>(0f, 5f), admin));
            ArmorScale = c.Bind("6 - Strength", "ArmorScale", 1f,
                new ConfigDescription("Multiplies the armour of all barding and war harnesses.", new AcceptableValueRange<float>(0f, 5f), admin));
            HealthScale = c.Bind("6 - Strength", "HealthScale", 1f,
                new ConfigDescription("Multiplies the extra health of all barding and war harnesses.", new AcceptableValueRange<float>(0f, 5f), admin));

            // Writes keys Quality1 up to QualityN in section 7. The description uses crafting text
            // for q == 0 and upgrade text otherwise, and adds the harness note only at q == 3,
            // which is quality 4, where the war harness is bound.
            for (var q = 0; q < TackRules.MaxQuality; q++)
                Stations[q] = c.Bind("7 - Stations", "Quality" + (q + 1), DefaultStations[q],
                    new ConfigDescription($"Crafting station for quality {q + 1} ({Biomes[q]}), as prefab:level. " +
                        (q == 0 ? "Quality 1 is crafted here." : $"The upgrade to quality {q + 1} is done here.") +
                        (q == 3 ? " War harnesses are bound here." : ""), null, admin));

            // Key names join the enum name and the quality. For example, TackKind.Saddle at q = 2
            // gives "SaddleQ3", with the default "LoxPelt:3,LinenThread:10,BlackMetal:4".
            foreach (var recipe in DefaultRecipes)
            {
                var costs = new ConfigEntry<string>[TackRules.MaxQuality];
                for (var q = 0; q < TackRules.MaxQuality; q++)
                    costs[q] = c.Bind("8 - Recipes", recipe.Key + "Q" + (q + 1), recipe.Value[q],
                        new ConfigDescription((q == 0 ? "Cost to craft the " : $"Cost to upgrade to quality {q + 1}: the ") + Lang.KindName(recipe.Key) + ", \"Item:amount,Item:amount\".", null, admin));
                // Assigned through the indexer, so a kind that is already present is overwritten
                // rather than throwing.
                Recipes[recipe.Key] = costs;
            }

            // A war harness has no quality one: it is bound on top of a finished saddle, barding and saddlebags,
            // and takes the quality all three reach.
            var bind = c.Bind("8 - Recipes", "WarHarnessQ4", DefaultHarnessBind,
                new ConfigDescription("Cost to bind a war harness, on top of a saddle, a barding and saddlebags of quality 4 or better " +
                    "(the harness takes the quality all three reach).", null, admin));
            var upgrade = c.Bind("8 - Recipes", "WarHarnessQ5", DefaultHarnessUpgrade,
                new ConfigDescription("Cost to upgrade a war harness to quality 5.", null, admin));
            // Fixed at five slots: indices 0 to 2 stay null, index 3 is the bind cost at quality 4
            // and index 4 the upgrade to quality 5, matching the index-to-quality rule of the
            // other recipe arrays.
            Recipes[TackKind.LightWarHarness] = new[] { null, null, null, bind, upgrade };
            // Both harness kinds share this one array instance, so they read the same two entries,
            // and any slot written through one key is seen through the other.
            Recipes[TackKind.HeavyWarHarness] = Recipes[TackKind.LightWarHarness];

            // Only these eight entries re-run Retune when changed; Retune reads no other settings,
            // so changes elsewhere leave the tuning objects as they are.
            foreach (var x in new[] { ArmorScale, HealthScale, BearbornMaxGrowth, BearbornHealthPerLevel, BearbornDamagePerLevel,
                BearbornXpScale, SmashMinSize, SmashScale })
                x.SettingChanged += (_, __) => Retune();

            // Called once after every tuning input is bound, so the tunings reflect the loaded
            // file rather than the defaults from class initialization.
            Retune();

            // The client section is bound after Retune and without the admin attributes given to
            // sections 1 to 8; these two calls use the overload that takes a plain string
            // description.
            ShowHints = c.Bind("9 - Client", "ShowRidingHints", true,
                "Show the bear's riding keys (claws, slam, leap, dismount) as a message when you mount.");
            RoarKey = c.Bind("9 - Client", "RoarKey", new KeyboardShortcut(KeyCode.F),
                "Key for a ridden Bearborn's roar.");
        }

        /// <summary>Rebuilds the tunings from the config, so a change takes effect without a restart.</summary>
        internal static void Retune()
        {
            // Each read falls back to a default while its entry is still null, so Retune can run
            // before Bind. A missing SmashScale counts as 1, which leaves the chop damages at
            // their defaults.
            var smash = SmashScale?.Value ?? 1f;
            // A fresh default SmashTuning supplies the base values, so scaling always starts from
            // the defaults and repeated calls do not compound. With BreakTreesDamage 2, ClawChop
            // is twice the default after every call, never four times after two calls.
            var defaults = new SmashTuning();
            // MinSize is taken as set and is not scaled. A scale of 0 zeroes RunChop, ClawChop and
            // SlamDamage while MinSize keeps its value.
            Smash = new SmashTuning
            {
                MinSize = SmashMinSize?.Value ?? defaults.MinSize,
                RunChop = defaults.RunChop * smash,
                ClawChop = defaults.ClawChop * smash,
                SlamDamage = defaults.SlamDamage * smash,
            };
            // New objects are built rather than mutated, so a reference kept to an earlier tuning
            // still shows the old values; reading Current, Born or Smash again gives the latest.
            Current = new Tuning { ArmorScale = ArmorScale?.Value ?? 1f, HealthScale = HealthScale?.Value ?? 1f };
            // The fallbacks 0.3, 0.1, 0.05 and 1 equal the defaults given to these entries in
            // Bind, so a null entry yields the same tuning as an untouched config.
            Born = new BornTuning
            {
                MaxGrowth = BearbornMaxGrowth?.Value ?? 0.3f,
                HealthPerLevel = BearbornHealthPerLevel?.Value ?? 0.1f,
                DamagePerLevel = BearbornDamagePerLevel?.Value ?? 0.05f,
                XpScale = BearbornXpScale?.Value ?? 1f,
            };
        }
    }
}
