/*
 * Drives the Bearborn through whole game frames. Each test spawns Bjorn bears near x 400, each at
 * its own z so they stay apart, and sets the Cfg values it needs. It then advances time with
 * Frames, Run or RunUntil and checks the ZDO keys, the Bearborn component, hover text, fur
 * material, health and centre messages. Cfg entries are static and the GameFixture is shared, so
 * every test restores the values it changed and removes what it spawned in a finally block. Sweep
 * clears the item drops left by kills. The Game collection stops these tests from running in
 * parallel with the other classes that share the fixture.
 */
using System.Linq;
using BearRiding.Core;
using BearRiding.Gameplay;
using UnityEngine;
using Xunit;
using Object = UnityEngine.Object;

namespace BearRiding.Tests
{
    /// <summary>The Bearborn: its roll, its experience and levels, and its hibernation, around x = 400.</summary>
    [Collection("Game")]
    public class BearbornTests
    {
        /// <summary>
        /// The shared fixture gives the player, Stand, Give and Mount, and the list of shown
        /// messages. Bears and foes come from its static helpers.
        /// </summary>
        readonly GameFixture _game;
        public BearbornTests(GameFixture game) { _game = game; }

        /// <summary>
        /// The fur is the skinned renderer named Plane; inactive children are searched too. First
        /// throws if a bear has none, which fails the test.
        /// </summary>
        static Renderer Fur(GameObject bear) => bear.GetComponentsInChildren<SkinnedMeshRenderer>(true).First(r => r.name == "Plane");
        /// <summary>
        /// The tests read only the second line of this text, where the Bearborn line sits: rank and
        /// pelt, level and xp, or the sleep countdown.
        /// </summary>
        static string Hover(GameObject bear) => bear.GetComponent<Tameable>().GetHoverText();

        // The drops of what died here.
        static void Sweep()
        {
            // Only the x distance is checked. A drop anywhere along this test strip is removed,
            // while drops near the x 100 and x 600 spots of the other test classes are left alone.
            foreach (ItemDrop d in Object.FindObjectsByType<ItemDrop>(FindObjectsSortMode.None))
                if (Mathf.Abs(d.transform.position.x - 400f) < 40f) GameFixture.Remove(d);
        }

        // A greydwarf 2.5 m before the bear, facing it: in reach of both.
        static Humanoid Foe(Component bear) => GameFixture.Spawn("Greydwarf", bear.transform.position + bear.transform.forward * 2.5f,
            bear.transform.eulerAngles.y + 180f).GetComponent<Humanoid>();

        [Fact]
        public void AWildBearRollsOnceAndKeepsItsRoll()
        {
            // Declared outside the try so the finally can remove whatever was spawned before a
            // failure. Any still null are skipped.
            GameObject born = null, twin = null, plain = null, tame = null;
            try
            {
                // A chance of 1 makes the wild bear roll Bearborn for certain. The bear tamed
                // straight after spawning is expected to stay unrolled, with BornState -1.
                Cfg.BearbornChance.Value = 1f;
                born = GameFixture.Spawn("Bjorn", new Vector3(400f, 0f, -120f));
                tame = GameFixture.Spawn("Bjorn", new Vector3(410f, 0f, -120f));
                tame.GetComponent<Tameable>().Tame();
                // Two frames give the new bears time to roll before anything is read.
                GameFixture.Frames(2);
                Bearborn b = born.GetComponent<Bearborn>();
                Assert.True(b.IsBorn);
                Assert.Equal(-1, tame.GetComponent<Bearborn>().BornState);
                int pelt = (int)b.Pelt;
                // The pelt is kept in the ZDO. The default -1 marks a missing key, and it falls
                // outside the 0 to 2 range asserted here.
                Assert.InRange(born.GetComponent<ZNetView>().GetZDO().GetInt(Keys.Pelt, -1), 0, 2);
                Assert.Equal("$br_bearborn", born.GetComponent<Character>().m_name);
                // The second hover line joins the rank and the pelt name with a middle dot, e.g.
                // the rank text, a space, the dot, a space, and the br_pelt_1 text for pelt 1.
                Assert.Equal(Lang.T("br_bearborn") + " · " + Lang.T("br_pelt_" + pelt), Hover(born).Split('\n')[1]);
                Material fur = Fur(born).sharedMaterial;
                Assert.Equal("bjorn_fur_bearborn" + pelt, fur.name);

                // A second bear of the same pelt wears the very same copy.
                twin = GameFixture.Spawn("Bjorn", new Vector3(420f, 0f, -120f));
                // The twin is made Bearborn by writing the born flag and the same pelt straight
                // into its ZDO instead of rolling. Assert.Same then shows that one material
                // instance per pelt is shared, not a copy per bear.
                twin.GetComponent<ZNetView>().GetZDO().Set(Keys.Born, 1, false);
                twin.GetComponent<ZNetView>().GetZDO().Set(Keys.Pelt, pelt, false);
                GameFixture.Frames(2);
                Assert.Same(fur, Fur(twin).sharedMaterial);

                // Rolled once: with no chance left it stays what it was, and a new bear is plain.
                Cfg.BearbornChance.Value = 0f;
                plain = GameFixture.Spawn("Bjorn", new Vector3(430f, 0f, -120f));
                GameFixture.Frames(3);
                Assert.True(b.IsBorn);
                Assert.Equal(pelt, (int)b.Pelt);
                Assert.Equal(-1, plain.GetComponent<Bearborn>().BornState);
                Assert.Equal("$enemy_bjorn", plain.GetComponent<Character>().m_name);
                Assert.DoesNotContain("_bearborn", Fur(plain).sharedMaterial.name);
            }
            finally
            {
                // The chance is put back to 0.1 whatever happened above, because Cfg values
                // outlive this test.
                Cfg.BearbornChance.Value = 0.1f;
                foreach (GameObject go in new[] { born, twin, plain, tame }) if (go != null) GameFixture.Remove(go.transform);
            }
        }

        [Fact]
        public void ATameBearbornWalkingAndKillingGainsALevel()
        {
            BearGear bear = null;
            Humanoid foe = null;
            try
            {
                // An xp scale of 5 multiplies every gain. Two strides at 2 xp each give 2 × 2 × 5
                // = 20. The kill adds 15 × 5 = 75, for 95 in all, which the asserts map to level 1
                // and then level 2.
                Cfg.BearbornXpScale.Value = 5f;
                // The third argument makes the tame bear Bearborn, as the born parameter that
                // RidingTests passes by name.
                bear = GameFixture.TameBear(new Vector3(400f, 0f, -60f), 0f, true);
                Bearborn b = bear.GetComponent<Bearborn>();
                Character c = bear.Character;
                // Max health and size at level 1 are kept to compare with the values after the
                // level-up.
                float max1 = c.GetMaxHealth(), size1 = bear.transform.localScale.x;
                Assert.Equal(c.GetMaxHealth(), c.GetHealth());

                // Commanded to follow, it walks 55 m after the player: two whole strides of 25 m.
                _game.Stand(new Vector3(400f, 0f, -57f), bear.transform.position);
                Assert.True(_game.Player.Interact(bear.gameObject, false, false));
                // The player moves 58 m ahead. The bear is expected to stop within 4 m of the
                // player, having walked about 55 m. Only whole 25 m strides count, so the last 5 m
                // earn nothing.
                _game.Stand(new Vector3(400f, 0f, -2f), new Vector3(400f, 0f, -60f));
                Assert.True(GameFixture.RunUntil(() => bear.transform.position.z > -6f && c.GetVelocity().magnitude < 0.01f, 20f));
                Assert.Equal(2 * 2 * 5f, b.Xp);
                Assert.Equal(1, b.Level);
                Assert.Equal(Lang.T("br_born_line", 1, Lang.T("br_born_xp", 20, 50)), Hover(bear.gameObject).Split('\n')[1]);
                // Told to stay; wounded to half.
                Assert.True(_game.Player.Interact(bear.gameObject, false, false));
                // The bear is wounded to half so the level-up can be checked to keep the health
                // fraction rather than refill or cut it.
                c.SetHealth(max1 / 2f);
                GameFixture.Frames(2);

                foe = Foe(bear);
                // The bear's own attack is started directly, with no rider. A destroyed Unity
                // object compares equal to null, which is how RunUntil sees the greydwarf die.
                Assert.True(((Humanoid)c).StartAttack(null, false));
                Assert.True(GameFixture.RunUntil(() => foe == null, 2f), "the claws kill the greydwarf");
                Assert.Equal(20f + 15f * 5f, b.Xp);
                Assert.Equal(2, b.Level);
                GameFixture.Frames(2);
                // Max health rises by the ratio of the level-2 to the level-1 health factor. For
                // example, if the factors were 1.1 and 1.2, a max of 1100 would become 1200.
                // Current health must stay at half of the new max.
                Assert.Equal(max1 * BornRules.HealthFactor(2, Cfg.Born) / BornRules.HealthFactor(1, Cfg.Born), c.GetMaxHealth(), 2);
                Assert.Equal(0.5f, c.GetHealth() / c.GetMaxHealth(), 3);
                Assert.Equal(size1 * BornRules.Scale(2, Cfg.Born), bear.transform.localScale.x, 4);
                Assert.Contains("[Center] Bearborn grows stronger: level 2.", _game.Messages);
            }
            finally
            {
                // The scale goes back to 1, and the foe, the bear and the drops of the kill are
                // cleared even when an assert failed.
                Cfg.BearbornXpScale.Value = 1f;
                if (foe != null) GameFixture.Remove(foe);
                if (bear != null) GameFixture.Remove(bear);
                Sweep();
            }
        }

        [Fact]
        public void AFallenTameBearbornSleepsAndWakesButAPlayersBlowKillsIt()
        {
            BearGear bear = null;
            Humanoid foe = null;
            try
            {
                // Five seconds keeps the wake-up inside the 5 s RunUntil below, and the hover text
                // is expected to show that same 5.
                Cfg.HibernationSeconds.Value = 5;
                bear = GameFixture.TameBear(new Vector3(400f, 0f, 0f), 0f, true);
                Bearborn b = bear.GetComponent<Bearborn>();
                Character c = bear.Character;
                MonsterAI ai = bear.GetComponent<MonsterAI>();
                // Saddled and ridden as the player does it.
                Assert.True(bear.Tameable.UseItem(_game.Player, _game.Give(Items.PrefabName(TackKind.Saddle))));
                GameFixture.Frames(1);
                Assert.True(_game.Mount(bear));
                // The effect is named Burning so that its name hash is the one
                // SEMan.s_statusEffectBurning holds. The check below then proves the fall clears
                // burning.
                var burning = ScriptableObject.CreateInstance<StatusEffect>();
                burning.name = "Burning";
                c.GetSEMan().AddStatusEffect(burning);
                // At 5 health one greydwarf blow would kill it. Instead it is expected to sleep at
                // 1 % of its max health.
                c.SetHealth(5f);
                foe = Foe(bear);
                Assert.True(foe.StartAttack(null, false));
                Assert.True(GameFixture.RunUntil(() => b.Sleeping, 1f), "a monster's blow puts it to sleep");
                Assert.False(c.IsDead());
                Assert.True(ai.IsSleeping());
                Assert.False(_game.Player.IsRiding(), "the rider is thrown off");
                Assert.Equal(c.GetMaxHealth() * 0.01f, c.GetHealth(), 3);
                Assert.False(c.GetSEMan().HaveStatusEffect(SEMan.s_statusEffectBurning));
                Assert.Contains("[Center] Bearborn falls and sleeps off its wounds.", _game.Messages);
                Assert.Equal(Lang.T("br_born_sleep", 5), Hover(bear.gameObject).Split('\n')[1]);

                // Asleep it takes no harm and stays where it lies, even told to follow.
                Vector3 lies = bear.transform.position;
                // While it sleeps, health is set to 50 and the bear is given a follow target and
                // hit again. The unchanged health and position show that it takes no harm and does
                // not move.
                c.SetHealth(50f);
                float health = c.GetHealth();
                ai.SetFollowTarget(_game.Player.gameObject);
                // The player stands 20 m away at z 20, so a follow that worked would pull the bear
                // off its spot.
                _game.Stand(new Vector3(400f, 0f, 20f), lies);
                GameFixture.Run(0.5f);
                Assert.True(foe.StartAttack(null, false));
                GameFixture.Run(1f);
                Assert.Equal(health, c.GetHealth());
                Assert.True(Vector3.Distance(lies, bear.transform.position) < 0.01f);

                // On waking its health is expected at 30 % of max, whatever it was set to while
                // asleep.
                Assert.True(GameFixture.RunUntil(() => !b.Sleeping, 5f), "it wakes after HibernationSeconds");
                Assert.Equal(0.3f, c.GetHealth() / c.GetMaxHealth(), 3);
                Assert.False(ai.IsSleeping());
                Assert.Contains("[Center] Bearborn wakes up.", _game.Messages);
                // Following is cleared and the greydwarf removed, so the next blow comes only from
                // the player.
                ai.SetFollowTarget(null);
                GameFixture.Remove(foe);

                // A player's killing blow is not slept off.
                var blow = new HitData { m_damage = { m_slash = 9999f }, m_point = c.GetCenterPoint() };
                blow.SetAttacker(_game.Player);
                c.Damage(blow);
                Assert.True(c.IsDead());
                GameFixture.Frames(1);
                // One frame later the dead character has been destroyed, so the Unity null check
                // on it is true.
                Assert.True(c == null, "the player's blow kills it");
            }
            finally
            {
                Cfg.HibernationSeconds.Value = 60;
                if (foe != null) GameFixture.Remove(foe);
                if (bear != null) GameFixture.Remove(bear);
                Sweep();
            }
        }

        [Fact]
        public void ItDiesAsUsualWithHibernationOffOrAsAPlainOrWildBear()
        {
            // The three bears are a tame Bearborn, a tame plain bear and a wild bear. Each case
            // lacks one thing hibernation needs.
            var bears = new[]
            {
                GameFixture.TameBear(new Vector3(400f, 0f, 60f), 0f, true),
                GameFixture.TameBear(new Vector3(400f, 0f, 120f)),
                GameFixture.Spawn("Bjorn", new Vector3(400f, 0f, 180f)).GetComponent<BearGear>(),
            };
            // The wild bear is made Bearborn through its ZDO flag only, with no taming.
            bears[2].GetComponent<ZNetView>().GetZDO().Set(Keys.Born, 1, false);
            try
            {
                // Hibernation is off for the first bear only. It is switched on at the second, so
                // the plain and wild bears die with it enabled.
                Cfg.Hibernation.Value = false;
                foreach (BearGear bear in bears)
                {
                    if (bear == bears[1]) Cfg.Hibernation.Value = true;
                    Character c = bear.Character;
                    var blow = new HitData { m_damage = { m_slash = 9999f }, m_point = c.GetCenterPoint() };
                    // The blow is credited to a greydwarf, which test three shows puts a tame
                    // Bearborn to sleep. Dying here therefore comes from the missing condition
                    // alone.
                    blow.SetAttacker(GameFixture.Spawn("Greydwarf", bear.transform.position + Vector3.forward * 2.5f).GetComponent<Character>());
                    c.Damage(blow);
                    Assert.True(c.IsDead());
                    Assert.False(bear.GetComponent<Bearborn>().Sleeping);
                    // The greydwarf spawned for each bear is removed before the next, so they do
                    // not pile up.
                    GameFixture.Remove(blow.GetAttacker());
                }
            }
            finally
            {
                // Hibernation is switched back on even if the loop failed while it was off.
                Cfg.Hibernation.Value = true;
                foreach (BearGear bear in bears) GameFixture.Remove(bear);
                Sweep();
            }
        }

        [Fact]
        public void WalkingCountsOnlyStepsAfterAPlayer()
        {
            BearGear bear = GameFixture.TameBear(new Vector3(400f, 0f, -180f), 0f, true);
            try
            {
                Bearborn b = bear.GetComponent<Bearborn>();
                // Pushed 30 m while it stays: no steps after a player.
                for (int i = 0; i < 200; i++)
                {
                    bear.transform.position += new Vector3(0f, 0f, 0.15f);
                    GameFixture.Frames(1);
                }
                Assert.Equal(0f, b.Xp);
                Assert.Equal(0f, bear.GetComponent<ZNetView>().GetZDO().GetFloat(Keys.Walked, 0f));

                // Following, it is moved 30 m in one jump to the player: a jump is not steps.
                _game.Stand(new Vector3(400f, 0f, -120f), bear.transform.position);
                Assert.True(_game.Player.Interact(bear.gameObject, false, false));
                GameFixture.Frames(1);
                // The bear is then teleported to 3 m from the player. That jump of about 27 m must
                // not count as walked distance.
                bear.transform.position = new Vector3(400f, 0f, -123f);
                GameFixture.Run(0.5f);
                Assert.Equal(0f, b.Xp);
                // In the half second after the jump the bear may take a few real steps. Less than
                // 1 m is allowed, far from a 25 m stride, so xp stays 0.
                Assert.True(bear.GetComponent<ZNetView>().GetZDO().GetFloat(Keys.Walked, 0f) < 1f);
            }
            finally { GameFixture.Remove(bear); }
        }
    }
}
