using System;
using System.IO;
using System.Linq;
using BearRiding.Dev;
using UnityEngine;
using Xunit;

namespace BearRiding.Tests
{
    /// <summary>
    /// The plugin's own screenshot self-test (issue 12). It reads the game's command line and the environment, so it is
    /// started the way a player would start it: the example host run as a game of its own, with BEARRIDING_SELFTEST set.
    /// </summary>
    [Collection("Game")]
    public class SelfTestTests
    {
        readonly GameFixture _game;

        public SelfTestTests(GameFixture game) => _game = game;

        [Fact]
        public void SelfTestWritesItsReportAndQuitsTheGame()
        {
            string dir = Scratch();
            try
            {
                string output = Path.Combine(dir, "out"), save = Path.Combine(dir, "save");
                var (code, log) = GameFixture.RunExample(output, "-savedir", save, "-gamedir", Path.Combine(dir, "game"));

                Assert.Equal(0, code);
                // No JOIN and no WORLD: just the result line, and the game quit on its own before the host's session.
                Assert.Equal(new[] { "RESULT pass 0 fail 0" }, File.ReadAllLines(Path.Combine(output, "report.txt")));
                Assert.True(Directory.Exists(save), "the -savedir folder is made the game's save folder");
                Assert.DoesNotContain("[Hover]", log);
                Assert.DoesNotContain("needs -savedir", log);
            }
            finally { Directory.Delete(dir, true); }
        }

        [Fact]
        public void SelfTestDoesNotStartWithoutSavedirOrFolder()
        {
            // This game was started without BEARRIDING_SELFTEST: nothing of the self-test is there.
            Assert.Empty(UnityEngine.Object.FindObjectsByType<SelfTest>(FindObjectsSortMode.None));
            Assert.DoesNotContain(_game.StartProblems, p => p.Contains("savedir"));

            string dir = Scratch();
            try
            {
                string output = Path.Combine(dir, "out");
                var (code, log) = GameFixture.RunExample(output, "-gamedir", Path.Combine(dir, "game"));

                // Refused with the error, and the game runs untouched: the host plays its own session to the end.
                Assert.Contains("Self test needs -savedir <scratch folder>; not starting it.", log);
                Assert.False(Directory.Exists(output), "no report folder without -savedir");
                Assert.Contains("The session is over.", log);
                Assert.Equal(0, code);
            }
            finally { Directory.Delete(dir, true); }
        }

        static string Scratch()
        {
            string dir = Path.Combine(Path.GetTempPath(), "BearRiding.Tests", "selftest-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(dir);
            return dir;
        }
    }
}
