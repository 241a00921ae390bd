/*
 * Checks the pure rules in BearRiding.Core without any game objects: tack stats per kind and
 * quality, binding three parts into a war harness, size effects on health, damage, appetite and
 * feeding, smash tiers, the parsing of config texts, and Bearborn levels. Every test calls static
 * rule methods and compares the results with fixed numbers, so these numbers are the table that
 * the rules must keep. The only shared state is the default tuning, which no test changes.
 */
using System.Collections.Generic;
using System.Linq;
using BearRiding.Core;
using Xunit;

namespace BearRiding.Tests
{
    /// <summary>The rules the jobs rest on: tack stats, binding, size, smashing, config texts and Bearborn levels.</summary>
    public class RulesTests
    {
        /// <summary>
        /// Tuning with its default values; the table tests expect the unscaled numbers from it, so
        /// changing Tuning's defaults changes every expectation below.
        /// </summary>
        static readonly Tuning Plain = new Tuning();

        // ----- what each piece gives -----

        [Fact]
        public void TackStatsMeetTheTable()
        {
            // A quality 2 saddle gives 170 stamina; the game test expects the same 170 as the
            // saddle's maximum stamina on a live bear.
            Assert.Equal(170f, TackRules.For(TackKind.Saddle, 2, Plain).MountStamina);

            // Heavy barding at quality 1 trades 15% speed for 20% health and 16 armour, and it
            // can't be ridden.
            var heavy1 = TackRules.For(TackKind.HeavyBarding, 1, Plain);
            Assert.Equal(0.20f, heavy1.HealthBonus, 0.001f);
            Assert.Equal(16f, heavy1.Armor);
            Assert.Equal(-0.15f, heavy1.SpeedModifier, 0.001f);
            Assert.False(heavy1.FireResistant);
            Assert.False(heavy1.Rideable);

            // At quality 5, light barding has no speed cost and adds fire resistance, which the
            // heavy barding lacks at quality 1.
            var light5 = TackRules.For(TackKind.LightBarding, 5, Plain);
            Assert.Equal(0f, light5.SpeedModifier);
            Assert.True(light5.FireResistant);
            Assert.Equal(0.30f, light5.HealthBonus, 0.001f);

            // TackKind.None is a valid input and yields empty, unrideable stats instead of
            // failing.
            var none = TackRules.For(TackKind.None, 1, Plain);
            Assert.Equal(0f, none.HealthBonus);
            Assert.False(none.Rideable);

            var harness = TackRules.For(TackKind.HeavyWarHarness, 4, Plain);
            Assert.Equal(20, harness.BagSlots);
            // Armour is a float after scaling, so it is rounded before it is compared with 52.
            Assert.Equal(52, (int)System.Math.Round(harness.Armor));
            Assert.True(harness.Rideable);

            var bags = TackRules.For(TackKind.Saddlebags, 2, Plain);
            // Quality 2 saddlebags give a 4 by 3 grid, which the game test sees again as the
            // container's width and height.
            Assert.Equal((4, 3), (bags.BagWidth, bags.BagHeight));
            Assert.False(bags.Rideable);
        }

        [Fact]
        public void TuningScalesArmourAndHealthOnly()
        {
            // ArmorScale 2 doubles 16 armour to 32, and HealthScale 0.5 halves 0.20 health to
            // 0.10; speed and stamina keep their table values.
            var t = new Tuning { ArmorScale = 2f, HealthScale = 0.5f };
            var s = TackRules.For(TackKind.HeavyBarding, 1, t);
            Assert.Equal(32f, s.Armor, 0.001f);
            Assert.Equal(0.10f, s.HealthBonus, 0.001f);
            Assert.Equal(-0.15f, s.SpeedModifier, 0.001f);
            Assert.Equal(TackRules.For(TackKind.Saddle, 3, Plain).MountStamina, TackRules.For(TackKind.Saddle, 3, t).MountStamina);
        }

        /// <summary>
        /// Runs for every real kind; None is left out because it has nothing that could rise with
        /// quality.
        /// </summary>
        [Theory]
        [InlineData(TackKind.Saddle)]
        [InlineData(TackKind.LightBarding)]
        [InlineData(TackKind.HeavyBarding)]
        [InlineData(TackKind.Saddlebags)]
        [InlineData(TackKind.LightWarHarness)]
        [InlineData(TackKind.HeavyWarHarness)]
        public void TackStatsRiseWithQualityAndClamp(TackKind kind)
        {
            // Compares each quality with the one below it. Every stat may stay the same, but the
            // summed total must grow strictly, so each quality step must improve something.
            for (int q = 2; q <= 5; q++)
            {
                TackStats lo = TackRules.For(kind, q - 1, Plain), hi = TackRules.For(kind, q, Plain);
                Assert.True(hi.MountStamina >= lo.MountStamina && hi.MountStaminaRegen >= lo.MountStaminaRegen);
                Assert.True(hi.Armor >= lo.Armor && hi.HealthBonus >= lo.HealthBonus && hi.SpeedModifier >= lo.SpeedModifier);
                Assert.True(hi.BagSlots >= lo.BagSlots);
                Assert.True(hi.Armor + hi.HealthBonus + hi.MountStamina + hi.BagSlots > lo.Armor + lo.HealthBonus + lo.MountStamina + lo.BagSlots);
            }
            // Qualities outside 1 to 5 are clamped: 0 gives the quality 1 stats and 9 gives the
            // quality 5 stats, and whole TackStats values are compared.
            Assert.Equal(TackRules.For(kind, 1, Plain), TackRules.For(kind, 0, Plain));
            Assert.Equal(TackRules.For(kind, 5, Plain), TackRules.For(kind, 9, Plain));
            // The cheap kind checks must agree with the full stats, so callers can use IsRideable
            // or HasBags without building the stats.
            Assert.Equal(TackRules.IsRideable(kind), TackRules.For(kind, 3, Plain).Rideable);
            Assert.Equal(TackRules.HasBags(kind), TackRules.For(kind, 3, Plain).BagSlots > 0);
        }

        // ----- binding a war harness -----

        [Fact]
        public void BindingTakesTheQualityAllThreeReachFromTheCheapestCopies()
        {
            var saddles = new List<int> { 5, 4 };
            var bardings = new List<int> { 5, 2 };
            var bags = new List<int> { 3 };
            // The bags reach only quality 3, and in these cases a part at 3 makes no combination,
            // so the result is 0.
            Assert.Equal(0, TackRules.ComboQuality(saddles, bardings, bags));

            bags.Add(4);
            // With a quality 4 bag added, the best that all three parts can reach is min(5, 5, 4)
            // = 4.
            int q = TackRules.ComboQuality(saddles, bardings, bags);
            Assert.Equal(4, q);

            var left = new List<string>();
            foreach (var (kind, held) in new[] { ("Saddle", saddles), ("LightBarding", bardings), ("Saddlebags", bags) })
            {
                // PickPart gives the index of the cheapest copy that still reaches q: 4 of the
                // saddles {5, 4}, 5 of the bardings {5, 2}, and 4 of the bags {3, 4}.
                int at = TackRules.PickPart(held, q);
                Assert.True(at >= 0);
                held.RemoveAt(at);
                left.AddRange(held.Select(h => kind + "q" + h));
            }
            // The leftovers are therefore saddle 5, barding 2 and bags 3. The ordinal sort puts
            // "Saddlebags" before "Saddle" followed by 'q', because 'b' comes before 'q'.
            Assert.Equal(new[] { "LightBardingq2", "Saddlebagsq3", "Saddleq5" }, left.OrderBy(s => s, System.StringComparer.Ordinal));
            // The part order of the light war harness matches the order of the lists given to
            // ComboQuality above.
            Assert.Equal(new[] { TackKind.Saddle, TackKind.LightBarding, TackKind.Saddlebags }, TackRules.Parts(TackKind.LightWarHarness));
        }

        [Fact]
        public void PartsOutOfReachMakeNoCombination()
        {
            Assert.Equal(0, TackRules.ComboQuality(new List<int>(), new List<int> { 5 }, new List<int> { 5 }));
            Assert.Equal(0, TackRules.ComboQuality(new List<int> { 3 }, new List<int> { 3 }, new List<int> { 3 }));
            Assert.Equal(5, TackRules.ComboQuality(new List<int> { 5 }, new List<int> { 5 }, new List<int> { 5 }));
            // PickPart returns -1 when no copy reaches the quality, including on an empty list.
            Assert.Equal(-1, TackRules.PickPart(new List<int> { 3, 2 }, 4));
            Assert.Equal(-1, TackRules.PickPart(new List<int>(), 4));
        }

        [Fact]
        public void HealthKeepsItsShareUnderANewMaximum()
        {
            // Bulk from 1 to 1.5 with a new max of 150: the old max was 100.
            Assert.Equal(150f, TackRules.ScaleHealth(100f, 100f, 150f));
            // The health share is kept under any new maximum: 50/100 of 150 is 75, and 80/200 of
            // 100 is 40, even when the maximum falls.
            Assert.Equal(75f, TackRules.ScaleHealth(50f, 100f, 150f), 0.001f);
            Assert.Equal(40f, TackRules.ScaleHealth(80f, 200f, 100f), 0.001f);
        }

        // ----- size -----

        [Fact]
        public void SizeRulesMeetTheWorkedExamples()
        {
            // The expected values fit 1 + (size − 1) × 0.6, so size 1.5 gives 1 + 0.5 × 0.6 =
            // 1.30.
            Assert.Equal(1.18f, RideSize.Health(1.3f, 0.6f), 0.001f);
            Assert.Equal(1.30f, RideSize.Health(1.5f, 0.6f), 0.001f);
            Assert.Equal(1.60f, RideSize.Health(2.0f, 0.6f), 0.001f);

            // The damage taken falls as size grows. The numbers fit 1 / (1 + (size − 1) × 0.4);
            // for example, size 2 gives 1 / 1.4 ≈ 0.71.
            Assert.Equal(1f, RideSize.Taken(1f, 0.4f));
            Assert.Equal(0.89f, RideSize.Taken(1.3f, 0.4f), 0.005f);
            Assert.Equal(0.83f, RideSize.Taken(1.5f, 0.4f), 0.005f);
            Assert.Equal(0.71f, RideSize.Taken(2.0f, 0.4f), 0.005f);

            Assert.Equal(1f, RideSize.Appetite(1f, 1, 1f, 0.03f), 0.001f);
            Assert.Equal(1.5f, RideSize.Appetite(1.5f, 1, 1f, 0.03f), 0.001f);
            // Size 1.95 at 10 gives 1.95 × (1 + 9 × 0.03) = 1.95 × 1.27 ≈ 2.48. With the third
            // argument at 0, the result stays at a flat 1.
            Assert.Equal(2.48f, RideSize.Appetite(1.5f * 1.3f, 10, 1f, 0.03f), 0.01f);
            Assert.Equal(1f, RideSize.Appetite(1.95f, 1, 0f, 0.03f));
        }

        [Theory]
        [InlineData(1f, 1)]
        [InlineData(1.5f, 2)]
        [InlineData(2.4765f, 3)]
        public void BigBearsNeedMoreItemsBeforeTheyAreFed(float appetite, int items)
        {
            float meal = 0f;
            int n = 0;
            bool fed = false;
            // The loop stops at 10 portions, so a bear that is never fed fails the count instead
            // of hanging the test.
            while (!fed && n < 10) { fed = RideSize.EatPortion(meal, appetite, out meal); n++; }
            Assert.Equal(items, n);
            // Whatever is eaten beyond the appetite stays in the meal. For appetite 1.5, two items
            // leave 0.5, and for 2.4765, three items leave 0.5235.
            Assert.Equal(items - appetite, meal, 0.001f);
        }

        [Fact]
        public void TheHalfPortionCarriesOverToTheNextMeal()
        {
            // One item toward an appetite of 1.5 doesn't feed the bear, which leaves a meal of 1
            // and one more portion still needed.
            Assert.False(RideSize.EatPortion(0f, 1.5f, out float meal));
            Assert.Equal(1, RideSize.PortionsLeft(meal, 1.5f));
            Assert.True(RideSize.EatPortion(meal, 1.5f, out meal));
            Assert.Equal(0.5f, meal, 0.001f);
            // The carried 0.5 plus one item reaches 1.5 exactly, so this meal feeds the bear with
            // nothing left over.
            Assert.True(RideSize.EatPortion(meal, 1.5f, out meal));
            Assert.Equal(0f, meal, 0.001f);
        }

        [Theory]
        [InlineData(1f, 0)]
        [InlineData(1.3f, 1)]
        [InlineData(1.5f, 2)]
        [InlineData(1.95f, 3)]
        public void ToolTierFollowsSize(float size, int tier)
        {
            // With the default SmashTuning, sizes 1, 1.3, 1.5 and 1.95 give tiers 0 to 3, and
            // smashing is allowed whenever the tier is above 0.
            Assert.Equal(tier, SmashRules.Tier(size, new SmashTuning()));
            Assert.Equal(tier > 0, SmashRules.CanSmash(size, new SmashTuning()));
        }

        // ----- config texts -----

        [Fact]
        public void CostLinesKeepOrderAndAmounts()
        {
            var bad = new List<string>();
            // Entries are split on commas and trimmed, empty entries between commas are skipped
            // without a report, and "Stone" without an amount is reported as bad.
            var cost = RecipeText.Parse("Wood:3, Bronze:12,,Stone", bad).ToList();
            Assert.Equal(new[] { new KeyValuePair<string, int>("Wood", 3), new KeyValuePair<string, int>("Bronze", 12) }, cost);
            Assert.Equal(new[] { "Stone" }, bad);
        }

        [Fact]
        public void MalformedCostEntriesGoToBad()
        {
            var bad = new List<string>();
            // A cost needs a name and one positive whole amount, so a non-number, an empty name,
            // zero, a negative amount and two colons are all rejected. The bad entries keep their
            // original text and order.
            var cost = RecipeText.Parse("Iron:x,:2,Tin:0,Copper:-1,Resin:1:2,Flint:2", bad).ToList();
            Assert.Equal(new[] { new KeyValuePair<string, int>("Flint", 2) }, cost);
            Assert.Equal(new[] { "Iron:x", ":2", "Tin:0", "Copper:-1", "Resin:1:2" }, bad);
            // Without a list the bad entries are just left out.
            Assert.Single(RecipeText.Parse("Honey:1,junk", null));
        }

        [Fact]
        public void StationsReadNameAndLevel()
        {
            // The level follows a colon and defaults to 1 when it is missing; an empty text gives
            // an empty station name.
            Assert.Equal(new KeyValuePair<string, int>("blackforge", 3), RecipeText.Station("blackforge:3"));
            Assert.Equal(new KeyValuePair<string, int>("forge", 1), RecipeText.Station("forge"));
            Assert.Equal("", RecipeText.Station("").Key);
        }

        [Fact]
        public void BearListsMatchNamesAndWildcards()
        {
            // The list entries are trimmed, so "Bjorn_sleeping" after a space still matches.
            // Without a star, a name must match whole, so "Bjorn_cub" fails against the plain
            // names.
            Assert.True(RecipeText.Matches("Bjorn_sleeping", "Bjorn, Bjorn_sleeping"));
            Assert.False(RecipeText.Matches("Bjorn_cub", "Bjorn,Bjorn_sleeping"));
            // A star at either end of an entry matches any ending or start: "Bjorn*" takes
            // "Bjorn_cub", and "*Bjorn" takes "BigBjorn".
            Assert.True(RecipeText.Matches("Bjorn_cub", "Troll,Bjorn*"));
            Assert.True(RecipeText.Matches("BigBjorn", "*Bjorn"));
            Assert.False(RecipeText.Matches("Troll", "Bjorn*"));
        }

        // ----- Bearborn levels -----

        [Fact]
        public void BearbornLevelsAndProgressFollowExperience()
        {
            // Level 2 starts at 50 experience, and XpFor and LevelFor round-trip at the start of
            // level 3.
            Assert.Equal(1, BornRules.LevelFor(49f));
            Assert.Equal(2, BornRules.LevelFor(50f));
            Assert.Equal(3, BornRules.LevelFor(BornRules.XpFor(3)));
            // The level caps at 10 however much experience there is, and Progress reads 1 at the
            // level 10 threshold and 0.5 at 100 experience.
            Assert.Equal(10, BornRules.LevelFor(99999f));
            Assert.Equal(0.5f, BornRules.Progress(100f), 0.001f);
            Assert.Equal(1f, BornRules.Progress(BornRules.XpFor(10)));
        }

        [Fact]
        public void WalkingExperienceCarriesTheRestOver()
        {
            var t = new BornTuning();
            // The default numbers fit 2 experience for each full 25 walked: 60 gives 4 with 10
            // left, and that 10 plus 15 makes one more chunk.
            Assert.Equal(4f, BornRules.XpForWalk(60f, t, out float rest));
            Assert.Equal(10f, rest, 0.001f);
            Assert.Equal(2f, BornRules.XpForWalk(rest + 15f, t, out rest));
            Assert.Equal(0f, rest, 0.001f);
            // A walk shorter than one chunk gives nothing and carries the whole distance over.
            Assert.Equal(0f, BornRules.XpForWalk(20f, t, out rest));
            Assert.Equal(20f, rest);
        }
    }
}
