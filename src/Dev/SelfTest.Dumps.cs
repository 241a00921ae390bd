/*
 * Writes diagnostic text about game prefabs into the class's shared _report list, one entry per
 * line. DumpCreature finds a creature prefab through ZNetScene and DumpItem finds an item prefab
 * through ObjectDB, so both singletons must already exist when these run. Each writes a headline,
 * then an indented line for each optional component that is present. DumpBones prints a transform
 * tree with positions taken relative to its root. BonePath renders the slash path used in the
 * saddle lines, and FindBone picks a transform by a name fragment.
 */
using System;
using System.Linq;
using System.Text;
using System.Collections.Generic;
using BepInEx;
using HarmonyLib;
using UnityEngine;

namespace BearRiding.Dev
{
    public partial class SelfTest : MonoBehaviour
    {
        /// <summary>
        /// An unknown prefab name adds one "missing" line and stops. Otherwise each component is
        /// fetched once, and later sections are written only when their component is found. The
        /// headline uses null-conditional access, so a prefab without a Character still gets a
        /// line, with blank values.
        /// </summary>
        private void DumpCreature(string name)
        {
            GameObject go = ZNetScene.instance.GetPrefab(name);
            if (go == null) { _report.Add($"CREATURE {name}: missing"); return; }
            Character c = go.GetComponent<Character>();
            // h is null both when c is null and when c is not a Humanoid, and it gates the ATTACK
            // lines.
            Humanoid h = c as Humanoid;
            Tameable t = go.GetComponent<Tameable>();
            MonsterAI m = go.GetComponent<MonsterAI>();
            CapsuleCollider col = go.GetComponent<CapsuleCollider>();
            Rigidbody rb = go.GetComponent<Rigidbody>();
            _report.Add(
                $"CREATURE {name} '{c?.m_name}' type {c?.GetType().Name} scale {go.transform.localScale.x:0.00} hp {c?.m_health} speed {c?.m_speed} walk {c?.m_walkSpeed} run {c?.m_runSpeed} turn {c?.m_turnSpeed}/{c?.m_runTurnSpeed} acc {c?.m_acceleration} " +
                $"jump {c?.m_jumpForce} fwd {c?.m_jumpForceForward} jumpStam {c?.m_jumpStaminaUsage} swim {c?.m_canSwim} {c?.m_swimSpeed} depth {c?.m_swimDepth} mass {rb?.mass} cap r {col?.radius:0.00} h {col?.height:0.00} c {col?.center} " +
                $"faction {c?.m_faction} dmgMods {c?.m_damageModifiers.m_blunt}/{c?.m_damageModifiers.m_slash}/{c?.m_damageModifiers.m_pierce}/{c?.m_damageModifiers.m_fire}/{c?.m_damageModifiers.m_frost}/{c?.m_damageModifiers.m_poison}");
            if (m != null)
            {
                // Null consume entries are filtered out, and a null list prints as empty brackets.
                _report.Add($"  AI follow? alert {m.m_alertRange} view {m.m_viewRange} circleTarget {m.m_circleTargetInterval} interval {m.m_minAttackInterval} avoidWater {m.m_avoidWater} jumpInterval {m.m_jumpInterval} consume [{string.Join(",", m.m_consumeItems?.Where(i => i != null).Select(i => i.name) ?? Enumerable.Empty<string>())}]");
            }
            if (t != null)
                _report.Add($"  TAME saddleItem {t.m_saddleItem?.name} saddle {(t.m_saddle != null ? BonePath(t.m_saddle.transform, go.transform) : "-")} dropOffset {t.m_dropSaddleOffset} fed {t.m_fedDuration} taming {t.m_tamingTime} commandable {t.m_commandable} levelUpOwnerSkill {t.m_levelUpOwnerSkill}");
            // Both tests are needed because the saddle block reads t.m_saddle fields directly.
            if (t != null && t.m_saddle != null)
            {
                Sadle s = t.m_saddle;
                // The local value is the attach point's world position converted into the prefab
                // root's space, so it does not depend on where the prefab sits.
                _report.Add($"  SADDLE anim {s.m_attachAnimation} attach {(s.m_attachPoint != null ? BonePath(s.m_attachPoint, go.transform) : "-")} local {(s.m_attachPoint != null ? go.transform.InverseTransformPoint(s.m_attachPoint.position).ToString() : "-")} detach {s.m_detachOffset} stamina {s.m_maxStamina} run {s.m_runStaminaDrain} swim {s.m_swimStaminaDrain} regen {s.m_staminaRegen}/{s.m_staminaRegenHungry} hoverOffset {s.m_hoverOffset} range {s.m_maxUseRange} icon {s.m_mountIcon?.name} hover '{s.m_hoverText}'");
                // Passing true includes renderers on inactive children. Each material shows its
                // name, its shader, and its main texture name and width, or "-" when there is
                // none.
                foreach (Renderer r in s.GetComponentsInChildren<Renderer>(true))
                    _report.Add($"  SADDLE renderer {r.name} ({r.GetType().Name}) mats {string.Join(", ", r.sharedMaterials.Where(mat => mat != null).Select(mat => mat.name + " [" + mat.shader.name + "] tex " + (mat.HasProperty("_MainTex") && mat.mainTexture != null ? mat.mainTexture.name + " " + mat.mainTexture.width : "-")))}");
            }
            // Searches the root and its children, not just the root object.
            LevelEffects le = go.GetComponentInChildren<LevelEffects>();
            if (le != null)
                _report.Add("  LEVELS " + string.Join(" | ", le.m_levelSetups.Select(l => $"scale {l.m_scale} hue {l.m_hue} sat {l.m_saturation} val {l.m_value} obj {l.m_enableObject?.name}")));
            if (h != null)
            {
                // Default items are chained with random weapons, and a null random-weapon array
                // counts as empty. Null entries and objects without ItemDrop shared data are
                // skipped without output.
                foreach (GameObject gi in h.m_defaultItems.Concat(h.m_randomWeapon ?? new GameObject[0]))
                {
                    if (gi == null) continue;
                    ItemDrop.ItemData.SharedData s = gi.GetComponent<ItemDrop>()?.m_itemData?.m_shared;
                    if (s == null) continue;
                    Attack atk = s.m_attack;
                    _report.Add($"  ATTACK {gi.name} type {s.m_itemType} anim {atk?.m_attackAnimation} atype {atk?.m_attackType} range {atk?.m_attackRange} height {atk?.m_attackHeight} angle {atk?.m_attackAngle} stam {atk?.m_attackStamina} " +
                        $"aiRange {s.m_aiAttackRange} aiMin {s.m_aiAttackRangeMin} aiInterval {s.m_aiAttackInterval} aiMaxAngle {s.m_aiAttackMaxAngle} dmg slash {s.m_damages.m_slash} pierce {s.m_damages.m_pierce} blunt {s.m_damages.m_blunt} frost {s.m_damages.m_frost} " +
                        $"push {s.m_attackForce} jumpAttack? {atk?.m_attackRandomAnimations} hitEffects {string.Join(",", s.m_hitEffect.m_effectPrefabs.Select(e => e.m_prefab?.name))} triggerEffects {string.Join(",", s.m_triggerEffect.m_effectPrefabs.Select(e => e.m_prefab?.name))} startEffect {string.Join(",", atk?.m_startEffect.m_effectPrefabs.Select(e => e.m_prefab?.name) ?? new string[0])}");
                }
            }
            Procreation pr = go.GetComponent<Procreation>();
            if (pr != null)
                _report.Add($"  PROCREATION offspring {pr.m_offspring?.name} max {pr.m_maxCreatures} range {pr.m_totalCheckRange} partner {pr.m_partnerCheckRange} chance {pr.m_pregnancyChance} duration {pr.m_pregnancyDuration} love {pr.m_requiredLovePoints} interval {pr.m_updateInterval} minLvl {pr.m_minOffspringLevel} offset {pr.m_spawnOffset} birthFx {string.Join(",", pr.m_birthEffects.m_effectPrefabs.Select(e => e.m_prefab?.name))} loveFx {string.Join(",", pr.m_loveEffects.m_effectPrefabs.Select(e => e.m_prefab?.name))}");
            Growup gu = go.GetComponent<Growup>();
            if (gu != null)
                _report.Add($"  GROWUP time {gu.m_growTime} grown {gu.m_grownPrefab?.name} inheritTame {gu.m_inheritTame}");
            CharacterDrop cd = go.GetComponent<CharacterDrop>();
            if (cd != null)
                _report.Add("  DROPS " + string.Join(", ", cd.m_drops.Select(d => $"{d.m_prefab?.name} {d.m_amountMin}-{d.m_amountMax} @{d.m_chance} perLvl {d.m_levelMultiplier}")));
            BaseAI ai = go.GetComponent<BaseAI>();
            // GetType().Name reports the concrete AI subclass, such as MonsterAI, since
            // GetComponent<BaseAI> also matches derived types.
            if (ai != null)
                _report.Add($"  BASEAI {ai.GetType().Name} path {ai.m_pathAgentType} afraidFire {ai.m_afraidOfFire} avoidFire {ai.m_avoidFire} passiveAggr {ai.m_passiveAggresive} idleSound {ai.m_idleSound?.m_effectPrefabs.Length} tamable {go.GetComponent<Tameable>() != null}");
            if (m != null)
                _report.Add($"  MONSTERAI fleeHp {m.m_fleeIfLowHealth} fleeHurt {m.m_fleeIfHurtWhenTargetCantBeReached} attackPlayerObj {m.m_attackPlayerObjects} enableHunt {m.m_enableHuntPlayer} sleep {m.m_sleeping} wakeup {m.m_wakeupRange} circulate {m.m_circulateWhileCharging} interceptTime {m.m_interceptTimeMax}");
            if (c != null)
                _report.Add($"  CHAR group '{c.m_group}' boss {c.m_boss} tolerateWater {c.m_tolerateWater} tolerateFire {c.m_tolerateFire} tolerateSmoke {c.m_tolerateSmoke} staggerWhenBlocked {c.m_staggerWhenBlocked} staggerDmg {c.m_staggerDamageFactor} deathFx {string.Join(",", c.m_deathEffects.m_effectPrefabs.Select(e => e.m_prefab?.name))}");
            // Lists component types on the root object only. Children are not included.
            _report.Add("  COMPONENTS " + string.Join(",", go.GetComponents<Component>().Select(x => x.GetType().Name)));
        }

        /// <summary>
        /// Unlike DumpCreature, this assumes the prefab has an ItemDrop, and it reads its shared
        /// data without null checks.
        /// </summary>
        private void DumpItem(string name)
        {
            GameObject go = ObjectDB.instance.GetItemPrefab(name);
            if (go == null) { _report.Add($"ITEM {name}: missing"); return; }
            ItemDrop.ItemData.SharedData s = go.GetComponent<ItemDrop>().m_itemData.m_shared;
            // Takes the first recipe whose output prefab name equals name exactly. With no match
            // the recipe fields print blank and res prints "-".
            Recipe r = ObjectDB.instance.m_recipes.FirstOrDefault(x => x != null && x.m_item != null && x.m_item.name == name);
            // Each resource is written as name:amount+perLevel; for example, 10 of Wood plus 5 per
            // level gives "Wood:10+5".
            string recipe = r == null ? "-" : string.Join(",", r.m_resources.Select(q => $"{q.m_resItem?.name}:{q.m_amount}+{q.m_amountPerLevel}"));
            _report.Add($"ITEM {name} '{s.m_name}' type {s.m_itemType} weight {s.m_weight} q {s.m_maxQuality} armor {s.m_armor}+{s.m_armorPerLevel} move {s.m_movementModifier} dur {s.m_maxDurability}+{s.m_durabilityPerLevel} value {s.m_value} set {s.m_setName} " +
                $"recipe station {r?.m_craftingStation?.name} lvl {r?.m_minStationLevel} res {recipe} | icons {s.m_icons?.Length}");
            foreach (Renderer rd in go.GetComponentsInChildren<Renderer>(true))
                _report.Add($"  MAT {name}/{rd.name} ({rd.GetType().Name}): " + string.Join(", ", rd.sharedMaterials.Where(m => m != null).Select(m => m.name + " [" + m.shader.name + "] tex " + (m.HasProperty("_MainTex") && m.mainTexture != null ? m.mainTexture.name + " " + m.mainTexture.width : "-"))));
        }

        /// <summary>
        /// Builds the whole tree in one StringBuilder, then splits it so that each node becomes its
        /// own BONE line in _report.
        /// </summary>
        private void DumpBones(Transform root, string label)
        {
            StringBuilder sb = new StringBuilder();
            void Walk(Transform t, int depth)
            {
                // Nodes below depth 14 are dropped together with their subtrees, which caps both
                // the recursion and the output size.
                if (depth > 14) return;
                Vector3 local = root.InverseTransformPoint(t.position);
                // Indentation is one space per depth level. The root always prints as @(0.00,
                // 0.00, 0.00), since its position is converted into its own space.
                sb.Append(' ', depth).Append(t.name).Append(" @").Append(local.ToString("F2")).Append('\n');
                foreach (Transform ch in t) Walk(ch, depth + 1);
            }
            Walk(root, 0);
            // The text ends with '\n', so the split leaves a trailing empty piece, and the length
            // check drops it.
            foreach (string l in sb.ToString().Split('\n'))
                if (l.Length > 0) _report.Add($"BONE {label} {l}");
        }

        /// <summary>
        /// Returns the match at zero-based index skip among transforms whose names contain the
        /// fragment, ignoring case. Order follows GetComponentsInChildren, with the root first and
        /// inactive objects included. With matches A then B, skip 0 gives A, skip 1 gives B and
        /// skip 2 gives null.
        /// </summary>
        private static Transform FindBone(Transform root, string contains, int skip)
        {
            int found = 0;
            foreach (Transform t in root.GetComponentsInChildren<Transform>(true))
            {
                if (t.name.IndexOf(contains, StringComparison.OrdinalIgnoreCase) < 0) continue;
                // found counts the matches already passed, so the comparison happens before the
                // increment.
                if (found == skip) return t;
                found++;
            }
            return null;
        }

        /// <summary>
        /// Collects names from t upward until reaching root, which is excluded, then reverses them.
        /// For Root/Armature/Spine/Saddle with Root as root, the result is "Armature/Spine/Saddle".
        /// </summary>
        private static string BonePath(Transform t, Transform root)
        {
            List<string> seg = new List<string>();
            // If t is root the result is empty. If root is not an ancestor, the loop climbs to the
            // top of the hierarchy, giving the full path.
            for (Transform at = t; at != null && at != root; at = at.parent) seg.Add(at.name);
            seg.Reverse();
            return string.Join("/", seg);
        }
    }
}
