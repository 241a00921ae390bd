/*
 * Runs two in-game self-test scenes on a tamed bear and records pass or fail through Check and
 * _report, writing them out with Flush at the end of each scene. The ride scene mounts the bear
 * and drives it only through SetControls: walking, running, a leap, two strikes and a slam against
 * two boars that cannot move, then a dismount. Harmony patches from HookDamage fill the shared
 * Hits and Triggers lists. The scene clears those lists before each attack and afterwards keeps
 * only the hits whose attacker is the bear. The stats scene equips and removes barding and checks
 * max health, armour, speed, fire resistance, the fur mesh and a harness tooltip.
 */
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using BearRiding.Core;
using BearRiding.Gameplay;
using HarmonyLib;
using UnityEngine;

namespace BearRiding.Dev
{
    public partial class SelfTest : MonoBehaviour
    {
        // Count what the vanilla attack code really sends out. Damage lands at
        // Character.RPC_Damage; attack triggers and area attacks are logged as well.
        private static void HookDamage()
        {
            // The patches go in only once per session. A second scene run returns here, so each
            // hit is never recorded twice by stacked postfixes.
            if (_testHarmony != null) return;
            _testHarmony = new Harmony("zap.bearriding.selftest");
            // As a postfix it runs after the game has applied the damage. Priority 0 puts it after
            // postfixes that use Harmony's default priority.
            _testHarmony.Patch(AccessTools.Method(typeof(Character), nameof(Character.RPC_Damage)),
                postfix: new HarmonyMethod(typeof(SelfTest), nameof(RecordHit)) { priority = 0 });
            // Prefixes run before the vanilla code, so the log shows what the attack was about to
            // do even if it then finds nothing.
            _testHarmony.Patch(AccessTools.Method(typeof(Attack), nameof(Attack.OnAttackTrigger)),
                prefix: new HarmonyMethod(typeof(SelfTest), nameof(NoteTrigger)));
            _testHarmony.Patch(AccessTools.Method(typeof(Attack), nameof(Attack.DoAreaAttack)),
                prefix: new HarmonyMethod(typeof(SelfTest), nameof(NoteArea)));
        }

        private static void NoteTrigger(Attack __instance) =>
            Triggers.Add($"trigger {__instance.m_attackAnimation} type {__instance.m_attackType}");

        private static void NoteArea(Attack __instance)
        {
            Transform me = __instance.m_character.transform;
            Transform origin = __instance.GetAttackOrigin();
            // This repeats the hit-sphere centre that the area attack uses: the origin, raised by
            // the attack height, then moved forward by the range and sideways by the offset along
            // the attacker's own axes. For example, range 2 and height 1 put the centre 2 m ahead
            // of and 1 m above the origin.
            Vector3 c = origin.position + Vector3.up * __instance.m_attackHeight + me.forward * __instance.m_attackRange + me.right * __instance.m_attackOffset;
            int mask = __instance.m_hitTerrain ? Attack.m_attackMaskTerrain : Attack.m_attackMask;
            Collider[] cols = Physics.OverlapSphere(c, __instance.m_attackRayWidth, mask);
            // FindHitObject maps each collider to the object it belongs to. Distinct folds the
            // several colliders of one character into a single entry, which gives its name, the
            // enemy flag and its distance from the sphere centre.
            var chars = cols.Select(col => Projectile.FindHitObject(col)).Where(g => g != null && g.GetComponent<Character>() != null)
                .Distinct().Select(g => g.name + " enemy " + BaseAI.IsEnemy(__instance.m_character, g.GetComponent<Character>()) + " d " + Vector3.Distance(g.transform.position, c).ToString("0.0"));
            // The origin is logged relative to the attacker's position, so the entries can be read
            // the same way wherever the bear stands.
            Triggers.Add($"area {__instance.m_attackAnimation} origin {c - me.position} r {__instance.m_attackRayWidth} mask {mask} colliders {cols.Length} chars [{string.Join(", ", chars)}] hitFriendly {__instance.m_hitFriendly} tamed {__instance.m_character.IsTamed()} dmg {__instance.m_weapon.GetDamage().GetTotalDamage()}");
        }
        private static void RecordHit(Character __instance, HitData hit)
        {
            // Each entry keeps the victim, the attacker and the total damage. A null hit is
            // skipped.
            if (hit != null) Hits.Add((__instance, hit.GetAttacker(), hit.GetTotalDamage()));
        }

        private static void Ride(Player p, Vector3 move, bool run = false, bool attack = false, bool secondary = false, bool jump = false, bool trot = false)
        {
            // Each attack flag is passed twice, once as the press and once as the hold, so one
            // call starts the attack. Trotting is the steady gait of the autorun slot.
            p.SetControls(move, attack, attack, secondary, secondary, false, false, jump, false, run, trot, false);
        }

        // Stand the player 2.5 m to the left of the bear and use the saddle, as E does,
        // then wait up to five seconds for the ride to start.
        private IEnumerator Mount(Player p, BearGear g)
        {
            Stand(p, g.transform.position + g.transform.right * -2.5f);
            yield return new WaitForSecondsRealtime(0.3f);
            // The 0.3 s wait lets the new player position settle before the interaction. The flags
            // passed are the same as for a plain E press.
            g.Saddle.Interact(p, false, false);
            // If the ride has not started after 5 s, the coroutine ends without error, and the
            // caller's Check reports the failure.
            float until = Time.realtimeSinceStartup + 5f;
            while (!p.IsRiding() && Time.realtimeSinceStartup < until) yield return null;
        }

        // Mount, walk, run, leap, attack with both strikes, slam, leave; then check that
        // Better Riding's mount attack is skipped on bears.
        private IEnumerator RideScene()
        {
            Player p = Player.m_localPlayer;
            yield return StartCoroutine(Scene(p));
            // The hooks have to be in place before any attack so that every hit on a boar or the
            // rider is counted.
            HookDamage();
            BearGear g = TameBear(_spot, 0f, false, "Bjorn");
            yield return new WaitForSecondsRealtime(1f);
            // The 1 s wait gives the saddle time to apply before its max stamina is read. Quality
            // 2 is expected to give exactly 170.
            g.TryEquip(p, GiveTack(p, TackKind.Saddle, 2));
            yield return new WaitForSecondsRealtime(1f);
            Check(Mathf.Approximately(g.Saddle.GetMaxStamina(), 170f), $"saddle q2 mount stamina (must be 170) = {g.Saddle.GetMaxStamina()}");
            PlayerController? pc = p.GetComponent<PlayerController>();
            // With the player's own controller off, only the SetControls calls below steer the
            // player and the bear.
            if (pc != null) pc.enabled = false;
            yield return StartCoroutine(Mount(p, g));
            Check(p.IsRiding() && p.GetDoodadController() is Sadle, "mounted the bear with E on the saddle");
            Check(g.NView.IsOwner(), "the rider owns the bear while riding");
            // The look direction is aligned with the bear so that forward input points where the
            // bear is facing.
            p.SetLookDir(g.transform.forward, 0f);

            Vector3 start = g.transform.position;
            float t0 = Time.time;
            // The controls are sent again on every physics step for 3 s, because a single call
            // covers only one update.
            while (Time.time - t0 < 3f) { Ride(p, Vector3.forward); yield return new WaitForFixedUpdate(); }
            // DistanceXZ ignores height, so climbing a slope adds nothing to the distance.
            float walked = Utils.DistanceXZ(start, g.transform.position);
            float stamina0 = g.Saddle.GetStamina();

            start = g.transform.position;
            t0 = Time.time;
            while (Time.time - t0 < 3f) { Ride(p, Vector3.forward, run: true); yield return new WaitForFixedUpdate(); }
            float ran = Utils.DistanceXZ(start, g.transform.position);
            float stamina1 = g.Saddle.GetStamina();
            _report.Add($"ride: walked {walked:0.0} m, ran {ran:0.0} m in 3 s each, stamina {stamina0:0.0} → {stamina1:0.0}");
            // More than 5 m in 3 s means above about 1.7 m/s. If the walk covers 6 m, the run then
            // has to exceed 7.8 m.
            Check(walked > 5f, $"the bear walks under the rider (must be > 5 m in 3 s) = {walked:0.0}");
            Check(ran > walked * 1.3f, $"running is faster than walking ({ran:0.0} vs {walked:0.0})");
            Check(stamina1 < stamina0 - 1.5f, $"running uses mount stamina ({stamina0:0.0} → {stamina1:0.0})");
            Check(p.IsRiding(), "still riding after running");
            t0 = Time.time;
            while (Time.time - t0 < 1.5f) { Ride(p, Vector3.back); yield return new WaitForFixedUpdate(); }

            // Stamina is refilled first so that what running used cannot block the leap or distort
            // its measured cost.
            g.Saddle.SetStamina(g.Saddle.GetMaxStamina());
            float before = g.Saddle.GetStamina();
            float y0 = g.transform.position.y;
            // Jump is sent for one step only. Neutral input follows while the highest point of the
            // bear is sampled for 1.2 s.
            Ride(p, Vector3.zero, jump: true);
            float maxY = y0;
            t0 = Time.time;
            while (Time.time - t0 < 1.2f) { maxY = Mathf.Max(maxY, g.transform.position.y); Ride(p, Vector3.zero); yield return new WaitForFixedUpdate(); }
            Check(maxY - y0 > 0.4f && maxY - y0 < 1.8f, $"leap lifts the bear about a metre (must be 0.4–1.8 m) = {maxY - y0:0.00}");
            // The 3-point tolerance leaves room for stamina that regenerates during the 1.2 s of
            // sampling.
            Check(Mathf.Abs(before - g.Saddle.GetStamina() - Cfg.LeapStamina.Value) < 3f, $"leap costs {Cfg.LeapStamina.Value} stamina ({before:0.0} → {g.Saddle.GetStamina():0.0})");
            Check(p.IsRiding(), "jump leaps instead of throwing the rider off");
            yield return new WaitForSecondsRealtime(1f);

            List<Character> boars = new();
            foreach (float side in new[] { -0.6f, 0.6f })
            {
                // The two boars stand 3.2 m ahead of the bear, 0.6 m to each side. The extra 0.1 m
                // above ground height keeps them from spawning inside the terrain.
                Vector3 pos = g.transform.position + g.transform.forward * 3.2f + g.transform.right * side;
                pos.y = ZoneSystem.instance.GetGroundHeight(pos) + 0.1f;
                Character? b = Instantiate(ZNetScene.instance.GetPrefab("Boar"), pos, Quaternion.identity).GetComponent<Character>();
                // 5000 health keeps them alive through every strike. With their AI off they
                // neither move nor fight back, so the hit counts come only from the bear.
                b.SetMaxHealth(5000f); b.SetHealth(5000f);
                BaseAI? ai = b.GetComponent<BaseAI>();
                if (ai != null) ai.enabled = false;
                boars.Add(b);
            }
            yield return new WaitForSecondsRealtime(0.4f);
            Hits.Clear();
            g.Saddle.SetStamina(g.Saddle.GetMaxStamina());
            before = g.Saddle.GetStamina();
            Triggers.Clear();
            // Attack is pressed for one step. After one physics update the bear should already be
            // attacking and should have paid the claw stamina.
            Ride(p, Vector3.zero, attack: true);
            yield return new WaitForFixedUpdate();
            // The current weapon's prefab name tells which strike was chosen. Comparing it with
            // the second one shows whether claws and bite alternate.
            string? firstWeapon = g.Humanoid.GetCurrentWeapon()?.m_dropPrefab?.name;
            Check(g.Character.InAttack(), "attack button makes the bear strike");
            Check(p.IsRiding(), "attacking does not throw the rider off");
            Check(Mathf.Abs(before - g.Saddle.GetStamina() - Cfg.ClawStamina.Value) < 0.5f, $"a strike costs {Cfg.ClawStamina.Value} stamina ({before:0.0} → {g.Saddle.GetStamina():0.0})");
            t0 = Time.time;
            // Neutral input is sent until the attack ends, capped at 4 s. The extra 0.5 s after it
            // lets late damage calls arrive before the hits are read.
            while (g.Character.InAttack() && Time.time - t0 < 4f) { Ride(p, Vector3.zero); yield return new WaitForFixedUpdate(); }
            yield return new WaitForSecondsRealtime(0.5f);
            var first = Hits.Where(h => h.attacker == g.Character).ToList();
            Hits.Clear();
            Ride(p, Vector3.zero, attack: true);
            yield return new WaitForFixedUpdate();
            string? secondWeapon = g.Humanoid.GetCurrentWeapon()?.m_dropPrefab?.name;
            t0 = Time.time;
            while (g.Character.InAttack() && Time.time - t0 < 4f) { Ride(p, Vector3.zero); yield return new WaitForFixedUpdate(); }
            yield return new WaitForSecondsRealtime(0.5f);
            var second = Hits.Where(h => h.attacker == g.Character).ToList();
            // If both names are null they compare equal, and the check fails.
            Check(firstWeapon != secondWeapon, $"claws and bite take turns ({firstWeapon}, {secondWeapon})");

            foreach (var b in boars)
            {
                if (b == null) continue;
                // Before the slam the boars move in to 2.2 m ahead, 0.5 m to each side, with the
                // first boar on the left. The transform and the rigidbody both get the new
                // position so that they agree.
                Vector3 pos = g.transform.position + g.transform.forward * 2.2f + (b == boars[0] ? -0.5f : 0.5f) * g.transform.right;
                pos.y = ZoneSystem.instance.GetGroundHeight(pos) + 0.1f;
                b.transform.position = pos; b.m_body.position = pos;
            }
            yield return new WaitForSecondsRealtime(0.3f);
            Hits.Clear();
            g.Saddle.SetStamina(g.Saddle.GetMaxStamina());
            before = g.Saddle.GetStamina();
            Ride(p, Vector3.zero, secondary: true);
            yield return new WaitForFixedUpdate();
            Check(g.Character.InAttack(), "secondary attack makes the bear slam");
            // Where did the slam strike? Compare the attack's own geometry with the boars' positions.
            Attack? slam = g.Humanoid.m_currentAttack;
            if (slam != null)
            {
                Transform origin = slam.GetAttackOrigin();
                // This is the same sphere-centre formula as NoteArea, taken from the bear's own
                // transform so that it can be compared with the boar offsets in the report.
                Vector3 spot = origin.position + Vector3.up * slam.m_attackHeight + g.transform.forward * slam.m_attackRange + g.transform.right * slam.m_attackOffset;
                _report.Add($"slam: weapon {g.Humanoid.GetCurrentWeapon()?.m_dropPrefab?.name} type {slam.m_attackType} anim {slam.m_attackAnimation} origin {origin.name} {origin.position - g.transform.position} → hit centre {spot - g.transform.position} radius {slam.m_attackRayWidth} extra {slam.m_attackRayWidthCharExtra} h1 {slam.m_attackHeightChar1} boars at {string.Join(", ", boars.Where(c => c != null).Select(c => (c.transform.position - g.transform.position).ToString("F1")))}");
            }
            Check(Mathf.Abs(before - g.Saddle.GetStamina() - Cfg.SlamStamina.Value) < 0.5f, $"the slam costs {Cfg.SlamStamina.Value} stamina ({before:0.0} → {g.Saddle.GetStamina():0.0})");
            t0 = Time.time;
            while (g.Character.InAttack() && Time.time - t0 < 4f) { Ride(p, Vector3.zero); yield return new WaitForFixedUpdate(); }
            yield return new WaitForSecondsRealtime(0.5f);
            // Hits was cleared just before the slam, so third holds only the slam's hits.
            var third = Hits.Where(h => h.attacker == g.Character).ToList();
            _report.Add("attack events: " + string.Join("; ", Triggers));
            _report.Add("strikes: first [" + string.Join(", ", first.Select(h => h.amount.ToString("0.0"))) + "], second [" + string.Join(", ", second.Select(h => h.amount.ToString("0.0"))) + "], slam [" + string.Join(", ", third.Select(h => h.amount.ToString("0.0"))) + "]");
            // The two strikes pass together. One strike that misses is still accepted as long as
            // the other hits.
            Check(first.Count + second.Count > 0, "the strikes hit a boar");
            Check(third.Count > 0, "the slam hits");
            // Hits was last cleared before the slam, so this covers only the slam and the half
            // second after it.
            Check(!Hits.Any(h => h.victim == p), "the bear never strikes its rider");

            Vector3 hold = g.transform.position;
            Hits.Clear();
            float ownMove = 0f;
            t0 = Time.time;
            // For 3 s with no input, the largest move direction the bear sets for itself is
            // tracked.
            while (Time.time - t0 < 3f) { Ride(p, Vector3.zero); yield return new WaitForFixedUpdate(); ownMove = Mathf.Max(ownMove, g.Character.m_moveDir.magnitude); }
            float drift = Utils.DistanceXZ(hold, g.transform.position);
            int takenSoFar = Hits.Count(h => h.victim == g.Character);
            // A drift of 1 m or more is accepted only if the bear was hit during the wait, since
            // knockback can push it.
            Check(ownMove < 0.05f && (drift < 1f || takenSoFar > 0), $"a ridden bear stays put next to enemies (own move {ownMove:0.00}, drift {drift:0.00} m, hits taken {takenSoFar})");

            // Destroying the boars through their ZNetView removes them as networked objects.
            foreach (var b in boars) { if (b != null) b.m_nview.Destroy(); }
            p.StopDoodadControl();
            yield return new WaitForSecondsRealtime(0.5f);
            // The half-second wait gives the dismount time to finish. After it the player must be
            // neither riding nor attached.
            Check(!p.IsRiding() && !p.IsAttached(), "dismounted");
            if (pc != null) pc.enabled = true;

            // This check runs only when the Better Riding type can be found. It looks for an
            // Update prefix owned by "zap.bearriding", which is a different Harmony id from the
            // self-test's own.
            if (AccessTools.TypeByName("BetterRiding.Behaviour.MountAttackController") is System.Type mac)
            {
                var patchInfo = Harmony.GetPatchInfo(AccessTools.Method(mac, "Update"));
                Check(patchInfo != null && patchInfo.Prefixes.Any(x => x.owner == "zap.bearriding"),
                    "Better Riding's mount attack is skipped on bears");
            }
            else _report.Add("Better Riding not loaded");
            Flush();
        }

        // Turn the player's look toward a point until the camera has stayed on it for ten
        // frames in a row, or four seconds have passed.
        private IEnumerator AimAt(Player p, System.Func<Vector3> target)
        {
            // Pull the camera in close to the player before aiming.
            if (GameCamera.instance != null) GameCamera.instance.m_distance = 2f;
            float until = Time.realtimeSinceStartup + 4f;
            int onTarget = 0;
            while (Time.realtimeSinceStartup < until && onTarget < 10)
            {
                Camera? cam = Utils.GetMainCamera();
                // The cross product of the camera's unit forward and the offset to the target has
                // the length of the target's distance from the view ray. For a target 10 m away
                // and 0.1° off axis that is about 0.017 m, which counts as on target. Any miss
                // resets the count, so the ten frames must come in a row.
                onTarget = cam != null && Vector3.Cross(cam.transform.forward, target() - cam.transform.position).magnitude < 0.02f ? onTarget + 1 : 0;
                // When there is no main camera, the player's eye stands in as the viewpoint.
                Vector3 eye = cam != null ? cam.transform.position : p.m_eye.position;
                Vector3 dir = (target() - eye).normalized;
                p.SetLookDir(dir);
                // A direction with y = 0.5 gives asin 30°, so the pitch is set to −30: targets
                // above the eye get a negative pitch.
                p.m_lookPitch = -Mathf.Asin(dir.y) * Mathf.Rad2Deg;
                // The new pitch and look direction take effect in the eye only after this call.
                p.UpdateEyeRotation();
                yield return null;
            }
        }

        // Health, armour, speed, fire resistance and fur trimming for heavy and light
        // barding, and the tooltip of a heavy war harness.
        private IEnumerator StatsScene()
        {
            Player p = Player.m_localPlayer;
            yield return StartCoroutine(Scene(p));
            BearGear g = TameBear(_spot, 0f, false, "Bjorn");
            yield return new WaitForSecondsRealtime(1f);
            // Max health tracks equipment: nothing on, then heavy q1, then light q5.
            float noTack = g.Character.GetMaxHealth();
            g.TryEquip(p, GiveTack(p, TackKind.HeavyBarding, 1));
            yield return new WaitForSecondsRealtime(1f);
            float heavy1 = g.Character.GetMaxHealth();
            // For example, a bear with 800 health without tack must reach 960 under heavy q1.
            Check(Mathf.Abs(heavy1 - noTack * 1.20f) < 0.5f, $"heavy barding q1: max health ×1.20 ({noTack:0} → {heavy1:0})");
            // When max health goes up, current health must go up with it, not stay at the old
            // maximum.
            Check(Mathf.Abs(g.Character.GetHealth() - heavy1) < 0.5f, $"a healthy bear stays at full health ({g.Character.GetHealth():0}/{heavy1:0})");
            float hp = g.Character.GetHealth();
            // The hit has no attacker and carries only 100 slash. It lands 1 m above the bear's
            // position.
            HitData hit = new() { m_point = g.transform.position + Vector3.up };
            hit.m_damage.m_slash = 100f;
            g.Character.Damage(hit);
            yield return new WaitForSecondsRealtime(0.5f);
            float takenHeavy = hp - g.Character.GetHealth();
            // The expected 84 is the 100 slash less the 16 armour of heavy q1.
            Check(Mathf.Abs(takenHeavy - 84f) < 1f, $"100 slash against heavy q1 armour 16 takes 84 = {takenHeavy:0.0}");
            float speedHeavy = 10f;
            // A base speed of 10 is run through the bear's status-effect speed modifiers. The 8.5
            // that comes out is a 15 % slowdown.
            g.Character.GetSEMan().ApplyStatusEffectSpeedMods(ref speedHeavy, Vector3.forward);
            Check(Mathf.Abs(speedHeavy - 8.5f) < 0.01f, $"heavy q1 slows by 15 % (10 → {speedHeavy:0.00})");
            // The true argument makes the search include inactive children. The renderer is picked
            // by the name that FurCut uses.
            SkinnedMeshRenderer? fur = g.GetComponentsInChildren<SkinnedMeshRenderer>(true).FirstOrDefault(r => r.name == Visual.FurCut.FurRenderer);
            // The mesh name contains "_BearRiding_" only while the trimmed fur mesh is in use.
            Check(fur != null && fur.sharedMesh.name.Contains("_BearRiding_"), "the fur under the barding is trimmed (" + fur?.sharedMesh.name + ")");
            // Below quality 5 the barding adds no fire resistance.
            Check(g.Character.GetDamageModifiers(null).m_fire != HitData.DamageModifier.Resistant,
                $"no fire resistance below quality 5 (the bear's own: {g.Character.GetDamageModifiers(null).m_fire})");
            g.RequestUnequip(p);
            yield return new WaitForSecondsRealtime(1f);
            // The heavy barding comes off first, so the light barding's values are not mixed with
            // the heavy one's.
            g.TryEquip(p, GiveTack(p, TackKind.LightBarding, 5));
            yield return new WaitForSecondsRealtime(1f);
            float speedLight = 10f;
            g.Character.GetSEMan().ApplyStatusEffectSpeedMods(ref speedLight, Vector3.forward);
            Check(Mathf.Abs(speedLight - 10f) < 0.01f, $"light barding keeps full speed = {speedLight:0.00}");
            Check(g.Character.GetDamageModifiers(null).m_fire == HitData.DamageModifier.Resistant, "light q5 (flametal, asksvin hide) resists fire");
            Check(Mathf.Abs(g.Character.GetMaxHealth() - noTack * 1.30f) < 0.5f, $"light q5: max health ×1.30 = {g.Character.GetMaxHealth():0}");
            g.RequestUnequip(p);
            yield return new WaitForSecondsRealtime(1f);
            Check(fur != null && !fur.sharedMesh.name.Contains("_BearRiding_"), "without tack the fur is whole again (" + fur?.sharedMesh.name + ")");
            Check(Mathf.Abs(g.Character.GetMaxHealth() - noTack) < 0.5f, $"without tack the health is the bear's own = {g.Character.GetMaxHealth():0}");
            // The tooltip is for a heavy war harness at quality 4. The report gets its localized,
            // flattened form.
            string tooltip = ItemDrop.ItemData.GetTooltip(GiveTack(p, TackKind.HeavyWarHarness, 4), 4, false, Game.m_worldLevel, -1, false);
            _report.Add("tooltip heavy harness q4: " + Flat(Localization.instance.Localize(tooltip)));
            // The slot count 20 and armour 52 are checked against the tooltip text before
            // localization.
            Check(tooltip.Contains(Lang.T("br_tt_bags", 20)) && tooltip.Contains(Lang.T("br_tt_armor", 52)), "tooltip lists slots and armour");
            Flush();
        }
    }
}
