/*
 * Runs a one-off research pass inside the self-test MonoBehaviour and appends its findings as text
 * lines to _report. It first logs static data: bear-like creature prefabs, related items and
 * recipes, spawn table entries, and animator parameters. It then spawns tamed creatures in a row
 * on cleared ground and logs their live measurements and bones. Next it mounts the player on one
 * Bjorn and one Unbjorn with two attach animations and at two enlarged scales, taking screenshots
 * through MainShot. SpawnTame does each spawn, and Flush is called once everything has been
 * gathered.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using HarmonyLib;
using UnityEngine;

namespace BearRiding.Dev
{
    public partial class SelfTest : MonoBehaviour
    {
        /// <summary>
        /// A coroutine, so it has to be started with StartCoroutine, and its real-time waits give
        /// spawned objects and attachments time to settle before anything is measured or
        /// photographed.
        /// </summary>
        IEnumerator Research()
        {
            Player p = Player.m_localPlayer;
            // God mode, a fixed time of day of 0.4 and the "Clear" environment keep the player
            // alive and the lighting the same across every screenshot.
            p.SetGodMode(true);
            EnvMan.instance.m_debugTimeOfDay = true;
            EnvMan.instance.m_debugTime = 0.4f;
            EnvMan.instance.m_debugEnv = "Clear";

            // Any networked prefab that has a Character and whose name contains "bjorn" or "bear"
            // in any case counts, sorted by name. This list later filters the spawn entries and
            // drives the spawning, so if it is empty only Wolf and Lox appear.
            List<string> bears = ZNetScene.instance.m_prefabs
                .Where(x => x != null && x.GetComponent<Character>() != null && (x.name.IndexOf("bjorn", StringComparison.OrdinalIgnoreCase) >= 0 || x.name.IndexOf("bear", StringComparison.OrdinalIgnoreCase) >= 0))
                .Select(x => x.name).OrderBy(n => n).ToList();
            _report.Add("BEARS " + string.Join(" ", bears));

            // The fixed names are comparison creatures and are passed as they stand, whether or
            // not such a prefab exists.
            foreach (string k in bears.Concat(new[] { "Wolf", "Wolf_cub", "Wolfborn1", "Boar", "Boar_piggy", "Lox", "Lox_Calf", "Asksvin", "Hen", "Chicken" }))
                DumpCreature(k);

            foreach (string k in new[] { "SaddleLox", "SaddleAsksvin", "TrophyBjorn", "TrophyBjornUndead", "BjornHide", "BjornPaw", "BjornMeat", "CookedBjornMeat", "UnbjornHide", "ArmorWolfChest", "CapeBjorn", "CapeBjornUndead", "ArmorBjornChest", "HelmetBjorn" })
                DumpItem(k);

            // This one sorted list of every item name feeds both the "bear" filter and the
            // material filter below.
            List<string> items = ObjectDB.instance.m_items.Where(i => i != null).Select(i => i.name).OrderBy(n => n).ToList();
            _report.Add("ITEMS(bear) " + string.Join(" ", items.Where(n => n.IndexOf("bjorn", StringComparison.OrdinalIgnoreCase) >= 0 || n.IndexOf("bear", StringComparison.OrdinalIgnoreCase) >= 0)));
            foreach (Recipe r in ObjectDB.instance.m_recipes)
            {
                if (r == null || r.m_item == null) continue;
                // A recipe is logged when its output or any ingredient contains "bjorn"; "bear" is
                // not checked here. Each ingredient prints as name:amount+amountPerLevel, and a
                // missing item prints an empty name.
                if (r.m_resources.Any(q => q.m_resItem != null && q.m_resItem.name.IndexOf("bjorn", StringComparison.OrdinalIgnoreCase) >= 0) || r.m_item.name.IndexOf("bjorn", StringComparison.OrdinalIgnoreCase) >= 0)
                    _report.Add($"RECIPE {r.m_item.name} at {r.m_craftingStation?.name}:{r.m_minStationLevel} res " + string.Join(",", r.m_resources.Select(q => $"{q.m_resItem?.name}:{q.m_amount}+{q.m_amountPerLevel}")));
            }
            // These are plain substrings matched without case, so "berr" matches any item whose
            // name contains it.
            string[] mats = { "hide", "pelt", "leather", "metal", "iron", "silver", "flametal", "sinew", "scale", "carapace", "linen", "thread", "jute", "bronze", "copper", "chitin", "obsidian", "fang", "honey", "berr", "mushroom", "carrot", "turnip", "fish", "troll", "bone", "resin" };
            _report.Add("ITEMS(mat) " + string.Join(" ", items.Where(n => mats.Any(m => n.IndexOf(m, StringComparison.OrdinalIgnoreCase) >= 0))));

            // Distinct drops repeated references to the same list, and only bear entries or exact
            // "Wolf" entries are reported.
            foreach (SpawnSystemList l in Resources.FindObjectsOfTypeAll<SpawnSystemList>().Distinct())
            foreach (SpawnSystem.SpawnData s in l.m_spawners)
            {
                if (s?.m_prefab == null) continue;
                if (!bears.Contains(s.m_prefab.name) && s.m_prefab.name != "Wolf") continue;
                _report.Add($"SPAWN {l.name}: {s.m_prefab.name} '{s.m_name}' biome {s.m_biome} area {s.m_biomeArea} enabled {s.m_enabled} max {s.m_maxSpawned} interval {s.m_spawnInterval} chance {s.m_spawnChance} group {s.m_groupSizeMin}-{s.m_groupSizeMax} " +
                    $"night {s.m_spawnAtNight} day {s.m_spawnAtDay} lvl {s.m_minLevel}-{s.m_maxLevel} key '{s.m_requiredGlobalKey}' env [{string.Join(",", s.m_requiredEnvironments)}] forest {s.m_inForest}/{s.m_outsideForest} alt {s.m_minAltitude}..{s.m_maxAltitude} hunt {s.m_huntPlayer}");
            }
            Animator pa = p.GetComponentInChildren<Animator>();
            if (pa != null) _report.Add("PLAYER anim params: " + string.Join(" ", pa.parameters.Select(x => x.name + ":" + x.type)));

            Vector3 spot = FlatSpot(p.transform.position);
            ClearArea(spot, 40f);
            Stand(p, spot + new Vector3(-8f, 0f, 0f));
            // Real-time waits keep working even when the game's time scale is changed.
            yield return new WaitForSecondsRealtime(2f);

            List<Character> live = new List<Character>();
            // Creatures are placed 7 m apart along z, starting at -12. With three bears plus Lox
            // that gives -12, -5, 2 and 9, while the player stands 8 m off to the side on x.
            float offZ = -12f;
            foreach (string k in bears.Concat(new[] { "Lox" }))
            {
                Character c = SpawnTame(k, spot + new Vector3(0f, 0f, offZ));
                offZ += 7f;
                // A spawn that failed returns null and is left out, and SpawnTame has already
                // logged it.
                if (c != null) live.Add(c);
            }
            yield return new WaitForSecondsRealtime(3f);

            foreach (Character c in live)
            {
                // Unity's null check also skips creatures destroyed during the wait.
                if (c == null) continue;
                Bounds b = RendererBounds(c.gameObject);
                Animator a = c.GetComponentInChildren<Animator>();
                // Bounds min and max are given relative to the creature's pivot, so they read as
                // extents from the feet.
                _report.Add($"LIVE {c.name} pos {c.transform.position} bounds size {b.size} min {b.min - c.transform.position} max {b.max - c.transform.position} scale {c.transform.localScale.x:0.00} level {c.GetLevel()} tamed {c.IsTamed()} radius {c.GetRadius():0.00} height {c.GetHeight():0.00}");
                if (a != null)
                {
                    _report.Add("LIVE " + c.name + " anim params: " + string.Join(" ", a.parameters.Select(x => x.name + ":" + x.type)));
                    if (a.runtimeAnimatorController != null) _report.Add("LIVE " + c.name + " clips: " + string.Join(" ", a.runtimeAnimatorController.animationClips.Select(x => x.name + "(" + x.length.ToString("0.00") + ")").Distinct()));
                }
                DumpBones(c.transform, c.name);
            }

            yield return StartCoroutine(MainShot("r00_bears_side", Look(spot + Vector3.up * 1.2f, -90f, 22f, 3f)));

            // Takes at most one creature whose name starts with "Bjorn" and one with "Unbjorn".
            // Unbjorn names do not start with "Bjorn", so the two sets never overlap.
            foreach (Character c in live.Where(x => x != null && x.name.StartsWith("Bjorn", StringComparison.OrdinalIgnoreCase)).Take(1).Concat(live.Where(x => x != null && x.name.StartsWith("Unbjorn", StringComparison.OrdinalIgnoreCase)).Take(1)))
            {
                // If no spine bone is found, the seat hangs off the root instead.
                Transform spine = FindBone(c.transform, "Spine", 1) ?? c.transform;
                _report.Add("seat bone " + c.name + " " + spine.name + " at " + (spine.position - c.transform.position));
                // The seat is parented to the spine so it follows the body's motion, then placed
                // at the creature's x/z, 0.1 below the top of its rendered bounds.
                Transform seat = new GameObject("research_seat").transform;
                seat.SetParent(spine, false);
                Bounds b = RendererBounds(c.gameObject);
                seat.position = new Vector3(c.transform.position.x, b.max.y - 0.1f, c.transform.position.z);
                seat.rotation = c.transform.rotation;
                string tag = c.name.Replace("(Clone)", "");

                // For each animation the player is attached, left to settle for 1.5 s, shot from
                // the side and the back, then detached with a pause before the next try.
                foreach (string anim in new[] { "attach_lox", "attach_asksvin" })
                {
                    p.AttachStart(seat, c.gameObject, false, false, false, anim, new Vector3(0f, 0.5f, 0f), null);
                    yield return new WaitForSecondsRealtime(1.5f);
                    Vector3 center = c.transform.position + Vector3.up * 1.2f;
                    yield return StartCoroutine(MainShot("r01_" + tag + "_" + anim + "_side", Look(center, 90f + c.transform.eulerAngles.y, 6f, 0.6f)));
                    yield return StartCoroutine(MainShot("r02_" + tag + "_" + anim + "_back", Look(center, 200f + c.transform.eulerAngles.y, 6f, 1.5f)));
                    p.AttachStop();
                    yield return new WaitForSecondsRealtime(0.5f);
                }

                // The original scale is kept so it can be restored after the 1.25× and 1.5×
                // trials. The camera distance and height grow with the factor, so at 1.5 the
                // camera sits 12 m away, aimed 1.8 m up.
                Vector3 size = c.transform.localScale;
                foreach (float s in new[] { 1.25f, 1.5f })
                {
                    c.transform.localScale = size * s;
                    yield return new WaitForSecondsRealtime(0.3f);
                    b = RendererBounds(c.gameObject);
                    _report.Add($"SCALED {tag} {s} bounds {b.size}");
                    yield return StartCoroutine(MainShot($"r03_{tag}_scale{s:0.00}_side", Look(c.transform.position + Vector3.up * 1.2f * s, 90f + c.transform.eulerAngles.y, 8f * s, 0.6f)));
                }
                c.transform.localScale = size;
            }

            // The collected report lines are handed to Flush only after all shots finish.
            Flush();
        }

        /// <summary>
        /// Looks up the prefab, drops it 0.2 above ground height at the given x/z and instantiates
        /// it with zero rotation. It tames through Tameable when present, otherwise through
        /// Character.SetTamed. Wandering is stopped with a huge move interval, a zero move range
        /// and no follow target, so each creature stays where it was measured. Returns null when
        /// the prefab is missing or has no Character.
        /// </summary>
        Character SpawnTame(string prefab, Vector3 at)
        {
            GameObject pf = ZNetScene.instance.GetPrefab(prefab);
            if (pf == null) { _report.Add("spawn: no " + prefab); return null; }
            at.y = ZoneSystem.instance.GetGroundHeight(at) + 0.2f;
            GameObject go = Instantiate(pf, at, Quaternion.Euler(0f, 0f, 0f));
            Character c = go.GetComponent<Character>();
            Tameable t = go.GetComponent<Tameable>();
            if (t != null) t.Tame();
            else if (c != null) c.SetTamed(true);
            MonsterAI ai = go.GetComponent<MonsterAI>();
            if (ai != null) { ai.m_randomMoveInterval = 9999f; ai.m_randomMoveRange = 0f; ai.SetFollowTarget(null); }
            return c;
        }
    }
}
