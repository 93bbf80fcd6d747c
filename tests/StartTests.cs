/*
 * Checks starting up: how server and client announce themselves, write their config, repair bad
 * config values, and refuse peers whose mod setup differs. Other tests cover turning off beside
 * another revival mod, locking client input until the server has sent the rescue state, and
 * cleaning up when a machine stops. Game.Run and WaitFor return the output text that each
 * assertion searches.
 */
using System.IO;
using System.Linq;
using Xunit;

namespace Tests {
    public class StartTests {
        [Fact]
        public void ServerAndClientStartAndBind() {
            var game = new Game();
            // Startup is checked only once bob reports the rescue state as synchronized, which is
            // also when his controls are released.
            string output = game.Run("new alice server", "new bob client") + game.WaitFor("[bob] [Info   :Attack Rescue] Rescue state synchronized; player controls released.");
            Assert.Contains("[alice] [Info   :Attack Rescue] Attack Rescue 1.0.5 ready", output);
            Assert.Contains("[bob] [Info   :Attack Rescue] Attack Rescue 1.0.5 ready", output);
            // The client writes every server and client setting into its own config file.
            string cfg = File.ReadAllText(Path.Combine(game.Root, "bob", "BepInEx", "config", "local.valheim.attackrescue.cfg"));
            foreach (string key in new[] { "ResetAfterReviveSeconds", "DownedDeathSeconds", "ReviveHitsPerBar", "ReviveRefillDelaySeconds", "ReviveRefillDurationSeconds", "Language", "UIScale" })
                Assert.Contains(key + " = ", cfg);
        }
    
        [Fact]
        public void BadServerValuesFallBackToDefaultsAndUIScaleIsHeld() {
            var game = new Game();
            string folder = Path.Combine(game.Root, "alice", "BepInEx", "config");
            Directory.CreateDirectory(folder);
            // The config is written before the server starts, so bad values from the file and from
            // the config command are both checked.
            File.WriteAllText(Path.Combine(folder, "local.valheim.attackrescue.cfg"), "[Server]\nDownedDeathSeconds = NaN\nReviveHitsPerBar = 0\n[Client]\nUIScale = 9\n");
            string output = game.Run("new alice server", "alice config Server ReviveRefillDelaySeconds -1", "alice config Client UIScale 0.1");
            // Each bad value is logged and replaced: NaN seconds by 120, zero hits by 3, and a
            // negative delay by 5.
            Assert.Contains("[Warning:Attack Rescue] DownedDeathSeconds must be finite and positive; using 120", output);
            Assert.Contains("[Warning:Attack Rescue] ReviveHitsPerBar must be a positive integer; using 3", output);
            Assert.Contains("[Warning:Attack Rescue] ReviveRefillDelaySeconds must be finite and positive; using 5", output);
            Assert.Contains("config Server.ReviveRefillDelaySeconds = 5", output);
            // A UIScale of 0.1 is held at 0.5, and the repaired values are written back to the
            // file.
            Assert.Contains("config Client.UIScale = 0.5", output);
            string cfg = File.ReadAllText(Path.Combine(folder, "local.valheim.attackrescue.cfg"));
            Assert.Contains("DownedDeathSeconds = 120", cfg);
            Assert.Contains("UIScale = 0.5", cfg);
        }

        [Fact]
        public void AnotherRevivalModTurnsThePluginOff() {
            var game = new Game();
            // Started with the secondchance option, the plugin turns itself off, tells the player
            // in a box, and a lethal hit kills as usual.
            string output = game.Run("new alice server secondchance", "wait 0.1", "alice hurt 1000", "alice status");
            Assert.Contains("[Error  :Attack Rescue] Attack Rescue disabled: remove BalrondSecondChance", output);
            Assert.Contains("box: Attack Rescue disabled: another revival mod is active.", output);
            Assert.Contains("alice died", output);
            Assert.Contains(", dead,", output);
        }

        [Fact]
        public void PeersWithoutTheModAreRefusedAfterTwentySeconds() {
            // Two games side by side, so that both 20-second waits run at once.
            var modded = new Game();
            // The modded server gets one vanilla client and one modded client, and the vanilla
            // server gets a modded client.
            string server = modded.Run("new alice server", "new bob client vanilla", "new carol client");
            var vanilla = new Game();
            string client = vanilla.Run("new erin server vanilla", "new dave client");
            // At most 60 waits of 0.5 s each (30 s in total) are made, stopping early once both
            // refused players have left.
            for (int i = 0; i < 60 && !(server.Contains("[bob] Left the world") && client.Contains("[dave] Left the world")); i++) { server += modded.Run("wait 0.5"); client += vanilla.Run("wait 0.5"); }
            Assert.Contains("[alice] [Error  :Attack Rescue] Attack Rescue connection rejected: Required mod handshake missing", server);
            // Bob must not leave before the rejection is logged, which shows the refusal comes
            // from the handshake check.
            Assert.DoesNotContain("[bob] Left the world", server.Substring(0, server.IndexOf("rejected")));
            Assert.Contains("[bob] Left the world", server);
            Assert.Contains("[alice] [Info   :Attack Rescue] Rescue version handshake accepted: 1.0.5", server);
            Assert.Contains("[carol] [Info   :Attack Rescue] Rescue version handshake accepted: 1.0.5", server);
            Assert.Contains("[carol] [Info   :Attack Rescue] Rescue state synchronized; player controls released.", server);
            Assert.DoesNotContain("[carol] Left the world", server);
            Assert.Contains("[dave] [Error  :Attack Rescue] Attack Rescue connection rejected: Required mod handshake missing", client);
            // Neither game may log an error line.
            Assert.DoesNotContain("] error:", server + client);
            client = vanilla.Run("dave status");
            // The refused modded client ends in the main menu with a box asking for the same
            // version everywhere.
            Assert.Contains("in the main menu", client);
            Assert.Contains("box: Attack Rescue: install the same version on every client and server.", client);
        }

        [Fact]
        public void ClientInputStaysLockedUntilTheServerBindsIt() {
            var game = new Game();
            game.Run("new alice server", "new bob client");
            // Right after joining, the client shows the synchronizing text and drops the Interact
            // action, so the actions line is empty.
            string output = game.Run("wait 0", "bob do Interact", "bob status");
            Assert.Contains("hud: Synchronizing rescue state…", output);
            Assert.Contains("actions: \n", output);
            // Once bound, the same action goes through and the synchronizing text is gone.
            output = game.Run("wait 1", "bob do Interact", "bob status");
            Assert.Contains("[bob] [Info   :Attack Rescue] Rescue state synchronized; player controls released.", output);
            Assert.Contains("actions: Interact", output);
            Assert.DoesNotContain("Synchronizing", output);
        }

        [Fact]
        public void StoppedMachineRemovesItsPatchesAndTheOthersGoOn() {
            var game = Game.Pair();
            // Stopping bob must leave no method patched by the plugin and no object behind.
            string output = game.Run("bob stop");
            Assert.Contains("[bob] stopped: 0 methods still patched by Attack Rescue, 0 objects left", output);
            // Alice keeps working after bob stops: a lethal hit still makes her fall.
            output = game.Run("wait 0.5", "alice hurt 1000", "wait 0.3", "alice status");
            Assert.Contains("hud: FALLEN", output);
            Assert.Contains("health 1/100, alive", output);
        }
    }
}
