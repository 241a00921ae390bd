/*
 * Drives the running game through GameFixture: it spawns bears and meat near x = 300, advances
 * simulated time until a condition holds or a time limit runs out, then checks the bears' taming,
 * feeding and breeding state. The tests share one game world through the "Game" collection. Each
 * test therefore saves every Cfg value it changes and restores it in finally, and removes whatever
 * it spawned, so no test leaves state behind for the next.
 */
using System.Linq;
using BearRiding.Gameplay;
using UnityEngine;
using Xunit;

namespace BearRiding.Tests
{
    /// <summary>Taming, feeding, breeding and cubs, around x = 300.</summary>
    [Collection("Game")]
    public class TamingTests
    {
        /// <summary>
        /// The shared fixture that supplies the player and the running world for every test in the
        /// collection.
        /// </summary>
        readonly GameFixture _game;
        public TamingTests(GameFixture game) { _game = game; }

        static GameObject WildBear(Vector3 at)
        {
            // The bear's ZDO gets -1 under Keys.Born before it is returned; the first test uses
            // this helper for a bear that must start untamed.
            GameObject bear = GameFixture.Spawn("Bjorn", at);
            bear.GetComponent<ZNetView>().GetZDO().Set(Keys.Born, -1, false);
            return bear;
        }

        [Fact]
        public void AWildBearIsFedAndGrowsTame()
        {
            // Checks the fitting done to the prefab itself, before any instance exists.
            GameObject prefab = ZNetScene.instance.GetPrefab("Bjorn");
            Tameable fitted = prefab.GetComponent<Tameable>();
            Assert.True(fitted.m_commandable);
            Assert.Equal(1800f, fitted.m_tamingTime);
            Assert.Same(prefab.GetComponent<MonsterAI>().m_idleSound, fitted.m_petEffect);
            Assert.Same(ZNetScene.instance.GetPrefab("Lox").GetComponent<Tameable>().m_tamedEffect, fitted.m_tamedEffect);
            Assert.Equal("Bjorn_cub", prefab.GetComponent<Procreation>().m_offspring.name);

            int minutes = Cfg.TamingMinutes.Value;
            // Sets TamingMinutes to 1 so taming fits in the test; the original value is put back
            // in finally.
            Cfg.TamingMinutes.Value = 1;
            GameObject bear = null;
            try
            {
                bear = WildBear(new Vector3(300f, 0f, 0f));
                Tameable tame = bear.GetComponent<Tameable>();
                // One minute becomes 60 seconds, so the setting reaches a freshly spawned bear,
                // not only the prefab's 1800.
                Assert.Equal(60f, tame.m_tamingTime);
                GameObject meat = GameFixture.Spawn("RawMeat", new Vector3(300f, 0f, 5f));
                // RunUntil returns false if the condition is still false when the 10-second limit
                // runs out.
                Assert.True(GameFixture.RunUntil(() => !tame.IsHungry(), 10f), "the bear eats the meat");
                // Unity's overloaded == reports the eaten, destroyed meat as null.
                Assert.True(meat == null);
                Assert.False(tame.IsTamed());
                // 65 seconds leaves a 5-second margin over the 60-second taming time.
                Assert.True(GameFixture.RunUntil(() => tame.IsTamed(), 65f), "fed and calm, it grows tame");

                _game.Stand(new Vector3(300f, 0f, 15f), bear.transform.position);
                // A plain interact, with no hold and no alternate action, commands the tame bear
                // to follow the player.
                Assert.True(_game.Player.Interact(bear, false, false));
                Assert.Same(_game.Player.gameObject, bear.GetComponent<MonsterAI>().GetFollowTarget());
                Assert.True(GameFixture.RunUntil(() => Vector3.Distance(bear.transform.position, _game.Player.transform.position) < 5f, 10f),
                    "a commanded bear follows");
            }
            finally
            {
                Cfg.TamingMinutes.Value = minutes;
                if (bear != null) GameFixture.Remove(bear.transform);
            }
        }

        [Fact]
        public void AStarBearNeedsTwoItemsAndCarriesHalfAPortion()
        {
            // Spawns a bear that is already tame.
            BearGear bear = GameFixture.TameBear(new Vector3(300f, 0f, 120f));
            GameObject meat = null;
            try
            {
                // A ★2 bear is level 3 and half again as big (the size its stars give it).
                bear.Character.SetLevel(3);
                bear.transform.localScale = Vector3.one * 1.5f;
                meat = GameFixture.Spawn("RawMeat", new Vector3(300f, 0f, 124f));
                Assert.True(GameFixture.RunUntil(() => meat == null, 10f), "the bear eats the first item");
                // One item leaves this bigger bear still hungry, and the hover text counts the one
                // item left.
                Assert.True(bear.Tameable.IsHungry());
                Assert.Contains("Still hungry: 1 more to eat", bear.Tameable.GetHoverText());

                meat = GameFixture.Spawn("RawMeat", new Vector3(300f, 0f, 124f));
                Assert.True(GameFixture.RunUntil(() => meat == null, 10f), "and the second");
                Assert.False(bear.Tameable.IsHungry());
                // After two items, MealEaten is 0.5 to three decimals.
                Assert.Equal(0.5f, bear.MealEaten, 3);
                Assert.DoesNotContain("Still hungry", bear.Tameable.GetHoverText());
            }
            finally
            {
                // Meat is still here only if an assertion failed before the bear ate it.
                if (meat != null) GameFixture.Remove(meat.transform);
                GameFixture.Remove(bear);
            }
        }

        [Fact]
        public void TameBearsGetCubsAndABloodedOneGrowsIntoABearborn()
        {
            // Saves the five settings as a tuple; finally restores them all in one deconstructing
            // assignment.
            var settings = (Cfg.Breeding.Value, Cfg.MaxBearsNearby.Value, Cfg.PregnancySeconds.Value, Cfg.CubGrowMinutes.Value, Cfg.BearbornInheritChance.Value);
            Vector3 here = new Vector3(300f, 0f, 60f);
            // Only the mother is spawned as born, 2.5 units from the father, so the two bears
            // stand well inside the nearby count.
            BearGear mother = GameFixture.TameBear(here, 0f, born: true), father = GameFixture.TameBear(here + new Vector3(2.5f, 0f, 0f));
            Procreation[] breeders = { mother.GetComponent<Procreation>(), father.GetComponent<Procreation>() };
            try
            {
                Cfg.PregnancySeconds.Value = 10;
                Cfg.BearbornInheritChance.Value = 1f;
                // Four pieces of meat lie between the two bears, 0.3 apart, enough to feed both.
                for (int i = 0; i < 4; i++) GameFixture.Spawn("RawMeat", here + new Vector3(1.25f, 0f, 1.5f + 0.3f * i));
                Assert.True(GameFixture.RunUntil(() => !mother.Tameable.IsHungry() && !father.Tameable.IsHungry(), 20f), "both bears are fed");

                // No courting with breeding off, nor when MaxBearsNearby bears already live nearby.
                Cfg.Breeding.Value = false;
                // Fifty calls make the negative result rest on more than a single call.
                for (int i = 0; i < 50; i++) breeders[0].Procreate();
                Assert.False(breeders[0].IsPregnant());
                Cfg.Breeding.Value = true;
                // Two bears already stand here, so a limit of 2 must block courting.
                Cfg.MaxBearsNearby.Value = 2;
                for (int i = 0; i < 50; i++) breeders[0].Procreate();
                Assert.False(breeders[0].IsPregnant());
                Cfg.MaxBearsNearby.Value = 4;

                foreach (Procreation p in breeders)
                    for (int i = 0; i < 100 && !p.IsPregnant(); i++) p.Procreate();
                Assert.True(breeders.All(p => p.IsPregnant()), "two fed tame bears court");
                // Runs just past the 10-second pregnancy set above.
                GameFixture.Run(10.5f);
                Character[] cubs = breeders.Select(p =>
                {
                    // This extra call delivers the cub, which is then looked for at the spawn spot
                    // behind the parent, m_spawnOffset back along its forward direction.
                    p.Procreate();
                    return Near(p.transform.position - p.transform.forward * p.m_spawnOffset, Taming.CubPrefab);
                }).ToArray();
                Assert.All(cubs, c => Assert.True(c != null && c.IsTamed()));
                Assert.Equal("Bear Cub", cubs[0].GetHoverName());
                Assert.Equal(0.4f, cubs[0].transform.localScale.x, 3);
                Assert.True(cubs[0].GetComponent<Tameable>() == null && cubs[0].GetComponent<AnimalAI>() != null);
                // Only the Bearborn mother's cub carries the blood.
                Assert.Equal(new[] { 1, 0 }, cubs.Select(c => c.m_nview.GetZDO().GetInt(Keys.Blood)));

                // One minute of growth is covered by the 70-second wait below.
                Cfg.CubGrowMinutes.Value = 1;
                // Positions are saved now because the cubs are destroyed when they grow.
                Vector3[] at = cubs.Select(c => c.transform.position).ToArray();
                Assert.True(GameFixture.RunUntil(() => cubs.All(c => c == null), 70f), "the cubs grow up");
                Character[] grown = at.Select(p => Near(p, "Bjorn")).ToArray();
                Assert.All(grown, g => Assert.True(g != null && g.IsTamed()));
                // With BearbornInheritChance at 1, the blooded cub always grows into a Bearborn
                // and the other cub never does.
                Assert.Equal(new[] { true, false }, grown.Select(g => g.GetComponent<Bearborn>().IsBorn));
                Assert.Equal(grown[0].GetMaxHealth(), grown[0].GetHealth(), 1);
            }
            finally
            {
                (Cfg.Breeding.Value, Cfg.MaxBearsNearby.Value, Cfg.PregnancySeconds.Value, Cfg.CubGrowMinutes.Value, Cfg.BearbornInheritChance.Value) = settings;
                // Removes every non-player character and item drop within 15 units. ToList copies
                // the matches first, so removing objects doesn't disturb the enumeration.
                foreach (Component c in Character.GetAllCharacters().Where(c => !c.IsPlayer()).Cast<Component>()
                    .Concat(UnityEngine.Object.FindObjectsByType<ItemDrop>(FindObjectsSortMode.None))
                    .Where(c => Vector3.Distance(c.transform.position, here) < 15f).ToList()) GameFixture.Remove(c);
            }
        }

        /// <summary>
        /// Returns the closest living character of the named prefab within 1.5 units of the point,
        /// or null if there is none.
        /// </summary>
        static Character Near(Vector3 at, string prefab) => Character.GetAllCharacters()
            .Where(c => Utils.GetPrefabName(c.gameObject) == prefab && Vector3.Distance(c.transform.position, at) < 1.5f)
            .OrderBy(c => Vector3.Distance(c.transform.position, at)).FirstOrDefault();

        [Fact]
        public void OnlyHumanoidBearsWithAMonsterAIAreFitted()
        {
            string bears = Cfg.Bears.Value, food = Cfg.BearFood.Value;
            try
            {
                // Adds prefabs that fail the fitting rules, a cub among them, to the bear list.
                Cfg.Bears.Value = bears + ",Bjorn_spiritcaller,Boar," + Taming.CubPrefab;
                Cfg.BearFood.Value = "RawMeat, NoSuchFood";
                // None of these gains a Tameable, even though each one is now listed.
                foreach (string name in new[] { "Bjorn_spiritcaller", "Boar", Taming.CubPrefab })
                    Assert.Null(ZNetScene.instance.GetPrefab(name).GetComponent<Tameable>());
                // An unknown food name is reported in Host.Problems rather than thrown.
                Assert.Contains(Host.Problems, p => p.Contains("BearFood: no item NoSuchFood"));
                GameObject sleeper = ZNetScene.instance.GetPrefab("Bjorn_sleeping");
                // Only the known item is kept as food for the sleeping variant.
                Assert.Equal(new[] { "RawMeat" }, sleeper.GetComponent<MonsterAI>().m_consumeItems.Select(i => i.name));
                Assert.Contains("sleeping", sleeper.GetComponent<ZSyncAnimation>().m_syncBools);
            }
            finally
            {
                // Restores both lists even when an assertion fails.
                Cfg.Bears.Value = bears;
                Cfg.BearFood.Value = food;
            }
        }
    }
}
