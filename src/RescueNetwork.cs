/*
 * Keeps each player's downed-and-rescue state consistent between a game server and its clients.
 * Every connection must first send a matching version string, and the game's peer-info step is
 * held back until it does. The server owns the real states and loads them from per-world files on
 * first use. It applies client commands only after checking that the sender owns the claimed
 * character, and after each change it saves the state and pushes a snapshot to every verified
 * peer. Clients only send commands and apply snapshots, and Tick must run every frame to prune
 * peers, retry binding and, on the server, expire timers.
 */
using System; using System.Collections.Generic; using System.IO; using System.Linq; using BepInEx; using HarmonyLib; using UnityEngine;
namespace AttackRescue {
 /// <summary>
 /// Commands travel as the int value of these members, so their order is part of the wire format
 /// shared by both ends.
 /// </summary>
 internal enum Request { Bind, Down, Hit, GiveUp, DeathAck, ExternalDeath }
 internal sealed class RescueNetwork {
  const string Hello = "AR_Hello_v1", Command = "AR_Command_v1", Snapshot = "AR_Snapshot_v1", Config = "AR_Config_v1";
  /// <summary>
  /// Last snapshot applied for each player id; this is what the UI reads through For, on the host
  /// as well as on clients.
  /// </summary>
  internal readonly Dictionary<long,RescueState> States = new Dictionary<long,RescueState>();
  /// <summary>
  /// The authoritative cache is used only on the server and is filled lazily by GetAuthoritative,
  /// so a player's file is read at most once per session.
  /// </summary>
  readonly Dictionary<ZRpc,Connection> connections = new Dictionary<ZRpc,Connection>(); readonly Dictionary<long,RescueState> authoritative=new Dictionary<long,RescueState>();
  /// <summary>
  /// EnsureSession detects a new ZNet instance (a new connection or world) and drops every
  /// per-session cache, counter and flag, so no state or sequence number leaks into the next
  /// session.
  /// </summary>
  StateStore store; ZNet currentNet; Player boundPlayer; long boundPlayerId; long sequence; internal RescueRules EffectiveRules=new RescueRules(); internal bool Bound,Failed; float nextBind,nextTick,nextConfig,bindStarted,nextSyncDiagnostic; double clockOffset; void EnsureSession(){ if(currentNet==ZNet.instance)return; currentNet=ZNet.instance; connections.Clear(); authoritative.Clear(); States.Clear(); store=null; Bound=false; Failed=false; boundPlayer=null; boundPlayerId=0; clockOffset=0; sequence=0; }
  /// <summary>
  /// True once the local player has waited 15 seconds of real time without a binding snapshot.
  /// </summary>
  internal bool SyncDelayed=>boundPlayer&&!Bound&&Time.realtimeSinceStartup-bindStarted>=15f;
  /// <summary>
  /// Now shifts local UTC seconds by the offset learned from the last server snapshot, so deadlines
  /// written by the server compare correctly on a client.
  /// </summary>
  internal static double UtcNow=>(DateTime.UtcNow-new DateTime(1970,1,1)).TotalSeconds; internal double Now=>UtcNow+clockOffset; internal bool IsServer=>ZNet.instance && ZNet.instance.IsServer();
  internal void NewConnection(ZNetPeer peer){ EnsureSession(); connections[peer.m_rpc]=new Connection{Peer=peer}; peer.m_rpc.Register<string>(Hello,ReceiveHello); peer.m_rpc.Register<ZPackage>(Command,ReceiveCommand); peer.m_rpc.Register<ZPackage>(Snapshot,ReceiveSnapshot); peer.m_rpc.Register<ZPackage>(Config,ReceiveConfig); }
  internal void SendHello(ZNetPeer peer){ peer.m_rpc.Invoke(Hello,new object[]{Plugin.Version}); }
  /// <summary>
  /// An unknown connection is ignored and a different version rejects it. On a match, any peer-info
  /// package held back by GatePeerInfo is replayed into ZNet's own handler through reflection.
  /// </summary>
  void ReceiveHello(ZRpc rpc,string version){ Connection c; if(!connections.TryGetValue(rpc,out c))return; if(version!=Plugin.Version){ Reject(c,"Version mismatch: "+version); return; } c.Verified=true; Plugin.Log.LogInfo("Rescue version handshake accepted: "+version); if(c.PendingPeerInfo!=null){ var pending=c.PendingPeerInfo; c.PendingPeerInfo=null; AccessTools.Method(typeof(ZNet),"RPC_PeerInfo").Invoke(ZNet.instance,new object[]{rpc,pending}); } }
  /// <summary>
  /// Returns true to let peer info go ahead only after the handshake. Before that it keeps a copy
  /// of the package for ReceiveHello and returns false, and for an unknown connection it returns
  /// false without storing anything.
  /// </summary>
  internal bool GatePeerInfo(ZRpc rpc,ZPackage pkg){ Connection c; if(!connections.TryGetValue(rpc,out c)) return false; if(c.Verified) return true; c.PendingPeerInfo=new ZPackage(pkg.GetArray()); return false; }
  /// <summary>
  /// On a client, a rejection also sets Failed, which stops Send and Tick for the rest of the
  /// session.
  /// </summary>
  void Reject(Connection c,string reason){ Plugin.Log.LogError("Attack Rescue connection rejected: "+reason); if(!IsServer){Failed=true;Plugin.Instance.Notice="version";} c.Peer.m_rpc.Invoke("Error",new object[]{3}); AccessTools.Method(typeof(ZNet),"Disconnect").Invoke(ZNet.instance,new object[]{c.Peer}); connections.Remove(c.Peer.m_rpc); }
  /// <summary>
  /// Files live under the config path in a folder named by the world UID, so each world keeps its
  /// own states; the current rules are passed as defaults for migrating old files.
  /// </summary>
  RescueState GetAuthoritative(long id){ RescueState state; if(authoritative.TryGetValue(id,out state))return state; if(store==null)store=new StateStore(Path.Combine(BepInEx.Paths.ConfigPath,"AttackRescue",ZNet.instance.GetWorldUID().ToString())); state=store.Load(id,Plugin.Instance.Rules()); authoritative.Add(id,state); return state; }
  /// <summary>
  /// The state is saved to disk before it is shown locally or sent, so a failed save throws before
  /// any peer sees a change that was not stored.
  /// </summary>
  void Commit(RescueState state){ store.Save(state); ApplySnapshot(state.Encode(),UtcNow,false); foreach(var c in connections.Values.ToArray()) if(c.Verified&&c.Peer.IsReady())SendState(c.Peer.m_rpc,state,false); }
  /// <summary>
  /// Snapshot layout: the sender's UTC seconds, the bind flag, then the encoded state;
  /// ReceiveSnapshot reads them in this order.
  /// </summary>
  static void SendState(ZRpc rpc,RescueState state,bool bind){ var p=new ZPackage(); p.Write(UtcNow);p.Write(bind);p.Write(state.Encode()); rpc.Invoke(Snapshot,new object[]{p}); }
  bool IsOurServer(ZRpc rpc){ return !IsServer && ZNet.instance && ZNet.instance.GetServerPeer()!=null && ZNet.instance.GetServerPeer().m_rpc==rpc; }
  void ReceiveSnapshot(ZRpc rpc,ZPackage p){ if(!IsOurServer(rpc))return; try{ var serverTime=p.ReadDouble(); bool bind=p.ReadBool(); ApplySnapshot(p.ReadByteArray(),serverTime,bind); }catch(Exception ex){Fail(ex);} }
  /// <summary>
  /// Each snapshot resets the clock offset, so a server time of 1000.5 against a local 1000.0 gives
  /// +0.5. A snapshot with a lower revision than the stored one is dropped, while an equal revision
  /// replaces it. Bound is set only by a bind snapshot for the bound player's own id.
  /// </summary>
  void ApplySnapshot(byte[] data,double now,bool bind){ var state=RescueState.Decode(data); clockOffset=IsServer?0:now-UtcNow; RescueState old; if(States.TryGetValue(state.PlayerId,out old)&&old.Revision>state.Revision)return; States[state.PlayerId]=state; if(bind&&boundPlayer&&boundPlayer.GetPlayerID()==state.PlayerId){ if(!Bound)Plugin.Log.LogInfo("Rescue state synchronized; player controls released."); Bound=true; } if(Player.m_localPlayer&&Player.m_localPlayer.GetPlayerID()==state.PlayerId) Plugin.Instance.StateChanged(old,state); }
  void SendConfig(Connection c){ var p=new ZPackage(); var r=Plugin.Instance.Rules(); p.Write(r.ResetSeconds);p.Write(r.DeathSeconds);p.Write(r.HitsPerBar);p.Write(r.RefillDelaySeconds);p.Write(r.RefillDurationSeconds); c.Peer.m_rpc.Invoke(Config,new object[]{p}); }
  /// <summary>
  /// The reads must match the write order in SendConfig exactly.
  /// </summary>
  void ReceiveConfig(ZRpc rpc,ZPackage p){ if(!IsOurServer(rpc))return; try{EffectiveRules=new RescueRules{ResetSeconds=p.ReadDouble(),DeathSeconds=p.ReadDouble(),HitsPerBar=p.ReadInt(),RefillDelaySeconds=p.ReadDouble(),RefillDurationSeconds=p.ReadDouble()};}catch(Exception ex){Fail(ex);} }
  internal RescueState For(Player player){ RescueState s; return player&&States.TryGetValue(player.GetPlayerID(),out s)?s:null; }
  internal void Send(Request op,long target,long episode,string token,float damage,bool ranged){
   if(!ZNet.instance||!Player.m_localPlayer||Failed)return;
   // The host has no server peer, so it runs its own command directly with a null connection.
   if(IsServer){ try{Handle(null,Player.m_localPlayer.GetPlayerID(),op,target,episode,token,damage,ranged);}catch(Exception ex){Fail(ex);} return; }
   var peer=ZNet.instance.GetServerPeer(); Connection c; if(peer==null||!connections.TryGetValue(peer.m_rpc,out c)||!c.Verified||!peer.IsReady())return;
   // The sequence is pre-incremented so each command carries a larger number than the last, which
   // ReceiveCommand uses to drop replays. A null token is sent as an empty string.
   var p=new ZPackage(); p.Write(++sequence);p.Write((int)op);p.Write(Player.m_localPlayer.GetPlayerID());p.Write(target);p.Write(episode);p.Write(token??"");p.Write(damage);p.Write(ranged);
   peer.m_rpc.Invoke(Command,new object[]{p});
  }
  /// <summary>
  /// Uses the episode of the local player's current snapshot, or 0 when there is none yet.
  /// </summary>
  internal void Send(Request op){ var state=For(Player.m_localPlayer); Send(op,0,state==null?0:state.Episode,"",0,false); }
  void ReceiveCommand(ZRpc rpc,ZPackage p){
   if(!IsServer)return; Connection c; if(!connections.TryGetValue(rpc,out c)||!c.Verified||!c.Peer.IsReady())return;
   // Field reads mirror the writes in Send, and any read error or exception thrown from Handle
   // reaches the catch, which disconnects only this peer.
   try{ long seq=p.ReadLong(); Request op=(Request)p.ReadInt(); long id=p.ReadLong(),target=p.ReadLong(),ep=p.ReadLong(); string token=p.ReadString(); float damage=p.ReadSingle(); bool ranged=p.ReadBool();
    if(seq<=c.LastSequence||id==0||!Enum.IsDefined(typeof(Request),op))return; c.LastSequence=seq;
    // Bind retries arrive every second, so the warning is limited to one every 5 seconds per
    // connection.
    string identityError; if(!ValidateCharacterIdentity(c.Peer,id,out identityError)){ if(op==Request.Bind&&Time.realtimeSinceStartup>=c.NextBindDiagnostic){ c.NextBindDiagnostic=Time.realtimeSinceStartup+5; Plugin.Log.LogWarning("Rescue binding waiting: "+identityError); } return; }
    // Any request other than Bind needs an earlier Bind for the same id, made while the peer's
    // character ZDO was the same one.
    if(op!=Request.Bind&&(c.BoundId!=id||c.Character!=c.Peer.m_characterID))return;
    Handle(c,id,op,target,ep,token,damage,ranged);
   }catch(Exception ex){Plugin.Log.LogError(ex);Reject(c,"Invalid command or persistent state error");}
  }
  /// <summary>
  /// Identity is accepted only when the peer's character ZDO exists, is owned by that connection
  /// and holds a non-zero player id equal to the claim. A non-zero m_playerID on the peer must
  /// agree as well.
  /// </summary>
  internal static bool ValidateCharacterIdentity(ZNetPeer peer,long claimedId,out string reason){
   if(peer.m_characterID==ZDOID.None){reason="CharacterID has not arrived";return false;}
   var zdo=ZDOMan.instance==null?null:ZDOMan.instance.GetZDO(peer.m_characterID); if(zdo==null){reason="character ZDO has not arrived";return false;} if(zdo.GetOwner()!=peer.m_uid){reason="character ownership does not match connection";return false;}
   long actual=zdo.GetLong(ZDOVars.s_playerID,0); if(actual==0){reason="character playerID has not arrived";return false;} if(actual!=claimedId){reason="claimed playerID does not match character ZDO";return false;}
   if(peer.m_playerID!=0&&peer.m_playerID!=actual){reason="optional PlayerID conflicts with character ZDO";return false;} reason=null; return true;
  }
  void Handle(Connection c,long id,Request op,long target,long episode,string token,float damage,bool ranged){
   // Ticking first applies any expired deadline or refill before the request is judged, and
   // commits that change on its own.
   var state=GetAuthoritative(id); double now=UtcNow; if(state.Tick(now))Commit(state);
   if(op==Request.Bind){
    if(c!=null){
     // A client bind waits until the character is known, and the client retries it every second.
     if(c.Peer.m_characterID==ZDOID.None)return;
     c.BoundId=id;c.Character=c.Peer.m_characterID;
     Plugin.Log.LogInfo("Rescue state bound using connection-owned character ZDO.");
     SendConfig(c);
     // The new client receives every cached state, with the bind flag set only on its own, which
     // releases its controls.
     foreach(var item in authoritative.Values)SendState(c.Peer.m_rpc,item,item.PlayerId==id);
     // A state read back from the file reaches the server's own view and the other peers here, as Commit would.
     ApplySnapshot(state.Encode(),now,false); foreach(var o in connections.Values.ToArray()) if(o!=c&&o.Verified&&o.Peer.IsReady())SendState(o.Peer.m_rpc,state,false);
    } else {
     // The host binds itself directly, taking its rules locally instead of through SendConfig.
     EffectiveRules=Plugin.Instance.Rules();
     ApplySnapshot(state.Encode(),now,true);
    }
    return;
   }
   bool changed=false;
   switch(op){
    // A Down request carrying an old episode is ignored, so a delayed duplicate cannot start a
    // second fall.
    case Request.Down: if(episode==state.Episode)changed=state.Down(now,Plugin.Instance.Rules()); break;
    case Request.GiveUp: if(state.Phase==RescuePhase.Downed&&state.Episode==episode)changed=state.Die(); break;
    case Request.DeathAck: changed=state.AcknowledgeDeath(); break;
    case Request.ExternalDeath: changed=state.Die(); break;
    case Request.Hit:
     // Here state belongs to the attacker, who must be alive and cannot rescue themselves.
     if(state.Phase!=RescuePhase.Alive||id==target||token==null||token.Length>96)return;
     // Only a target already cached on the server can be hit, so a player who never bound cannot
     // be rescued.
     RescueState downed; if(!authoritative.TryGetValue(target,out downed)||downed.Phase!=RescuePhase.Downed)return;
     // Both positions must be known, and the allowed range is 12 units for melee and 250 for
     // ranged hits.
     Vector3 a,b; if(!Position(id,out a)||!Position(target,out b)||Vector3.Distance(a,b)>(ranged?250f:12f))return;
     // Only the downed target's state is committed; the early return skips the reply below.
     if(downed.Hit(now,episode,id,token,damage))Commit(downed);
     return;
   }
   // An unchanged result is still echoed back to the sender so its view matches the server again;
   // on the host it is applied locally.
   if(changed)Commit(state); else if(c!=null)SendState(c.Peer.m_rpc,state,false); else ApplySnapshot(state.Encode(),now,false);
  }
  bool Position(long id,out Vector3 position){
   // The host's own player is read from its transform, and other players from the character ZDO of
   // their bound connection.
   if(Player.m_localPlayer&&Player.m_localPlayer.GetPlayerID()==id){position=Player.m_localPlayer.transform.position;return true;}
   foreach(var c in connections.Values)if(c.BoundId==id&&c.Peer.IsReady()){var zdo=ZDOMan.instance.GetZDO(c.Peer.m_characterID);if(zdo!=null){position=zdo.GetPosition();return true;}}
   position=Vector3.zero;return false;
  }
  internal void Tick(){
   EnsureSession(); if(!ZNet.instance||Failed)return; float now=Time.realtimeSinceStartup;
   // Peers that ZNet no longer lists are dropped, and a peer that has not completed the handshake
   // 20 seconds after Created is rejected.
   foreach(var c in connections.Values.ToArray()){ if(!ZNet.instance.GetPeers().Contains(c.Peer))connections.Remove(c.Peer.m_rpc); else if(!c.Verified&&now-c.Created>20f)Reject(c,"Required mod handshake missing"); }
   // A new local player, or a changed player id, restarts binding and clears local rescue display
   // state.
   if(boundPlayer!=Player.m_localPlayer||(boundPlayer&&boundPlayer.GetPlayerID()!=boundPlayerId)){ boundPlayer=Player.m_localPlayer; boundPlayerId=boundPlayer?boundPlayer.GetPlayerID():0; Bound=false; nextBind=0; bindStarted=now; nextSyncDiagnostic=now+15; Plugin.Instance.ResetLocal(); }
   // Binding waits until the player has an id and a ZDO, then resends once per second until a bind
   // snapshot arrives; the warning repeats every 10 seconds.
   if(boundPlayer&&boundPlayerId!=0&&boundPlayer.GetZDOID()!=ZDOID.None&&!Bound&&now>=nextBind){ if(SyncDelayed&&now>=nextSyncDiagnostic){ nextSyncDiagnostic=now+10; Plugin.Log.LogWarning("Rescue synchronization still pending. Check the server binding diagnostics and install the same plugin version on both ends."); } nextBind=now+1; Send(Request.Bind); }
   if(!IsServer)return;
   // Every 0.1 seconds the server ticks all cached states so deadlines and refills expire without
   // any incoming command.
   if(now>=nextTick){ nextTick=now+.1f; try{ foreach(var state in authoritative.Values.ToArray()) if(state.Tick(UtcNow))Commit(state); }catch(Exception ex){Fail(ex);} }
   // Rules go out to every verified peer every 5 seconds, so a config change on the server reaches
   // clients without reconnecting.
   if(now>=nextConfig){ nextConfig=now+5; foreach(var c in connections.Values) if(c.Verified&&c.Peer.IsReady())SendConfig(c); EffectiveRules=Plugin.Instance.Rules(); }
  }
  /// <summary>
  /// Failed stops Send and Tick, so nothing more is applied or saved after an error.
  /// </summary>
  void Fail(Exception ex){ Failed=true; Plugin.Instance.Notice="error"; Plugin.Log.LogError("Rescue stopped to preserve state: "+ex); }
 }
}
