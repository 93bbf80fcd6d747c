using System.IO;
using Xunit;

namespace Tests {
    public class StartTests {
        [Fact]
        public void ServerAndClientStartAndBind() {
            var game = new Game();
            string output = game.Run("new alice server", "new bob client", "wait 1");
            Assert.Contains("[alice] [Info   :Attack Rescue] Attack Rescue 1.0.5 ready", output);
            Assert.Contains("[bob] [Info   :Attack Rescue] Attack Rescue 1.0.5 ready", output);
            Assert.Contains("[bob] [Info   :Attack Rescue] Rescue state synchronized; player controls released.", output);
            string cfg = File.ReadAllText(Path.Combine(game.Root, "bob", "BepInEx", "config", "local.valheim.attackrescue.cfg"));
            foreach (string key in new[] { "ResetAfterReviveSeconds", "DownedDeathSeconds", "ReviveHitsPerBar", "ReviveRefillDelaySeconds", "ReviveRefillDurationSeconds", "Language", "UIScale" })
                Assert.Contains(key + " = ", cfg);
        }
    }
}
