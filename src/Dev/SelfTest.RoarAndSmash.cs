using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using BearRiding.Core;
using BearRiding.Gameplay;
using UnityEngine;

namespace BearRiding.Dev
{
    public partial class SelfTest : MonoBehaviour
    {
        /// <summary>
        /// Builds a roar test scene. It spawns three tame-path bears, a plain ★0, a ★2 and a
        /// level-10 ★2 Bearborn, alongside a wild Bjorn that the report calls ★2. It then checks
        /// health, appetite, damage taken and the roar. Every wait uses WaitForSecondsRealtime, so
        /// the timings ignore Time.timeScale.
        /// </summary>
        private IEnumerator RoarScene()
        {
            var player = Player.m_localPlayer;
            yield return StartCoroutine(Scene(player));
            // StarGrowth is set to 1 before any bear is spawned, so every size below is derived
            // with it. The checks rely on a ★2 bear coming out at size 1.5.
            var growth = StarbornEntry("3 - Size", "StarGrowth");
            if (growth != null) growth.BoxedValue = 1f;
            var plain  = SizedBear(_spot + new Vector3(-8, 0, 6), 0, 0);
            var tame   = SizedBear(_spot + new Vector3( 0, 0, 6), 2, 0);
            var born   = SizedBear(_spot + new Vector3( 8, 0, 6), 2, 10);
            // The wild comparison bear is spawned straight from the prefab, 16 m to the right of
            // the others and raised 0.2 m.
            var bjorn  = UnityEngine.Object.Instantiate(ZNetScene.instance.GetPrefab("Bjorn"), _spot + new Vector3(16, 0.2f, 6), Quaternion.identity);
            var bjornCharacter = bjorn.GetComponent<Character>();
            bjorn.GetComponent<ZNetView>().GetZDO().Set(Keys.Born, -1);
            // Level 3 is the level the report and checks treat as a wild ★2, matching the tame ★2
            // bear.
            bjornCharacter.SetLevel(3);
            // With MonsterAI off, the wild bear stays where it was placed instead of wandering or
            // attacking while it is measured.
            bjorn.GetComponent<MonsterAI>().enabled = false;
            // Gives the spawned bears two seconds to finish setting up before their health is
            // read.
            yield return new WaitForSecondsRealtime(2f);

            // Bare bulk: the size stat scales the maximum health.
            var plainHp = plain.Character.GetMaxHealth();
            var tameHp = tame.Character.GetMaxHealth();
            var wildHp = bjornCharacter.GetMaxHealth();
            _report.Add($"bulk: plain {plainHp:0}, tame ★2 {tameHp:0}, wild ★2 {wildHp:0}, Bearborn L10 ★2 {born.Character.GetMaxHealth():0} (star size {born.StarSize:0.00})");
            // Compares the ratio of max health, not the values, so the test works for any base
            // health. For example, if the rule gives 1.75 and the wild bear has 600, the tame one
            // must have 1050 ± 6.
            Check(Mathf.Abs(tameHp / wildHp - RideSize.Health(1.5f, Cfg.SizeHealth.Value)) < 0.01f,
                $"a tame ★2 bear has {tameHp / wildHp:0.00}× the health of a wild one (rule {RideSize.Health(1.5f, Cfg.SizeHealth.Value):0.00})");
            // Taming must leave the bear at the raised maximum; a gap of one point or more fails.
            Check(Mathf.Abs(tame.Character.GetHealth() - tameHp) < 1f, $"and is at full health after taming ({tame.Character.GetHealth():0}/{tameHp:0})");
            // Level 10 is ignored here: a ★2 Bearborn must still have StarSize 1.5.
            Check(Mathf.Abs(born.StarSize - 1.5f) < 0.01f, $"a Bearborn's bulk counts its stars only ({born.StarSize:0.00})");

            // Appetite: a big animal hungers for more.
            _report.Add($"appetite: plain {plain.Appetite:0.00}, ★2 {tame.Appetite:0.00}, Bearborn L10 ★2 {born.Appetite:0.00} portions");
            // The plain bear must match 1 exactly. The ★2 must be within 0.01 of 1.5. The Bearborn
            // only needs to exceed 2.4.
            Check(Mathf.Approximately(plain.Appetite, 1f) && Mathf.Abs(tame.Appetite - 1.5f) < 0.01f && born.Appetite > 2.4f,
                $"a plain bear eats one portion, a ★2 bear 1.5, a ★2 Bearborn of level 10 about 2.5");
            // Fed returns how many items each bear ate before it stopped being hungry. The
            // expected counts 1, 2 and 3 are the appetites 1, 1.5 and about 2.5 rounded up.
            var plainFed = Fed(plain);
            var tameFed = Fed(tame);
            var bornFed = Fed(born);
            _report.Add($"appetite: fed after {plainFed} (plain), {tameFed} (★2), {bornFed} (Bearborn L10 ★2) items");
            Check(plainFed == 1 && tameFed == 2 && bornFed == 3, $"big bears eat more before they are fed ({plainFed}, {tameFed}, {bornFed} items)");

            // The half portion a ★2 bear ate too much was saved up; the next
            // meal takes it and then asks for one item again.
            Check(Mathf.Abs(tame.MealEaten - .5f) < 0.01f, $"the half portion a ★2 bear ate too much counts next time ({tame.MealEaten:0.00})");
            // Zeroing the last-feeding time makes the bear hungry again, so the next consumed item
            // counts as a new meal.
            tame.NView.GetZDO().Set(ZDOVars.s_tameLastFeeding, 0L);
            // One item on top of the saved 0.5 portion gives 1.5, which covers the ★2 appetite, so
            // a single call must end the hunger.
            tame.Tameable.OnConsumedItem(null);
            Check(!tame.Tameable.IsHungry(), "so its next feeding takes one item");

            // Toughness: a big bear takes a smaller part of each hit.
            var plainHit = HitFor(plain, 100f);
            var tameHit = HitFor(tame, 100f);
            _report.Add($"bulk: 100 slash takes {plainHit:0.0} from a plain bear, {tameHit:0.0} from a tame ★2");
            Check(Mathf.Abs(tameHit / plainHit - RideSize.Taken(1.5f, Cfg.SizeToughness.Value)) < .02f,
                $"a tame ★2 bear shrugs off part of a hit ({tameHit:0.0} vs {plainHit:0.0}, rule ×{RideSize.Taken(1.5f, Cfg.SizeToughness.Value):0.00})");

            // Roar: nearby greydwarves are shaken and take more from a hit
            // than a greydwarf that is not.
            ZNetScene.instance.Destroy(bjorn); plain.NView.Destroy(); tame.NView.Destroy();
            var prefab = ZNetScene.instance.GetPrefab("Greydwarf");
            var nearby = new List<Character>();
            // Places three greydwarfs 7 m ahead of the Bearborn, at x offsets -4, 0 and 4. Each is
            // set 0.3 m above the ground and turned 180° to face the bear. AI is off so they stay
            // inside the radius.
            for (var i = 0; i < 3; i++)
            {
                var p = born.transform.position + new Vector3(-4 + 4 * i, 0.3f, 7);
                p.y = ZoneSystem.instance.GetGroundHeight(p) + .3f;
                var c = UnityEngine.Object.Instantiate(prefab, p, Quaternion.Euler(0, 180, 0)).GetComponent<Character>();
                c.GetComponent<MonsterAI>().enabled = false;
                nearby.Add(c);
            }
            // The control greydwarf is 40 m ahead, which the check at 92 expects to be outside the
            // roar radius.
            var far = born.transform.position + new Vector3(0, 0, 40);
            far.y = ZoneSystem.instance.GetGroundHeight(far) + .3f;
            var distant = UnityEngine.Object.Instantiate(prefab, far, Quaternion.identity).GetComponent<Character>();
            distant.GetComponent<MonsterAI>().enabled = false;
            // Gives the player a tier-3 saddle and puts it on the Bearborn, then waits a second
            // before mounting.
            born.TryEquip(player, GiveTack(player, TackKind.Saddle, 3));
            yield return new WaitForSecondsRealtime(1f);
            var pc = player.GetComponent<PlayerController>();
            // Turning the player controller off keeps live input from steering or dismounting
            // during the scripted ride. It is turned back on at 121.
            if (pc != null) pc.enabled = false;
            yield return StartCoroutine(Mount(player, born));
            Check(player.IsRiding(), "riding the Bearborn");
            // Stamina is read just before the roar, so the cost can be measured. The check at 94
            // allows a 2-point margin because stamina can change during the half-second wait.
            var stamina = born.Saddle.GetStamina();
            Roar.TryRoar(born);
            yield return new WaitForSecondsRealtime(.5f);
            var shaken = nearby.Count(c => c.GetSEMan().HaveStatusEffect(Roar.EffectHash));
            Check(shaken == nearby.Count, $"the roar shakes the greydwarfs around ({shaken}/{nearby.Count}, radius {Roar.Radius(born.Size):0.0} m)");
            Check(!distant.GetSEMan().HaveStatusEffect(Roar.EffectHash), "a greydwarf 40 m away is not shaken");
            Check(!born.Character.GetSEMan().HaveStatusEffect(Roar.EffectHash) && !player.GetSEMan().HaveStatusEffect(Roar.EffectHash), "neither the bear nor its rider is shaken");
            Check(Mathf.Abs(stamina - born.Saddle.GetStamina() - Cfg.RoarStamina.Value) < 2, $"the roar costs {Cfg.RoarStamina.Value} stamina ({stamina:0} → {born.Saddle.GetStamina():0})");
            // nearby[0] is shaken and distant is not, so the two 20-point slashes differ only by
            // the roar effect.
            var toShaken = HitFor(nearby[0], 20f);
            var toOther = HitFor(distant, 20f);
            _report.Add($"roar: 20 slash takes {toShaken:0.0} from a shaken greydwarf, {toOther:0.0} from one that is not");
            // The 0.5 slack absorbs rounding. For example, with RoarWeaken 0.25 and 16 taken from
            // the plain greydwarf, the shaken one must take more than 19.5.
            Check(toShaken > toOther * (1f + Cfg.RoarWeaken.Value) - .5f, $"a shaken greydwarf takes {Cfg.RoarWeaken.Value:P0} more ({toShaken:0.0} vs {toOther:0.0})");

            // The stamina is spent, and the cooldown keeps the roar from
            // being free.
            var before = born.Saddle.GetStamina();
            // A roar that is refused leaves stamina untouched. An unchanged value is how this
            // check sees the cooldown.
            Roar.TryRoar(born);
            Check(Mathf.Approximately(before, born.Saddle.GetStamina()), "a second roar right away waits for the cooldown");
            // Waits the effect's duration plus one second, so the shaken status should have run
            // out.
            yield return new WaitForSecondsRealtime(Cfg.RoarSeconds.Value + 1f);
            Check(!nearby[1].GetSEMan().HaveStatusEffect(Roar.EffectHash), $"after {Cfg.RoarSeconds.Value:0} s the greydwarfs are themselves again");
            player.StopDoodadControl();
            yield return new WaitForSecondsRealtime(.5f);

            // A bear without a better breed makes no noise.
            var ordinary = SizedBear(_spot + new Vector3(-8, 0, -6), 2, 0);
            yield return new WaitForSecondsRealtime(1f);
            ordinary.TryEquip(player, GiveTack(player, TackKind.Saddle, 3));
            yield return new WaitForSecondsRealtime(1f);
            yield return StartCoroutine(Mount(player, ordinary));
            // Clears any roar effect left on nearby[2]. Any effect found afterwards can then only
            // come from this bear's roar.
            nearby[2].GetSEMan().RemoveStatusEffect(Roar.EffectHash, false);
            Roar.TryRoar(ordinary);
            yield return new WaitForSecondsRealtime(.5f);
            Check(!nearby.Any(c => c.GetSEMan().HaveStatusEffect(Roar.EffectHash)), "a plain bear cannot roar");
            player.StopDoodadControl();
            if (pc != null) pc.enabled = true;
            Flush();
        }

        // One sampled frame of a ride.
        private struct RideFrame
        {
            public float Dt;
            public Vector3 Cam, Bear, Eye, Pivot;
            public float Hips, HipsOnSeat;
            public Quaternion CamRot, BearRot;
        }

        // Runs a scene step by step; a step that throws is reported as a
        // failure and ends the scene.
        private IEnumerator Safe(IEnumerator inner)
        {
            // The MoveNext call sits inside try while the yield sits outside it, because C# does
            // not allow yield return in a try block that has a catch. A step that throws is logged
            // with its exception and counted in _fail.
            while (true)
            {
                object step;
                try { if (!inner.MoveNext()) yield break; step = inner.Current; }
                catch (Exception e) { _report.Add("step failed: " + e); _fail++; yield break; }
                yield return step;
            }
        }

        /// <summary>
        /// Builds a smash test scene. For a plain ★0 bear and then a ★2 bear, it checks three
        /// things: running into a soft tree, clawing an oak, and slamming a rock. A plain bear must
        /// leave all three untouched, and a ★2 must damage each.
        /// </summary>
        private IEnumerator SmashScene()
        {
            var player = Player.m_localPlayer;
            yield return StartCoroutine(Scene(player));
            var growth = StarbornEntry("3 - Size", "StarGrowth");
            if (growth != null) growth.BoxedValue = 1f;

            // FindPrefab picks a prefab from the candidate names whose component passes the
            // predicate. The soft tree needs tool tier 0, the hard tree tier 2, and the rock tier
            // 1 or 2.
            var soft = FindPrefab<TreeBase>(t => t.m_minToolTier == 0, "Beech1", "Pinetree_01", "FirTree");
            var oak = FindPrefab<TreeBase>(t => t.m_minToolTier == 2, "Oak1", "Birch1", "Birch2");
            var rock = FindPrefab<MineRock5>(r => r.m_minToolTier is >= 1 and <= 2, "rock4_copper", "MineRock_Copper", "rock4_tin", "MineRock_Tin");
            _report.Add($"smash prefabs: {soft?.name} (tier {soft?.GetComponent<TreeBase>().m_minToolTier}), {oak?.name} (tier {oak?.GetComponent<TreeBase>().m_minToolTier}), {rock?.name} (tier {rock?.GetComponent<MineRock5>().m_minToolTier})");
            Check(soft != null && oak != null && rock != null, "found a soft tree, a hard tree and a rock to test on");
            // The scene stops here when any prefab is missing, because Place below needs all
            // three.
            if (soft == null || oak == null || rock == null) yield break;
            // Pins the size-to-tier thresholds: size 1 gives 0, 1.3 gives 1, 1.5 gives 2 and 1.95
            // gives 3. A ★2 bear at 1.5 therefore reaches the oak's tier 2.
            Check(SmashRules.Tier(1f, Cfg.Smash) == 0 && SmashRules.Tier(1.3f, Cfg.Smash) == 1
                  && SmashRules.Tier(1.5f, Cfg.Smash) == 2 && SmashRules.Tier(1.95f, Cfg.Smash) == 3,
                "tool tier by size: plain 0, ★1 1, ★2 2, biggest Bearborn 3");

            (string Name, int Stars, int Lvl)[] bears = { ("plain ★0", 0, 0), ("★2", 2, 0) };
            foreach (var c in bears)
            {
                // Clearing 60 m around the spot at the start of each pass removes objects left by
                // the previous bear.
                ClearArea(_spot, 60);
                Stand(player, _spot + new Vector3(4, 0, -26));
                yield return new WaitForSecondsRealtime(1f);
                // The bear spawns 8 m in front of where the player stands. With identity rotation,
                // its forward is world +z, the direction Vector3.forward uses at 180.
                var bear = SizedBear(_spot + new Vector3(0, 0, -18), c.Stars, c.Lvl);
                bear.transform.rotation = Quaternion.identity;
                yield return new WaitForSecondsRealtime(1.5f);
                bear.TryEquip(player, GiveTack(player, TackKind.Saddle, 3));
                yield return new WaitForSecondsRealtime(1f);
                var pc = player.GetComponent<PlayerController>();
                if (pc != null) pc.enabled = false;
                yield return StartCoroutine(Mount(player, bear));
                Check(player.IsRiding(), $"smash {c.Name}: mounted (size {bear.Size:0.00})");

                // The tree is placed 6 + 2·size ahead, which is 8 m for the plain bear and 9 m for
                // the ★2. That leaves room to build speed during the 3-second Drive.
                var tree = Place(soft, bear.transform.position + Vector3.forward * (6f + 2 * bear.Size));
                var before = tree.GetComponent<TreeBase>().m_health;
                yield return new WaitForSecondsRealtime(.5f);
                yield return StartCoroutine(Drive(player, 3f));
                yield return new WaitForSecondsRealtime(.5f);
                // A null tree means the game destroyed it, which the report and the check count as
                // felled.
                var after = TreeHealth(tree);
                _report.Add($"smash {c.Name}: run into {soft.name}: health {before:0} → {(tree == null ? "felled" : after.ToString("0"))}");
                if (c.Stars == 0)
                    Check(tree != null && Mathf.Approximately(after, before), $"smash {c.Name}: a plain bear leaves the tree standing ({after:0}/{before:0})");
                else
                    Check(tree == null || after < before - 1f, $"smash {c.Name}: running into the tree chops it ({(tree == null ? "felled" : after.ToString("0"))}/{before:0})");
                if (tree != null) ZNetScene.instance.Destroy(tree);
                // StopRide brings the bear to rest before the oak is placed relative to where it
                // stopped.
                yield return StartCoroutine(StopRide(player, 1f));

                // The oak is set within claw reach, 2.2·size ahead: 2.2 m for the plain bear and
                // 3.3 m for the ★2.
                tree = Place(oak, bear.transform.position + bear.transform.forward * (2.2f * bear.Size));
                before = tree.GetComponent<TreeBase>().m_health;
                yield return new WaitForSecondsRealtime(.5f);
                // Stamina is refilled before each strike, so the drive does not limit the claw or
                // slam that follows.
                bear.Saddle.SetStamina(bear.Saddle.GetMaxStamina());
                bear.Strike(false, bear.transform.forward);
                yield return new WaitForSecondsRealtime(2.5f);
                after = TreeHealth(tree);
                _report.Add($"smash {c.Name}: claws at {oak.name}: health {before:0} → {(tree == null ? "felled" : after.ToString("0"))}");
                if (c.Stars == 0)
                    Check(tree != null && Mathf.Approximately(after, before), $"smash {c.Name}: a plain bear's claws leave the oak ({after:0}/{before:0})");
                else
                    Check(tree == null || after < before - 1f, $"smash {c.Name}: claws chop the oak ({(tree == null ? "felled" : after.ToString("0"))}/{before:0})");
                if (tree != null) ZNetScene.instance.Destroy(tree);

                // The rock goes 2.5·size ahead. The one-second wait lets it settle before its
                // health is read.
                var rockObject = Place(rock, bear.transform.position + bear.transform.forward * (2.5f * bear.Size));
                yield return new WaitForSecondsRealtime(1f);
                var beforeRock = RockHealth(rockObject);
                bear.Saddle.SetStamina(bear.Saddle.GetMaxStamina());
                yield return new WaitForSecondsRealtime(.5f);
                bear.Strike(true, bear.transform.forward);
                yield return new WaitForSecondsRealtime(3f);
                var afterRock = RockHealth(rockObject);
                _report.Add($"smash {c.Name}: slam at {rock.name}: health {beforeRock:0} → {afterRock:0}");
                // The screenshot name replaces spaces with underscores and ★ with s, giving
                // smash_plain_s0 and smash_s2. The camera distance and height scale with the
                // bear's size.
                yield return StartCoroutine(MainShot($"smash_{c.Name.Replace(' ', '_').Replace("★", "s")}",
                    Look(bear.transform.position + Vector3.up * 1.5f * bear.Size, 120, 9 * bear.Size, 2 * bear.Size)));
                if (c.Stars == 0)
                    Check(Mathf.Approximately(afterRock, beforeRock), $"smash {c.Name}: a plain bear's slam leaves the rock ({afterRock:0}/{beforeRock:0})");
                else
                    Check(afterRock < beforeRock - 1f, $"smash {c.Name}: the slam breaks the rock ({afterRock:0}/{beforeRock:0})");
                if (rockObject != null) ZNetScene.instance.Destroy(rockObject);

                player.StopDoodadControl();
                if (pc != null) pc.enabled = true;
                yield return new WaitForSecondsRealtime(.5f);
                // The bear is destroyed at the end of each pass, so the next pass starts with only
                // its own bear.
                bear.NView.Destroy();
            }
            Flush();
        }
    }
}
