using System.IO;
using System.Linq;
using Example;

namespace Tests {
    /// <summary>
    /// One example host with its own folder, driven by typed commands.
    /// </summary>
    public sealed class Game {
        public readonly string Root = Directory.CreateTempSubdirectory("attack-rescue-").FullName;
        private readonly Host host;
        public Game() { host = new Host(Root); }
        public string Run(params string[] lines) { return string.Concat(lines.Select(host.Run)); }
        /// <summary>
        /// Runs frames until the machines print this text, for at most 10 seconds.
        /// </summary>
        public string WaitFor(string text) {
            string output = "";
            for (int i = 0; i < 100 && !output.Contains(text); i++) output += Run("wait 0.1");
            Xunit.Assert.Contains(text, output);
            return output;
        }

        /// <summary>
        /// A server alice with these Server settings, and a client bob beside her, bound.
        /// </summary>
        public static Game Pair(params string[] serverSettings) {
            var game = new Game();
            game.Run("new alice server");
            game.Run(serverSettings.Select(s => "alice config Server " + s).ToArray());
            game.Run("new bob client", "bob move 0 2");
            game.WaitFor("[bob] [Info   :Attack Rescue] Rescue state synchronized");
            return game;
        }
    }
}
