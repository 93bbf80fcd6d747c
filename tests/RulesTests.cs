/*
 * Tests RescueState, StateStore and Texts directly, without running the game. RescueState is
 * driven through Down, Hit, Tick, Die and AcknowledgeDeath, with explicit times in seconds.
 * Encode, Decode and Read turn it into bytes and back, and Record builds hand-made records of
 * older formats for migration and rejection checks. Texts is checked for how it handles language
 * names and the keys that each language must contain.
 */
using System;
using System.IO;
using AttackRescue;
using Xunit;

namespace Tests {
    public class RulesTests {
        /// <summary>
        /// Round numbers are chosen so that derived times are easy to trace: a fall at 1000 has its
        /// deadline at 1100, and a revive at 1002 resets at 1052.
        /// </summary>
        private static readonly RescueRules Rules = new RescueRules { DeathSeconds = 100, HitsPerBar = 2, RefillDelaySeconds = 5, RefillDurationSeconds = 4, ResetSeconds = 50 };

        [Fact]
        public void HitsCountOncePerAttackerAndTokenInTheCurrentEpisode() {
            var s = new RescueState { PlayerId = 7 };
            // Downing at 1000 opens episode 1 with one segment and the deadline at 1000 + 100; a
            // second Down while already downed is refused.
            Assert.True(s.Down(1000, Rules));
            Assert.Equal((RescuePhase.Downed, 1, 1100.0, 1L), (s.Phase, s.Bars, s.Deadline, s.Episode));
            Assert.False(s.Down(1001, Rules));
            // Refused hits: the wrong episode, an attacker equal to the player's own id 7,
            // attacker 0, an empty token, a 97-character token, and damage that is zero, negative,
            // NaN or infinite.
            Assert.False(s.Hit(1001, 0, 8, "a", 5));
            Assert.False(s.Hit(1001, 1, 7, "a", 5));
            Assert.False(s.Hit(1001, 1, 0, "a", 5));
            Assert.False(s.Hit(1001, 1, 8, "", 5));
            Assert.False(s.Hit(1001, 1, 8, new string('x', 97), 5));
            foreach (float damage in new[] { 0f, -1f, float.NaN, float.PositiveInfinity }) Assert.False(s.Hit(1001, 1, 8, "a", damage));
            Assert.True(s.Hit(1001, 1, 8, "a", 5));
            // The same attacker and token pair counts only once, while the same token from another
            // attacker counts again, which completes the two-hit segment.
            Assert.False(s.Hit(1001, 1, 8, "a", 5));
            Assert.True(s.Hit(1002, 1, 9, "a", 5));
            // The revive at 1002 sets ResetAt to 1002 + 50 and makes the player immune until 1005,
            // so a Down at 1004.5 is refused.
            Assert.Equal((RescuePhase.Alive, 1005.0, 1052.0), (s.Phase, s.ImmuneUntil, s.ResetAt));
            Assert.False(s.Down(1004.5, Rules));
            // Each of these falls ends in Die and AcknowledgeDeath, and a death clears the fall
            // count, so the next Down still has one segment.
            for (int fall = 0; fall < 3; fall++) { Assert.True(s.Down(2000 + fall * 10, Rules)); s.Die(); s.AcknowledgeDeath(); }
            Assert.True(s.Down(3000, Rules));
            Assert.Equal(1, s.Bars);
            // Two different tokens from attacker 8 count as two hits and revive the player.
            s.Hit(3001, s.Episode, 8, "b", 1); s.Hit(3001, s.Episode, 8, "c", 1);
            // Falls inside the reset window add a segment each (2, then 3, then 3 again, since the
            // count stops at 3), and each one is revived with segments times two hits.
            for (int fall = 0; fall < 3; fall++) { Assert.True(s.Down(3010 + fall * 10, Rules)); Assert.Equal(Math.Min(3, fall + 2), s.Bars); for (int h = 0; h < s.Bars * 2; h++) s.Hit(3011 + fall * 10, s.Episode, 8, "t" + h, 1); }
        }

        [Fact]
        public void TickDrainsResetsAndLetsTheDeadlineWin() {
            var s = new RescueState { PlayerId = 7 };
            // One hit out of two leaves progress at 1 until the 5 s refill delay has passed.
            s.Down(100, Rules); s.Hit(100, 1, 8, "a", 1);
            Assert.Equal(1, s.ProgressAt(105));
            // A full segment of 2 hits drains in 4 s, which is 0.5 per second, so progress is 0.5
            // at 106 and 0 at 107.
            Assert.Equal(0.5, s.ProgressAt(106));
            // Tick returns true only when the state changes, and each change raises Revision by
            // one.
            Assert.False(s.Tick(106));
            long revision = s.Revision;
            Assert.True(s.Tick(107));
            Assert.Equal((0.0, revision + 1, RescuePhase.Downed), (s.Progress, s.Revision, s.Phase));
            s.Hit(150, 1, 8, "b", 1);
            // Tick at the deadline of 200 kills the player even though a hit was made at 150, so
            // the deadline wins over partial progress.
            Assert.True(s.Tick(200));
            Assert.Equal(RescuePhase.Dead, s.Phase);
            // Die is refused on an already dead player, and the death can be acknowledged only
            // once, which returns the player to Alive with no segments.
            Assert.False(s.Die());
            Assert.True(s.AcknowledgeDeath());
            Assert.False(s.AcknowledgeDeath());
            Assert.Equal((RescuePhase.Alive, 0), (s.Phase, s.Bars));
            // The two hits in episode 2 revive at 300, so the segment count stays until 300 + 50
            // and Tick clears it and ResetAt at 350.
            s.Down(300, Rules); s.Hit(300, 2, 8, "a", 1); s.Hit(300, 2, 9, "a", 1);
            Assert.False(s.Tick(349));
            Assert.True(s.Tick(350));
            Assert.Equal((0, 0.0), (s.Bars, s.ResetAt));
        }

        /// <summary>
        /// Writes the format number, then fixed header fields with player id 7, episode 2, a Downed
        /// phase, two segments and a deadline of 500. The fields for that format come next,
        /// followed by one hit key written as "8:a".
        /// </summary>
        private static byte[] Record(int format, Action<BinaryWriter> fields) {
            var m = new MemoryStream(); var w = new BinaryWriter(m);
            w.Write(format); w.Write(7L); w.Write(4L); w.Write(2L); w.Write((int)RescuePhase.Downed); w.Write(2); w.Write(500.0); w.Write(0.0); w.Write(0.0);
            fields(w); w.Write(1); w.Write("8:a");
            return m.ToArray();
        }

        [Fact]
        public void OlderSaveFormatsLoadAndBadRecordsAreRejected() {
            var s = new RescueState { PlayerId = 7 };
            s.Down(100, Rules); s.Hit(101, 1, 8, "a", 1);
            // An encoded state decodes with the same deadline, progress, last hit time and rules,
            // including the hit already made by attacker 8 with token a.
            RescueState copy = RescueState.Decode(s.Encode());
            Assert.Equal((s.Deadline, s.Progress, 4.0, s.LastHitAt), (copy.Deadline, copy.Progress, copy.Rules.RefillDurationSeconds, copy.LastHitAt));
            Assert.False(copy.Hit(102, 1, 8, "a", 1));
            // A format 2 record is read with its own hits-per-bar value of 3 and last hit at 90,
            // and its stored hit key still blocks attacker 8 with token a in episode 2.
            RescueState v2 = RescueState.Decode(Record(2, w => { w.Write(3L); w.Write(600.0); w.Write(120.0); w.Write(3); w.Write(5.0); w.Write(90.0); }));
            Assert.Equal((3.0, 3, 90.0, 3.0), (v2.Progress, v2.Rules.HitsPerBar, v2.LastHitAt, v2.Rules.RefillDurationSeconds));
            Assert.False(v2.Hit(91, 2, 8, "a", 1));
            byte[] v1 = Record(1, w => { w.Write(40.0); w.Write(600.0); w.Write(120.0); w.Write(25f); });
            // Read starts after the four-byte format number and takes the current rules, which
            // format 1 uses: progress restarts at 0 while the stored deadline of 500 is kept.
            using (var r = new BinaryReader(new MemoryStream(v1, 4, v1.Length - 4))) {
                RescueState migrated = RescueState.Read(r, 1, Rules);
                Assert.Equal((0.0, 2, 4.0, 500.0), (migrated.Progress, migrated.Rules.HitsPerBar, migrated.Rules.RefillDurationSeconds, migrated.Deadline));
            }
            // Rejected records: format 1 with a negative first field, an unknown format 4, format
            // 2 with 7 in place of 3, and format 3 with a NaN last field.
            Assert.Throws<InvalidDataException>(() => RescueState.Decode(Record(1, w => { w.Write(-1.0); w.Write(600.0); w.Write(120.0); w.Write(25f); })));
            Assert.Throws<InvalidDataException>(() => RescueState.Decode(Record(4, w => { })));
            Assert.Throws<InvalidDataException>(() => RescueState.Decode(Record(2, w => { w.Write(7L); w.Write(600.0); w.Write(120.0); w.Write(3); w.Write(5.0); w.Write(90.0); })));
            Assert.Throws<InvalidDataException>(() => RescueState.Decode(Record(3, w => { w.Write(1.0); w.Write(600.0); w.Write(120.0); w.Write(3); w.Write(5.0); w.Write(90.0); w.Write(double.NaN); })));
        }

        [Fact]
        public void StoreRoundTripsAndRefusesAnotherPlayersFile() {
            string folder = Directory.CreateTempSubdirectory("attack-rescue-").FullName;
            var store = new StateStore(folder);
            // Loading a player with no file gives a fresh Alive state for that id.
            Assert.Equal((7L, RescuePhase.Alive), (store.Load(7).PlayerId, store.Load(7).Phase));
            var s = new RescueState { PlayerId = 7 };
            s.Down(100, Rules); store.Save(s); s.Die(); store.Save(s);
            Assert.Equal((RescuePhase.Dead, s.Revision), (store.Load(7).Phase, store.Load(7).Revision));
            // Saving over an existing file keeps the earlier one as a .bak copy.
            Assert.True(File.Exists(Path.Combine(folder, "7.bin.bak")));
            // The copied file still holds player id 7, so loading it as player 9 throws instead of
            // handing one player another player's state.
            File.Copy(Path.Combine(folder, "7.bin"), Path.Combine(folder, "9.bin"));
            Assert.Throws<InvalidDataException>(() => store.Load(9));
        }

        [Fact]
        public void TextsFallBackToEnglishAndToTheKey() {
            // Language names are accepted in several forms, such as full English names, hyphen or
            // underscore locale codes.
            Assert.Equal("Death in 12s", Texts.Get("English", "time", 12));
            Assert.Equal("Morte em 5s", Texts.Get("pt-BR", "time", 5));
            Assert.Equal("已倒地", Texts.Get("zh_CN", "down"));
            Assert.Equal("ABATIDO", Texts.Get("Spanish", "down"));
            // A null or unknown language falls back to English, and an unknown key comes back as
            // the key itself.
            Assert.Equal("FALLEN", Texts.Get(null, "down"));
            Assert.Equal("FALLEN", Texts.Get("Klingon", "down"));
            Assert.Equal("nokey", Texts.Get("Russian", "nokey"));
            // Without arguments, the {0} placeholder is returned as it is.
            Assert.Equal("Hold {0} for 3s to give up", Texts.Get("English", "giveup"));
            // Every language must list one string per entry in Texts.Keys.
            foreach (string[] texts in Texts.Languages.Values) Assert.Equal(Texts.Keys.Length, texts.Length);
        }
    }
}
