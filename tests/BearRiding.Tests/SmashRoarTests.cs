using System.Linq;
using BearRiding.Core;
using BearRiding.Gameplay;
using UnityEngine;
using Xunit;
using Object = UnityEngine.Object;

namespace BearRiding.Tests
{
    /// <summary>A big ridden bear breaking trees and rocks, and a ridden Bearborn's roar, around x = 700.</summary>
    [Collection("Game")]
    public class SmashRoarTests
    {
        readonly GameFixture _game;
        public SmashRoarTests(GameFixture game) { _game = game; }

        Player P => _game.Player;

        // A saddled tame bear facing +z. A star level scales a creature only through another mod (the game leaves
        // the size alone); the plugin reads the size from the transform, so a bigger bear is scaled here as that mod would.
        BearGear Mounted(float z, float size = 1f, int level = 1, bool born = false)
        {
            BearGear bear = GameFixture.TameBear(new Vector3(700f, 0f, z), 0f, born);
            if (level > 1) bear.Character.SetLevel(level);
            if (size != 1f) bear.transform.localScale = Vector3.one * size;
            Assert.True(bear.Tameable.UseItem(P, _game.Give(Items.PrefabName(TackKind.Saddle))));
            GameFixture.Frames(1);
            Assert.True(_game.Mount(bear));
            P.SetLookDir(Vector3.forward);
            return bear;
        }

        void Done(params Component[] things)
        {
            Input.Release(KeyCode.F);
            if (P.IsRiding()) P.StopDoodadControl();
            GameFixture.Frames(1);
            foreach (Component c in things) GameFixture.Remove(c);
        }

        // Claws (or the slam) toward +z, until the strike is over.
        void Strike(BearGear bear, bool slam)
        {
            P.SetLookDir(Vector3.forward);
            _game.Press(attack: !slam, secondary: slam);
            Assert.True(bear.Character.InAttack());
            Assert.True(GameFixture.RunUntil(() => !bear.Character.InAttack(), 3f));
        }

        static T Put<T>(string prefab, BearGear bear, float ahead, float side) where T : Component =>
            GameFixture.Spawn(prefab, bear.transform.position + Vector3.forward * ahead + Vector3.right * side).GetComponent<T>();

        static float Health(Component c, float full) => c.GetComponent<ZNetView>().GetZDO().GetFloat(ZDOVars.s_health, full);

        // Runs the bear into a beech, then claws and slams an oak and a copper rock standing side by side before it.
        // Returns what the beech and the oak lost after each blow, and whether the rock held after the claws and the slam.
        (float run, float claw, float slam, bool rockAfterClaws, bool rockAfterSlam) Smash(BearGear bear)
        {
            TreeBase beech = Put<TreeBase>("Beech1", bear, 12f, 0f), oak = null;
            MineRock5 rock = null;
            try
            {
                _game.Press(Vector3.forward, run: true);
                GameFixture.RunUntil(() => beech == null || Health(beech, 60f) < 60f || bear.transform.position.z > beech.transform.position.z + 3f, 4f);
                GameFixture.Run(0.3f);
                float run = beech == null ? 60f : 60f - Health(beech, 60f);
                _game.Press();
                GameFixture.Run(1.5f);

                float reach = 1.7f * bear.Size;
                oak = Put<TreeBase>("Oak1", bear, reach, -0.8f);
                rock = Put<MineRock5>("rock4_copper", bear, reach, 1.2f);
                GameFixture.Frames(1);
                Strike(bear, false);
                float claw = 200f - Health(oak, 200f);
                bool rockAfterClaws = rock != null && rock.m_hitAreas.All(a => a.m_health == 50f);
                Strike(bear, true);
                GameFixture.Frames(2);
                return (run, claw, 200f - claw - Health(oak, 200f), rockAfterClaws, rock != null);
            }
            finally { GameFixture.Remove(beech); GameFixture.Remove(oak); GameFixture.Remove(rock); }
        }

        [Fact]
        public void AStarTwoBearRunsIntoATreeClawsAnOakAndSlamsARockAPlainBearBreaksNothing()
        {
            BearGear big = Mounted(0f, 1.5f, 3), plain = null;   // level 3 is ★2
            try
            {
                var (run, claw, slam, rockAfterClaws, rockAfterSlam) = Smash(big);
                // Ridden at a run, it goes 8 m/s × 1.5^¼ ≈ 8.85 m/s: 25 chop per size times 8.85 / 6 (a full run is 6 m/s).
                Assert.Equal(25f * 1.5f * 8f * Mathf.Pow(1.5f, 0.25f) / 6f, run, 0.05f);
                // Claws: 30 chop per size at tier 2, which an oak lets through; they leave stone alone.
                Assert.Equal(45f, claw, 0.01f);
                Assert.True(rockAfterClaws);
                // The slam: 45 chop and pickaxe per size, every area of the rock in its reach breaks.
                Assert.Equal(67.5f, slam, 0.01f);
                Assert.False(rockAfterSlam);
                Done(big);
                big = null;

                plain = Mounted(60f);
                Assert.Equal((0f, 0f, 0f, true, true), Smash(plain));
            }
            finally { Done(big, plain); }
        }

        [Fact]
        public void OnlyWhatTheTierLetsThroughBreaksAndNothingUnriddenOrWithTheSettingOff()
        {
            // Size 1.3, the least that breaks anything: tool tier 1, too low for an oak.
            BearGear bear = Mounted(120f, 1.3f, 2);
            TreeBase oak = Put<TreeBase>("Oak1", bear, 1.7f * 1.3f, -0.8f), beech = Put<TreeBase>("Beech1", bear, 1.7f * 1.3f, 0.8f);
            try
            {
                Strike(bear, false);
                Assert.Equal(200f, Health(oak, 200f));
                Assert.Equal(60f - 30f * 1.3f, Health(beech, 60f), 0.01f);

                Cfg.BreakTrees.Value = false;
                Strike(bear, false);
                Assert.Equal(60f - 30f * 1.3f, Health(beech, 60f), 0.01f);
                Cfg.BreakTrees.Value = true;

                // Nobody in the saddle: the bear's own strike breaks nothing.
                P.StopDoodadControl();
                Assert.True(GameFixture.RunUntil(() => !bear.IsRidden, 1f));
                Assert.True(bear.Strike(false, Vector3.forward));
                Assert.True(GameFixture.RunUntil(() => !bear.Character.InAttack(), 3f));
                Assert.Equal(60f - 30f * 1.3f, Health(beech, 60f), 0.01f);
            }
            finally { Cfg.BreakTrees.Value = true; Done(bear, oak, beech); }
        }

        // A greydwarf at some distance ahead of the bear.
        static Character Foe(BearGear bear, float ahead) =>
            GameFixture.Spawn("Greydwarf", bear.transform.position + Vector3.forward * ahead, 180f).GetComponent<Character>();

        void Roar()
        {
            Input.Press(KeyCode.F);
            GameFixture.Frames(1);
            Input.Release(KeyCode.F);
            GameFixture.Frames(1);
        }

        static string Said(string key, params object[] args) => "[Center] " + Lang.T(key, args);

        [Fact]
        public void ABearbornRoarShakesTheFoesInRangeWhoThenTakeMoreDamage()
        {
            BearGear bear = Mounted(180f, born: true);
            float radius = BearRiding.Gameplay.Roar.Radius(bear.Size);
            Character near = Foe(bear, radius * 0.5f), far = Foe(bear, radius + 3f);
            try
            {
                GameCamera.instance.m_shakeIntensity = 0f;
                float stamina = bear.Saddle.GetStamina();
                Roar();
                Assert.Equal(Said("br_msg_roar", bear.Tameable.GetHoverName(), 1), _game.Messages.Last());
                Assert.Equal(stamina - Cfg.RoarStamina.Value, bear.Saddle.GetStamina(), 0.1f);
                int shaken = BearRiding.Gameplay.Roar.EffectHash;
                Assert.True(near.GetSEMan().HaveStatusEffect(shaken));
                Assert.Equal("$br_se_roar", near.GetSEMan().GetStatusEffect(shaken).m_name);
                Assert.False(far.GetSEMan().HaveStatusEffect(shaken));
                Assert.False(bear.Character.GetSEMan().HaveStatusEffect(shaken));
                Assert.False(P.GetSEMan().HaveStatusEffect(shaken));
                // Everyone near hears the bear and feels the ground shake.
                Assert.True(GameCamera.instance.m_shakeIntensity > 0f);
                Assert.Contains(Object.FindObjectsByType<TimedDestruction>(FindObjectsSortMode.None),
                    e => e.name.StartsWith("sfx_bjorn_alerted") && Vector3.Distance(e.transform.position, bear.transform.position) < 3f);

                // The same blow hurts the shaken foe (1 + RoarWeaken) times as much.
                foreach (Character c in new[] { near, far })
                    c.Damage(new HitData { m_damage = new HitData.DamageTypes { m_blunt = 10f } });
                Assert.Equal(40f - 10f * (1f + Cfg.RoarWeaken.Value), near.GetHealth(), 0.01f);
                Assert.Equal(30f, far.GetHealth(), 0.01f);

                // It wears off after RoarSeconds.
                Assert.True(GameFixture.RunUntil(() => !near.GetSEMan().HaveStatusEffect(shaken), Cfg.RoarSeconds.Value + 0.5f));
            }
            finally { Done(bear, near, far); }
        }

        [Fact]
        public void RoarRefusalsComeInOrderAndSpendNothing()
        {
            BearGear plain = Mounted(240f), born = null;
            try
            {
                // Not a Bearborn comes first, even out of breath.
                plain.Saddle.SetStamina(5f);
                Roar();
                Assert.Equal(Said("br_msg_roar_born"), _game.Messages.Last());
                Assert.Equal(5f, plain.Saddle.GetStamina(), 0.1f);
                Done(plain);
                plain = null;

                born = Mounted(300f, born: true);
                string name = born.Tameable.GetHoverName();
                born.Saddle.SetStamina(Cfg.RoarStamina.Value - 1f);
                Roar();
                Assert.Equal(Said("br_msg_tired", name), _game.Messages.Last());
                Assert.Equal(Cfg.RoarStamina.Value - 1f, born.Saddle.GetStamina(), 0.1f);

                // A roar with nobody about still costs, and starts the cooldown, which comes before the breath.
                born.Saddle.SetStamina(100f);
                Roar();
                Assert.Equal(Said("br_msg_roar", name, 0), _game.Messages.Last());
                born.Saddle.SetStamina(5f);
                Roar();
                Assert.Equal(Said("br_msg_roar_wait", name, Mathf.CeilToInt(Cfg.RoarCooldown.Value)), _game.Messages.Last());
                Assert.Equal(5f, born.Saddle.GetStamina(), 0.1f);
            }
            finally { Done(plain, born); }
        }
    }
}
