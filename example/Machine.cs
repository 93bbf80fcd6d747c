/*
 * Wraps one game process behind a single string-in, string-out command function. Start builds the
 * machine, which takes its name and kind from its first two words, points the config path at its
 * own folder, adds the chosen plugins as components and, unless it is a client, enters a world at
 * once. The Command delegate it returns is the host's only handle afterwards. Run carries out each
 * command, and its effects come back only as log lines: the Debug sink collects them in a buffer
 * that Command returns and clears. Frame drives one tick: queued clicks, then buttons, the network
 * pump, the player's controls and movement, in that order. Status, ShowHud and Gauge turn the
 * player, the menus, the HUD tree and the monsters into log lines.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.Loader;
using System.Text;
using BepInEx;
using BepInEx.Bootstrap;
using HarmonyLib;
using UnityEngine;
using UnityEngine.UI;

namespace Example {
    /// <summary>
    /// One game process, loaded in its own AssemblyLoadContext: it does BepInEx's loading, runs
    /// the game's frames and takes the host's commands. It talks to the host only in strings.
    /// </summary>
    public sealed class Machine {
        /// <summary>
        /// name is the first start word and labels the log lines and the config folder. kind is the
        /// second word and is compared only with "dedicated" and "client"; any other value gives a
        /// listening server that also has a player.
        /// </summary>
        private readonly string name, kind;
        /// <summary>
        /// Both come from name through StableId, so a machine started again under the same name
        /// gets the same session and player ids.
        /// </summary>
        private readonly long uid, playerId;
        /// <summary>
        /// Collects every logged line until the next Command returns the text and clears it.
        /// </summary>
        private readonly StringBuilder output = new StringBuilder();
        /// <summary>
        /// port stays 0 unless this machine listens as a server. clicks counts the attack clicks
        /// that have been queued but that Frame has not yet played out.
        /// </summary>
        private int port, clicks;
        /// <summary>
        /// The last ZDO number used in this session. It is incremented before use, so the first ZDO
        /// gets 1 and each respawn gets a new id.
        /// </summary>
        private uint lastZDO;
        /// <summary>
        /// True while a queued click is holding Mouse0 for the current frame.
        /// </summary>
        private bool clicking;
        /// <summary>
        /// Where SpawnPlayer puts the local player: the origin at first, then wherever the player
        /// stood when it last left the world or respawned.
        /// </summary>
        private Vector3 spawnPoint;

        /// <summary>
        /// Each call takes one command line and returns the log text produced since the previous
        /// call.
        /// </summary>
        public static Func<string, string> Start(string root, string[] words) { return new Machine(root, words).Command; }

        /// <summary>
        /// words needs at least the name and the kind, or the indexing throws; later words are
        /// flags such as vanilla, secondchance or skilltree.
        /// </summary>
        private Machine(string root, string[] words) {
            name = words[0]; kind = words[1];
            uid = StableId("session " + name); playerId = StableId("player " + name);
            // From here on, every log line lands in output with a prefix; for a machine named m1
            // it reads "[m1] Left the world" followed by a newline.
            UnityEngine.Debug.Sink = line => output.Append('[').Append(name).Append("] ").Append(line).Append('\n');
            // This must be set before any plugin is added, because the BaseUnityPlugin constructor
            // builds its ConfigFile path from it. Each machine therefore has its own config files
            // under root/name/BepInEx/config.
            Paths.ConfigPath = Path.Combine(root, name, "BepInEx", "config");
            Directory.CreateDirectory(Paths.ConfigPath);
            if (kind == "dedicated") SystemInfo.graphicsDeviceType = UnityEngine.Rendering.GraphicsDeviceType.Null;
            Localization.instance = new Localization();
            var plugins = new List<Type>();
            if (words.Contains("secondchance")) plugins.Add(typeof(BalrondSecondChance.Launch));
            if (words.Contains("skilltree")) plugins.Add(typeof(CaptainSkillTree.SkillTreeMod));
            if (!words.Contains("vanilla")) plugins.Add(typeof(AttackRescue.Plugin));
            // Soft dependencies load first, as BepInEx orders them.
            foreach (Type type in plugins) {
                BepInPlugin info = type.GetCustomAttribute<BepInPlugin>();
                // Registering under the GUID is what lets the config command find the plugin's
                // Config. A second plugin with the same GUID replaces the first.
                Chainloader.PluginInfos[info.GUID] = new PluginInfo { Instance = (BaseUnityPlugin)new GameObject(info.Name).AddComponent(type) };
            }
            // A first frame with no per-frame work, before any world exists.
            Engine.RunFrame(null);
            // Servers and dedicated machines enter their world at once; the port argument is
            // unused for them because they listen. A client stays in the main menu until a join
            // command.
            if (kind != "client") EnterWorld(0);
        }

        /// <summary>
        /// A 64-bit FNV-1a style hash over the string's UTF-16 chars. Unlike string.GetHashCode,
        /// which varies between processes, it gives the same ids on every run. The shift clears the
        /// top bit, so the result is never negative.
        /// </summary>
        private static long StableId(string text) {
            ulong hash = 14695981039346656037;
            foreach (char c in text) hash = (hash ^ c) * 1099511628211;
            return (long)(hash >> 1);
        }

        private void EnterWorld(int serverPort) {
            // The ZNet is created first because its Awake sets ZNet.instance and a new ZDOMan,
            // which SpawnPlayer needs.
            ZNet net = new GameObject("ZNet").AddComponent<ZNet>();
            net.m_isServer = kind != "client"; net.m_uid = uid; net.m_worldUID = StableId("world " + name);
            if (kind != "dedicated") {
                // The camera comes before the player because Frame moves the first camera it finds
                // and throws if there is none.
                new GameObject("Main Camera").AddComponent<Camera>();
                SpawnPlayer();
            }
            // A server keeps the port the OS chose, for the port command. A client connects on
            // loopback and sends its peer info right away.
            if (net.m_isServer) port = net.Listen(); else net.Connect(serverPort);
        }

        private void SpawnPlayer() {
            // Each ZDOID pairs the session uid with the next number, so a respawned player has a
            // new id and peers replace their copy of it.
            ZDO zdo = ZDOMan.instance.CreateNewZDO(new ZDOID(uid, ++lastZDO), uid);
            zdo.Set(ZDOVars.s_playerID, playerId); zdo.Set(ZDOVars.s_playerName, name); zdo.SetPosition(spawnPoint);
            Player.m_localPlayer = Player.Spawn(zdo);
        }

        /// <summary>
        /// Back to the main menu: the world's objects go, the plugins stay.
        /// </summary>
        private void LeaveWorld() {
            // Remembers the player's position so that joining again spawns it in the same place.
            if (Player.m_localPlayer) spawnPoint = Player.m_localPlayer.transform.position;
            // FindObjectsOfType<Character> also catches monsters and remote players. Destroying
            // the ZNet runs its OnDestroy, which disconnects every peer and stops the listener.
            // Plugin objects are not in this list and survive.
            foreach (Component c in UnityEngine.Object.FindObjectsOfType<Character>().Cast<Component>().Concat(UnityEngine.Object.FindObjectsOfType<Camera>()).Append(ZNet.instance))
                UnityEngine.Object.Destroy(c.gameObject);
            UnityEngine.Debug.Log("Left the world");
        }

        private void Frame() {
            Engine.RunFrame(() => {
                // A click holds the attack button for one frame.
                if (clicking) { Input.held.Remove(KeyCode.Mouse0); clicking = false; }
                else if (clicks > 0) { clicks--; Input.held.Add(KeyCode.Mouse0); clicking = true; }
                // This must run after the click logic has changed the held keys. It moves the last
                // frame's buttons into before and rebuilds pressed, so GetButtonDown is true only
                // on the first frame a key is held. With two queued clicks, Attack goes down on
                // frames one and three and up on frames two and four.
                ZInput.InternalUpdate();
                // Menu and Inventory toggle on the frame their key goes down, not on every frame
                // it stays held.
                if (ZInput.GetButtonDown("Menu")) Menu.m_visible = !Menu.m_visible;
                if (ZInput.GetButtonDown("Inventory")) InventoryGui.m_visible = !InventoryGui.m_visible;
                if (ZNet.instance) {
                    ZNet.instance.Pump();
                    // A client whose server link was just dropped by Pump goes back to the main
                    // menu; a server never leaves on its own.
                    if (!ZNet.instance.IsServer() && ZNet.instance.GetServerPeer() == null) LeaveWorld();
                }
                Player player = Player.m_localPlayer;
                if (player) {
                    UnityEngine.Object.FindObjectsOfType<Camera>().First().transform.position = player.transform.position + Vector3.up * 2f;
                    // The player only moves forward, one unit along z, and only while Forward is
                    // held. Attack and jump fire on the frame their button goes down; every other
                    // control is off.
                    player.SetControls(ZInput.GetButton("Forward") ? new Vector3(0, 0, 1) : Vector3.zero, ZInput.GetButtonDown("Attack"), false, false, false, false, false,
                        ZInput.GetButtonDown("Jump"), false, false, false, false);
                }
                // The loop walks a copy of the list, since a character can be destroyed during the
                // loop; a destroyed one tests false and is skipped. At speed 4 and a step of 0.5
                // seconds, a character moves 2 units.
                foreach (Character character in Character.s_characters.ToArray()) if (character) character.CustomFixedUpdate(Time.unscaledDeltaTime);
            });
        }

        private string Command(string line) {
            // Empty entries are dropped, so extra spaces do no harm, and a blank line runs nothing
            // but still returns the buffered output.
            string[] w = line.Split(' ', StringSplitOptions.RemoveEmptyEntries);
            // port is answered with the bare number, and the log buffer is kept for the next
            // command.
            if (line == "port") return port.ToString(CultureInfo.InvariantCulture);
            try {
                if (w.Length > 0 && !Run(w)) UnityEngine.Debug.Log("cannot do: " + line);
            } catch (Exception e) {
                // Any failure, such as a missing word or a number that does not parse, becomes one
                // error line. When a reflected call fails, the inner exception's message is
                // reported.
                UnityEngine.Debug.Log("error: " + (e is TargetInvocationException ? e.InnerException : e).Message);
            }
            // The reply holds every line logged during this command, plus any left over from
            // earlier, and the buffer then starts empty.
            string result = output.ToString(); output.Clear(); return result;
        }

        /// <summary>
        /// Invariant culture makes "1.5" parse the same under any locale. Bad text throws, and
        /// Command turns that into an error line.
        /// </summary>
        private static float Number(string text) { return float.Parse(text, CultureInfo.InvariantCulture); }

        private bool Run(string[] w) {
            Player player = Player.m_localPlayer;
            switch (w[0]) {
                case "frame": Frame(); return true;
                case "status": Status(); return true;
                // join is ignored while a world is open, yet still counts as done.
                case "join": if (!ZNet.instance) EnterWorld(int.Parse(w[1], CultureInfo.InvariantCulture)); return true;
                case "press": case "release":
                    KeyCode key = Input.Parse(w[1]);
                    // An unknown key name gives None, and the command is refused.
                    if (key == KeyCode.None) return false;
                    if (w[0] == "press") Input.held.Add(key); else Input.held.Remove(key);
                    return true;
                case "lang": Localization.instance.SetLanguage(w[1]); return true;
                case "config":
                    // Searches every registered plugin's config for this section and key and takes
                    // the first plugin that has them.
                    var entry = Chainloader.PluginInfos.Values.Select(p => p.Instance.Config[w[1], w[2]]).FirstOrDefault(e => e != null);
                    // The command needs exactly four words, as in "config General Delay 5".
                    if (entry == null || w.Length != 4) return false;
                    // Text that does not parse keeps the old value, and a range clamps a new one,
                    // so the log line below shows the value the entry really holds.
                    entry.SetSerializedValue(w[3]);
                    UnityEngine.Debug.Log("config " + w[1] + "." + w[2] + " = " + entry.GetSerializedValue());
                    return true;
                case "stop": Stop(); return true;
            }
            // The remaining commands need a local player; without one they log this line and count
            // as done.
            if (!player) { UnityEngine.Debug.Log("no player here"); return true; }
            switch (w[0]) {
                case "hurt": player.Damage(new HitData { m_hitType = HitData.HitType.EnemyHit, m_damage = Number(w[1]) }); return true;
                // Only queues the click; Frame presses and then releases Mouse0 over the next two
                // frames.
                case "attack": clicks++; return true;
                case "move": player.transform.position = new Vector3(Number(w[1]), 0, Number(w[2])); return true;
                case "monster":
                    // A bare Character with a MonsterAI, which picks its own target as it updates.
                    var monster = new GameObject("Monster", typeof(Character), typeof(MonsterAI));
                    monster.transform.position = new Vector3(Number(w[1]), 0, Number(w[2]));
                    return true;
                case "shoot":
                    // Finds the target by name among all players, local or remote; with no match
                    // the command is refused.
                    Player target = Player.GetAllPlayers().FirstOrDefault(p => p.GetPlayerName() == w[1]);
                    if (target == null) return false;
                    var projectile = new GameObject("Projectile").AddComponent<Projectile>();
                    // The hit is applied at once and the projectile destroyed; OnHit alone decides
                    // whether any damage follows.
                    projectile.m_owner = player; projectile.OnHit(target); UnityEngine.Object.Destroy(projectile.gameObject);
                    return true;
                case "respawn":
                    // Removing the old ZDO stops Pump from sending it. The new player appears
                    // where the old one stood, under a new ZDOID.
                    spawnPoint = player.transform.position; ZDOMan.instance.DestroyZDO(player.m_nview.GetZDO());
                    UnityEngine.Object.Destroy(player.gameObject); SpawnPlayer();
                    return true;
                // Sets the dead flag directly, so OnDeath never runs and no "died" line is logged.
                case "kill": player.SetHealth(0f); player.m_isDead = true; return true;
                case "do": return Do(player, w[1]);
            }
            return false;
        }

        /// <summary>
        /// Maps an action name to the Player method of the same name; an unknown name gives false.
        /// TeleportTo always moves the player 10 units along x.
        /// </summary>
        private static bool Do(Player player, string action) {
            switch (action) {
                case "Interact": player.Interact(); return true;
                case "UseItem": player.UseItem(); return true;
                case "DropItem": player.DropItem(); return true;
                case "TeleportTo": player.TeleportTo(player.transform.position + new Vector3(10, 0, 0)); return true;
                case "PlacePiece": player.PlacePiece(); return true;
                case "RemovePiece": player.RemovePiece(); return true;
                case "TryPlacePiece": player.TryPlacePiece(); return true;
                case "ConsumeItem": player.ConsumeItem(); return true;
                case "Dodge": player.Dodge(); return true;
            }
            return false;
        }

        /// <summary>
        /// Destroys every object, so that OnDestroy runs, which also closes the links.
        /// </summary>
        private void Stop() {
            foreach (Transform t in UnityEngine.Object.FindObjectsOfType<Transform>()) if (t && t.parent == null) UnityEngine.Object.Destroy(t.gameObject);
            AssemblyLoadContext context = AssemblyLoadContext.GetLoadContext(typeof(Player).Assembly);
            // Counts the patched methods declared in this machine's context whose patch owners
            // still include AttackRescue's id; patches in other contexts are not counted.
            int patched = Harmony.GetAllPatchedMethods().Count(m => AssemblyLoadContext.GetLoadContext(m.DeclaringType.Assembly) == context
                && Harmony.GetPatchInfo(m).Owners.Contains(AttackRescue.Plugin.Id));
            UnityEngine.Debug.Log("stopped: " + patched + " methods still patched by Attack Rescue, " + UnityEngine.Object.FindObjectsOfType<Transform>().Length + " objects left");
        }

        /// <summary>
        /// What the machine's screen shows.
        /// </summary>
        private void Status() {
            var lines = new List<string>();
            Player player = Player.m_localPlayer;
            if (player) {
                // When both animator flags are set, rest wins over sit.
                string emote = player.m_animator.GetBool("emote_rest") ? "rest" : player.m_animator.GetBool("emote_sit") ? "sit" : "none";
                // Health shows at most one decimal: 37.25 gives 37.3 and 100 gives 100.
                lines.Add(FormattableString.Invariant($"player {player.GetPlayerName()}: health {player.GetHealth():0.#}/{player.GetMaxHealth():0.#}, {(player.IsDead() ? "dead" : "alive")}, at {player.transform.position}, emote {emote}"));
                // Lists only held keys that Input.GetKey still reports, sorted by name.
                lines.Add("keys: " + string.Join(" ", Input.held.Where(k => Input.GetKey(k)).Select(k => k.ToString()).OrderBy(k => k)));
                // Lists the buttons that were down at the last InternalUpdate, in binding order.
                lines.Add("buttons: " + string.Join(" ", ZInput.m_bindings.Keys.Where(ZInput.GetButton)));
            } else lines.Add(ZNet.instance ? "no player" : "in the main menu");
            if (Menu.IsVisible()) lines.Add("menu open");
            if (InventoryGui.IsVisible()) lines.Add("inventory open");
            Canvas canvas = UnityEngine.Object.FindObjectsOfType<Canvas>().FirstOrDefault(c => c.enabled && c.gameObject.activeInHierarchy);
            if (canvas == null) lines.Add("hud off"); else ShowHud(canvas.transform, lines);
            lines.AddRange(GUI.boxes.Select(b => "box: " + b));
            // Messages are cleared once listed, so each shows in only one status; the actions list
            // below works the same way.
            lines.AddRange(Player.m_messages.Select(m => "message " + m)); Player.m_messages.Clear();
            if (player) { lines.Add("actions: " + string.Join(" ", player.m_actionsRun)); player.m_actionsRun.Clear(); }
            foreach (MonsterAI monster in UnityEngine.Object.FindObjectsOfType<MonsterAI>())
                lines.Add("monster at " + monster.transform.position + " targets " + (monster.m_targetCreature is Player p ? p.GetPlayerName() : "nothing"));
            // Logging the lines puts them in the output that Command returns.
            foreach (string line in lines) UnityEngine.Debug.Log(line);
        }

        private static void ShowHud(Transform t, List<string> lines) {
            // An inactive object is skipped together with all its children.
            if (!t.gameObject.activeInHierarchy) return;
            // A RescueGauge becomes a single line, and its children are not walked.
            if (t.gameObject.name == "RescueGauge") { lines.Add(Gauge(t)); return; }
            Text text = t.GetComponent<Text>();
            // Each enabled, non-empty Text adds a line, with parents before children.
            if (text != null && text.enabled && text.text != "") lines.Add("hud: " + text.text);
            for (int i = 0; i < t.childCount; i++) ShowHud(t.GetChild(i), lines);
        }

        /// <summary>
        /// A gauge: its name label, the timer ring's fill and the fill of each shown segment in
        /// degrees (a full segment is 114).
        /// </summary>
        private static string Gauge(Transform gauge) {
            // Any part that is not found stays empty, so the line keeps its fixed words.
            string label = "", timer = "", segments = "";
            for (int i = 0; i < gauge.childCount; i++) {
                GameObject child = gauge.GetChild(i).gameObject; Text text = child.GetComponent<Text>(); Image image = child.GetComponent<Image>();
                // The last active child with a Text supplies the label.
                if (text != null && child.activeSelf) label = " " + text.text;
                // A fillAmount of 0.25 gives 25%.
                if (child.name == "TimeRemaining") timer = FormattableString.Invariant($"{image.fillAmount * 100:0}%");
                // Each enabled segment's fill is shown in degrees: 0.3167 gives 114, a full
                // segment, and 0.15 gives 54. With no label the result reads "gauge: timer 25%,
                // segments 114 54".
                if (child.name.StartsWith("SegmentRemaining") && image.enabled) segments += FormattableString.Invariant($" {image.fillAmount * 360:0}");
            }
            return "gauge" + label + ": timer " + timer + ", segments" + segments;
        }
    }
}
