/*
 * Rides tame bears near x 600, each at its own z. The tests check mounting, the rider's keys,
 * stamina costs, tack and size effects, the seat and camera, and a BetterRiding controller. Tacked
 * tames a bear and puts an item on it through UseItem. The fixture's Mount, Press and Stand then
 * act as the player, and Run, RunUntil or Engine.Step advance time. Done must run in every
 * finally: it ends any ride and waits a frame before removing the bears, so the player is never
 * left attached to a removed saddle. Cfg values a test changes are saved and restored around it.
 */
using System.Linq;
using BearRiding.Core;
using BearRiding.Gameplay;
using UnityEngine;
using Xunit;
using Object = UnityEngine.Object;

namespace BearRiding.Tests
{
    /// <summary>The Riding job: mounting a bear, the rider's controls, what tack and size do, the seat and camera.</summary>
    [Collection("Game")]
    public class RidingTests
    {
        readonly GameFixture _game;
        public RidingTests(GameFixture game) { _game = game; }

        Player P => _game.Player;

        /// <summary>
        /// The bear spawns at x 600 and the given z, the item is made in the player's inventory and
        /// used on it, and one frame lets the tack apply.
        /// </summary>
        BearGear Tacked(float z, TackKind kind = TackKind.Saddle, int quality = 1, bool born = false)
        {
            BearGear bear = GameFixture.TameBear(new Vector3(600f, 0f, z), born: born);
            Assert.True(bear.Tameable.UseItem(P, _game.Give(Items.PrefabName(kind), quality)));
            GameFixture.Frames(1);
            return bear;
        }

        void Done(params BearGear[] bears)
        {
            // Dismounting first, then a frame, lets the ride end before the bear is removed.
            if (P.IsRiding()) P.StopDoodadControl();
            GameFixture.Frames(1);
            foreach (BearGear bear in bears) GameFixture.Remove(bear);
        }

        /// <summary>
        /// Horizontal speed only. For example, (3, 5, 4) gives 5, since the vertical 5 is dropped.
        /// </summary>
        static float Flat(Vector3 v) => new Vector3(v.x, 0f, v.z).magnitude;
        /// <summary>
        /// A bare slash hit with no point or attacker, so only armour, tack and size shape the
        /// damage taken.
        /// </summary>
        static HitData Slash(float damage) => new HitData { m_damage = new HitData.DamageTypes { m_slash = damage } };

        [Fact]
        public void MountAndDismountAndNoSeatOnBags()
        {
            BearGear bear = Tacked(0f), bags = Tacked(60f, TackKind.Saddlebags);
            // The setting is saved so both the mid-test reset and the finally can put it back.
            bool was = Cfg.MountFightsOnItsOwn.Value;
            try
            {
                Assert.True(_game.Mount(bear));
                Assert.Same(bear.Saddle.m_attachPoint, P.GetAttachPoint());
                Assert.Equal(BearGear.RideAnimation, P.m_attachAnimation);
                Assert.EndsWith(Localization.instance.Localize(Lang.T("br_hint")), _game.Messages.Last());

                // Forward moves the bear; let go, it stands instead of following its AI, unless it fights on its own.
                Vector3 at = bear.transform.position;
                _game.Press(Vector3.forward);
                GameFixture.Run(1f);
                Assert.True(Vector3.Distance(at, bear.transform.position) > 4f);
                // Pressing nothing releases every key. The follow target is set on the bags bear
                // 60 m away, so an AI left in charge would walk.
                _game.Press();
                bear.AI.SetFollowTarget(bags.gameObject);
                GameFixture.Run(0.5f);
                Assert.True(Flat(bear.Character.GetVelocity()) < 0.01f);
                // Once the mount fights on its own, the AI's follow moves it at more than 1 m/s
                // even with a rider.
                Cfg.MountFightsOnItsOwn.Value = true;
                GameFixture.Run(0.5f);
                Assert.True(Flat(bear.Character.GetVelocity()) > 1f);
                Cfg.MountFightsOnItsOwn.Value = was;

                // Interacting with the saddle again ends the ride. Both the player's and the
                // bear's ridden flags must clear within 1 s.
                bear.Saddle.Interact(P, false, false);
                Assert.True(GameFixture.RunUntil(() => !P.IsRiding() && !bear.IsRidden, 1f));
                Assert.False(P.IsAttached());

                // Bags alone carry no rider: the owner answers no.
                Assert.False(bags.Saddle.isActiveAndEnabled);
                Assert.False(_game.Mount(bags));
                Assert.Equal("[Center] " + Localization.instance.Localize("$msg_inuse"), _game.Messages.Last());
            }
            finally { Cfg.MountFightsOnItsOwn.Value = was; Done(bear, bags); }
        }

        [Fact]
        public void AFullOrSleepingBearRefusesARider()
        {
            BearGear bear = Tacked(120f, TackKind.LightWarHarness, 4, born: true);
            try
            {
                // Its bags open in the inventory window.
                bear.Bags.Interact(P, false, false);
                GameFixture.Frames(1);
                Assert.Same(bear.Bags, InventoryGui.instance.m_currentContainer);
                Assert.False(_game.Mount(bear));
                InventoryGui.instance.Hide();

                // Asleep.
                bear.NView.GetZDO().Set(Keys.SleepUntil, long.MaxValue);
                Assert.False(_game.Mount(bear));
                bear.NView.GetZDO().Set(Keys.SleepUntil, 0L);
                Assert.True(_game.Mount(bear));
                // A Bearborn's rider is also shown the roar key.
                Assert.EndsWith(Lang.T("br_hint_roar", Cfg.RoarKey.Value.ToString()), _game.Messages.Last());
            }
            finally { InventoryGui.instance.Hide(); Done(bear); }
        }

        [Fact]
        public void LeapAndStrikeSpendStaminaAndATiredBearRefuses()
        {
            BearGear bear = Tacked(180f);
            try
            {
                Assert.True(_game.Mount(bear));
                float full = bear.Saddle.GetStamina();
                // A quality-1 saddle gives 140 stamina.
                Assert.Equal(140f, full);

                // A leap from standing: up by LeapUp, forward by 35 % of LeapForward.
                _game.Press(jump: true);
                Assert.Equal(Cfg.LeapUp.Value, bear.Character.GetVelocity().y, 0.01f);
                Assert.Equal(Cfg.LeapForward.Value * 0.35f, Flat(bear.Character.GetVelocity()), 0.01f);
                Assert.Equal(full - Cfg.LeapStamina.Value, bear.Saddle.GetStamina(), 0.01f);
                // In the air: no second leap, no stamina.
                _game.Press(jump: true);
                Assert.Equal(full - Cfg.LeapStamina.Value, bear.Saddle.GetStamina(), 0.01f);
                Assert.True(GameFixture.RunUntil(() => bear.Character.IsOnGround(), 3f));

                // Claws, then bite, then the slam, toward where the rider looks; the rider swings nothing.
                P.SetLookDir(Vector3.right);
                string[] names = { "bjorn_claws", "bjorn_bite", "bjorn_slam" };
                for (int i = 0; i < 3; i++)
                {
                    float before = bear.Saddle.GetStamina();
                    _game.Press(attack: i < 2, secondary: i == 2);
                    Assert.Equal(names[i], bear.Humanoid.m_currentAttack.m_weapon.m_dropPrefab.name);
                    Assert.False(P.InAttack());
                    float cost = i < 2 ? Cfg.ClawStamina.Value : Cfg.SlamStamina.Value;
                    Assert.Equal(before - cost, bear.Saddle.GetStamina(), 0.01f);
                    // Mid-attack a press does nothing.
                    _game.Press(attack: true);
                    Assert.Equal(before - cost, bear.Saddle.GetStamina(), 0.01f);
                    Assert.True(GameFixture.RunUntil(() => !bear.Character.InAttack(), 3f));
                }
                Assert.Equal(1f, Vector3.Dot(bear.transform.forward, Vector3.right), 0.01f);

                // Out of breath: no strike, no leap, and the rider is told.
                bear.Saddle.SetStamina(5f);
                _game.Press(attack: true, jump: true);
                Assert.False(bear.Character.InAttack());
                Assert.True(bear.Character.IsOnGround());
                Assert.Equal("[Center] " + Lang.T("br_msg_tired", bear.Tameable.GetHoverName()), _game.Messages.Last());
            }
            finally { Done(bear); }
        }

        [Fact]
        public void HeavyHarnessHealthArmourAndSpeedAndFlametalResistsFire()
        {
            BearGear bear = Tacked(300f, TackKind.HeavyWarHarness, 1), flametal = Tacked(360f, TackKind.HeavyBarding, 5);
            try
            {
                // m_health is the bear's base health. A heavy harness of quality 1 raises the max
                // and the current health to 1.2 times it.
                float plain = bear.Character.m_health;
                Assert.Equal(plain * 1.2f, bear.Character.GetMaxHealth(), 0.1f);
                Assert.Equal(plain * 1.2f, bear.Character.GetHealth(), 0.1f);

                // 100 slash, less the 16 armour of heavy q1.
                bear.Character.Damage(Slash(100f));
                Assert.Equal(plain * 1.2f - 84f, bear.Character.GetHealth(), 0.1f);

                // Ridden at a walk: its speed less 15 %.
                Assert.True(_game.Mount(bear));
                _game.Press(Vector3.forward);
                GameFixture.Run(0.5f);
                // Held forward under this harness, it walks at 85 % of its base speed.
                Assert.Equal(bear.Character.m_speed * 0.85f, Flat(bear.Character.GetVelocity()), 0.01f);

                Assert.Equal(HitData.DamageModifier.Normal, bear.Character.GetDamageModifiers().m_fire);
                // Only the flametal barding at quality 5 turns fire damage to resistant. The heavy
                // harness leaves fire normal.
                Assert.Equal(HitData.DamageModifier.Resistant, flametal.Character.GetDamageModifiers().m_fire);
            }
            finally { Done(bear, flametal); }
        }

        [Fact]
        public void ABiggerBearHasMoreHealthTakesLessRidesFasterAndReachesFurther()
        {
            BearGear big = Tacked(420f);
            // The bear is scaled to 1.5, and one frame lets its size effects update.
            big.transform.localScale = Vector3.one * 1.5f;
            GameFixture.Frames(1);
            try
            {
                // StarBulkHealth 0.6 and StarBulkToughness 0.4 at size 1.5: ×1.3 health, 1/1.2 of a hit.
                float max = big.Character.m_health * 1.3f;
                Assert.Equal(max, big.Character.GetMaxHealth(), 0.1f);
                Assert.Equal(max, big.Character.GetHealth(), 0.1f);
                big.Character.Damage(Slash(120f));
                Assert.Equal(max - 100f, big.Character.GetHealth(), 0.1f);
                // Its saddle's use range must reach past 5.2 m.
                Assert.True(big.Saddle.m_maxUseRange > 5.2f);

                Assert.True(_game.Mount(big));
                _game.Press(Vector3.forward);
                GameFixture.Run(0.5f);
                // Ridden speed grows with the fourth root of size: 1.5^0.25 is about 1.107 times
                // the base speed.
                Assert.Equal(big.Character.m_speed * Mathf.Pow(1.5f, 0.25f), Flat(big.Character.GetVelocity()), 0.01f);
            }
            finally { Done(big); }
        }

        [Fact]
        public void TheRiderSitsOnTheSeatAndTheCameraFollowsIt()
        {
            BearGear bear = Tacked(480f);
            try
            {
                Assert.True(_game.Mount(bear));
                GameCamera cam = GameCamera.instance;
                // Running forward, every single engine step must keep the player on the seat
                // within a millimetre. It must also keep the camera's base, found by walking back
                // along the look direction by the camera distance and removing the base offset, on
                // the seat.
                _game.Press(Vector3.forward, run: true);
                for (int i = 0; i < 10; i++)
                {
                    Engine.Step();
                    Vector3 seat = bear.Saddle.m_attachPoint.position;
                    Assert.True(Vector3.Distance(seat, P.transform.position) < 0.001f);
                    Vector3 camBase = cam.transform.position + P.GetLookDir() * cam.m_distance - cam.m_currentBaseOffset;
                    Assert.True(Vector3.Distance(seat, camBase) < 0.001f);
                }
                // Seated high on the bear the rider keeps the seated pose.
                Assert.True(P.m_zanim.GetBool("onGround"));
                _game.Press();
                GameFixture.Run(2f);
                // After the first second the camera's base holds the rider's head, 0.3 higher, without drift.
                Assert.Equal(Vector3.zero, cam.m_offsetBaseVel);
                Vector3 head = P.GetHeadPoint() - P.transform.position + Vector3.up * 0.3f;
                Assert.True(Vector3.Distance(head, cam.m_currentBaseOffset) < 0.05f);
            }
            finally { Done(bear); }
        }

        [Fact]
        public void BetterRidingsAttackControllerIsSkippedOnABear()
        {
            BearGear bear = Tacked(540f);
            Tameable lox = GameFixture.Spawn("Lox", new Vector3(600f, 0f, 600f)).GetComponent<Tameable>();
            var controller = new GameObject("BetterRiding").AddComponent<BetterRiding.Behaviour.MountAttackController>();
            try
            {
                GameFixture.Frames(3);
                Assert.Equal(3, controller.m_updates);
                Assert.True(_game.Mount(bear));
                int n = controller.m_updates;
                GameFixture.Frames(3);
                // While a bear is ridden, its count must not change, meaning its Update no longer
                // runs.
                Assert.Equal(n, controller.m_updates);

                // On a lox it runs.
                P.StopDoodadControl();
                // The lox is tamed and saddled with the game's own saddle. The player stands 2.5 m
                // to its left facing it and takes the seat, and RunUntil waits until its saddle is
                // the player's controller.
                lox.Tame();
                Assert.True(lox.UseItem(P, _game.Give("SaddleLox")));
                _game.Stand(lox.transform.position - lox.transform.right * 2.5f, lox.transform.position);
                lox.m_saddle.Interact(P, false, false);
                Assert.True(GameFixture.RunUntil(() => P.GetDoodadController() as Sadle == lox.m_saddle, 1f));
                n = controller.m_updates;
                GameFixture.Frames(3);
                // On the lox the controller's Update must run again, once per frame.
                Assert.Equal(n + 3, controller.m_updates);
            }
            finally
            {
                // The controller's object is destroyed so no stray counter runs during later
                // tests.
                Object.Destroy(controller.gameObject);
                Done(bear);
                GameFixture.Remove(lox);
            }
        }
    }
}

namespace BetterRiding.Behaviour
{
    /// <summary>Stands in for the BetterRiding mod's mount attack controller: it counts its frames.</summary>
    public class MountAttackController : MonoBehaviour
    {
        /// <summary>
        /// Raised by one in every Update, so tests can see how many frames it ran.
        /// </summary>
        public int m_updates;
        void Update() => m_updates++;
    }
}
