/*
 * Runs in-game self-test scenes as coroutines that place tamed bears, drive them with scripted
 * input, log measurements to _report, record pass/fail results through Check and take photographs
 * with MainShot. ShotsScene dresses the local player and photographs bears wearing each tack kind
 * at each tier. SizesScene finds the StarGrowth entry of the plugin looked up in StarbornEntry and
 * logs the weapons of the Bjorn and Lox prefabs. It then sets StarGrowth through BoxedValue, runs
 * SizeRow once per growth value and finally SizeRides, restoring the saved value afterwards. Every
 * scene lays its bears out around _spot and ends by calling Flush.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using BepInEx;
using BepInEx.Bootstrap;
using BepInEx.Configuration;
using BearRiding.Gameplay;
using BearRiding.Core;
using UnityEngine;

namespace BearRiding.Dev;

public partial class SelfTest : MonoBehaviour
{
    /// <summary>
    /// Builds the photo set: one row of tier-graded bears per tack kind, then one bear per war
    /// harness, and a mounted rider on the heavy harness; shots are numbered in the order they are
    /// taken.
    /// </summary>
    private IEnumerator ShotsScene()
    {
        // Running shot counter; "{shot++:00}" prints the current value with two digits before it
        // is incremented, so the first file is "01_Saddle_q1-5".
        var shot = 1;
        var player = Player.m_localPlayer;
        yield return StartCoroutine(Scene(player));
        EnvMan.instance.m_debugTime = 0.36f;
        Stand(player, _spot + new Vector3(0f, 0f, -22f));

        // the player in troll leather with a bronze spear
        foreach (var itemName in new[] { "ArmorTrollLeatherChest", "ArmorTrollLeatherLegs", "HelmetTrollLeather", "CapeTrollHide", "SpearBronze" })
        {
            var item = player.GetInventory().AddItem(itemName, 1, 2, 0, 0L, "", false, false);
            // AddItem gives null when nothing was added, and that item is simply not equipped.
            if (item != null) player.EquipItem(item, false);
        }

        foreach (var kind in new[] { TackKind.Saddle, TackKind.LightBarding, TackKind.HeavyBarding, TackKind.Saddlebags })
        {
            // five bears, one for each tier of the piece
            var bears = new List<BearGear>();
            // Bear i stands at x = -14 + (i - 1) * 7 from _spot, so tier 1 is at -14, tier 3 at 0
            // and each further tier 7 m to the right.
            for (var i = 1; i <= TackRules.MaxQuality; i++)
            {
                var bb = TameBear(_spot + new Vector3(-14f + (i - 1) * 7f, 0f, 0f), 90f);
                // With the AI switched off, the bears stay where they were placed for the group
                // photograph.
                bb.AI.enabled = false;
                bears.Add(bb);
            }
            yield return new WaitForSecondsRealtime(1f);
            // Bear i gets the piece of tier i, so the row reads from the lowest tier on the left
            // to TackRules.MaxQuality on the right.
            for (var i = 1; i <= TackRules.MaxQuality; i++) bears[i - 1].TryEquip(player, GiveTack(player, kind, i));
            yield return new WaitForSecondsRealtime(2f);
            yield return StartCoroutine(MainShot($"{shot++:00}_{kind}_q1-5", Look(
                new Vector3(_spot.x, ZoneSystem.instance.GetGroundHeight(_spot) + 1.6f, _spot.z), 180f, 23f, 2.2f)));
            // The row is removed before the next kind spawns its own bears at the same positions.
            foreach (var bb in bears) bb.NView.Destroy();
            yield return new WaitForSecondsRealtime(0.5f);
        }
        foreach (var kind in new[] { TackKind.LightWarHarness, TackKind.HeavyWarHarness })
        {
            var bear = TameBear(_spot, 60f);
            yield return new WaitForSecondsRealtime(1f);
            // The heavy harness is given at tier 5 and the light one at tier 4.
            bear.TryEquip(player, GiveTack(player, kind,
                kind == TackKind.HeavyWarHarness ? 5 : 4));
            yield return new WaitForSecondsRealtime(2f);
            var center = bear.transform.position + Vector3.up * 1.7f;
            yield return StartCoroutine(MainShot($"{shot++:00}_{kind}", Look(center,
                bear.transform.eulerAngles.y + 120f, 7.5f, 1.6f)));
            // Only the heavy harness is also photographed with a rider, and the "icon_source" shot
            // comes from that mounted pose.
            if (kind == TackKind.HeavyWarHarness)
            {
                yield return StartCoroutine(Mount(player, bear));
                yield return new WaitForSecondsRealtime(1.5f);
                center = bear.transform.position + Vector3.up * 2.3f;
                yield return StartCoroutine(MainShot($"{shot++:00}_rider", Look(center,
                    bear.transform.eulerAngles.y + 110f, 8f, 0.8f)));
                yield return StartCoroutine(MainShot("icon_source", Look(center + Vector3.up * 0.2f,
                    bear.transform.eulerAngles.y + 70f, 5.5f, 0.2f)));
                player.StopDoodadControl();
                yield return new WaitForSecondsRealtime(0.5f);
            }
            bear.NView.Destroy();
            yield return new WaitForSecondsRealtime(0.5f);
        }
        Flush();
    }

    // ---------------- Starborn sizes ----------------

    /// <summary>A Starborn Breeding config entry by its section and key.</summary>
    private static ConfigEntryBase StarbornEntry(string section, string key)
    {
        // Returns null when the plugin is not loaded or has no instance, and FirstOrDefault also
        // gives null when no entry matches both section and key.
        if (!Chainloader.PluginInfos.TryGetValue("zap.starbornbreeding", out PluginInfo info) || info.Instance == null) return null;
        return info.Instance.Config.Keys
            .Where(k => k.Section == section && k.Key == key)
            .Select(k => info.Instance.Config[k])
            .FirstOrDefault();
    }

    /// <summary>What Starborn does to a bear with this many stars: 1 for none, else 1 + 0.30 / 0.50 × growth.</summary>
    private static float StarRoot(int stars, float growth)
    {
        // Zero or negative stars leave the size at 1.
        if (stars <= 0) return 1f;
        var shares = new[] { 0.30f, 0.50f };
        // Stars above the table's length reuse its last share: with growth 2, one star gives 1 +
        // 0.30 × 2 = 1.6, and two or more stars give 1 + 0.50 × 2 = 2.0.
        return 1f + shares[Mathf.Min(stars, shares.Length) - 1] * growth;
    }

    /// <summary>A tamed bear with the given stars and Bearborn level.</summary>
    private BearGear SizedBear(Vector3 at, int stars, int bornLevel)
    {
        // The third argument is true only for a Bearborn, and only a bear built that way is then
        // given a Bearborn XP boost.
        var bb = TameBear(at, 90f, bornLevel > 0);
        // The character level is stars + 1, so a bear with no stars is level 1.
        bb.Character.SetLevel(stars + 1);
        if (bornLevel > 1)
            bb.GetComponent<Bearborn>().AddXp(BornRules.XpFor(bornLevel));
        return bb;
    }

    /// <summary>
    /// Checks that Starborn Breeding is loaded, reports the weapons of the bear and
    /// the lox, lays out rows of bears at two star growths and rides bears of
    /// several sizes.
    /// </summary>
    private IEnumerator SizesScene()
    {
        var player = Player.m_localPlayer;
        yield return StartCoroutine(Scene(player));
        var growth = StarbornEntry("3 - Size", "StarGrowth");
        Check(growth != null, "Starborn Breeding 1.0.2 is loaded (StarGrowth found)");

        foreach (var who in new[] { "Bjorn", "Lox" })
        {
            var humanoid = ZNetScene.instance.GetPrefab(who)?.GetComponent<Humanoid>();
            if (humanoid == null) continue;
            // A null m_randomWeapon counts as empty, and null entries in either list are skipped.
            foreach (var weapon in humanoid.m_defaultItems
                .Concat(humanoid.m_randomWeapon ?? new GameObject[0])
                .Where(x => x != null))
            {
                var shared = weapon.GetComponent<ItemDrop>()?.m_itemData.m_shared;
                if (shared == null) continue;
                var attack = shared.m_attack;
                _report.Add($"weapon {who}/{weapon.name}: dmg {shared.m_damages.GetTotalDamage():0} chop {shared.m_damages.m_chop} pick {shared.m_damages.m_pickaxe} tier {shared.m_toolTier} "
                    + $"type {attack.m_attackType} range {attack.m_attackRange} ray {attack.m_attackRayWidth} height {attack.m_attackHeight} hitTerrain {attack.m_hitTerrain} anim {attack.m_attackAnimation}");
            }
        }

        if (growth == null) yield break;

        // The value is saved so it can be written back after the size rows, which set it to 1 and
        // 2.
        var before = (float)growth.BoxedValue;
        // Set BEARRIDING_SELFTEST_SIZESONLY=ride to skip the size rows and keep
        // the ride scenes.
        var ridesOnly = (Environment.GetEnvironmentVariable("BEARRIDING_SELFTEST_SIZESONLY") ?? "") == "ride";
        // With ridesOnly the loop gets an empty array, so no size rows are built and only
        // SizeRides runs.
        foreach (var sg in ridesOnly ? new float[0] : new[] { 1f, 2f })
        {
            growth.BoxedValue = sg;
            yield return StartCoroutine(SizeRow(player, sg));
        }
        growth.BoxedValue = before;
        yield return StartCoroutine(SizeRides(player, growth));
        // SizeRides changes StarGrowth for each of its cases, so the saved value is written back a
        // second time.
        growth.BoxedValue = before;
        Flush();
    }

    /// <summary>
    /// One row: bears of 0-2 stars, each plain, as a Bearborn of level 1 and of
    /// level 10, with a cub of each star count in front; checks their sizes and the
    /// gear on them, and takes photographs.
    /// </summary>
    private IEnumerator SizeRow(Player player, float sg)
    {
        // Clears the area so that bears from the previous growth value do not stay in the row.
        ClearArea(_spot, 60f);
        Stand(player, _spot + new Vector3(0f, 0f, -22f));
        yield return new WaitForSecondsRealtime(1f);

        var bears = new List<(BearGear bear, int stars, int born)>();
        // Bears are added with stars in the outer loop and the Bearborn level in the inner one, so
        // bear k has stars k / 3 and level {0, 1, 10}[k % 3]; bears[0] is the plain bear with no
        // stars and bears[8] is the ★2 Bearborn of level 10.
        for (var stars = 0; stars < 3; stars++)
            for (var bornIndex = 0; bornIndex < 3; bornIndex++)
            {
                var born = new[] { 0, 1, 10 }[bornIndex];
                // The star count sets x at -16, 0 or 16, and the Bearborn index sets z at -6, 3 or
                // 12; the cubs stand in front of them at z = -13.
                bears.Add((SizedBear(_spot + new Vector3(-16f + stars * 16f, 0f, -6f + bornIndex * 9f),
                    stars, born), stars, born));
            }
        var cubs = new List<(Character cub, int stars)>();
        var cubPrefab = ZNetScene.instance.GetPrefab("Bjorn_cub");
        for (var stars = 0; stars < 3; stars++)
        {
            var at = _spot + new Vector3(-16f + stars * 16f, 0f, -13f);
            at.y = ZoneSystem.instance.GetGroundHeight(at) + 0.1f;
            var cub = Instantiate(cubPrefab, at, Quaternion.Euler(0, 90, 0)).GetComponent<Character>();
            cub.SetLevel(stars + 1);
            // A very long random-move interval keeps the cubs close to where they were placed
            // while they are measured and photographed.
            cub.GetComponent<BaseAI>().m_randomMoveInterval = 9999f;
            cubs.Add((cub, stars));
        }
        yield return new WaitForSecondsRealtime(2.5f);

        // Rounds the growth to a whole number for labels, such as "sg2".
        var tag = "sg" + sg.ToString("0");
        foreach (var rec in bears)
        {
            // Expected scale is the star factor times the Bearborn scale: ★1 at growth 1 gives 1.3
            // for a plain bear, and for a Bearborn that is multiplied by BornRules.Scale(level,
            // Cfg.Born).
            var root = StarRoot(rec.stars, sg) * (rec.born > 0 ? BornRules.Scale(rec.born, Cfg.Born) : 1f);
            var actual = rec.bear.transform.localScale.x;
            _report.Add($"size {tag}: ★{rec.stars} {(rec.born <= 0 ? "plain" : "Bearborn L" + rec.born)} root {actual:0.000} (want {root:0.000}), level {rec.bear.Character.GetLevel()}");
            // The tolerance is 0.01 on the x of localScale.
            Check(Mathf.Abs(actual - root) < 0.01f,
                $"{tag} ★{rec.stars} {(rec.born <= 0 ? "plain" : "Bearborn L" + rec.born)}: root {actual:0.000} = stars × growth {root:0.000}");
        }
        // every star makes the bear bigger, for a bear and for a Bearborn
        for (var stars = 1; stars < 3; stars++)
        {
            Check(bears[stars * 3].bear.Size > bears[(stars - 1) * 3].bear.Size + 0.05f,
                $"{tag}: every star makes a bear bigger (★{stars - 1} {bears[(stars - 1) * 3].bear.Size:0.00} → ★{stars} {bears[stars * 3].bear.Size:0.00})");
            Check(bears[stars * 3 + 2].bear.Size > bears[(stars - 1) * 3 + 2].bear.Size + 0.05f,
                $"{tag}: and a Bearborn too (★{stars - 1} {bears[(stars - 1) * 3 + 2].bear.Size:0.00} → ★{stars} {bears[stars * 3 + 2].bear.Size:0.00})");
        }
        // Bear Riding leaves a cub's size to Starborn: 0.40 / 0.55 / 0.70 by stars
        var share = new[] { 0.40f, 0.55f, 0.70f };
        foreach (var rec in cubs)
        {
            var size = rec.cub.transform.localScale.x;
            _report.Add($"size {tag}: cub ★{rec.stars} root {size:0.000} (Starborn: {share[rec.stars]:0.00})");
            // Cub sizes are checked against fixed shares, independent of sg, so the same values
            // must hold in both rows.
            Check(Mathf.Abs(size - share[rec.stars]) < 0.01f,
                $"{tag} cub ★{rec.stars}: {size:0.000} (Starborn's {share[rec.stars]:0.00}, Bear Riding leaves cubs alone)");
            Check(size < bears[0].bear.Size,
                $"{tag} cub ★{rec.stars} stays smaller than a grown bear without stars ({size:0.00} < {bears[0].bear.Size:0.00})");
        }

        // gear on the biggest bear, the smallest and a ★1 Bearborn of level 10
        var big = bears[8].bear;
        // bears[5] is ★1 with a level-10 Bearborn; it gets saddlebags, while the largest and
        // smallest bears get heavy barding at tier 5 and tier 1.
        var small = bears[0].bear;
        big.TryEquip(player, GiveTack(player, TackKind.HeavyBarding, 5));
        small.TryEquip(player, GiveTack(player, TackKind.HeavyBarding, 1));
        bears[5].bear.TryEquip(player, GiveTack(player, TackKind.Saddlebags, 3));
        yield return new WaitForSecondsRealtime(1.5f);

        // where the gear sits at every size, and whether the fur under it is trimmed
        foreach (var bb in new[] { big, small, bears[5].bear })
        {
            // The point and both extents scale with Size, so the same region is checked on a small
            // and on a large bear.
            var stretched = Stretched(bb.transform.position + Vector3.up * 1.2f * bb.Size,
                $"{tag} size {bb.Size:0.00}", 4.5f * bb.Size, 3f * bb.Size);
            Check(stretched == 0, $"{tag}: tack and pelt stay on the body at size {bb.Size:0.00} ({stretched} stretched)");
            var face = bb.GetComponentsInChildren<SkinnedMeshRenderer>(true)
                .FirstOrDefault(r => r.name == Visual.FurCut.FurRenderer);
            // Saddlebags are exempt from the fur check; for barding, a missing fur renderer fails
            // the check, and so does a mesh whose name lacks "_BearRiding_".
            Check(bb.Kind == TackKind.Saddlebags || (face && face.sharedMesh.name.Contains("_BearRiding_")),
                $"{tag}: fur trimmed under the barding at size {bb.Size:0.00}");
        }

        yield return StartCoroutine(MainShot($"z_{tag}_row", Look(_spot + new Vector3(0f, 2f, 0f), 180f, 40f, 8f)));
        yield return StartCoroutine(MainShot($"z_{tag}_big", Look(
            big.transform.position + Vector3.up * 1.5f * big.Size, 150f, 7f * big.Size, 1.2f * big.Size)));
        yield return StartCoroutine(MainShot($"z_{tag}_cubs",
            Look(_spot + new Vector3(0f, 0.6f, -13f), 180f, 22f, 3f)));
    }

    /// <summary>
    /// Rides a plain bear, a ★2 bear, a ★2 Bearborn of level 10 and the same with
    /// doubled star growth: the seat height, the speed, the camera in every frame and
    /// the leap are measured; then two of them are ridden up a slope.
    /// </summary>
    private IEnumerator SizeRides(Player player, ConfigEntryBase growth)
    {
        // Order matters: cases[0] is the plain bear whose seat and speed are stored as the
        // baseline, so the cases after it are compared against it; the slope rides reuse cases[0]
        // and cases[3].
        var cases = new List<(string name, int stars, int born, float sg)>
        {
            ("plain ★0", 0, 0, 1f),
            ("plain ★2", 2, 0, 1f),
            ("Bearborn L10 ★2", 2, 10, 1f),
            ("Bearborn L10 ★2 sg2", 2, 10, 2f),
        };
        var plainSpeed = 0f;
        var plainSeat = 0f;
        foreach (var c in cases)
        {
            growth.BoxedValue = c.sg;
            ClearArea(_spot, 60f);
            Stand(player, _spot + new Vector3(0f, 0f, -26f));
            yield return new WaitForSecondsRealtime(1f);
            var bb = SizedBear(_spot + new Vector3(0f, 0f, -20f), c.stars, c.born);
            // With identity rotation the bear faces world +Z, the same direction as the
            // Vector3.forward look and ride input below.
            bb.transform.rotation = Quaternion.identity;
            yield return new WaitForSecondsRealtime(1.5f);
            bb.TryEquip(player, GiveTack(player, TackKind.Saddle, 3));
            yield return new WaitForSecondsRealtime(1f);

            var pc = player.GetComponent<PlayerController>();
            if (pc) pc.enabled = false;
            yield return StartCoroutine(Mount(player, bb));
            Check(player.IsRiding(), $"{c.name} (size {bb.Size:0.00}) can be mounted");
            // When the mount fails, the bear is removed and the case is skipped, so it records no
            // speed or leap.
            if (!player.IsRiding()) { if (pc) pc.enabled = true; bb.NView.Destroy(); continue; }
            yield return new WaitForSecondsRealtime(1.5f);

            // Seat height is the saddle attach point above the bear's origin divided by Size; 1.2
            // m on a bear of size 1.5 gives 0.8 per size.
            var seat = (bb.Saddle.m_attachPoint.position.y - bb.transform.position.y)
                / bb.Size;
            if (c.stars == 0 && c.born == 0) plainSeat = seat;
            _report.Add($"ride size {c.name}: size {bb.Size:0.000}, seat {seat * bb.Size:0.00} m ({seat:0.000} per size)");
            // The per-size seat must be within 8 % of the plain bear's; if the plain mount failed,
            // plainSeat stays 0 and this check fails for every case.
            Check(plainSeat > 0 && Mathf.Abs(seat - plainSeat) < 0.08f * plainSeat,
                $"{c.name}: the seat grows with the bear ({seat:0.000} vs {plainSeat:0.000} per size)");

            // the game's own camera, following the ride
            var gc = GameCamera.instance;
            if (gc) gc.enabled = true;
            player.SetLookDir(Vector3.forward, 0f);
            var cam = Utils.GetMainCamera();

            // a second of riding forward first, then three measured seconds: the
            // speed from the bear's positions and the camera in every frame
            var frames = new List<RideFrame>();
            var t0 = Time.time;
            // One second of trotting, paced by FixedUpdate and measured in game time, so the bear
            // is already moving when start is recorded.
            while (Time.time - t0 < 1f)
            {
                Ride(player, Vector3.forward, trot: true);
                yield return new WaitForFixedUpdate();
            }
            var start = bb.transform.position;
            t0 = Time.time;
            // Drive runs alongside the sampling loop for the same three seconds and supplies the
            // trot input; passing the bear turns on its trace lines only when
            // BEARRIDING_SELFTEST_DRIVETRACE is "1".
            var drive = StartCoroutine(Drive(player, 3f,
                (Environment.GetEnvironmentVariable("BEARRIDING_SELFTEST_DRIVETRACE") ?? "") == "1" ? bb : null));
            // The game's own camera shake is switched off for the measurement and
            // restored afterwards.
            var shake = gc && gc.m_cameraShakeEnabled;
            if (gc) gc.m_cameraShakeEnabled = false;
            var shaken = 0;
            // One RideFrame is recorded per rendered frame, after rendering, so the camera and the
            // bear are sampled as drawn; RideJitter later reads these frames.
            while (Time.time - t0 < 3f)
            {
                yield return new WaitForEndOfFrame();
                if (gc && gc.m_shakeIntensity > 0f) shaken++;
                // the hips relative to the seat point
                var hips = player.GetComponentInChildren<Animator>()?.GetBoneTransform(HumanBodyBones.Hips);
                var seatPoint = bb.Saddle.m_attachPoint;
                frames.Add(new RideFrame
                {
                    Hips = hips ? hips.position.y - seatPoint.position.y : 0f,
                    HipsOnSeat = hips ? seatPoint.InverseTransformPoint(hips.position).y * seatPoint.lossyScale.y : 0f,
                    Dt = Time.deltaTime,
                    Cam = cam.transform.position,
                    CamRot = cam.transform.rotation,
                    Bear = bb.transform.position,
                    BearRot = bb.transform.rotation,
                    Eye = player.m_eye.position,
                    Pivot = player.transform.position
                        + (gc ? gc.m_currentBaseOffset : Vector3.zero),
                });
            }
            if (gc) gc.m_cameraShakeEnabled = shake;
            _report.Add($"ride size {c.name}: the game's camera shake was on in {shaken} of {frames.Count} frames (switched off for the measurement)");
            // Waits for Drive to finish before the end position is read.
            yield return drive;
            // Horizontal distance over three seconds; slopes and bumps do not count toward the
            // speed.
            var speed = Utils.DistanceXZ(start, bb.transform.position) / 3f;
            if (c.stars == 0 && c.born == 0) plainSpeed = speed;
            _report.Add($"ride size {c.name}: runs {speed:0.00} m/s (plain {plainSpeed:0.00}, factor {RideSize.Speed(bb.Size):0.000})");
            // The speed ratio to the plain bear must be within 0.12 of RideSize.Speed(Size): plain
            // 6 m/s and this bear 6.6 m/s give 1.10, which passes against a rule of 1.05.
            Check(plainSpeed > 0 && Mathf.Abs(speed / plainSpeed - RideSize.Speed(bb.Size)) < 0.12f,
                $"{c.name}: runs {speed:0.0} m/s, a little faster when bigger (×{speed / Mathf.Max(0.01f, plainSpeed):0.00}, rule ×{RideSize.Speed(bb.Size):0.00})");
            RideJitter(c.name, frames, bb.Size);

            // then left standing for a while, with its stamina refilled
            t0 = Time.time;
            while (Time.time - t0 < 1.5f)
            {
                Ride(player, Vector3.zero);
                yield return new WaitForFixedUpdate();
            }
            // The leap starts with the saddle's stamina full.
            bb.Saddle.SetStamina(bb.Saddle.GetMaxStamina());

            // leap
            var y0 = bb.transform.position.y;
            var maxY = y0;
            // A single call with the last flag set starts the leap; the zero-input calls after it
            // only keep the ride going while the highest y is tracked for 1.6 s.
            Ride(player, Vector3.zero, false, false, false, true);
            t0 = Time.time;
            while (Time.time - t0 < 1.6f)
            {
                maxY = Mathf.Max(maxY, bb.transform.position.y);
                Ride(player, Vector3.zero);
                yield return new WaitForFixedUpdate();
            }
            var jump = maxY - y0;
            _report.Add($"ride size {c.name}: leap {jump:0.00} m ({jump / bb.Size:0.00} per size)");
            // The leap divided by Size must lie between 0.4 and 1.8; a 1.2 m leap on size 1.5
            // gives 0.8.
            Check(jump / bb.Size > 0.4f && jump / bb.Size < 1.8f,
                $"{c.name}: the leap fits the bear ({jump:0.00} m, {jump / bb.Size:0.00} per size)");
            Check(player.IsRiding(), $"{c.name}: still riding after the leap");

            // Builds file names such as "z_ride_plain_s0" from "plain ★0" by replacing spaces with
            // underscores and ★ with s.
            yield return StartCoroutine(MainShot("z_ride_" + c.name.Replace(" ", "_").Replace("★", "s"),
                Look(bb.transform.position + Vector3.up * 1.6f * bb.Size, 110f,
                    7.5f * bb.Size, 0.8f * bb.Size)));

            player.StopDoodadControl();
            if (pc) pc.enabled = true;
            yield return new WaitForSecondsRealtime(0.5f);
            bb.NView.Destroy();
        }

        // Riding up a slope: stand at its foot facing up it and ride for five seconds.
        var foot = SlopeSpot(_spot, out var up, out var slope);
        // A zero vector from SlopeSpot is treated as "no slope found", and the slope rides are
        // then skipped.
        if (foot == Vector3.zero) Check(false, "found a slope to ride up");
        else
        {
            yield return StartCoroutine(GoTo(player, foot - up * 6f));
            // Clears a 40 m area centred 12 m up the slope from its foot, where the bears will
            // run.
            ClearArea(foot + up * 12f, 40f);
            // Tutorials are switched off and any Raven objects are destroyed before the slope
            // rides.
            Raven.m_tutorialsEnabled = false;
            foreach (var raven in UnityEngine.Object.FindObjectsByType<Raven>(FindObjectsSortMode.None))
                UnityEngine.Object.Destroy(raven.gameObject);
            foreach (var c in new[] { cases[0], cases[3] })
            {
                growth.BoxedValue = c.sg;
                // Cross(up, Vector3.up) is horizontal and at right angles to the slope, so the
                // player stands 4 m to the side of the bear's path.
                Stand(player, foot - up * 6f + Vector3.Cross(up, Vector3.up) * 4f);
                var bb = SizedBear(foot - up * 3f, c.stars, c.born);
                // The bear faces up the slope, the same direction as SetLookDir(up) and the
                // forward ride input.
                bb.transform.rotation = Quaternion.LookRotation(up);
                yield return new WaitForSecondsRealtime(1.5f);
                bb.TryEquip(player, GiveTack(player, TackKind.Saddle, 3));
                yield return new WaitForSecondsRealtime(1f);
                var pc = player.GetComponent<PlayerController>();
                if (pc) pc.enabled = false;
                yield return StartCoroutine(Mount(player, bb));
                player.SetLookDir(up);
                // a second of walking up the slope first, so the measurement starts
                // with the bear already moving
                var t0 = Time.time;
                while (Time.time - t0 < 1f)
                {
                    Ride(player, Vector3.forward);
                    yield return new WaitForFixedUpdate();
                }
                var y0 = bb.transform.position.y;
                var start = bb.transform.position;
                t0 = Time.time;
                while (Time.time - t0 < 5f)
                {
                    Ride(player, Vector3.forward, trot: true);
                    yield return new WaitForFixedUpdate();
                }
                // Five seconds of trotting must gain more than 4 m in height and cover more than
                // 10 m horizontally.
                var climbed = bb.transform.position.y - y0;
                var along = Utils.DistanceXZ(start, bb.transform.position);
                _report.Add($"ride size uphill {c.name}: size {bb.Size:0.00}, slope {slope:0}°, {along:0.0} m along, {climbed:0.0} m up in 5 s");
                Check(climbed > 4f && along > 10f, $"{c.name} runs up a {slope:0}° slope ({climbed:0.0} m up, {along:0.0} m along in 5 s)");
                yield return StartCoroutine(MainShot("z_uphill_" + (c.born > 0 ? "big" : "plain"),
                    Look(bb.transform.position + Vector3.up * 1.5f * bb.Size,
                        Quaternion.LookRotation(up).eulerAngles.y + 100f, 8f * bb.Size, 1f * bb.Size)));
                player.StopDoodadControl();
                if (pc) pc.enabled = true;
                yield return new WaitForSecondsRealtime(0.5f);
                bb.NView.Destroy();
            }
        }
    }

    /// <summary>
    /// Sends forward trot input on every FixedUpdate for the given seconds of game time; when diag
    /// is set, it logs the bear's motion and saddle state.
    /// </summary>
    private IEnumerator Drive(Player player, float seconds, BearGear diag = null)
    {
        var t0 = Time.time;
        var next = 0f;
        player.SetLookDir(Vector3.forward);
        while (Time.time - t0 < seconds)
        {
            Ride(player, Vector3.forward, trot: true);
            // next starts at 0 and grows by 0.75, so trace lines come at about 0, 0.75, 1.5 and
            // 2.25 s, each on the first step at or after its mark.
            if (diag != null && Time.time - t0 >= next)
            {
                next += 0.75f;
                var ch = diag.Character;
                var sd = diag.Saddle;
                _report.Add($"  drive t {Time.time - t0:0.0}: vel {ch.GetVelocity().magnitude:0.00} moveDir {ch.m_moveDir} run {ch.m_run} walk {ch.m_walk} ground {ch.IsOnGround()} valid {sd.HaveValidUser()} speed {sd.m_speed} "
                    + $"reach {sd.m_maxUseRange:0.0} userDist {Vector3.Distance(player.transform.position, sd.transform.position):0.00} stamina {sd.GetStamina():0} attack {ch.InAttack()} "
                    + $"speeds {ch.m_speed:0.0}/{ch.m_runSpeed:0.0}/{ch.m_walkSpeed:0.0} body {ch.m_body.linearVelocity} kin {ch.m_body.isKinematic} mass {ch.m_body.mass:0} radius {ch.GetRadius():0.00} slide {ch.m_sliding} tamed {ch.IsTamed()}");
            }
            yield return new WaitForFixedUpdate();
        }
    }
}
