/*
 * Checks the rescue state kept across server restarts, including refusing to start when a saved
 * file is damaged. Further tests cover the interplay with a skill-tree passive that saves a player
 * from a lethal hit, and a death from outside while downed. Saved files are read directly from the
 * server's config folder to check their count and that a refusal leaves them untouched.
 */
using System.IO;
using System.Linq;
using Xunit;

namespace Tests {
    public class StateTests {
        [Fact]
        public void ServerKeepsTheFallAcrossARestartAndRefusesADamagedFile() {
            var game = Game.Pair("DownedDeathSeconds 20");
            // Both players fall before alice, the server, stops, and 3 s pass while it is down.
            game.Run("bob hurt 1000", "alice hurt 1000", "wait 0.5", "alice stop", "wait 3");
            game.Run("new alice server");
            game.WaitFor("[bob] [Info   :Attack Rescue] Rescue state synchronized");
            string output = game.Run("wait 0.1", "bob status");
            Assert.Contains("hud: FALLEN", output);
            // With a 20 s deadline and about 3.5 s already gone, bob's countdown reads between 14
            // and 17 s, so the time the server was down is counted.
            Assert.Matches(@"hud: Death in 1[4-7]s\n", output);
            Assert.Contains("gauge bob", game.Run("alice status"));
            game.Run("alice stop");
            string[] files = Directory.GetFiles(Path.Combine(game.Root, "alice", "BepInEx", "config", "AttackRescue"), "*.bin", SearchOption.AllDirectories);
            // One file is saved for each of the two fallen players.
            Assert.Equal(2, files.Length);
            // Every saved file is replaced with the same short record, which cannot be read.
            foreach (string file in files) File.WriteAllBytes(file, new byte[] { 3, 0, 0, 0, 1 });
            output = game.Run("new alice server", "wait 0.5", "alice status");
            Assert.Contains("[alice] [Error  :Attack Rescue] Rescue stopped to preserve state", output);
            Assert.Contains("box: Rescue data error. See BepInEx log.", output);
            // Refusing the damaged files stops the rescue without writing over them, so their
            // bytes stay as they were.
            Assert.All(files, file => Assert.Equal(new byte[] { 3, 0, 0, 0, 1 }, File.ReadAllBytes(file)));
        }

        [Fact]
        public void BerserkerPassiveSavesOnlyAnUndownedPlayer() {
            var game = new Game();
            // With the skilltree option, the first lethal hit is caught by the passive, leaving
            // alice at 1 health and not fallen.
            string output = game.Run("new alice server skilltree", "wait 0.2", "alice hurt 1000", "alice status");
            Assert.Contains("[alice] [Info   :Attack Rescue] CaptainSkillTree berserker compatibility enabled.", output);
            Assert.Contains("health 1/100, alive", output);
            Assert.DoesNotContain("FALLEN", output);
            // A lethal hit 5.2 s later makes alice fall, and holding E then lets her give up and
            // die.
            output = game.Run("alice hurt 1000", "wait 5.2", "alice status");
            Assert.Contains("hud: FALLEN", output);
            output = game.Run("alice press E", "wait 3.5", "alice status");
            Assert.Contains("alice died", output);
            Assert.Contains(", dead,", output);
        }

        [Fact]
        public void OutsideDeathWhileDownedEndsTheFall() {
            var game = Game.Pair();
            // Bob is killed by other means while downed, and the fall ends with that death.
            game.Run("bob hurt 1000", "wait 0.3", "bob kill", "wait 0.5");
            string output = game.Run("bob respawn", "wait 1", "bob status");
            // After respawning, bob has full health and is not fallen.
            Assert.Contains("health 100/100, alive", output);
            Assert.DoesNotContain("FALLEN", output);
        }
    }
}
