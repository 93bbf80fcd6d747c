/*
 * Drives a small game through text commands and checks what its status lines show for falling,
 * reviving and dying. Game.Pair gives a game with players alice and bob. Run executes its commands
 * in order and returns the combined output. Each test matches strings from that output, so any
 * change to a HUD, gauge or message wording must be made in both places.
 */
using System.Text.RegularExpressions;
using Xunit;

namespace Tests {
    public class RescueTests {
        [Fact]
        public void LethalDamageMakesThePlayerFall() {
            var game = Game.Pair();
            // A lethal hit leaves bob at 1 health instead of killing him; half a second lets the
            // fall show up in the status.
            string output = game.Run("bob hurt 1000", "wait 0.5", "bob status");
            Assert.Contains("player bob: health 1/100, alive, at (0, 0, 2), emote rest", output);
            // With the default 120-second deadline and 0.5 s already waited, the countdown reads
            // 119 or 120 depending on rounding, so both are accepted.
            Assert.Matches("hud: FALLEN\n.*\n.*hud: Death in 1(19|20)s\n.*hud: Hold E for 3s to give up", output);
            Assert.Matches(@"gauge: timer (99|100)%, segments 114\n", output);
            // The ally's status carries a gauge line for bob as well, so the fallen player's timer
            // is visible to others.
            Assert.Contains("gauge bob: timer", game.Run("alice status"));
        }

        [Fact]
        public void AllyMeleeHitsReviveAndFewerOnlyDrain() {
            var game = Game.Pair();
            // The short wait after the fall comes before the hits; two hits are not enough to
            // revive, because the default is three hits per segment.
            string output = game.Run("bob hurt 1000", "wait 0.3", "alice attack", "alice attack", "wait 0.5", "bob status");
            Assert.Contains("hud: FALLEN", output);
            // 42 is the reading after two accepted hits, set against 114 for a gauge with no
            // progress.
            Assert.Contains("segments 42\n", output);
            // The third hit completes the segment, so bob is revived with 30 health, his rest
            // emote ends and the gauge is gone.
            output = game.Run("alice attack", "wait 0.5", "bob status");
            Assert.Contains("message Center: Revived", output);
            Assert.Contains("health 30/100, alive, at (0, 0, 2), emote none", output);
            Assert.DoesNotContain("gauge", output);
        }

        [Fact]
        public void ProjectilesCountWithin250Units() {
            var game = Game.Pair();
            // At 300 units from the shooter, a projectile hit adds nothing, so the gauge keeps its
            // empty reading of 114.
            string output = game.Run("bob move 0 300", "bob hurt 1000", "wait 0.3", "alice shoot bob", "wait 0.3", "bob status");
            Assert.Contains("segments 114\n", output);
            // At 200 units, three projectile hits count like melee hits and revive bob.
            output = game.Run("bob move 0 200", "wait 0.2", "alice shoot bob", "alice shoot bob", "alice shoot bob", "wait 0.5", "bob status");
            Assert.Contains("message Center: Revived", output);
        }

        [Fact]
        public void ProgressDrainsBackAfterTheRefillDelay() {
            // Delay and refill duration are both set to 1 s, so partial progress is fully gone
            // within 2 s.
            var game = Game.Pair("ReviveRefillDelaySeconds 1", "ReviveRefillDurationSeconds 1");
            string output = game.Run("bob hurt 1000", "wait 0.3", "alice attack", "alice attack", "wait 0.3", "bob status");
            Assert.Contains("segments 42\n", output);
            output = game.Run("wait 2", "bob status");
            Assert.Contains("segments 114\n", output);
        }

        [Fact]
        public void DeadlineEndsTheFallAndRespawnStartsAfresh() {
            // With a 1.5 s deadline, waiting 2.5 s is enough for the fall to end in death without
            // any help.
            var game = Game.Pair("DownedDeathSeconds 1.5");
            string output = game.Run("bob hurt 1000", "wait 2.5", "bob status");
            Assert.Contains("[bob] bob died", output);
            Assert.Contains("health 0/100, dead", output);
            // After respawning, a new fall starts with an empty gauge and a full 1 health, and
            // carries nothing over from the earlier one.
            output = game.Run("bob respawn", "wait 1", "bob hurt 1000", "wait 0.3", "bob status");
            Assert.Contains("health 1/100, alive", output);
            Assert.Contains("segments 114\n", output);
        }

        [Fact]
        public void HoldingUseForThreeSecondsGivesUp() {
            var game = Game.Pair();
            // E is already held when bob falls, so the 3.5 s hold does not count; the second hold
            // lasts only 1.5 s, which is too short.
            string output = game.Run("bob press E", "bob hurt 1000", "wait 3.5", "bob release E", "wait 0.1", "bob press E", "wait 1.5", "bob release E", "wait 0.1", "bob status");
            Assert.Contains("hud: FALLEN", output);
            Assert.DoesNotContain("died", output);
            // A fresh press held past 3 s gives up and kills bob.
            output = game.Run("bob press E", "wait 3.5", "bob status");
            Assert.Contains("[bob] bob died", output);
        }

        [Fact]
        public void SecondFallBeforeTheResetNeedsTwiceTheHits() {
            var game = Game.Pair();
            // The first fall is revived with three hits; 3.5 s is too short for the default reset,
            // so the next fall still remembers it.
            game.Run("bob hurt 1000", "wait 0.3", "alice attack", "alice attack", "alice attack", "wait 3.5");
            string output = game.Run("bob hurt 1000", "wait 0.3", "alice attack", "alice attack", "alice attack", "wait 0.5", "bob status");
            // The second fall shows two segments; three hits fill only the first, so the second
            // still reads 0.
            Assert.Contains("segments 114 0\n", output);
            // Six hits in total, twice the three of the first fall, are needed to revive.
            output = game.Run("alice attack", "alice attack", "alice attack", "wait 0.5", "bob status");
            Assert.Contains("message Center: Revived", output);
        }

        [Fact]
        public void ResetAfterReviveBringsBackOneSegment() {
            // With a 1 s reset, 2 s after the revive the extra segment is gone again and a message
            // says the next fall needs one segment.
            var game = Game.Pair("ResetAfterReviveSeconds 1");
            string output = game.Run("bob hurt 1000", "wait 0.3", "alice attack", "alice attack", "alice attack", "wait 2", "bob status");
            Assert.Contains("message TopLeft: Next fall: 1 segment", output);
        }
    }
}
