/*
 * Checks the six tack items from the inventory side and on the bear. It covers their ObjectDB
 * prefabs, shared data, a distinct icon per quality and tooltip lines by kind and quality. On the
 * bear it covers the drawn tack renderers, the LOD group and the trimmed fur mesh. Items are made
 * with the fixture's Give into the player's inventory, and each test takes them out again with
 * Take. Bears stand near x 100, apart from the other test classes' spots. The last test switches
 * the engine's command line to batch mode to check that a headless game applies tack without
 * drawing it or changing the fur.
 */
using System.Linq;
using System.Text.RegularExpressions;
using BearRiding.Core;
using BearRiding.Gameplay;
using UnityEngine;
using Xunit;

namespace BearRiding.Tests
{
    /// <summary>Issue 5: the six tack items (models, an icon per quality, tooltips) and the tack drawn on the bear.</summary>
    [Collection("Game")]
    public class ItemTests
    {
        readonly GameFixture _game;
        public ItemTests(GameFixture game) { _game = game; }

        /// <summary>
        /// x 100 keeps these bears away from the x 400 and x 600 areas used by the Bearborn and
        /// riding tests.
        /// </summary>
        static readonly Vector3 Spot = new Vector3(100f, 0f, 0f);

        /// <summary>The tooltip as the player reads it: localized, without colour tags.</summary>
        static string Tooltip(ItemDrop.ItemData item, int quality) => Regex.Replace(
            Localization.instance.Localize(ItemDrop.ItemData.GetTooltip(item, quality, false, Game.m_worldLevel, -1, false)), "<[^>]+>", "");

        /// <summary>
        /// Give puts the item in the player's inventory, so every given item is later passed to
        /// Take to keep the inventory clean for later tests.
        /// </summary>
        ItemDrop.ItemData Give(TackKind kind, int quality) => _game.Give(Items.PrefabName(kind), quality);
        void Take(ItemDrop.ItemData item) => _game.Player.GetInventory().RemoveItem(item);

        static SkinnedMeshRenderer Fur(BearGear bear) => bear.GetComponentsInChildren<SkinnedMeshRenderer>(true).First(r => r.name == "Plane");
        /// <summary>
        /// Only renderers named with the BearRiding_ prefix count as drawn tack, so an empty result
        /// means no tack is shown.
        /// </summary>
        static Renderer[] Look(BearGear bear) =>
            bear.GetComponentsInChildren<Renderer>(true).Where(r => r.name.StartsWith("BearRiding_")).ToArray();

        /// <summary>Triangle centres of a mesh in its own space (the bear's: the fur renderer sits at its root).</summary>
        static Vector3[] Centres(Mesh m)
        {
            // Every three triangle indices name one triangle, and the centre is the mean of its
            // three vertices. For example, (0,0,0), (3,0,0) and (0,3,0) give (1,1,0). The result
            // has one entry per triangle.
            Vector3[] v = m.vertices;
            int[] t = m.triangles;
            return Enumerable.Range(0, t.Length / 3).Select(i => (v[t[3 * i]] + v[t[3 * i + 1]] + v[t[3 * i + 2]]) / 3f).ToArray();
        }

        [Fact]
        public void SixItemsInObjectDBWithAnIconPerQualityAndTheHarnessTooltip()
        {
            // The weights are listed in the order of Items.Kinds. Each kind must also stack to 1
            // and go up to quality 5, compared as one tuple.
            float[] weights = { 12, 15, 35, 8, 30, 50 };
            // The game's own lox saddle icon, which no tack quality may reuse.
            Sprite loxIcon = ObjectDB.instance.GetItemPrefab("SaddleLox").GetComponent<ItemDrop>().m_itemData.GetIcon();
            for (int i = 0; i < Items.Kinds.Length; i++)
            {
                TackKind kind = Items.Kinds[i];
                GameObject prefab = ObjectDB.instance.GetItemPrefab(Items.PrefabName(kind));
                Assert.NotNull(prefab);
                ItemDrop.ItemData.SharedData shared = prefab.GetComponent<ItemDrop>().m_itemData.m_shared;
                Assert.Equal("$" + Lang.Token(kind), shared.m_name);
                // No dollar sign left after localizing means both the name and the description
                // tokens have translations.
                Assert.DoesNotContain("$", Localization.instance.Localize(shared.m_name + " " + shared.m_description));
                Assert.Equal((weights[i], 1, 5), (shared.m_weight, shared.m_maxStackSize, shared.m_maxQuality));
                // The tack model replaces the saddle's, with a box fitted round it.
                Assert.NotEmpty(prefab.transform.Find("model").GetComponentsInChildren<MeshRenderer>());
                // The collider box fitted round the tack model must be more than 10 cm tall.
                Assert.True(prefab.GetComponent<BoxCollider>().size.y > 0.1f);

                // An item of each quality from 1 to 5 is made, taken back out and asked for its
                // icon. Five distinct sprites show the icon depends on quality.
                Sprite[] icons = Enumerable.Range(1, 5).Select(q => { var it = Give(kind, q); Take(it); return it.GetIcon(); }).ToArray();
                Assert.Equal(5, icons.Distinct().Count());
                Assert.DoesNotContain(loxIcon, icons);
            }

            // A quality-4 heavy war harness is expected to list 20 saddlebag slots and 52 armour
            // in its tooltip.
            ItemDrop.ItemData harness = Give(TackKind.HeavyWarHarness, 4);
            string tip = Tooltip(harness, 4);
            Take(harness);
            Assert.Contains("Saddlebags: 20 slots", tip);
            Assert.Contains("Bear armour: 52", tip);
            Assert.Contains("Mount stamina: ", tip);
            Assert.Contains("Next quality at: ", tip);
        }

        [Fact]
        public void TooltipLinesFollowKindAndQuality()
        {
            ItemDrop.ItemData saddle1 = Give(TackKind.Saddle, 1), saddle5 = Give(TackKind.Saddle, 5), bags = Give(TackKind.Saddlebags, 2);
            ItemDrop.ItemData harness1 = Give(TackKind.LightWarHarness, 1), harness4 = Give(TackKind.LightWarHarness, 4);
            try
            {
                // The tooltips are read at the same quality the items were given.
                string s1 = Tooltip(saddle1, 1), s5 = Tooltip(saddle5, 5), b = Tooltip(bags, 2);
                Assert.Contains("Mount stamina: ", s1);
                Assert.DoesNotContain("Bear armour", s1);
                Assert.Contains("Next quality at: ", s1);
                // The top quality names no further station.
                Assert.DoesNotContain("Next quality at", s5);
                // Bags alone: slots, but nothing to ride.
                Assert.Contains("slots", b);
                Assert.DoesNotContain("Mount stamina", b);
                // A harness is never described below quality 4.
                string Lines(string t) => t.Substring(t.IndexOf("Lets you ride"));
                Assert.Equal(Lines(Tooltip(harness4, 4)), Lines(Tooltip(harness1, 1)));
            }
            finally { foreach (var it in new[] { saddle1, saddle5, bags, harness1, harness4 }) Take(it); }
            // Other items keep the game's tooltip and icon.
            ItemDrop.ItemData lox = ObjectDB.instance.GetItemPrefab("SaddleLox").GetComponent<ItemDrop>().m_itemData;
            // The lox saddle is read from its prefab, never given, and must keep the game's
            // tooltip and its first icon.
            Assert.DoesNotContain("tame bear", Tooltip(lox, 1));
            Assert.Same(lox.m_shared.m_icons[0], lox.GetIcon());
        }

        [Fact]
        public void HeavyWarHarnessIsDrawnOnTheBearAndTrimsItsFurUntilTakenOff()
        {
            BearGear bear = GameFixture.TameBear(Spot);
            try
            {
                _game.Stand(Spot + new Vector3(-2.5f, 0f, 0f), Spot);
                SkinnedMeshRenderer fur = Fur(bear);
                Mesh whole = fur.sharedMesh;
                LODGroup lod = bear.GetComponentInChildren<LODGroup>();
                // The renderer count of LOD 0 before any tack, used to check that tack renderers
                // are added and later removed.
                int lodRenderers = lod.GetLODs()[0].renderers.Length;
                Assert.Empty(Look(bear));

                // The tack goes on through the bear's Tameable, as a player using an item on it.
                // Two frames let the look be built.
                Assert.True(bear.Tameable.UseItem(_game.Player, Give(TackKind.HeavyWarHarness, 4)));
                GameFixture.Frames(2);
                Assert.Equal(TackKind.HeavyWarHarness, bear.Kind);
                Renderer[] look = Look(bear);
                Assert.NotEmpty(look.OfType<MeshRenderer>());
                // The cloth shells are skinned to the body's own bones, and every part fades with the bear.
                SkinnedMeshRenderer body = bear.Rig.Body;
                // Assert.Equal compares the bone arrays element by element, so every skinned shell
                // follows the body's exact bones.
                Assert.All(look.OfType<SkinnedMeshRenderer>(), s => Assert.Equal(body.bones, s.bones));
                Assert.NotEmpty(look.OfType<SkinnedMeshRenderer>());
                // LOD 0 must grow by exactly the number of tack renderers, so the tack fades out
                // with the bear.
                Assert.Equal(lodRenderers + look.Length, lod.GetLODs()[0].renderers.Length);

                // The fur over the seat and back is cut away; the head keeps its fur.
                Mesh trimmed = fur.sharedMesh;
                Assert.NotSame(whole, trimmed);
                Vector3[] kept = Centres(trimmed);
                Assert.InRange(kept.Length, 1, Centres(whole).Length - 1);
                Assert.DoesNotContain(kept, c => c.z > -1.2f && c.z < 0.2f);
                Assert.Contains(kept, c => c.z > 1.8f);

                // Interacting with the saddle with the last flag true takes the tack off here. The
                // bear then has no kind, no drawn tack, its original fur mesh and its original LOD
                // 0 count.
                bear.Saddle.Interact(_game.Player, false, true);
                GameFixture.Frames(2);
                Assert.Equal(TackKind.None, bear.Kind);
                Assert.Empty(Look(bear));
                Assert.Same(whole, fur.sharedMesh);
                Assert.Equal(lodRenderers, lod.GetLODs()[0].renderers.Length);
            }
            finally
            {
                // Any tack item left in the inventory is taken out, so later tests start with
                // none.
                foreach (var it in _game.Player.GetInventory().GetAllItems().Where(i => Items.KindOf(i) != TackKind.None).ToList()) Take(it);
                GameFixture.Remove(bear);
            }
        }

        [Fact]
        public void AHeadlessGameWearsTheTackUndrawnAndKeepsTheFurWhole()
        {
            // The original command line is kept so the finally can restore it for every later
            // test.
            string[] args = Engine.CommandLine;
            BearGear bear = GameFixture.TameBear(Spot + Vector3.forward * 8f);
            try
            {
                // With the batch mode flag the game counts as headless. The tack is still worn,
                // but nothing is drawn and the very same fur mesh stays.
                Engine.CommandLine = args.Append("-batchmode").ToArray();
                Mesh whole = Fur(bear).sharedMesh;
                Assert.True(bear.Tameable.UseItem(_game.Player, Give(TackKind.HeavyBarding, 2)));
                GameFixture.Frames(2);
                Assert.Equal(TackKind.HeavyBarding, bear.Kind);
                Assert.Empty(Look(bear));
                Assert.Same(whole, Fur(bear).sharedMesh);
            }
            finally
            {
                Engine.CommandLine = args;
                GameFixture.Remove(bear);
            }
        }
    }
}
