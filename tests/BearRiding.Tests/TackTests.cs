/*
 * Drives a live game world through the shared game fixture to test putting tack on bears and
 * taking it off. Each test spawns tame bears at its own point on a line at x = 500, stands the
 * player at bear-local spots so that the hovered object is a chosen part, then uses items or
 * interacts. It then checks the bear's ZDO and BearGear state, the last center message, and the
 * dropped items. The player, the inventory and the world are shared through the "Game" collection,
 * so each test removes its bears, items and drops in finally, and Dispose levels the view again.
 */
using System.Collections.Generic;
using System.Linq;
using BearRiding.Core;
using BearRiding.Gameplay;
using UnityEngine;
using Xunit;
using Item = ItemDrop.ItemData;
using Object = UnityEngine.Object;

namespace BearRiding.Tests
{
    /// <summary>The Tack job: putting tack on a bear and taking it off, its hover texts, and the saddlebags.</summary>
    [Collection("Game")]
    public class TackTests : System.IDisposable
    {
        /// <summary>
        /// Hover texts are compared as whole strings, so these key prompts, rich-text tags
        /// included, must match the game's output exactly.
        /// </summary>
        const string Use = "[<color=yellow><b>E</b></color>] ", AltUse = "[<color=yellow><b>Left Shift + E</b></color>] ";
        readonly GameFixture _game;
        public TackTests(GameFixture game) { _game = game; }
        /// <summary>
        /// Aim tilts the shared player's view, so the pitch is reset after each test to keep later
        /// aiming predictable.
        /// </summary>
        public void Dispose() => P.m_lookPitch = 0f;

        Player P => _game.Player;
        /// <summary>
        /// Reads only the most recent message, so each assertion on it must follow the action that
        /// should have sent it.
        /// </summary>
        string Told => _game.Messages.Last();
        /// <summary>
        /// The tests use z = 0, 60, 120, 180 and 240, so bears and drops from one test stay apart
        /// from the others.
        /// </summary>
        static Vector3 At(float z) => new Vector3(500f, 0f, z);

        /// <summary>Stands the player at a point in the bear's space and looks (and the camera) at another; gives the hovered object.</summary>
        GameObject Aim(Component bear, Vector3 stand, Vector3 look)
        {
            Vector3 point = bear.transform.TransformPoint(look);
            _game.Stand(bear.transform.TransformPoint(stand), point);
            // Sets the pitch from the height of the view direction: a point below the head gives a
            // negative y, which becomes a positive pitch in degrees.
            P.m_lookPitch = -Mathf.Asin((point - P.GetHeadPoint()).normalized.y) * Mathf.Rad2Deg;
            // Waits three frames after moving so that the hovered object has been refreshed before
            // it is read.
            GameFixture.Frames(3);
            return P.GetHoverObject();
        }

        // Where the player looks at the bear's parts from (bear-local stand, look): side of the body, seat, left bag, chest.
        GameObject AimBody(Component b) => Aim(b, new Vector3(-3f, 0f, 0f), new Vector3(0f, 1.3f, 0f));
        GameObject AimSeat(Component b) => Aim(b, new Vector3(-2.5f, 0f, -0.45f), new Vector3(0f, 2.39f, -0.45f));
        GameObject AimBags(Component b) => Aim(b, new Vector3(-2.5f, 0f, -3.5f), new Vector3(-0.85f, 1.63f, -1.42f));
        GameObject AimChest(Component b) => Aim(b, new Vector3(-2.5f, 0f, 3f), new Vector3(-0.5f, 2f, 0.85f));

        /// <summary>Gives the player a piece of tack and uses it on the bear through the hovered body.</summary>
        Item PutOn(BearGear gear, TackKind kind, int quality)
        {
            Item item = _game.Give(Items.PrefabName(kind), quality);
            // Confirms that the bear's root is hovered before the item is used; otherwise the item
            // would be used on whatever else is under the view.
            Assert.Same(gear.gameObject, AimBody(gear));
            P.UseItem(P.GetInventory(), item, false);
            return item;
        }

        /// <summary>
        /// Finds every ItemDrop within 8 units, whatever its source, so each test runs at its own
        /// spot and removes its drops.
        /// </summary>
        static List<ItemDrop> DropsNear(Vector3 at) => Object.FindObjectsByType<ItemDrop>(FindObjectsSortMode.None)
            .Where(d => Vector3.Distance(d.transform.position, at) < 8f).ToList();

        [Fact]
        public void ASaddlePutOnAndTakenOffComesBackWithItsQualityAndCrafter()
        {
            BearGear gear = GameFixture.TameBear(At(0f));
            try
            {
                Item saddle = PutOn(gear, TackKind.Saddle, 2);
                ZDO zdo = gear.NView.GetZDO();
                // Putting the saddle on consumes the item and stores its kind, quality and crafter
                // in the bear's ZDO; these are what come back when it is taken off.
                Assert.Equal((false, (int)TackKind.Saddle, 2, P.GetPlayerName(), P.GetPlayerID()), (P.GetInventory().ContainsItem(saddle),
                    zdo.GetInt(Keys.Kind), zdo.GetInt(Keys.Quality), zdo.GetString(Keys.CrafterName), zdo.GetLong(Keys.CrafterId)));
                Assert.Equal("[Center] Bear now wears the Bear Saddle (quality 2).", Told);
                // The saddle child is shown, and its stamina comes from the same table as
                // TackRulesTests, 170 at quality 2.
                Assert.Equal((true, 170f), (gear.Saddle.gameObject.activeSelf, gear.Saddle.GetMaxStamina()));

                // Alt + use on the body is the game's saddle drop: a bear in our tack drops no vanilla saddle.
                P.Interact(gear.gameObject, false, true);
                // No drop appears near the bear, and the tack kind is still Saddle.
                Assert.Equal((0, TackKind.Saddle), (DropsNear(gear.transform.position).Count, gear.Kind));

                // Alt + use on the saddle takes it off: it drops beside the bear and flies toward the player.
                Assert.True(P.Interact(AimSeat(gear), false, true));
                Assert.Equal(("[Center] You take the Bear Saddle off.", TackKind.None, false), (Told, gear.Kind, gear.Saddle.gameObject.activeSelf));
                // Exactly one saddle drop must be near the bear, and it is launched upward with a
                // horizontal part pointing toward the player, as the positive dot product shows.
                ItemDrop drop = Assert.Single(DropsNear(gear.transform.position), d => Items.KindOf(d.m_itemData) == TackKind.Saddle);
                Vector3 flight = drop.m_body.linearVelocity;
                Assert.True(flight.y > 0f && Vector3.Dot(new Vector3(flight.x, 0f, flight.z), P.transform.position - gear.transform.position) > 0f);

                GameFixture.Frames(2);
                Assert.True(P.Interact(drop.gameObject, false, false));
                // The picked-up saddle is taken as the last item in the inventory; it keeps its
                // quality and crafter, and it is removed so later tests start clean.
                Item back = P.GetInventory().GetAllItems().Last();
                Assert.Equal((TackKind.Saddle, 2, P.GetPlayerName(), P.GetPlayerID()), (Items.KindOf(back), back.m_quality, back.m_crafterName, back.m_crafterID));
                P.GetInventory().RemoveItem(back);
            }
            finally { GameFixture.Remove(gear); }
        }

        [Fact]
        public void TackIsRefusedByAWildBearAnotherTameableAWornPieceAnotherOwnerAndFullBags()
        {
            Inventory inv = P.GetInventory();
            Item bags = _game.Give(Items.PrefabName(TackKind.Saddlebags), 3);
            Item saddle = _game.Give(Items.PrefabName(TackKind.Saddle));
            Item wood = _game.Give("Wood");
            var spawned = new List<Component>();
            try
            {
                // Both the wild bear and the tamed non-bear refuse with their own message, and the
                // item stays in the inventory.
                foreach (var (prefab, told) in new[] { ("Bjorn", "Only a tame bear lets you put tack on it."), ("Lox", "The Bear Saddlebags only fits a bear.") })
                {
                    Tameable other = GameFixture.Spawn(prefab, At(60f)).GetComponent<Tameable>();
                    spawned.Add(other);
                    if (prefab == "Lox") other.Tame();
                    GameFixture.Frames(2);
                    Assert.Same(other.gameObject, AimBody(other));
                    P.UseItem(inv, bags, false);
                    Assert.Equal(("[Center] " + told, true), (Told, inv.ContainsItem(bags)));
                    GameFixture.Remove(other);
                }

                // Another peer owns the bear and refuses: the piece comes back with its quality and crafter.
                BearGear gear = GameFixture.TameBear(At(60f));
                spawned.Add(gear);
                // Gives the ZDO some other owner id, so the local player isn't the owner when the
                // saddlebags are used.
                gear.NView.GetZDO().SetOwner(0x0BADL);
                AimBody(gear);
                P.UseItem(inv, bags, false);
                gear.NView.ClaimOwnership();
                Assert.Equal(TackKind.None, gear.Kind);
                // The returned piece is found again by kind instead of through the old reference,
                // and its quality and crafter are checked.
                bags = inv.GetAllItems().Single(i => Items.KindOf(i) == TackKind.Saddlebags);
                Assert.Equal((3, P.GetPlayerName()), (bags.m_quality, bags.m_crafterName));

                // Not tack: the game's own handling.
                P.UseItem(inv, wood, false);
                // Wood isn't tack, so the game's own refusal message appears and the bear stays
                // bare.
                Assert.Equal(("[Center] can't use that", TackKind.None), (Told, gear.Kind));

                P.UseItem(inv, bags, false);
                P.UseItem(inv, saddle, false);
                // A second piece is refused while one is worn, and the saddle stays in the
                // inventory.
                Assert.Equal("[Center] Bear already wears the Bear Saddlebags (quality 3). Take it off first.", Told);
                Assert.Equal((TackKind.Saddlebags, true), (gear.Kind, inv.ContainsItem(saddle)));

                // Bags that hold anything stay on.
                gear.Bags.GetInventory().AddItem("Stone", 2, 1, 0, 0L, "");
                // Alt + use on bags that hold stone is refused, and the bags stay on.
                P.Interact(AimBags(gear), false, true);
                Assert.Equal(("[Center] Empty the saddlebags first.", TackKind.Saddlebags), (Told, gear.Kind));
            }
            finally
            {
                // Removes the re-found bags reference; the other bags went onto the bear and leave
                // with it when it is removed.
                foreach (Item item in new[] { bags, saddle, wood }) inv.RemoveItem(item);
                foreach (Component c in spawned) GameFixture.Remove(c);
            }
        }

        [Fact]
        public void TheBearTheSeatTheBagsAndTheBardingSayWhatTheyAre()
        {
            BearGear gear = GameFixture.TameBear(At(120f));
            try
            {
                // Health keeps its share of the harness's higher maximum.
                float maxWas = gear.Character.GetMaxHealth();
                // Halves the bear's health before the harness goes on, so that the kept share can
                // be checked as exactly 0.5 of the new, higher maximum.
                gear.Character.SetHealth(maxWas / 2f);
                PutOn(gear, TackKind.LightWarHarness, 2);
                float max = gear.Character.GetMaxHealth();
                Assert.True(max > maxWas && Mathf.Abs(gear.Character.GetHealth() / max - 0.5f) < 0.001f);

                string off = AltUse + "Take off Light Bear War Harness", tame = "Bear ( Tame, Hungry )", wears = "Wears: Light Bear War Harness (quality 2)";
                // The tameable's text gains a "Wears" line but keeps the game's Command / Pet
                // prompt and has no take-off prompt.
                Assert.Equal($"{tame}\n{wears}\n{Use}Command / Pet", gear.Tameable.GetHoverText());
                Assert.Same(gear.Saddle.gameObject, AimSeat(gear));
                Assert.Equal($"Bear – Light Bear War Harness (quality 2)\n{Use}Ride\n{off}", gear.Saddle.GetHoverText());

                // The slot count is read from the rules with the live config, so the expected text
                // follows any configured change.
                int slots = TackRules.For(TackKind.LightWarHarness, 2, Cfg.Current).BagSlots;
                gear.Bags.GetInventory().AddItem("Stone", 1, 1, 0, 0L, "");
                TackPart bags = AimBags(gear).GetComponent<TackPart>();
                // The bag hover counts used slots against the total: one stone fills 1 slot. The
                // bags are emptied again afterwards so that taking them off isn't refused.
                Assert.Equal($"Bear – Saddlebags (1/{slots})\n{Use}Open the saddlebags\n{off}", bags.GetHoverText());
                gear.Bags.GetInventory().RemoveAll();

                // The barding at the chest is a separate TackPart from the bags. Its text drops
                // Command but keeps Pet, and adds the take-off prompt.
                TackPart barding = AimChest(gear).GetComponent<TackPart>();
                Assert.NotSame(bags, barding);
                Assert.Equal($"{tame}\n{wears}\n{Use}Pet\n{off}", barding.GetHoverText());
            }
            finally { GameFixture.Remove(gear); }
        }

        [Fact]
        public void SaddlebagsOpenAtTheirQualitysSizeAndStayShutWhileRidden()
        {
            BearGear gear = GameFixture.TameBear(At(180f));
            BearGear mount = GameFixture.TameBear(At(180f) + new Vector3(12f, 0f, 0f));
            try
            {
                // No bags on the bear: its container does not open.
                gear.Bags.Interact(P, false, false);
                Assert.False(InventoryGui.IsVisible());

                PutOn(gear, TackKind.Saddlebags, 2);
                // Saddlebags alone aren't rideable, so the saddle stays hidden.
                Assert.False(gear.Saddle.gameObject.activeSelf);
                GameObject bagPart = AimBags(gear);
                Assert.True(P.Interact(bagPart, false, false));
                Assert.True(InventoryGui.IsVisible() && InventoryGui.instance.m_currentContainer == gear.Bags);
                // Quality 2 bags open as a 4 by 3 container, the same grid as in the rules table.
                Assert.Equal((4, 3), (gear.Bags.GetInventory().GetWidth(), gear.Bags.GetInventory().GetHeight()));
                gear.Bags.GetInventory().AddItem("Wood", 3, 1, 0, 0L, "");
                // An added item must be written to the ZDO's item data, which is where the bags'
                // contents are kept.
                Assert.NotNull(gear.NView.GetZDO().GetByteArray(ZDOVars.s_items));
                gear.Bags.GetInventory().RemoveAll();
                // The player's own window is still open, which counts as someone using the bags,
                // so they can't be taken off.
                P.Interact(bagPart, false, true);
                Assert.Equal(("[Center] Someone has the saddlebags open.", TackKind.Saddlebags), (Told, gear.Kind));

                // Another peer takes the bear over: the window closes.
                gear.NView.GetZDO().SetOwner(0x0BADL);
                GameFixture.Frames(1);
                Assert.False(InventoryGui.IsVisible() || gear.Bags.IsInUse());
                gear.NView.ClaimOwnership();

                // A rider keeps a war harness's bags shut, and the harness on.
                PutOn(mount, TackKind.LightWarHarness, 1);
                Assert.True(P.Interact(AimSeat(mount), false, false));
                GameFixture.Frames(2);
                Assert.True(P.IsRiding() && mount.IsRidden);
                // The mount has several TackParts, so the bag part is found by its hover prompt.
                TackPart mountBags = mount.GetComponentsInChildren<TackPart>().Single(t => t.GetHoverText().Contains("Open the saddlebags"));
                P.Interact(mountBags.gameObject, false, false);
                Assert.Equal("[Center] Someone is riding this bear.", Told);
                // While the bear is ridden, the bag part, the container used directly, and alt +
                // use to take the harness off are all refused, and the harness stays on.
                mount.Bags.Interact(P, false, false);
                Assert.False(InventoryGui.IsVisible());
                P.Interact(mountBags.gameObject, false, true);
                Assert.Equal(("[Center] Someone is riding this bear.", TackKind.LightWarHarness), (Told, mount.Kind));
            }
            finally
            {
                // The cleanup ends the ride and closes the window first, because both would
                // otherwise carry over to the next test.
                if (P.IsRiding()) P.StopDoodadControl();
                if (InventoryGui.IsVisible()) InventoryGui.instance.Hide();
                GameFixture.Remove(gear);
                GameFixture.Remove(mount);
            }
        }

        [Fact]
        public void ADeadBearDropsItsTackAndWhatItsBagsHeld()
        {
            BearGear gear = GameFixture.TameBear(At(240f));
            Vector3 at = gear.transform.position;
            try
            {
                PutOn(gear, TackKind.Saddlebags, 3);
                gear.Bags.GetInventory().AddItem("Wood", 5, 1, 0, 0L, "");
                gear.Bags.GetInventory().AddItem("Stone", 3, 1, 0, 0L, "");
                _game.Stand(at + new Vector3(0f, 0f, -20f), at);
                // 99999 damage kills the bear; three frames pass before the drops are looked for.
                gear.Character.Damage(new HitData { m_point = at + Vector3.up, m_damage = { m_damage = 99999f } });
                GameFixture.Frames(3);

                List<ItemDrop> drops = DropsNear(at);
                // Exactly one tack item drops: the saddlebags, with their quality and crafter.
                ItemDrop bags = Assert.Single(drops, d => Items.KindOf(d.m_itemData) != TackKind.None);
                Assert.Equal((TackKind.Saddlebags, 3, P.GetPlayerName()), (Items.KindOf(bags.m_itemData), bags.m_itemData.m_quality, bags.m_itemData.m_crafterName));
                // Sums the stacks across all drops with the same shared name, so contents split
                // over several drops still count in full.
                int Count(string name) => drops.Where(d => d.m_itemData.m_shared.m_name == name).Sum(d => d.m_itemData.m_stack);
                Assert.Equal((5, 3), (Count("$item_wood"), Count("$item_stone")));
                // The game's own Lox saddle must not drop from a bear.
                Assert.DoesNotContain(drops, d => d.name.StartsWith("SaddleLox"));
            }
            finally
            {
                // Removes the drops before the bear, because drops would otherwise stay in the
                // shared world.
                foreach (ItemDrop d in DropsNear(at)) GameFixture.Remove(d);
                GameFixture.Remove(gear);
            }
        }
    }
}
