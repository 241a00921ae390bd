/*
 * Scripted in-game checks for the bear tack: spawning tamed bears, equipping each tack kind,
 * photographing the result, and repeating key steps as a client joined to a dedicated server.
 * TameBear and GiveTack supply the bears and items, and Stretched is the mesh-size probe that
 * LookScene runs on standing and ridden bears. EnterServer must finish before Multiplayer runs,
 * because Multiplayer needs a spawned local player on a non-server client. Multiplayer raises the
 * static _holdOwners flag, which HoldOwners reads through a Harmony patch, so bears can be pinned
 * to the server peer while tack is put on over the network.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using BepInEx;
using BepInEx.Bootstrap;
using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;
using Logger = Jotunn.Logger;
using static BearRiding.Gameplay.Keys;
using BearRiding.Core;
using BearRiding.Gameplay;

namespace BearRiding.Dev;

public partial class SelfTest : MonoBehaviour
{
    /// <summary>
    /// Spawns the named prefab, tames it and stops it from wandering, then returns its BearGear
    /// component. The result is null if the prefab lacks that component.
    /// </summary>
    private BearGear TameBear(Vector3 at, float yaw, bool born = false, string prefab = "Bjorn")
    {
        var go = ZNetScene.instance.GetPrefab(prefab);
        // Snaps the requested point to the terrain and lifts it 0.1 m, so the spawn does not start
        // inside the ground.
        at.y = ZoneSystem.instance.GetGroundHeight(at) + 0.1f;
        var clone = UnityEngine.Object.Instantiate(go, at, Quaternion.Euler(0f, yaw, 0f));
        // Writes 1 for a born bear and -1 otherwise under the Born key of the bear's ZDO, before
        // taming, so the flag is present when other components read it.
        clone.GetComponent<ZNetView>().GetZDO().Set(Born, born ? 1 : -1, false);
        clone.GetComponent<global::Tameable>().Tame();
        var ai = clone.GetComponent<MonsterAI>();
        // A huge move interval and a zero move range keep the tamed bear in place for screenshots
        // and distance measurements.
        ai.m_randomMoveInterval = 9999f;
        ai.m_randomMoveRange = 0f;
        ai.SetFollowTarget(null);
        return clone.GetComponent<BearGear>();
    }

    /// <summary>
    /// Counts the renderers that reach further from a point than reach.
    /// </summary>
    private int Stretched(Vector3 c, string when, float reach = 4.5f, float near = 3f)
    {
        var total = 0;
        // One scratch mesh serves every skinned renderer that gets baked, and it is destroyed once
        // the loop ends.
        var scratch = new Mesh();
        foreach (var r in UnityEngine.Object.FindObjectsByType<Renderer>(FindObjectsSortMode.None))
        {
            if (r == null || !r.enabled || !r.gameObject.activeInHierarchy) continue;
            if (r is ParticleSystemRenderer) continue;
            // Only renderers whose pivot is within near of the point are measured. Anything
            // farther away is not counted, however large it is.
            if (Vector3.Distance(r.transform.position, c) > near) continue;

            var max = 0f;
            if (r is SkinnedMeshRenderer s && s.sharedMesh != null)
            {
                // BakeMesh with useScale true bakes in the scale, so the next line only has to add
                // the rotation and the position to get world-space vertices.
                s.BakeMesh(scratch, true);
                foreach (var v in scratch.vertices)
                    max = Mathf.Max(max, Vector3.Distance(s.transform.position + s.transform.rotation * v, c));
            }
            else if (r is LineRenderer l)
            {
                var points = new Vector3[l.positionCount];
                l.GetPositions(points);
                foreach (var p in points)
                    max = Mathf.Max(max, Vector3.Distance(l.useWorldSpace ? p : l.transform.TransformPoint(p), c));
            }
            else
            {
                // For other renderers the reach is an upper bound: the distance to the bounds
                // centre plus the half-diagonal. A centre 2 m away with extents (1,1,1) gives 2 +
                // 1.73 = 3.73 m, which stays under the default 4.5 m.
                max = Vector3.Distance(r.bounds.center, c) + r.bounds.extents.magnitude;
            }
            if (max <= reach) continue;
            total++;

            var path = r.name;
            // Climbs to the root and prefixes each parent name, so the report names the full
            // hierarchy path of the offending renderer.
            for (var t = r.transform.parent; t != null; t = t.parent) path = t.name + "/" + path;
            _report.Add($"  stretched ({when}): {r.GetType().Name} {path} reaches {max:0.0} m");
        }
        UnityEngine.Object.Destroy(scratch);
        return total;
    }

    /// <summary>
    /// Adds one item of the tack kind at the given quality, crafted by this player, and returns the
    /// new item, which TryEquip then takes.
    /// </summary>
    private ItemDrop.ItemData GiveTack(Player p, TackKind kind, int quality) =>
        p.GetInventory().AddItem(Items.PrefabName(kind), 1, quality, 0, p.GetPlayerID(), p.GetPlayerName());

    private IEnumerator LookScene()
    {
        var p = Player.m_localPlayer;
        yield return StartCoroutine(Scene(p));

        Check(Items.Kinds.All(k => Items.Prefab(k) != null && ObjectDB.instance.GetItemPrefab(Items.PrefabName(k)) != null),
            "all six tack items are in ObjectDB");
        var recipes = ObjectDB.instance.m_recipes.Count(r => r != null && r.name.StartsWith("Recipe_BearRiding_"));
        // Counts only recipes whose names carry the mod prefix, so recipes of the base game and of
        // other mods are not included.
        Check(recipes == 24, $"recipes registered (must be 24) = {recipes}");
        foreach (var kind in Items.Kinds)
            for (var q = TackRules.MinQuality; q <= TackRules.MaxQuality; q++)
            {
                var icon = Items.Icon(kind, q);
                // Icons that come back null are skipped silently. The other icons are written out
                // as PNG files named by kind and quality.
                if (icon != null) SavePng(icon.texture, Path.Combine(_out, $"icon_{kind}_{q}.png"));
            }

        // One bear for each kind of tack, at different qualities.
        var row = new List<(TackKind, int)>
        {
            (TackKind.Saddle, 1),
            (TackKind.LightBarding, 2),
            (TackKind.HeavyBarding, 3),
            (TackKind.Saddlebags, 1),
            (TackKind.LightWarHarness, 4),
            (TackKind.HeavyWarHarness, 5)
        };
        var bears = new List<BearGear>();
        for (var i = 0; i < row.Count; i++)
        {
            // X offsets run from -17.5 to 17.5 in 7 m steps, so the six bears stand in a row
            // centred on _spot and face yaw 90.
            bears.Add(TameBear(_spot + new Vector3(-17.5f + i * 7f, 0f, 3f), 90f, false, "Bjorn"));
        }

        // Gives the new bears two real seconds to settle before any tack is put on.
        yield return new WaitForSecondsRealtime(2f);
        for (var i = 0; i < row.Count; i++)
        {
            var bear = bears[i];
            Check(bear != null, $"bear {i} has BearGear");
            if (bear == null) continue;
            Check(bear.TryEquip(p, GiveTack(p, row[i].Item1, row[i].Item2)), $"put {row[i].Item1} q{row[i].Item2} on bear {i}");
        }

        yield return new WaitForSecondsRealtime(1.5f);
        for (var i = 0; i < row.Count; i++)
        {
            var bear = bears[i];
            if (bear == null) continue;
            // Kind and Quality must match what was equipped, and ShownKind must match as well, so
            // the check covers the visible model too.
            Check(bear.Kind == row[i].Item1 && bear.Quality == row[i].Item2 && bear.ShownKind == row[i].Item1,
                $"bear {i} wears {bear.Kind} q{bear.Quality} (shown {bear.ShownKind})");

            var look = bear.transform.position + Vector3.up * 1.7f;
            yield return StartCoroutine(MainShot($"l{i}_{row[i].Item1}_q{row[i].Item2}_side",
                Look(look, 180f, 7f, 0.8f)));
            yield return StartCoroutine(MainShot($"l{i}_{row[i].Item1}_q{row[i].Item2}_front",
                Look(look, 135f, 6.5f, 1.8f)));
            yield return StartCoroutine(MainShot($"l{i}_{row[i].Item1}_q{row[i].Item2}_back",
                Look(look, -60f, 6.5f, 2.4f)));
        }

        // The overview camera aims at the middle of the row from 26 m away.
        yield return StartCoroutine(MainShot("l_row",
            Look(_spot + new Vector3(0f, 1.6f, 3f), 180f, 26f, 5f)));

        // No mesh near a standing bear may reach far past it, and every tack renderer
        // has to sit in the bear's LOD group so it is culled with the bear.
        var tame = bears.Where(w => w != null).ToList();
        // The probe runs once per bear, each time around a point 1.5 m above it. The bears stand 7
        // m apart and the probe only covers 3 m, so no renderer is counted for two bears.
        Check(tame.Sum(w => Stretched(w.transform.position + Vector3.up * 1.5f, "standing")) == 0,
            "no mesh near a standing bear reaches further than 4.5 m");

        foreach (var bear in tame)
        {
            var lod = bear.GetComponentInChildren<LODGroup>();
            var inLod = 0;
            var renderers = 0;
            if (lod != null)
            {
                var lods = lod.GetLODs();
                // Entries are counted over all LOD levels, and one renderer listed at several
                // levels is counted each time. For that reason the check below allows more entries
                // than renderers.
                for (var i = 0; i < lods.Length; i++)
                    foreach (var r in lods[i].renderers)
                        if (r != null && (r.name.StartsWith("BearRiding") ||
                                          r.transform.parent != null && r.transform.parent.name.StartsWith("BearRiding")))
                            inLod++;
            }
            // The true argument also counts inactive renderers, so hidden tack parts must be in
            // the LOD group as well.
            foreach (var r in bear.GetComponentsInChildren<Renderer>(true))
                if (r.name.StartsWith("BearRiding") || r.transform.parent != null && r.transform.parent.name.StartsWith("BearRiding")) renderers++;
            // A bear with no LODGroup passes this check.
            Check(lod == null || inLod >= renderers,
                $"{bear.Kind}: the tack is culled with the bear ({inLod} LOD entries for {renderers} renderers)");
        }

        // Mount the harness bear.
        var mule = bears[5];
        // Index 5 of the row is the heavy war harness bear. The mount is skipped if that bear or
        // its saddle is missing.
        if (mule != null && mule.Saddle != null)
        {
            // Places the player 3 m along negative z from the bear before interacting with the
            // saddle.
            Stand(p, mule.transform.position + new Vector3(0, 0, -3));
            yield return new WaitForSecondsRealtime(0.5f);
            mule.Saddle.Interact(p, false, false);
            var until = Time.realtimeSinceStartup + 5f;
            while (!p.IsRiding() && Time.realtimeSinceStartup < until) yield return null;
            Check(p.IsRiding(), "player mounted the harness bear");
            yield return new WaitForSecondsRealtime(1.5f);

            Check(Stretched(mule.transform.position + Vector3.up * 1.5f, "ridden") == 0,
                "no mesh near the ridden bear reaches further than 4.5 m");

            var look = mule.transform.position + Vector3.up * 2.2f;
            // These camera yaws are given relative to the bear's own yaw, so the side, front and
            // back shots follow the bear wherever it turned while being mounted.
            yield return StartCoroutine(MainShot("r_ride_side",
                Look(look, 180f + mule.transform.eulerAngles.y - 90f, 7f, 0.4f)));
            yield return StartCoroutine(MainShot("r_ride_front",
                Look(look, mule.transform.eulerAngles.y + 40f, 7f, 1f)));
            yield return StartCoroutine(MainShot("r_ride_back",
                Look(look, mule.transform.eulerAngles.y + 200f, 7f, 2f)));
            yield return StartCoroutine(Shot("r_ride_hud"));

            // Shoot the ridden bear with the tack, the bear and the rider hidden in turn.
            if (Flag("LINE"))
            {
                var tack = mule.GetComponentsInChildren<Renderer>(true)
                    .Where(r => r.name.StartsWith("BearRiding") ||
                                r.transform.parent != null && r.transform.parent.name.StartsWith("BearRiding")).ToList();
                // The body set is every renderer on the bear except the tack, so each shot below
                // hides exactly one of the three groups.
                var body = mule.GetComponentsInChildren<Renderer>(true).Except(tack).ToList();
                var rider = p.GetComponentsInChildren<Renderer>(true).ToList();
                var side = Look(look, 180f + mule.transform.eulerAngles.y - 90f, 7f, 0.4f);

                // Each group is switched back on right after its shot, so every later shot still
                // shows the other two groups.
                foreach (var r in tack) r.enabled = false;
                yield return StartCoroutine(MainShot("x_no_tack", side));
                foreach (var r in tack) r.enabled = true;

                foreach (var r in body) r.enabled = false;
                yield return StartCoroutine(MainShot("x_no_bear", side));
                foreach (var r in body) r.enabled = true;

                foreach (var r in rider) r.enabled = false;
                yield return StartCoroutine(MainShot("x_no_rider", side));
                foreach (var r in rider) r.enabled = true;

                _report.Add("rider renderers: " + string.Join(", ", rider.Select(r => $"{r.GetType().Name}:{r.name}")));
                _report.Add("bear renderers: " + string.Join(", ", body.Select(r => $"{r.GetType().Name}:{r.name}")));
            }

            // Leaves the saddle and detaches the player, so later steps start with the player
            // standing.
            p.StopDoodadControl();
            p.AttachStop();
        }

        Flush();
    }

    /// <summary>
    /// Harmony prefix that skips releasing nearby ZDOs while owners are held, so an owner
    /// handed to another peer stays there.
    /// </summary>
    private static bool HoldOwners() => !_holdOwners;

    /// <summary>
    /// Makes a local test profile, joins the server at the given address, and waits until the
    /// player has spawned. Every failure is recorded in the report rather than thrown.
    /// </summary>
    private IEnumerator EnterServer(string address)
    {
        var fejd = FejdStartup.instance;
        if (fejd == null)
        {
            _report.Add("join: no FejdStartup");
            yield break;
        }

        var profile = new PlayerProfile("bearridingmp", FileHelpers.FileSource.Local);
        profile.SetName("TamerMP");
        profile.m_firstSpawn = false;
        // The profile is saved before Game.SetProfile, so the game loads the test profile by name
        // when it joins.
        profile.Save();
        Game.SetProfile("bearridingmp", FileHelpers.FileSource.Local);

        fejd.SetServerToJoin(new ServerJoinData(new ServerJoinDataDedicated(address)));
        fejd.JoinServer();
        _report.Add($"join: connecting to {address}");

        var timeout = Time.realtimeSinceStartup + 240f;
        // Waits up to 240 real seconds for the player, the ZNetScene and the end of any teleport.
        // When the time runs out the loop ends anyway, and only a missing player stops the
        // coroutine.
        while ((Player.m_localPlayer == null || ZNetScene.instance == null ||
                Player.m_localPlayer.IsTeleporting()) && Time.realtimeSinceStartup < timeout)
            yield return null;

        if (Player.m_localPlayer == null)
        {
            _report.Add("join: player never spawned");
            yield break;
        }

        // Let the scene stream in before building tack in it.
        yield return new WaitForSecondsRealtime(8f);
        _report.Add($"join: spawned at {Player.m_localPlayer.transform.position}, " +
                    $"server {ZNet.instance.IsServer()}, peers {ZNet.instance.GetPeers().Count}");
    }

    private IEnumerator Multiplayer()
    {
        var p = Player.m_localPlayer;
        // God mode keeps the player alive through the combat and damage steps below.
        p.SetGodMode(true);

        Check(!ZNet.instance.IsServer(), "this client is not the server");
        var saddle = ObjectDB.instance.m_recipes.FirstOrDefault(x => x != null && x.name == "Recipe_BearRiding_Saddle_Q1");
        // Builds a comma list of resource:amount pairs, or "-" when the recipe is missing, so it
        // can be compared as a string with ServerSaddleRecipe.
        var recipe = saddle == null ? "-" : string.Join(",", saddle.m_resources.Select(q => q.m_resItem.name + ":" + q.m_amount));
        Check(recipe == ServerSaddleRecipe, "the server's saddle recipe reached the client (must be Wood:3) = " + recipe);
        var taming = ZNetScene.instance.GetPrefab("Bjorn").GetComponent<Tameable>();
        // The server value is in minutes, and m_tamingTime is compared against it in seconds.
        Check(taming != null && Mathf.Approximately(taming.m_tamingTime, ServerTamingMinutes * 60f),
            $"the server's taming time reached the client's bear prefab (must be {ServerTamingMinutes * 60}) = {taming?.m_tamingTime}");

        var spot = FlatSpot(p.transform.position);
        yield return StartCoroutine(GoTo(p, spot));
        ClearArea(p.transform.position, 40f);

        var bear = TameBear(p.transform.position + p.transform.forward * 6f, 0f);
        yield return new WaitForSecondsRealtime(1f);

        // Hand the bear to the server and keep it there, so the tack goes on over the network.
        if (_testHarmony == null) _testHarmony = new Harmony("zap.bearriding.selftest");
        // While _holdOwners is true, the prefix returns false and skips ReleaseNearbyZDOS, so the
        // ownership handed to the server below is not released.
        _testHarmony.Patch(
            original: AccessTools.Method(typeof(ZDOMan), "ReleaseNearbyZDOS"),
            prefix: new HarmonyMethod(typeof(SelfTest), nameof(HoldOwners)));
        _holdOwners = true;
        // Falls back to peer id 0 when there is no server peer.
        var server = ZNet.instance.GetServerPeer()?.m_uid ?? 0L;
        bear.NView.GetZDO().SetOwner(server);
        // Sends the ZDO at once so the server takes ownership without waiting for the normal sync.
        ZDOMan.instance.ForceSendZDO(bear.NView.GetZDO().m_uid);
        var until = Time.realtimeSinceStartup + 10f;
        while (bear.NView.IsOwner() && Time.realtimeSinceStartup < until) yield return null;
        yield return new WaitForSecondsRealtime(3f);
        _report.Add($"owner before equip: {(bear.NView.IsOwner() ? "this client" : "another peer")} " +
                    $"({bear.NView.GetZDO().GetOwner()}, server peer {server}, me {ZDOMan.GetSessionID()})");

        // The tack is put on with an RPC, to whoever owns the bear at the time.
        bear.TryEquip(p, GiveTack(p, TackKind.HeavyWarHarness, 4));
        until = Time.realtimeSinceStartup + 10f;
        while (bear.Kind != TackKind.HeavyWarHarness && Time.realtimeSinceStartup < until) yield return null;
        Check(bear.Kind == TackKind.HeavyWarHarness && bear.Quality == 4,
            $"the server put the harness on (kind {bear.Kind}, q {bear.Quality})");
        Check(!p.GetInventory().GetAllItems().Any(i => Items.KindOf(i) == TackKind.HeavyWarHarness),
            "the harness left the client's inventory");
        _report.Add($"owner after equip: {(bear.NView.IsOwner() ? "this client" : "another peer")}");
        // Clears the hold after the equip, so ownership can move to the client when it mounts.
        _holdOwners = false;
        yield return new WaitForSecondsRealtime(1f);
        Check(bear.ShownKind == TackKind.HeavyWarHarness && bear.Saddle.gameObject.activeSelf,
            "the client shows it and the saddle is on");
        var hp = bear.Character.GetMaxHealth();
        // The threshold is fixed in the check and is only compared with what the client reads as
        // maximum health.
        Check(hp > 723.55f, $"the client sees the health bonus = {hp:0}");

        // A second piece is refused here too.
        bear.TryEquip(p, GiveTack(p, TackKind.Saddlebags, 1));
        yield return new WaitForSecondsRealtime(1f);
        Check(p.GetInventory().GetAllItems().Any(i => Items.KindOf(i) == TackKind.Saddlebags),
            "a second piece is refused on the client and kept");

        // Mount it: riding has to make this client the bear's owner.
        var pc = p.GetComponent<PlayerController>();
        // Turns off local input so that only the scripted Ride calls steer the bear.
        if (pc != null) pc.enabled = false;
        yield return StartCoroutine(Mount(p, bear));
        until = Time.realtimeSinceStartup + 5f;
        while (!bear.NView.IsOwner() && Time.realtimeSinceStartup < until) yield return null;
        Check(p.IsRiding() && bear.NView.IsOwner(), "riding makes the client the bear's owner");

        var start = bear.transform.position;
        p.SetLookDir(bear.transform.forward, 0f);
        var t0 = Time.time;
        // Drives forward running input every physics step for 2.5 seconds of game time. The check
        // below needs more than 8 m of horizontal travel.
        while (Time.time - t0 < 2.5f)
        {
            Ride(p, Vector3.forward, true);
            yield return new WaitForFixedUpdate();
        }
        _report.Add($"mp ride: velocity {bear.Character.GetVelocity().magnitude:0.0} m/s, " +
                    $"move dir {bear.Character.m_moveDir}, run {bear.Character.m_run}, " +
                    $"speed mod {bear.Stats.SpeedModifier}, riding {p.IsRiding()}, on ground {bear.Character.IsOnGround()}");
        Check(Utils.DistanceXZ(start, bear.transform.position) > 8f,
            $"the client rides it ({Utils.DistanceXZ(start, bear.transform.position):0.0} m)");

        // Zero movement with attack set checks that the strike alone sets off the bear's attack.
        Ride(p, Vector3.zero, attack: true);
        yield return new WaitForFixedUpdate();
        Check(bear.Character.InAttack(), "the client's bear strikes");

        // And stop.
        t0 = Time.time;
        while (Time.time - t0 < 2f)
        {
            // Two seconds of backward input brings the bear to a halt before dismounting.
            Ride(p, Vector3.back);
            yield return new WaitForFixedUpdate();
        }
        p.StopDoodadControl();
        if (pc != null) pc.enabled = true;
        yield return new WaitForSecondsRealtime(1f);

        // The bags open on the client.
        bear.Bags.Interact(p, false, false);
        until = Time.realtimeSinceStartup + 5f;
        while (!InventoryGui.IsVisible() && Time.realtimeSinceStartup < until) yield return null;
        Check(InventoryGui.IsVisible() && InventoryGui.instance.m_currentContainer == bear.Bags,
            "the client opens the bags");
        InventoryGui.instance.Hide();
        yield return new WaitForSecondsRealtime(1f);

        // The harness comes off and comes back as an item.
        Stand(p, bear.transform.position + bear.transform.right * -5f);
        yield return new WaitForSecondsRealtime(0.5f);
        bear.RequestUnequip(p);
        until = Time.realtimeSinceStartup + 6f;
        while (bear.Kind != TackKind.None && Time.realtimeSinceStartup < until) yield return null;
        Check(bear.Kind == TackKind.None, "the harness comes off");
        yield return new WaitForSecondsRealtime(1.5f);
        // After unequipping, the harness may lie as a drop or may already be in the inventory. The
        // drop is looked at first, and a quality of 0 means neither was found.
        var back = UnityEngine.Object.FindObjectsByType<ItemDrop>(FindObjectsSortMode.None)
            .FirstOrDefault(d => Items.KindOf(d.m_itemData) == TackKind.HeavyWarHarness);
        var carried = p.GetInventory().GetAllItems().FirstOrDefault(i => Items.KindOf(i) == TackKind.HeavyWarHarness);
        var quality = back != null ? back.m_itemData.m_quality : carried?.m_quality ?? 0;
        Check(quality == 4, $"and comes back as an item with its quality (q {quality}, {(back != null ? "on the ground" : carried != null ? "picked up" : "missing")})");

        // A Bearborn bear owned by the server sleeps instead of dying, and the client sees it asleep.
        var born = TameBear(p.transform.position + p.transform.forward * 8f, 0f, true);
        yield return new WaitForSecondsRealtime(1f);
        // Turns the hold back on so the server keeps this bear while it takes the deadly hit.
        _holdOwners = true;
        born.NView.GetZDO().SetOwner(server);
        ZDOMan.instance.ForceSendZDO(born.NView.GetZDO().m_uid);
        until = Time.realtimeSinceStartup + 10f;
        while (born.NView.IsOwner() && Time.realtimeSinceStartup < until) yield return null;
        yield return new WaitForSecondsRealtime(2f);
        // Records who owns the bear when it is hit, because the check result below depends on it.
        var serverOwns = !born.NView.IsOwner();
        _report.Add("bearborn owner: " + (serverOwns ? "server" : "this client"));
        // 99999 damage would kill any normal bear, so surviving it means the sleep path took over.
        born.Character.Damage(new HitData { m_point = born.transform.position + Vector3.up, m_damage = { m_damage = 99999f } });
        until = Time.realtimeSinceStartup + 10f;
        var bornComp = born.GetComponent<Bearborn>();
        while (!bornComp.Sleeping && Time.realtimeSinceStartup < until) yield return null;
        yield return new WaitForSecondsRealtime(3f);
        var anim = born.GetComponentInChildren<Animator>();
        // Reads base layer 0, where the check expects the Sleeping state by its short name hash.
        var state = anim.GetCurrentAnimatorStateInfo(0);
        Check(bornComp.Sleeping && !born.Character.IsDead(),
            "the server's Bearborn sleeps instead of dying (owner " + (serverOwns ? "server" : "client") + ")");
        Check(anim.GetBool("sleeping") && state.shortNameHash == Animator.StringToHash("Sleeping"),
            $"the client sees it lying asleep (flag {anim.GetBool("sleeping")}, state {state.shortNameHash})");
        yield return new WaitForSecondsRealtime(2f);
        // Reads the state again two seconds later to confirm the bear has not got back up.
        state = anim.GetCurrentAnimatorStateInfo(0);
        Check(state.shortNameHash == Animator.StringToHash("Sleeping"), "and it stays down");

        // Releases the hold so ZDO release works as usual once the test ends.
        _holdOwners = false;
        Flush();
    }
}
