/*
 * Drives scripted multiplayer sessions through Game.Run and checks the text it returns. The tests
 * cover a player who is brought down: their input is locked apart from the menu and inventory
 * keys, they take no damage while down or for a short time after the rescue, and monsters stop
 * targeting them. They also check that allies get a gauge only for a downed player who is near and
 * in front, and that the HUD text follows the chosen language. Each test starts from its own Game,
 * and its commands run in the order given.
 */
using Xunit;

namespace Tests {
    public class GuardTests {
        [Fact]
        public void DownedInputIsLockedButMenuAndInventoryOpen() {
            var game = Game.Pair();
            game.Run("bob hurt 1000", "wait 0.3");
            string output = game.Run("bob press W", "bob press Q", "bob attack", "wait 0.3");
            foreach (string action in new[] { "Interact", "UseItem", "DropItem", "TeleportTo", "PlacePiece", "RemovePiece", "TryPlacePiece", "ConsumeItem", "Dodge" })
                output += game.Run("bob do " + action);
            output += game.Run("bob press Escape", "bob press Tab", "wait 0.1", "bob status");
            Assert.Contains("at (0, 0, 2)", output);
            // The keys still show as held, but only the Inventory and Menu buttons get through,
            // and none of the attempted actions is recorded.
            Assert.Contains("keys: Escape Tab\n", output);
            Assert.Contains("buttons: Inventory Menu\n", output);
            Assert.Contains("menu open", output);
            Assert.Contains("inventory open", output);
            Assert.Contains("actions: \n", output);
            // W and Q are still held from before. After the rescue by alice's three attacks, W
            // moves bob away from (0, 0, 2) as Forward, while Q yields no button. The attack and
            // the Dodge are now recorded.
            output = game.Run("bob release Escape", "bob release Tab", "alice attack", "alice attack", "alice attack", "wait 0.3", "bob attack", "bob do Dodge", "wait 0.3", "bob status");
            Assert.Contains("keys: Q W\n", output);
            Assert.Contains("buttons: Forward\n", output);
            Assert.DoesNotContain("at (0, 0, 2)", output);
            Assert.Contains("actions: Dodge StartAttack\n", output);
        }

        [Fact]
        public void NoDamageWhileDownedNorRightAfterTheRescue() {
            var game = Game.Pair();
            string output = game.Run("bob hurt 1000", "wait 0.3", "bob hurt 0.5", "bob status");
            // The 0.5 hit is ignored while bob is down, so his health stays at 1.
            Assert.Contains("health 1/100, alive", output);
            output = game.Run("alice attack", "alice attack", "alice attack", "wait 0.3", "bob hurt 10", "bob status");
            // The 10 taken right after the rescue is ignored: it is still 30 here, and only 3
            // seconds later does the same hit bring it to 20.
            Assert.Contains("health 30/100, alive", output);
            output = game.Run("wait 3", "bob hurt 10", "bob status");
            Assert.Contains("health 20/100, alive", output);
        }

        [Fact]
        public void MonstersLeaveDownedPlayersAlone() {
            var game = new Game();
            string output = game.Run("new alice server", "alice monster 0 5", "wait 0.2", "alice status");
            Assert.Contains("monster at (0, 0, 5) targets alice", output);
            output = game.Run("alice hurt 1000", "wait 0.2", "alice monster 0 3", "wait 1.2", "alice status");
            // The monster that was already targeting alice drops her once she is down. One spawned
            // at distance 3 afterwards never picks her up.
            Assert.Contains("monster at (0, 0, 5) targets nothing", output);
            Assert.Contains("monster at (0, 0, 3) targets nothing", output);
        }

        [Fact]
        public void AlliesSeeADownedPlayerInFrontAndNear() {
            var game = Game.Pair();
            string output = game.Run("bob move 0 60", "bob hurt 1000", "wait 0.3", "alice status");
            Assert.Contains("gauge bob: timer", output);
            output = game.Run("bob move 0 -5", "wait 0.2", "alice status", "bob move 0 150", "wait 0.2", "alice status");
            // At 0 -5 (behind) or 0 150 (far), neither status call may show bob's gauge.
            Assert.DoesNotContain("gauge bob", output);
            output = game.Run("new dave dedicated", "wait 0.2", "dave status");
            // A dedicated server still loads the plugin but shows no HUD.
            Assert.Contains("[dave] [Info   :Attack Rescue] Attack Rescue 1.0.5 ready", output);
            Assert.Contains("[dave] hud off", output);
        }

        [Fact]
        public void TextsFollowTheLanguage() {
            var game = new Game();
            string output = game.Run("new alice server", "alice lang Russian", "wait 0.2", "alice hurt 1000", "wait 0.2", "alice status");
            Assert.Contains("hud: ПРИ СМЕРТИ", output);
            Assert.Contains("hud: Удерживайте E 3 с, чтобы сдаться", output);
            // A language with no texts of its own, Klingon here, falls back to the English one.
            foreach (var (language, text) in new[] { ("Chinese", "已倒地"), ("Portuguese_Brazilian", "CAÍDO"), ("Spanish", "ABATIDO"), ("Klingon", "FALLEN") })
                Assert.Contains("hud: " + text, game.Run("alice config Client Language " + language, "wait 0.1", "alice status"));
        }
    }
}
