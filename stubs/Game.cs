// Stand-in for the game's own types: characters, players, attacks, AI, input, localization and the network (ZNet over TCP on 127.0.0.1).
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using UnityEngine;

public static class StringExtensionMethods {
    /// <summary>
    /// This stub keeps a single running hash; the game's version combines two hashes taken over
    /// alternate characters, so the numbers here differ from the game's.
    /// </summary>
    public static int GetStableHashCode(this string text) { int hash = 5381; foreach (char c in text) hash = hash * 33 ^ c; return hash; }
}

public class HitData {
    public enum HitType { Undefined, PlayerHit, EnemyHit }
    public HitType m_hitType;
    public float m_damage;
    public Character m_attacker;
    public Character GetAttacker() { return m_attacker; }
    public float GetTotalDamage() { return m_damage; }
}

public class Character : MonoBehaviour {
    /// <summary>
    /// Every live character of this machine's world.
    /// </summary>
    public static readonly List<Character> s_characters = new List<Character>();
    public float m_health = 100f, m_maxHealth = 100f, m_speed = 4f;
    public bool m_isDead;
    public HitData m_lastHit;
    public Animator m_animator;
    public ZNetView m_nview;
    public Vector3 m_moveDir, m_currentVel;
    protected virtual void Awake() { s_characters.Add(this); m_nview = GetComponent<ZNetView>(); m_animator = GetComponent<Animator>(); }
    protected virtual void OnDestroy() { s_characters.Remove(this); }
    public float GetHealth() { return m_health; }
    public void SetHealth(float health) { m_health = Math.Min(health, m_maxHealth); }
    public float GetMaxHealth() { return m_maxHealth; }
    public bool IsDead() { return m_isDead; }
    public ZDOID GetZDOID() { return m_nview != null && m_nview.IsValid() ? m_nview.GetZDO().m_uid : ZDOID.None; }
    public void SetMoveDir(Vector3 dir) { m_moveDir = dir; }
    public void StopMovement() { m_currentVel = Vector3.zero; }
    public void CustomFixedUpdate(float dt) {
        if (m_isDead) return;
        m_currentVel = m_moveDir * m_speed; transform.position = transform.position + m_currentVel * dt;
    }
    /// <summary>
    /// In this stub, RPC_Damage is called directly on this machine with sender 0; the game sends
    /// the damage as a call through the character's ZNetView.
    /// </summary>
    public void Damage(HitData hit) { RPC_Damage(0, hit); }
    public void RPC_Damage(long sender, HitData hit) {
        if (m_isDead) return;
        m_lastHit = hit; ApplyDamage(hit);
    }
    public void ApplyDamage(HitData hit) { m_health -= hit.GetTotalDamage(); CheckDeath(); }
    public void CheckDeath() { if (GetHealth() <= 0f && !IsDead()) OnDeath(); }
    public virtual void OnDeath() { m_isDead = true; }
}

public class Humanoid : Character {
    public Attack m_currentAttack;
    /// <summary>
    /// The actions that really ran, for the host to show.
    /// </summary>
    public readonly List<string> m_actionsRun = new List<string>();
    public bool StartAttack(Character target, bool secondaryAttack) {
        m_actionsRun.Add("StartAttack");
        m_currentAttack = new Attack { m_character = this }; m_currentAttack.DoMeleeAttack(); return true;
    }
    public void UseItem() { m_actionsRun.Add("UseItem"); }
    public bool DropItem() { m_actionsRun.Add("DropItem"); return true; }
}

public class Attack {
    public const float Range = 3f;
    public Humanoid m_character;
    public bool m_stopped;
    public void DoMeleeAttack() { HitAround(); }
    public void DoAreaAttack() { HitAround(); }
    public void Stop() { m_stopped = true; }
    /// <summary>
    /// In this stub, every hit deals a fixed 10 to enemies within Range; the game's attack takes
    /// its damage and reach from the weapon.
    /// </summary>
    private void HitAround() {
        foreach (Character target in Character.s_characters.ToArray())
            if (target != m_character && !target.IsDead() && Vector3.Distance(target.transform.position, m_character.transform.position) <= Range && BaseAI.IsEnemy(m_character, target))
                target.Damage(new HitData { m_hitType = m_character is Player ? HitData.HitType.PlayerHit : HitData.HitType.EnemyHit, m_damage = 10f, m_attacker = m_character });
    }
}

public class Projectile : MonoBehaviour {
    public Character m_owner;
    public void OnHit(Character target) {
        if (target == m_owner || !BaseAI.IsEnemy(m_owner, target)) return;
        target.Damage(new HitData { m_hitType = m_owner is Player ? HitData.HitType.PlayerHit : HitData.HitType.EnemyHit, m_damage = 10f, m_attacker = m_owner });
    }
}

public class BaseAI : MonoBehaviour {
    public bool m_alerted;
    /// <summary>
    /// Players and monsters are enemies of each other; players are not enemies of players.
    /// </summary>
    public static bool IsEnemy(Character a, Character b) { return (a is Player) != (b is Player); }
    public void SetAlerted(bool alert) { m_alerted = alert; }
}
public class MonsterAI : BaseAI {
    public const float ViewRange = 30f;
    public Character m_targetCreature;
    public float m_updateTargetTimer;
    public bool m_beenAtLastPos;
    private void Update() { UpdateTarget(Time.unscaledDeltaTime); }
    /// <summary>
    /// Once a second, targets the nearest living enemy in sight.
    /// </summary>
    private void UpdateTarget(float dt) {
        m_updateTargetTimer -= dt;
        if (m_updateTargetTimer > 0f) return;
        m_updateTargetTimer = 1f;
        Character self = GetComponent<Character>();
        m_targetCreature = Character.s_characters.Where(c => c != self && !c.IsDead() && IsEnemy(self, c) && Vector3.Distance(c.transform.position, self.transform.position) <= ViewRange)
            .OrderBy(c => Vector3.Distance(c.transform.position, self.transform.position)).FirstOrDefault();
        m_beenAtLastPos = false; SetAlerted(m_targetCreature != null);
    }
}

public class Player : Humanoid {
    public static Player m_localPlayer;
    private static readonly List<Player> s_players = new List<Player>();
    /// <summary>
    /// The messages shown on this machine's screen since the host last read them.
    /// </summary>
    public static readonly List<string> m_messages = new List<string>();
    private string m_lastEmote = "";
    public static List<Player> GetAllPlayers() { return s_players; }
    /// <summary>
    /// A player object for a character ZDO, as the game makes for the local and for remote
    /// players.
    /// </summary>
    public static Player Spawn(ZDO zdo) {
        var go = new GameObject("Player", typeof(ZNetView), typeof(Animator));
        go.GetComponent<ZNetView>().m_zdo = zdo; go.transform.position = zdo.GetPosition();
        return go.AddComponent<Player>();
    }
    protected override void Awake() { base.Awake(); s_players.Add(this); }
    protected override void OnDestroy() { base.OnDestroy(); s_players.Remove(this); if (m_localPlayer == this) m_localPlayer = null; }
    public long GetPlayerID() { return m_nview.GetZDO().GetLong(ZDOVars.s_playerID, 0); }
    public string GetPlayerName() { return m_nview.GetZDO().GetString(ZDOVars.s_playerName, ""); }
    public void SetControls(Vector3 movedir, bool attack, bool attackHold, bool secondaryAttack, bool secondaryAttackHold, bool block, bool blockHold,
        bool jump, bool crouch, bool run, bool autoRun, bool dodge) {
        SetMoveDir(movedir);
        if (attack) StartAttack(null, false);
        if (dodge) Dodge();
    }
    public override void OnDeath() { base.OnDeath(); UnityEngine.Debug.Log(GetPlayerName() + " died"); }
    public void Message(MessageHud.MessageType type, string msg) { m_messages.Add(type + ": " + msg); UnityEngine.Debug.Log("message " + type + ": " + msg); }
    public bool StartEmote(string emote, bool oneshot = true) {
        ZDO zdo = m_nview.GetZDO();
        zdo.Set(ZDOVars.s_emote, emote); zdo.Set(ZDOVars.s_emoteOneshot, oneshot); zdo.Set(ZDOVars.s_emoteID, zdo.GetInt(ZDOVars.s_emoteID) + 1);
        UpdateEmote(); return true;
    }
    /// <summary>
    /// Applies the ZDO's emote to the animator.
    /// </summary>
    private void UpdateEmote() {
        string emote = m_nview.GetZDO().GetString(ZDOVars.s_emote, "");
        if (emote == m_lastEmote) return;
        if (m_lastEmote != "") m_animator.SetBool("emote_" + m_lastEmote, false);
        if (emote != "") m_animator.SetBool("emote_" + emote, true);
        m_lastEmote = emote;
    }
    public void AttachStop() { }
    public void StopDoodadControl() { }
    public void Interact() { m_actionsRun.Add("Interact"); }
    public void PlacePiece() { m_actionsRun.Add("PlacePiece"); }
    public void Dodge() { m_actionsRun.Add("Dodge"); }
    public bool ConsumeItem() { m_actionsRun.Add("ConsumeItem"); return true; }
    public bool TeleportTo(Vector3 pos) { m_actionsRun.Add("TeleportTo"); transform.position = pos; return true; }
    public bool RemovePiece() { m_actionsRun.Add("RemovePiece"); return true; }
    public bool TryPlacePiece() { m_actionsRun.Add("TryPlacePiece"); return true; }
}

public class MessageHud { public enum MessageType { TopLeft = 1, Center = 2 } }
public class Menu {
    public static bool m_visible;
    public static bool IsVisible() { return m_visible; }
}
public class InventoryGui {
    public static bool m_visible;
    public static bool IsVisible() { return m_visible; }
}
public class Chat {
    public static Chat instance;
    public bool m_focused;
    public bool HasFocus() { return m_focused; }
}
public static class Utils {
    public static Camera GetMainCamera() { return UnityEngine.Object.FindObjectsOfType<Camera>().FirstOrDefault(); }
}

public static class ZInput {
    /// <summary>
    /// The game's few bindings: button name to key.
    /// </summary>
    public static readonly Dictionary<string, KeyCode> m_bindings = new Dictionary<string, KeyCode> {
        { "Use", KeyCode.E }, { "Forward", KeyCode.W }, { "Attack", KeyCode.Mouse0 }, { "Jump", KeyCode.Space }, { "Inventory", KeyCode.Tab },
        { "Menu", KeyCode.Escape }, { "JoyUse", KeyCode.JoystickButton0 }, { "JoyInventory", KeyCode.JoystickButton6 }, { "JoyMenu", KeyCode.JoystickButton7 } };
    private static readonly HashSet<string> pressed = new HashSet<string>(), before = new HashSet<string>();
    public static void InternalUpdate() {
        before.Clear(); before.UnionWith(pressed); pressed.Clear();
        foreach (var binding in m_bindings) if (Input.GetKey(binding.Value)) pressed.Add(binding.Key);
    }
    public static bool GetButton(string name) { return pressed.Contains(name); }
    public static bool GetButtonDown(string name) { return pressed.Contains(name) && !before.Contains(name); }
    public static bool GetButtonUp(string name) { return !pressed.Contains(name) && before.Contains(name); }
    public static bool GetKey(KeyCode key, bool logWarning) { return Input.GetKey(key); }
    public static bool GetKeyDown(KeyCode key, bool logWarning) { return Input.GetKeyDown(key); }
    public static bool GetKeyUp(KeyCode key, bool logWarning) { return Input.GetKeyUp(key); }
    public static string GetBoundKeyString(string name) { KeyCode key; return m_bindings.TryGetValue(name, out key) ? key.ToString() : ""; }
}

public class Localization {
    public static Localization instance;
    private string m_language = "English";
    public string GetSelectedLanguage() { return m_language; }
    public void SetLanguage(string language) { m_language = language; }
    /// <summary>
    /// In this stub, only text starting with $KEY_ changes, to the bound key's name; the game's
    /// Localize also replaces other $ tokens from its translation table.
    /// </summary>
    public string Localize(string text) { return text.StartsWith("$KEY_") ? ZInput.GetBoundKeyString(text.Substring(5)) : text; }
}

public struct ZDOID : IEquatable<ZDOID> {
    public static readonly ZDOID None = new ZDOID();
    public long UserID;
    public uint ID;
    public ZDOID(long userID, uint id) { UserID = userID; ID = id; }
    public bool Equals(ZDOID other) { return UserID == other.UserID && ID == other.ID; }
    public override bool Equals(object obj) { return obj is ZDOID other && Equals(other); }
    public override int GetHashCode() { return HashCode.Combine(UserID, ID); }
    public static bool operator ==(ZDOID a, ZDOID b) { return a.Equals(b); }
    public static bool operator !=(ZDOID a, ZDOID b) { return !a.Equals(b); }
}
public static class ZDOVars {
    public static readonly int s_playerID = "playerID".GetStableHashCode(), s_playerName = "playerName".GetStableHashCode(),
        s_emote = "emote".GetStableHashCode(), s_emoteOneshot = "emote_oneshot".GetStableHashCode(), s_emoteID = "emoteID".GetStableHashCode();
}
public class ZDO {
    public ZDOID m_uid;
    public long m_owner;
    private Vector3 m_position;
    private readonly Dictionary<int, object> m_values = new Dictionary<int, object>();
    public long GetOwner() { return m_owner; }
    public Vector3 GetPosition() { return m_position; }
    public void SetPosition(Vector3 position) { m_position = position; }
    public void Set(int hash, string value) { m_values[hash] = value; }
    public void Set(int hash, bool value) { m_values[hash] = value; }
    public void Set(int hash, int value) { m_values[hash] = value; }
    public void Set(int hash, long value) { m_values[hash] = value; }
    private T Get<T>(int hash, T defaultValue) { object value; return m_values.TryGetValue(hash, out value) && value is T typed ? typed : defaultValue; }
    public int GetInt(int hash, int defaultValue = 0) { return Get(hash, defaultValue); }
    public long GetLong(int hash, long defaultValue) { return Get(hash, defaultValue); }
    public string GetString(int hash, string defaultValue) { return Get(hash, defaultValue); }
}
public class ZDOMan {
    public static ZDOMan instance;
    public readonly Dictionary<ZDOID, ZDO> m_objects = new Dictionary<ZDOID, ZDO>();
    public ZDO GetZDO(ZDOID id) { ZDO zdo; return m_objects.TryGetValue(id, out zdo) ? zdo : null; }
    public ZDO CreateNewZDO(ZDOID id, long owner) { var zdo = new ZDO { m_uid = id, m_owner = owner }; m_objects[id] = zdo; return zdo; }
    public void DestroyZDO(ZDO zdo) { m_objects.Remove(zdo.m_uid); }
}
public class ZNetView : MonoBehaviour {
    public ZDO m_zdo;
    public bool IsValid() { return m_zdo != null; }
    public ZDO GetZDO() { return m_zdo; }
}

public class ZPackage {
    private readonly MemoryStream m_stream;
    private readonly BinaryWriter m_writer;
    private readonly BinaryReader m_reader;
    public ZPackage() : this(new byte[0]) { }
    public ZPackage(byte[] data) {
        m_stream = new MemoryStream(); m_stream.Write(data, 0, data.Length); m_stream.Position = 0;
        m_writer = new BinaryWriter(m_stream); m_reader = new BinaryReader(m_stream);
    }
    public byte[] GetArray() { return m_stream.ToArray(); }
    public void Write(int value) { m_writer.Write(value); }
    public void Write(long value) { m_writer.Write(value); }
    public void Write(float value) { m_writer.Write(value); }
    public void Write(double value) { m_writer.Write(value); }
    public void Write(bool value) { m_writer.Write(value); }
    public void Write(string value) { m_writer.Write(value); }
    public void Write(byte[] value) { m_writer.Write(value.Length); m_writer.Write(value); }
    public int ReadInt() { return m_reader.ReadInt32(); }
    public long ReadLong() { return m_reader.ReadInt64(); }
    public float ReadSingle() { return m_reader.ReadSingle(); }
    public double ReadDouble() { return m_reader.ReadDouble(); }
    public bool ReadBool() { return m_reader.ReadBoolean(); }
    public string ReadString() { return m_reader.ReadString(); }
    public byte[] ReadByteArray() { return m_reader.ReadBytes(m_reader.ReadInt32()); }
}

/// <summary>
/// One end of a link. Each call goes out as one length-prefixed frame (name, then the
/// arguments) and is dispatched by name on the other end; unknown names are ignored.
/// </summary>
public class ZRpc {
    private readonly Socket m_socket;
    private readonly Dictionary<string, Action<ZRpc, object>> m_functions = new Dictionary<string, Action<ZRpc, object>>();
    private readonly List<byte> m_received = new List<byte>();
    private bool m_closed;
    public ZRpc(Socket socket) { m_socket = socket; m_socket.NoDelay = true; }
    public void Register<T>(string name, Action<ZRpc, T> f) { m_functions[name] = (rpc, arg) => f(rpc, (T)arg); }
    public void Invoke(string method, params object[] parameters) {
        var pkg = new ZPackage(); pkg.Write(method); pkg.Write(parameters.Length);
        foreach (object p in parameters) {
            if (p is int i) { pkg.Write(0); pkg.Write(i); }
            else if (p is string s) { pkg.Write(1); pkg.Write(s); }
            else if (p is ZPackage z) { pkg.Write(2); pkg.Write(z.GetArray()); }
            else throw new ArgumentException("Unsupported RPC argument " + p);
        }
        byte[] body = pkg.GetArray();
        try { m_socket.Send(BitConverter.GetBytes(body.Length)); m_socket.Send(body); } catch (Exception e) when (e is SocketException || e is ObjectDisposedException) { m_closed = true; }
    }
    /// <summary>
    /// Reads what has arrived and runs each complete call. Returns false once the link is closed.
    /// </summary>
    public bool Receive() {
        try {
            if (m_socket.Poll(0, SelectMode.SelectRead) && m_socket.Available == 0) m_closed = true;
            var buffer = new byte[4096];
            while (!m_closed && m_socket.Available > 0) m_received.AddRange(buffer.Take(m_socket.Receive(buffer)));
        } catch (Exception e) when (e is SocketException || e is ObjectDisposedException) { m_closed = true; }
        while (!m_closed && m_received.Count >= 4) {
            int length = BitConverter.ToInt32(m_received.Take(4).ToArray(), 0);
            if (m_received.Count < 4 + length) break;
            var pkg = new ZPackage(m_received.Skip(4).Take(length).ToArray()); m_received.RemoveRange(0, 4 + length);
            string method = pkg.ReadString(); var args = new object[pkg.ReadInt()];
            for (int i = 0; i < args.Length; i++) { int type = pkg.ReadInt(); args[i] = type == 0 ? pkg.ReadInt() : type == 1 ? pkg.ReadString() : (object)new ZPackage(pkg.ReadByteArray()); }
            Action<ZRpc, object> f;
            if (m_functions.TryGetValue(method, out f)) f(this, args.Length > 0 ? args[0] : null);
        }
        return !m_closed;
    }
    public void Close() {
        m_closed = true;
        try { m_socket.Shutdown(SocketShutdown.Both); } catch (SocketException) { }
        m_socket.Close();
    }
}
public class ZNetPeer {
    public ZRpc m_rpc;
    public long m_uid, m_playerID;
    public ZDOID m_characterID = ZDOID.None;
    public bool m_ready;
    public bool IsReady() { return m_ready; }
}

/// <summary>
/// The game's network over TCP on 127.0.0.1: a server listens on a port the OS picks, a client
/// connects to it. Pump() runs the links from the host's frame.
/// </summary>
public class ZNet : MonoBehaviour {
    public static ZNet instance;
    public bool m_isServer;
    public long m_uid, m_worldUID;
    private readonly List<ZNetPeer> m_peers = new List<ZNetPeer>();
    private readonly Dictionary<long, Player> m_remotePlayers = new Dictionary<long, Player>();
    private TcpListener m_listener;
    private void Awake() { instance = this; ZDOMan.instance = new ZDOMan(); }
    private void OnDestroy() {
        foreach (ZNetPeer peer in m_peers.ToArray()) Disconnect(peer);
        m_listener?.Stop();
        if (instance == this) instance = null;
    }
    public bool IsServer() { return m_isServer; }
    public long GetWorldUID() { return m_worldUID; }
    public List<ZNetPeer> GetPeers() { return m_peers; }
    public ZNetPeer GetServerPeer() { return m_isServer ? null : m_peers.FirstOrDefault(); }
    public int Listen() { m_listener = new TcpListener(IPAddress.Loopback, 0); m_listener.Start(); return ((IPEndPoint)m_listener.LocalEndpoint).Port; }
    public void Connect(int port) {
        var socket = new Socket(AddressFamily.InterNetwork, SocketType.Stream, ProtocolType.Tcp);
        socket.Connect(IPAddress.Loopback, port); OnNewConnection(new ZNetPeer { m_rpc = new ZRpc(socket) });
    }
    /// <summary>
    /// Registers the game's own calls on a new link; a client then sends its peer info.
    /// </summary>
    public void OnNewConnection(ZNetPeer peer) {
        m_peers.Add(peer);
        peer.m_rpc.Register<ZPackage>("PeerInfo", RPC_PeerInfo);
        peer.m_rpc.Register<int>("Error", RPC_Error);
        peer.m_rpc.Register<ZPackage>("ZDO", RPC_ZDO);
        if (!m_isServer) SendPeerInfo(peer.m_rpc);
    }
    private void SendPeerInfo(ZRpc rpc) { var pkg = new ZPackage(); pkg.Write(m_uid); rpc.Invoke("PeerInfo", pkg); }
    private ZNetPeer GetPeer(ZRpc rpc) { return m_peers.FirstOrDefault(p => p.m_rpc == rpc); }
    private void RPC_PeerInfo(ZRpc rpc, ZPackage pkg) {
        ZNetPeer peer = GetPeer(rpc);
        if (peer == null) return;
        peer.m_uid = pkg.ReadLong(); peer.m_ready = true;
        if (m_isServer) SendPeerInfo(rpc);
    }
    private void RPC_Error(ZRpc rpc, int error) {
        UnityEngine.Debug.Log("Connection error " + error);
        ZNetPeer peer = GetPeer(rpc);
        if (peer != null) Disconnect(peer);
    }
    private void RPC_ZDO(ZRpc rpc, ZPackage pkg) {
        ZNetPeer peer = GetPeer(rpc);
        if (peer == null || !peer.IsReady()) return;
        var id = new ZDOID(pkg.ReadLong(), (uint)pkg.ReadInt()); long owner = pkg.ReadLong(), playerID = pkg.ReadLong(); string name = pkg.ReadString();
        var position = new Vector3(pkg.ReadSingle(), pkg.ReadSingle(), pkg.ReadSingle());
        if (owner == m_uid) return;
        ZDO zdo = ZDOMan.instance.GetZDO(id) ?? ZDOMan.instance.CreateNewZDO(id, owner);
        zdo.Set(ZDOVars.s_playerID, playerID); zdo.Set(ZDOVars.s_playerName, name); zdo.SetPosition(position);
        if (m_isServer && owner == peer.m_uid) peer.m_characterID = id;
        Player player;
        if (m_remotePlayers.TryGetValue(owner, out player) && player.GetZDOID() != id) { ZDOMan.instance.DestroyZDO(player.m_nview.GetZDO()); Destroy(player.gameObject); player = null; }
        if (player == null) m_remotePlayers[owner] = player = Player.Spawn(zdo);
        player.transform.position = position;
    }
    public void Disconnect(ZNetPeer peer) {
        if (!m_peers.Remove(peer)) return; peer.m_rpc.Close();
        Player player;
        if (m_remotePlayers.TryGetValue(peer.m_uid, out player)) { ZDOMan.instance.DestroyZDO(player.m_nview.GetZDO()); Destroy(player.gameObject); m_remotePlayers.Remove(peer.m_uid); }
    }
    /// <summary>
    /// Accepts new links, runs the calls that arrived, then sends this machine's character ZDO
    /// (and, on a server, the others') to every ready peer.
    /// </summary>
    public void Pump() {
        while (m_listener != null && m_listener.Pending()) OnNewConnection(new ZNetPeer { m_rpc = new ZRpc(m_listener.AcceptSocket()) });
        foreach (ZNetPeer peer in m_peers.ToArray()) if (m_peers.Contains(peer) && !peer.m_rpc.Receive()) { UnityEngine.Debug.Log("Connection closed"); Disconnect(peer); }
        if (Player.m_localPlayer) Player.m_localPlayer.m_nview.GetZDO().SetPosition(Player.m_localPlayer.transform.position);
        foreach (ZNetPeer peer in m_peers.Where(p => p.IsReady()).ToArray())
            foreach (ZDO zdo in ZDOMan.instance.m_objects.Values.Where(z => z.m_owner == m_uid || m_isServer && z.m_owner != peer.m_uid)) {
                var pkg = new ZPackage(); pkg.Write(zdo.m_uid.UserID); pkg.Write((int)zdo.m_uid.ID); pkg.Write(zdo.m_owner);
                pkg.Write(zdo.GetLong(ZDOVars.s_playerID, 0)); pkg.Write(zdo.GetString(ZDOVars.s_playerName, ""));
                Vector3 p = zdo.GetPosition(); pkg.Write(p.x); pkg.Write(p.y); pkg.Write(p.z);
                peer.m_rpc.Invoke("ZDO", pkg);
            }
    }
}
