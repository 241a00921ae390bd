/*
 * Runs an in-game self-test when the BEARRIDING_SELFTEST variable names an output folder and
 * -savedir is given, then quits the game. TryStart attaches the component, and Start hooks the
 * error log and launches Run. Run waits for the main menu, then either joins a server or builds a
 * fresh local world, and runs the scene coroutines chosen by the environment flags. Scenes record
 * PASS/FAIL lines through Check and free-form lines into _report, and write screenshots and mesh
 * dumps under _out. Scene must run before any bear is placed, because it sets _spot, the ground
 * point that later spawns are measured from.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text;
using HarmonyLib;
using BearRiding.Gameplay;
using UnityEngine;

namespace BearRiding.Dev
{
    // Screenshot self-test. Runs only when BEARRIDING_SELFTEST names an output folder and the
    // game is started with -savedir <scratch folder>, and quits the game when it is done.
    //
    //   BEARRIDING_SELFTEST        folder for the screenshots and report.txt
    //   BEARRIDING_SELFTEST_JOIN   server to join instead of loading a world
    //   BEARRIDING_SELFTEST_WORLD  1 to load the test world; the other flags set to 1 pick its scenes
    //   BEARRIDING_SELFTEST_BODYOF prefab whose body is measured (default Bjorn)
    public partial class SelfTest : MonoBehaviour
    {
        /// <summary>
        /// Output folder, set by TryStart before Start runs; report.txt, every screenshot and every
        /// mesh dump are written directly under it.
        /// </summary>
        private string _out = "";
        /// <summary>
        /// Only Check changes these counters; Run prints them as the final RESULT line.
        /// </summary>
        private int _pass, _fail;
        /// <summary>
        /// Chosen by Scene from FlatSpot, and its y is then reset to the loaded ground height;
        /// TameScene spawns its bear 6 m along +z from it.
        /// </summary>
        private Vector3 _spot;

        private const string ServerSaddleRecipe = "Wood:3";
        /// <summary>
        /// Stands in for a server-sent setting in TameScene: 45 minutes becomes 2700 seconds of
        /// taming time.
        /// </summary>
        private const int    ServerTamingMinutes = 45;

        private static bool _holdOwners;
        private static Harmony _testHarmony;

        // --- bears -------------------------------------------------------------

        private Character WildBear(Vector3 at, float yaw, bool born = false)
        {
            // Spawns a Bjorn 0.1 m above the ground under the given point, facing yaw degrees. A
            // bred bear gets Keys.Born 1 and Keys.Pelt 0; a wild one gets only Born -1.
            var prefab     = ZNetScene.instance.GetPrefab("Bjorn");
            at.y           = ZoneSystem.instance.GetGroundHeight(at) + 0.1f;
            var go         = UnityEngine.Object.Instantiate(prefab, at, Quaternion.Euler(0f, yaw, 0f));
            var view       = go.GetComponent<ZNetView>();
            view.GetZDO().Set(Keys.Born, born ? 1 : -1);
            if (born) view.GetZDO().Set(Keys.Pelt, 0);
            var ai         = go.GetComponent<MonsterAI>();
            // A 9999 s move interval and a 0 m range keep the bear from wandering, so distances
            // measured later in a scene stay predictable.
            ai.m_randomMoveInterval = 9999f;
            ai.m_randomMoveRange    = 0f;
            return go.GetComponent<Character>();
        }

        private static void Feed(Character c)
        {
            // Stamps the current network time, in ticks, into the ZDO field the game keeps for the
            // last feeding.
            c.GetComponent<ZNetView>().GetZDO().Set(ZDOVars.s_tameLastFeeding, ZNet.instance.GetTime().Ticks);
        }

        // --- taming ------------------------------------------------------------

        // A wild bear as a player meets it: what it eats, how it tames, and how it follows.
        private IEnumerator TameScene()
        {
            var p     = Player.m_localPlayer;
            // Moves the player to open meadow and sets _spot; nothing below may use _spot until
            // this finishes.
            yield return StartCoroutine(Scene(p));

            var prefab    = ZNetScene.instance.GetPrefab("Bjorn");
            var pt        = prefab.GetComponent<Tameable>();
            var pai       = prefab.GetComponent<MonsterAI>();
            Check(pt != null && prefab.GetComponent<Procreation>() != null,
                "the Bjørn prefab is tameable and breeds");
            // 1800 s is the 30 minutes the message names. If pt is null the condition
            // short-circuits to false, and pt?. keeps the message itself from throwing.
            Check(pt != null && pt.m_commandable && Mathf.Approximately(pt.m_tamingTime, 1800f),
                $"commandable, 30 minutes to tame ({pt?.m_tamingTime})");
            // The item names are joined into one string, and each expected food only has to appear
            // somewhere inside it.
            var food      = string.Join(",", pai.m_consumeItems.Select(i => i.name));
            Check(new[] { "Blueberries", "Raspberry", "Honey", "FishRaw", "RawMeat", "DeerMeat" }
                    .All(f => food.Contains(f)),
                "bears eat berries, honey, fish and meat (" + food + ")");
            var sleeping  = ZNetScene.instance.GetPrefab("Bjorn_sleeping");
            Check(sleeping != null && sleeping.GetComponent<Tameable>() != null,
                "the sleeping Bjørn is tameable too");
            var summoned  = ZNetScene.instance.GetPrefab("Bjorn_spiritcaller");
            // Passes only if the prefab exists and Taming.IsBear rejects its name.
            Check(summoned != null && !Taming.IsBear(summoned.name),
                "the spirit caller's bear is left alone");
            var cub       = ZNetScene.instance.GetPrefab("Bjorn_cub");
            Check(cub != null && cub.GetComponent<Growup>() != null && cub.GetComponent<AnimalAI>() != null
                    && cub.GetComponent<MonsterAI>() == null && cub.GetComponent<Tameable>() == null,
                "the cub prefab is a young animal (Growup, AnimalAI, no Tameable)");
            Check(prefab.GetComponent<ZSyncAnimation>().m_syncBools.Contains("sleeping"),
                "every client sees a bear lie down to sleep (synced animator flag)");

            // With _spot at z 0 and the player at z -9, this bear stands at z +6 facing 180°,
            // toward the player, 15 m away.
            var bear      = WildBear(_spot + new Vector3(0f, 0f, 6f), 180f);
            // Gives the new bear two seconds of real time before any of its state is read.
            yield return new WaitForSecondsRealtime(2f);
            var t         = bear.GetComponent<Tameable>();
            Check(bear.GetComponent<BearGear>() != null && bear.GetComponent<Bearborn>() != null,
                "a live bear has its gear and Bearborn components");
            Check(t.IsHungry(), "a wild bear is hungry");

            // Feed it honey, properly thrown into the world.
            var honey = UnityEngine.Object.Instantiate(ObjectDB.instance.GetItemPrefab("Honey"),
                bear.transform.position + bear.transform.forward * 2.5f + Vector3.up, Quaternion.identity);
            // The honey lands 2.5 m in front of the bear and 1 m up. The loop polls each frame for
            // up to 40 s of real time until the bear is no longer hungry.
            var until = Time.realtimeSinceStartup + 40f;
            while (t.IsHungry() && Time.realtimeSinceStartup < until) yield return null;
            // Unity's == null is also true for a destroyed object, so "gone" is reported once the
            // honey has been consumed.
            Check(!t.IsHungry(), "the bear ate the honey (" + (honey == null ? "gone" : "still there") + ")");
            // Newlines in the hover text become '|', so each report entry stays on one line.
            _report.Add("taming hover: " + Flat(t.GetHoverText()));

            // Now let it tame. Make it quick and keep it calm.
            bear.GetComponent<ZNetView>().GetZDO().Set(ZDOVars.s_tameTimeLeft, 2f);
            // The taming time left was just cut to 2 s. Clearing the alert lets taming proceed,
            // and the loop then waits up to 15 s for it.
            bear.GetComponent<BaseAI>().SetAlerted(false);
            until = Time.realtimeSinceStartup + 15f;
            while (!bear.IsTamed() && Time.realtimeSinceStartup < until) yield return null;
            Check(bear.IsTamed(), "a fed, calm bear grows tame");
            // The setting the server hands down reaches bears that already exist, not only the
            // prefab they will be taken from later.
            var was = Cfg.TamingMinutes.Value;
            // Setting 45 must show up as 2700 s on both the live Tameable t and the prefab's pt.
            Cfg.TamingMinutes.Value = ServerTamingMinutes;
            Check(Mathf.Approximately(t.m_tamingTime, ServerTamingMinutes * 60f)
                    && Mathf.Approximately(pt.m_tamingTime, ServerTamingMinutes * 60f),
                $"a changed taming time reaches live bears and the prefab ({t.m_tamingTime}, {pt.m_tamingTime})");
            // The earlier value is restored, so later scenes see the original taming time.
            Cfg.TamingMinutes.Value = was;
            yield return StartCoroutine(Shot("t_tamed"));

            // Hover, then a command.
            Stand(p, bear.transform.position + bear.transform.forward * 3f);
            yield return new WaitForSecondsRealtime(0.5f);
            // Interacting with a tame bear is the follow command; half a second later its
            // MonsterAI should report the player as its follow target.
            t.Interact(p, false, false);
            yield return new WaitForSecondsRealtime(0.5f);
            var ai        = bear.GetComponent<MonsterAI>();
            Check(ai.GetFollowTarget() == p.gameObject, "a tame bear follows on command");

            // Walk off and see it follow.
            // 14 m away is well past the 6 m the bear must close within the 40 s limit.
            Stand(p, bear.transform.position + new Vector3(14f, 0f, 0f));
            // Polls each frame until the bear is within 6 m on the XZ plane, or until 40 s of real
            // time have passed.
            until = Time.realtimeSinceStartup + 40f;
            while (Utils.DistanceXZ(bear.transform.position, p.transform.position) > 6f
                    && Time.realtimeSinceStartup < until) yield return null;
            Check(Utils.DistanceXZ(bear.transform.position, p.transform.position) <= 6f,
                $"and walks after its owner ({Utils.DistanceXZ(bear.transform.position, p.transform.position):0.0} m)");
            _report.Add("tame hover: " + Flat(t.GetHoverText()));

            // Writes the whole report so far, so these results are on disk even if a later scene
            // stops the run.
            Flush();
        }

        // --- the body underneath the armour ------------------------------------

        private IEnumerator BodyResearch()
        {
            var p = Player.m_localPlayer;
            p.SetGodMode(true);
            EnvMan.instance.m_debugTimeOfDay = true;
            EnvMan.instance.m_debugTime      = 0.40f;
            // The prefab can be swapped through BEARRIDING_SELFTEST_BODYOF; if no prefab has that
            // name, only a report line is written.
            var which = Environment.GetEnvironmentVariable("BEARRIDING_SELFTEST_BODYOF") ?? "Bjorn";
            var src   = ZNetScene.instance.GetPrefab(which);
            if (src == null) { _report.Add("body: no prefab " + which); yield break; }

            // The true argument includes inactive children, so a disabled mesh is measured too.
            foreach (var skin in src.transform.GetComponentsInChildren<SkinnedMeshRenderer>(true))
            {
                var sw      = Time.realtimeSinceStartup;
                var rest    = Visual.RestBody.For(skin, src.transform);
                // Build time in milliseconds, taken from the real-time clock around RestBody.For.
                var built   = (Time.realtimeSinceStartup - sw) * 1000f;
                if (rest == null) { _report.Add("REST " + skin.name + ": none"); continue; }
                var verts   = rest.Verts;
                _report.Add($"REST {skin.name} built in {built:0} ms verts {verts.Length} tris {rest.Tris.Length / 3} uv {rest.Uvs?.Length} " +
                            $"x {verts.Min(v => v.x):F2}..{verts.Max(v => v.x):F2} " +
                            $"y {verts.Min(v => v.y):F2}..{verts.Max(v => v.y):F2} " +
                            $"z {verts.Min(v => v.z):F2}..{verts.Max(v => v.z):F2}");
                var obj = new StringBuilder();
                // InvariantCulture keeps the decimal point a dot in the .obj whatever the machine
                // locale.
                foreach (var v in verts) obj.Append(string.Format(CultureInfo.InvariantCulture, "v {0:F5} {1:F5} {2:F5}\n", v.x, v.y, v.z));
                // OBJ face indices start at 1, hence the +1. The i + 2 bound drops any trailing
                // indices that do not form a full triangle.
                for (var i = 0; i + 2 < rest.Tris.Length; i += 3)
                    obj.Append($"f {rest.Tris[i] + 1} {rest.Tris[i + 1] + 1} {rest.Tris[i + 2] + 1}\n");
                File.WriteAllText(Path.Combine(_out, which + "_" + skin.name + ".obj"), obj.ToString());

                var who = new StringBuilder();
                // One line per vertex, in the same order as the .obj vertices: its dominant bone
                // name and its first weight.
                for (var v = 0; v < verts.Length; v++)
                {
                    var w = rest.Weights[v];
                    who.Append(rest.DominantBoneName(v)).Append(' ')
                       .Append(w.weight0.ToString("F2", CultureInfo.InvariantCulture)).Append('\n');
                }
                File.WriteAllText(Path.Combine(_out, which + "_" + skin.name + "_bones.txt"), who.ToString());

                // Only the renderer that BodyRenderer picks as the body gets the silhouette, bone
                // positions and weight counts.
                if (skin == Visual.RestBody.BodyRenderer(src.transform))
                {
                    // the coat's silhouette down the body
                    var top = new StringBuilder("TOP");
                    // Samples y from -2.4 to 2.6 in steps of 0.1, 51 values in all; the 2.61 bound
                    // lets the last step still pass despite float drift.
                    for (var y = -2.4f; y <= 2.61f; y += 0.1f)
                        top.Append(string.Format(CultureInfo.InvariantCulture, " {0:F1}:{1:F2}", y, rest.TopAt(y)));
                    _report.Add(top.ToString());
                    foreach (var n in rest.BoneNames) _report.Add("BONEPOS " + n + " " + rest.BonePosition(n).ToString("F3"));
                    // Vertex indices are grouped by dominant bone, and the bones with the most
                    // vertices are listed first.
                    foreach (var g in Enumerable.Range(0, verts.Length).GroupBy(v => rest.DominantBoneName(v))
                                                .OrderByDescending(grp => grp.Count()))
                        _report.Add($"WEIGHTS {g.Key} {g.Count()}");
                }
            }

            // Placed 9 m ahead of the player; three seconds of real time pass before it is framed.
            var bear  = SpawnTame(which, p.transform.position + p.transform.forward * 9f);
            yield return new WaitForSecondsRealtime(3f);

            // from the side and from above, with its AI off so it holds still
            if (bear != null)
            {
                var ai = bear.GetComponent<MonsterAI>();
                // A disabled MonsterAI stops the bear from moving, so both shots see the same
                // pose.
                if (ai != null) ai.enabled = false;
                // A bearing of 90° plus the bear's yaw puts the camera 8 m to its side and 0.8 m
                // up. The second shot uses 160° plus the yaw, 6 m out and 5 m up.
                yield return StartCoroutine(MainShot("b01_side",
                    Look(bear.transform.position + Vector3.up * 1.4f, 90f + bear.transform.eulerAngles.y, 8f, .8f)));
                yield return StartCoroutine(MainShot("b02_top",
                    Look(bear.transform.position + Vector3.up * 1.4f, 160f + bear.transform.eulerAngles.y, 6f, 5f)));
            }
            Flush();
        }

        /// <summary>
        /// Entry point. With BEARRIDING_SELFTEST unset or empty it does nothing at all.
        /// </summary>
        public static void TryStart(GameObject host)
        {
            var dir = Environment.GetEnvironmentVariable("BEARRIDING_SELFTEST");
            if (string.IsNullOrEmpty(dir)) return;

            // Keeps the game updating while its window has no focus, so the coroutines keep
            // running.
            Application.runInBackground = true;
            // the save folder is taken from the command line, so the test never works in the
            // real one
            var args = Environment.GetCommandLineArgs();
            var saveDirSet = false;
            // Stops one short of the end so args[i + 1] always exists. If -savedir appears more
            // than once, every folder is created and the last one set is kept.
            for (var i = 0; i < args.Length - 1; i++)
                if (args[i] == "-savedir" && !string.IsNullOrEmpty(args[i + 1]))
                {
                    Directory.CreateDirectory(args[i + 1]);
                    Utils.SetSaveDataPath(args[i + 1]);
                    saveDirSet = true;
                }
            if (!saveDirSet)
            {
                BearRidingPlugin.Log.LogError("Self test needs -savedir <scratch folder>; not starting it.");
                return;
            }
            // Unity calls Start after AddComponent returns, so _out is already set when Start
            // creates the folder.
            host.AddComponent<SelfTest>()._out = dir;
        }

        private static bool Flag(string name)
        {
            // Only the exact text "1" turns a flag on; an unset variable is read as "".
            return (Environment.GetEnvironmentVariable("BEARRIDING_SELFTEST_" + name) ?? "") == "1";
        }

        void Start()
        {
            Directory.CreateDirectory(_out);
            // Errors logged anywhere in the game end up in the report while the test runs; Run
            // unhooks this before quitting.
            Application.logMessageReceived += OnLog;
            StartCoroutine(Run());
        }

        private void OnLog(string condition, string stackTrace, LogType type)
        {
            // Only errors and exceptions are kept, each with its stack trace.
            if (type == LogType.Exception || type == LogType.Error)
                _report.Add($"[{type}] {condition}\n{stackTrace}");
        }

        private IEnumerator Run()
        {
            // wait for the menu, then give it a few seconds to be painted before touching it
            var deadline = Time.realtimeSinceStartup + 600f;
            // Waits up to ten minutes for both the menu and ObjectDB, then four more seconds.
            while ((FejdStartup.instance == null || ObjectDB.instance == null)
                   && Time.realtimeSinceStartup < deadline)
                yield return null;
            yield return new WaitForSecondsRealtime(4f);

            var joinHost = Environment.GetEnvironmentVariable("BEARRIDING_SELFTEST_JOIN");
            // A join host takes priority over WORLD. With neither set, no scene runs, and the
            // report still ends with RESULT pass 0 fail 0 before the game quits.
            if (!string.IsNullOrEmpty(joinHost))
            {
                yield return StartCoroutine(Safe(EnterServer(joinHost)));
                // Scenes run only if a local player actually spawned.
                if (Player.m_localPlayer != null) yield return StartCoroutine(Safe(Multiplayer()));
            }
            else if (Flag("WORLD"))
            {
                yield return StartCoroutine(Safe(EnterWorld()));
                if (Player.m_localPlayer != null) yield return StartCoroutine(Safe(WorldTest()));
            }

            _report.Add($"RESULT pass {_pass} fail {_fail}");
            Flush();
            Application.logMessageReceived -= OnLog;
            // A short pause after the last write, before Application.Quit.
            yield return new WaitForSecondsRealtime(0.5f);
            Application.Quit();
        }

        private void Flush()
        {
            // Rewrites report.txt from scratch with every line so far, so each call leaves a
            // complete file.
            File.WriteAllLines(Path.Combine(_out, "report.txt"), _report);
        }

        private void Check(bool ok, string what)
        {
            if (ok) _pass++; else _fail++;
            // Every check appears in the report as a PASS or FAIL line, in the order it ran.
            _report.Add((ok ? "PASS " : "FAIL ") + what);
        }

        // --- a real world ------------------------------------------------------
        // Creates a fresh local profile and world and loads into it.

        private IEnumerator EnterWorld()
        {
            var fejd = FejdStartup.instance;
            if (fejd == null) { _report.Add("world: no FejdStartup"); yield break; }

            // A fresh profile on the spot, so no real player's profile is touched.
            var profile = new PlayerProfile("bearridingtester", FileHelpers.FileSource.Legacy);
            profile.SetName("Tamer");
            profile.m_firstSpawn = false;    // or it starts with the arrival intro
            profile.Save();
            // Selects the profile just saved, by the same file name and source.
            Game.SetProfile("bearridingtester", FileHelpers.FileSource.Legacy);

            // A fixed name and seed, so each run loads the same generated world.
            var world = new World("BearRidingTest", "HQ7GnTiegh") { m_fileSource = FileHelpers.FileSource.Legacy };
            // Saves the world's metadata file before the server is pointed at it.
            world.SaveWorldFWLData(DateTime.Now);
            fejd.m_world         = world;
            fejd.m_startingWorld = true;
            // The local game is set up as a server for this world before the switch to the main
            // scene.
            ZNet.SetServer(true, false, false, world.m_name, "", world);
            ZNet.ResetServerHost();
            fejd.TransitionToMainScene();
            _report.Add("world: loading " + world.m_name + " seed " + world.m_seedName);

            // Waits up to 300 s for the player and the scene to exist and for the spawn teleport
            // to end.
            var deadline = Time.realtimeSinceStartup + 300f;
            while ((Player.m_localPlayer == null || ZNetScene.instance == null
                    || Player.m_localPlayer.IsTeleporting()) && Time.realtimeSinceStartup < deadline)
                yield return null;
            if (Player.m_localPlayer == null) { _report.Add("world: player never spawned"); yield break; }
            yield return new WaitForSecondsRealtime(6f);   // let the terrain and the zone around settle
            _report.Add("world: spawned at " + Player.m_localPlayer.transform.position);
        }

        private IEnumerator WorldTest()
        {
            // Each flag is independent, and the scenes run in this fixed order, each wrapped in
            // Safe.
            if (Flag("RESEARCH")) yield return StartCoroutine(Safe(Research()));
            // Measures the bear's own meshes against its skeleton.
            if (Flag("BODY"))     yield return StartCoroutine(Safe(BodyResearch()));
            if (Flag("LOOK"))     yield return StartCoroutine(Safe(LookScene()));
            if (Flag("RIDE"))     yield return StartCoroutine(Safe(RideScene()));
            if (Flag("BAGS"))     yield return StartCoroutine(Safe(BagsScene()));
            if (Flag("STATS"))    yield return StartCoroutine(Safe(StatsScene()));
            if (Flag("CRAFT"))    yield return StartCoroutine(Safe(CraftScene()));
            if (Flag("TAME"))     yield return StartCoroutine(Safe(TameScene()));
            if (Flag("BREED"))    yield return StartCoroutine(Safe(BreedScene()));
            if (Flag("BORN"))     yield return StartCoroutine(Safe(BornScene()));
            if (Flag("SHOTS"))    yield return StartCoroutine(Safe(ShotsScene()));
            if (Flag("SLEEP"))    yield return StartCoroutine(Safe(SleepResearch()));
            if (Flag("SIZES"))    yield return StartCoroutine(Safe(SizesScene()));
            if (Flag("SMASH"))    yield return StartCoroutine(Safe(SmashScene()));
            if (Flag("ROAR"))     yield return StartCoroutine(Safe(RoarScene()));
        }

        // --- scene ---------------------------------------------------------------

        private static void Stand(Player p, Vector3 at)
        {
            // puts the player on the ground at a point, at rest
            at.y = ZoneSystem.instance.GetGroundHeight(at) + 0.1f;
            // The transform and the rigidbody both move, and the velocity is cleared, so physics
            // neither pulls the player back nor carries old motion.
            p.transform.position = at;
            p.m_body.position    = at;
            p.m_body.linearVelocity = Vector3.zero;
        }

        // Removes anything else sitting on the bit of ground a scene is standing in, so a wall
        // or a tree cannot come between a bear and what it is looking at.
        private void ClearArea(Vector3 c, float r)
        {
            var n = 0;
            foreach (var view in UnityEngine.Object.FindObjectsByType<ZNetView>(FindObjectsSortMode.None))
            {
                // Invalid views and any Player are skipped, so the local player is never removed.
                if (view == null || !view.IsValid() || view.GetComponent<Player>() != null) continue;
                if (Utils.DistanceXZ(view.transform.position, c) > r) continue;
                // Only trees, logs, rocks, destructibles, pickables, characters, dropped items and
                // crafting pieces are destroyed; the terrain and other objects stay.
                if (view.GetComponent<TreeBase>() || view.GetComponent<TreeLog>()
                    || view.GetComponent<Destructible>() || view.GetComponent<MineRock>()
                    || view.GetComponent<MineRock5>() || view.GetComponent<Pickable>()
                    || view.GetComponent<Character>() || view.GetComponent<ItemDrop>()
                    || view.GetComponent<CraftingStation>() || view.GetComponent<StationExtension>())
                { view.Destroy(); n++; }
            }
            _report.Add("scene: cleared " + n + " objects");
        }

        // Finds flat, dry meadow in expanding rings around where the player stands.
        private Vector3 FlatSpot(Vector3 from)
        {
            // Searches rings from 30 m out to 890 m in 10 m steps, with 36 points 10° apart on
            // each ring. For example r 30 and i 9 give 90°, a point 30 m along +z from the player.
            var world = WorldGenerator.instance;
            var water = ZoneSystem.instance.m_waterLevel;
            for (float r = 30f; r < 900f; r += 10f)
            for (var i = 0; i < 36; i++)
            {
                var a = i * Mathf.PI * 2f / 36f;
                var c = new Vector3(from.x + Mathf.Cos(a) * r, 0f, from.z + Mathf.Sin(a) * r);
                if (world.GetBiome(c) != Heightmap.Biome.Meadows) continue;
                var ground = world.GetHeight(c.x, c.z);
                // The centre must be meadow at least 2 m above water. Then 12 directions at 6, 12
                // and 20 m must each be meadow, more than 1.5 m above water and within 1.2 m of
                // the centre height.
                var flat = ground > water + 2f;
                for (var k = 0; k < 12 && flat; k++)
                {
                    var ang = k * Mathf.PI / 6f;
                    foreach (var d in new[] { 6f, 12f, 20f })
                    {
                        var p = c + new Vector3(Mathf.Cos(ang), 0f, Mathf.Sin(ang)) * d;
                        var h = world.GetHeight(p.x, p.z);
                        flat &= h > water + 1.5f && Mathf.Abs(h - ground) < 1.2f
                                && world.GetBiome(p) == Heightmap.Biome.Meadows;
                    }
                }
                // The returned y is the generator's height, not the loaded terrain's.
                if (flat) { _report.Add($"scene: flat spot {c.x:0},{c.z:0} at {r:0} m"); return new Vector3(c.x, ground, c.z); }
            }
            _report.Add("scene: no flat spot found");
            // Fallback when no ring has a flat spot: 40 m along +x from the start, at its height.
            return from + new Vector3(40f, 0f, 0f);
        }

        // Teleports and waits until the destination zone is loaded.
        private IEnumerator GoTo(Player p, Vector3 pos)
        {
            // Lands 2 m above the target. The 60 s deadline counts from here; polling starts after
            // a one-second wait, and three more seconds follow once the zone is loaded.
            p.TeleportTo(pos + Vector3.up * 2f, p.transform.rotation, true);
            var deadline = Time.realtimeSinceStartup + 60f;
            yield return new WaitForSecondsRealtime(1.0f);
            while ((p.IsTeleporting() || !ZoneSystem.instance.IsZoneLoaded(pos))
                   && Time.realtimeSinceStartup < deadline)
                yield return null;
            yield return new WaitForSecondsRealtime(3f);
        }

        // A camera pose looking at a target from a bearing, a distance and a height.
        private static Pose Look(Vector3 target, float bearing, float dist, float height)
        {
            // The offset is rotated about Y by the bearing: 0° places the camera along +z from the
            // target, 90° along +x. For example, a target at (0, 1.4, 0) with bearing 90, distance
            // 8 and height 0.8 gives a camera at (8, 2.2, 0) looking back at it.
            var pos = target + Quaternion.Euler(0f, bearing, 0f) * Vector3.forward * dist
                      + Vector3.up * height;
            return new Pose(pos, Quaternion.LookRotation(target - pos));
        }

        // Puts the real game camera where a scene wants it, captures one frame, and puts it back.
        // The game camera is disabled meanwhile, so the main camera keeps the pose it is given.
        private IEnumerator MainShot(string name, Pose pose)
        {
            var cam = Utils.GetMainCamera();
            var gc  = GameCamera.instance;
            if (cam == null) { _report.Add("mainshot: no camera"); yield break; }
            // With GameCamera disabled, nothing moves the camera off the pose set below; the HUD
            // is hidden for the shot.
            if (gc != null) gc.enabled = false;
            if (Hud.instance != null) Hud.instance.m_userHidden = true;

            cam.transform.SetPositionAndRotation(pose.position, pose.rotation);
            var fov = cam.fieldOfView;
            // A fixed 50° field of view gives shots a consistent framing; the player's own setting
            // is put back afterwards.
            cam.fieldOfView = 50f;

            // Two frames render with the new pose, and the capture is requested at the end of the
            // third.
            yield return null;
            yield return null;
            yield return new WaitForEndOfFrame();
            ScreenCapture.CaptureScreenshot(Path.Combine(_out, name + ".png"));
            // Two more frames pass before the camera, field of view and HUD are restored.
            yield return null;
            yield return null;

            cam.fieldOfView = fov;
            if (gc != null) gc.enabled = true;
            if (Hud.instance != null) Hud.instance.m_userHidden = false;
        }

        // Captures the screen as it is.
        private IEnumerator Shot(string name)
        {
            yield return new WaitForEndOfFrame();
            ScreenCapture.CaptureScreenshot(Path.Combine(_out, name + ".png"));
            yield return null;
            yield return null;
        }

        // Texture2D.EncodeToPNG is an ImageConversionModule method that is not loaded unless a
        // scene references it, so the call goes through reflection and nothing else changes.
        private static void SavePng(Texture tex, string path)
        {
            // Blitting into a temporary ARGB32 render texture lets any texture be read back with
            // ReadPixels, whether or not it is readable on the CPU.
            var rt   = RenderTexture.GetTemporary(tex.width, tex.height, 0, RenderTextureFormat.ARGB32);
            Graphics.Blit(tex, rt);
            var prev = RenderTexture.active;
            RenderTexture.active = rt;
            var tex2 = new Texture2D(tex.width, tex.height, TextureFormat.RGBA32, false);
            tex2.ReadPixels(new Rect(0, 0, tex.width, tex.height), 0, 0);
            tex2.Apply();
            // The previous active render texture is restored and the temporary one released, so
            // rendering elsewhere is left as it was.
            RenderTexture.active = prev;
            RenderTexture.ReleaseTemporary(rt);
            File.WriteAllBytes(path, EncodePng(tex2));
            UnityEngine.Object.Destroy(tex2);
        }

        private static byte[] EncodePng(Texture2D tex)
        {
            // Type.GetType returns null when the module is not loaded; then an empty array comes
            // back and SavePng writes an empty file.
            var conv = Type.GetType("UnityEngine.ImageConversion, UnityEngine.ImageConversionModule");
            var m    = conv?.GetMethod("EncodeToPNG", new[] { typeof(Texture2D) });
            return m != null ? (byte[])m.Invoke(null, new object[] { tex }) : new byte[0];
        }

        /// <summary>
        /// A null string is reported as the word "null".
        /// </summary>
        private static string Flat(string s) => s?.Replace('\n', '|') ?? "null";

        // Every mesh under the object, in world space, joined.
        private static Bounds RendererBounds(GameObject go)
        {
            // The first enabled, non-particle renderer seeds the bounds, so a default Bounds at
            // the world origin is never stretched to include it. With no such renderer, a
            // zero-size box at the origin is returned.
            var b = new Bounds();
            var any = false;
            foreach (var r in go.GetComponentsInChildren<Renderer>())
            {
                if (r is ParticleSystemRenderer || !r.enabled) continue;
                if (!any) { b = r.bounds; any = true; }
                else      b.Encapsulate(r.bounds);
            }
            return b;
        }

        // The scene every visual shot is taken in: mid-morning, clear, standing on open meadow.
        private IEnumerator Scene(Player p)
        {
            p.SetGodMode(true);
            EnvMan.instance.m_debugTimeOfDay = true;
            // Fixes the time of day and the weather, so every visual shot is lit the same way.
            EnvMan.instance.m_debugTime      = 0.38f;
            EnvMan.instance.m_debugEnv       = "Clear";

            _spot = FlatSpot(p.transform.position);
            yield return StartCoroutine(GoTo(p, _spot));
            // Once the zone is loaded, the real ground height replaces the generator height
            // FlatSpot returned.
            _spot.y = ZoneSystem.instance.GetGroundHeight(_spot);
            // Clears a 60 m radius, wider than any distance the scenes place bears or cameras at.
            ClearArea(_spot, 60f);
            // stand the player just out of frame of the bear, which is spawned later in front
            Stand(p, _spot + new Vector3(0f, 0f, -9f));
            // Lets the cleared area and the player settle before the caller spawns anything.
            yield return new WaitForSecondsRealtime(1.5f);
        }
    }
}
