using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using BearRiding.Gameplay;
using UnityEngine;
using Xunit;
using Object = UnityEngine.Object;

// The engine and the game are one static world: no two tests may step it at once.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace BearRiding.Tests
{
    [CollectionDefinition("Game")]
    public class GameCollection : ICollectionFixture<GameFixture> { }

    /// <summary>
    /// The game with the plugin, started once for the whole run by the example host in a fresh game folder, and a few
    /// helpers the job tests share. Tests that change the world or a setting put it back.
    /// </summary>
    public sealed class GameFixture : IDisposable
    {
        public string GameDir { get; }
        public string ConfigFile => Path.Combine(BepInEx.Paths.ConfigPath, BearRidingPlugin.PluginGuid + ".cfg");
        public Player Player => Player.m_localPlayer;
        /// <summary>What the player was told, newest last ("[Center] text").</summary>
        public List<string> Messages => MessageHud.instance.m_messages;
        /// <summary>The errors and warnings logged while the game started.</summary>
        public List<string> StartProblems { get; }

        public GameFixture()
        {
            GameDir = Path.Combine(Path.GetTempPath(), "BearRiding.Tests", Guid.NewGuid().ToString("N"));
            Host.Start(new[] { "BearRiding.Tests" }, GameDir);
            StartProblems = Host.Problems.ToList();
        }

        /// <summary>The run's game folder goes when the run is over.</summary>
        public void Dispose()
        {
            try { Directory.Delete(GameDir, true); } catch (IOException) { }
        }

        public static void Frames(int count) { for (int i = 0; i < count; i++) Engine.Step(); }
        public static void Run(float seconds) => Engine.Run(seconds);
        public static bool RunUntil(Func<bool> done, float seconds) => Host.RunUntil(done, seconds);

        /// <summary>A live copy of a registered prefab at a point on the ground, turned by yaw degrees.</summary>
        public static GameObject Spawn(string prefab, Vector3 at, float yaw = 0f)
        {
            GameObject source = ZNetScene.instance.GetPrefab(prefab) ?? ObjectDB.instance.GetItemPrefab(prefab)
                ?? throw new ArgumentException("no prefab " + prefab);
            return Object.Instantiate(source, at, Quaternion.Euler(0f, yaw, 0f));
        }

        /// <summary>A tame bear, decided ordinary or Bearborn at once, standing still; its components have started.</summary>
        public static BearGear TameBear(Vector3 at, float yaw = 0f, bool born = false, string prefab = "Bjorn")
        {
            GameObject bear = Spawn(prefab, at, yaw);
            bear.GetComponent<ZNetView>().GetZDO().Set(Keys.Born, born ? 1 : -1, false);
            bear.GetComponent<Tameable>().Tame();
            bear.GetComponent<MonsterAI>().SetFollowTarget(null);
            Frames(2);
            return bear.GetComponent<BearGear>();
        }

        /// <summary>Puts an item into the player's inventory, crafted by the player at that quality.</summary>
        public ItemDrop.ItemData Give(string prefab, int quality = 1, int amount = 1) =>
            Player.GetInventory().AddItem(prefab, amount, quality, 0, Player.GetPlayerID(), Player.GetPlayerName());

        /// <summary>Stands the player at a point, looking at another (as the player would turn to it).</summary>
        public void Stand(Vector3 at, Vector3 lookAt) => Host.Stand(Player, at, lookAt);

        /// <summary>Uses a saddled bear's seat from its left side; true once the player rides it.</summary>
        public bool Mount(BearGear bear)
        {
            Stand(bear.transform.position - bear.transform.right * 2.5f, bear.transform.position);
            bear.Saddle.Interact(Player, false, false);
            return RunUntil(() => Player.IsRiding() && bear.IsRidden, 1f);
        }

        /// <summary>The player's keys for one step, as the game's input hands them to the player (a rider's go to the bear).</summary>
        public void Press(Vector3 move = default, bool attack = false, bool secondary = false, bool jump = false, bool run = false) =>
            Player.SetControls(move, attack, attack, secondary, secondary, false, false, jump, false, run, false, false);

        /// <summary>
        /// Runs the start (the example, built beside the tests) as a game of its own, without the caller's self-test
        /// flags, and BEARRIDING_SELFTEST set when a folder is given; its exit code and all it printed.
        /// </summary>
        public static (int code, string log) RunExample(string selfTestFolder, params string[] args)
        {
            var start = new ProcessStartInfo(Environment.GetEnvironmentVariable("DOTNET_HOST_PATH") ?? "dotnet")
            {
                WorkingDirectory = AppContext.BaseDirectory,
                RedirectStandardOutput = true,
                RedirectStandardError = true,
            };
            start.ArgumentList.Add(Path.Combine(AppContext.BaseDirectory, "example.dll"));
            foreach (string a in args) start.ArgumentList.Add(a);
            foreach (string key in start.Environment.Keys.Where(k => k.StartsWith("BEARRIDING_SELFTEST")).ToList())
                start.Environment.Remove(key);
            if (selfTestFolder != null) start.Environment["BEARRIDING_SELFTEST"] = selfTestFolder;

            using Process game = Process.Start(start);
            var stdout = game.StandardOutput.ReadToEndAsync();
            var stderr = game.StandardError.ReadToEndAsync();
            if (!game.WaitForExit(180_000))
            {
                game.Kill(true);
                Assert.Fail("the game did not quit within three minutes");
            }
            return (game.ExitCode, stdout.Result + stderr.Result);
        }

        /// <summary>Removes what a test spawned, at once.</summary>
        public static void Remove(Component c)
        {
            if (c == null) return;
            ZNetView view = c.GetComponent<ZNetView>();
            if (view != null && view.IsValid()) view.Destroy(); else Object.Destroy(c.gameObject);
            Frames(1);
        }
    }
}
