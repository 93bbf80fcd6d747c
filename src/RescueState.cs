/*
 * Models one player's rescue cycle and stores it on disk. A fall moves the player from Alive to
 * Downed and adds a bar. Allies' hits then fill progress that drains back after a pause, and the
 * player is revived when the bar total fills or dies when the deadline passes. Every change
 * increments Revision, which the network layer uses to drop older snapshots. States are serialized
 * with a format number in front, and reading checks every field before accepting it.
 */
using System; using System.Collections.Generic; using System.Globalization; using System.IO;
namespace AttackRescue {
 public enum RescuePhase { Alive, Downed, Dead }
 /// <summary>
 /// Positive returns the fallback for NaN, infinite, zero or negative input; Read passes -1 as the
 /// fallback to detect invalid fields.
 /// </summary>
 public sealed class RescueRules { public double ResetSeconds=600,DeathSeconds=120,RefillDelaySeconds=5,RefillDurationSeconds=3; public int HitsPerBar=3; public RescueRules Copy()=>(RescueRules)MemberwiseClone(); public static double Positive(double value,double fallback)=>double.IsNaN(value)||double.IsInfinity(value)||value<=0?fallback:value; }
 public sealed class RescueState {
  /// <summary>
  /// Bars counts falls in the current reset window and goes up to 3; each bar needs HitsPerBar hits
  /// to clear.
  /// </summary>
  public long PlayerId,Revision,Episode; public RescuePhase Phase; public int Bars; public double Progress,Deadline,ResetAt,ImmuneUntil,LastHitAt;
  /// <summary>
  /// hits holds attacker:token keys for the current episode, so the same hit cannot count twice.
  /// </summary>
  public RescueRules Rules=new RescueRules(); readonly HashSet<string> hits=new HashSet<string>();
  /// <summary>
  /// After RefillDelaySeconds without a hit, progress drains so that a full total of
  /// Bars×HitsPerBar empties in RefillDurationSeconds. With 2 bars and 3 hits per bar, a delay of 5
  /// s and a duration of 3 s, a progress of 4 with the last hit at t=10 is 2 at t=16 and 0 at t=17.
  /// </summary>
  public double ProgressAt(double now){ if(Phase!=RescuePhase.Downed)return Progress; double recovery=Math.Max(0,now-LastHitAt-Rules.RefillDelaySeconds)*Bars*Rules.HitsPerBar/Rules.RefillDurationSeconds; return Math.Max(0,Progress-recovery); }
  /// <summary>
  /// Only one transition is applied per call: death at the deadline, a drained progress stored as
  /// 0, or bars reset to 0 once the Alive reset time passes.
  /// </summary>
  public bool Tick(double now){ if(Phase==RescuePhase.Downed&&now>=Deadline)return Die(); if(Phase==RescuePhase.Downed&&Progress>0&&ProgressAt(now)<=0){Progress=0;LastHitAt=0;Revision++;return true;} if(Phase==RescuePhase.Alive&&ResetAt>0&&now>=ResetAt){Bars=0;ResetAt=Progress=LastHitAt=0;Revision++;return true;} return false; }
  /// <summary>
  /// The rules are copied at the fall, so a config change does not alter a rescue already running;
  /// falling during the 3 s post-revive immunity is refused.
  /// </summary>
  public bool Down(double now,RescueRules rules){ Tick(now); if(Phase!=RescuePhase.Alive||now<ImmuneUntil)return false; Rules=rules.Copy(); Phase=RescuePhase.Downed; Bars=Math.Min(3,Bars+1); Progress=0;LastHitAt=0;ResetAt=0; Deadline=now+Rules.DeathSeconds; Episode++;Revision++;hits.Clear(); return true; }
  /// <summary>
  /// A rejected hit still returns whether the preceding Tick changed anything. Each hit adds one to
  /// the drained progress; for example, 1 bar with 3 hits per bar revives on the third distinct hit
  /// and starts the reset window and 3 s of immunity.
  /// </summary>
  public bool Hit(double now,long episode,long attacker,string token,float damage){ bool changed=Tick(now); if(Phase!=RescuePhase.Downed||Episode!=episode||attacker==PlayerId||attacker==0||string.IsNullOrEmpty(token)||token.Length>96||float.IsNaN(damage)||float.IsInfinity(damage)||damage<=0||!hits.Add(attacker.ToString(CultureInfo.InvariantCulture)+":"+token))return changed; Progress=Math.Min((double)Bars*Rules.HitsPerBar,ProgressAt(now)+1);LastHitAt=now; if(Progress>=(double)Bars*Rules.HitsPerBar){Phase=RescuePhase.Alive;ResetAt=now+Rules.ResetSeconds;ImmuneUntil=now+3;} Revision++;return true; }
  /// <summary>
  /// Death clears bars and timers but keeps Episode, and the state stays Dead until
  /// AcknowledgeDeath moves it back to Alive.
  /// </summary>
  public bool Die(){ if(Phase==RescuePhase.Dead)return false; Phase=RescuePhase.Dead; Bars=0;Progress=0;LastHitAt=0;ResetAt=0;ImmuneUntil=0; Revision++; return true; }
  public bool AcknowledgeDeath(){ if(Phase!=RescuePhase.Dead)return false; Phase=RescuePhase.Alive;Revision++;return true; }
  /// <summary>
  /// Read expects this exact field order, so any change needs a new format number.
  /// </summary>
  public void Write(BinaryWriter w){ w.Write(PlayerId);w.Write(Revision);w.Write(Episode);w.Write((int)Phase);w.Write(Bars);w.Write(Deadline);w.Write(ResetAt);w.Write(ImmuneUntil);w.Write(Progress);w.Write(Rules.ResetSeconds);w.Write(Rules.DeathSeconds);w.Write(Rules.HitsPerBar);w.Write(Rules.RefillDelaySeconds);w.Write(LastHitAt);w.Write(Rules.RefillDurationSeconds);w.Write(hits.Count);foreach(var item in hits)w.Write(item); }
  /// <summary>
  /// Format 1 checks its old progress and damage fields, then discards them, restarting progress at
  /// 0 and filling newer rules from the migration rules or fixed defaults. Format 2 stored progress
  /// as an integer, and only format 3 carries RefillDurationSeconds.
  /// </summary>
  public static RescueState Read(BinaryReader r,int format=3,RescueRules migrationRules=null){ if(format!=1&&format!=2&&format!=3)throw new InvalidDataException("Unsupported rescue save version"); var s=new RescueState();s.PlayerId=r.ReadInt64();s.Revision=r.ReadInt64();s.Episode=r.ReadInt64();s.Phase=(RescuePhase)r.ReadInt32();s.Bars=r.ReadInt32();s.Deadline=r.ReadDouble();s.ResetAt=r.ReadDouble();s.ImmuneUntil=r.ReadDouble(); if(format==1){ double legacyProgress=r.ReadDouble(); s.Rules.ResetSeconds=r.ReadDouble();s.Rules.DeathSeconds=r.ReadDouble(); float legacyDamage=r.ReadSingle(); if(double.IsNaN(legacyProgress)||double.IsInfinity(legacyProgress)||legacyProgress<0||RescueRules.Positive(legacyDamage,-1)<0)throw new InvalidDataException("Invalid legacy damage progress"); s.Rules.HitsPerBar=migrationRules==null?3:migrationRules.HitsPerBar;s.Rules.RefillDelaySeconds=migrationRules==null?5:migrationRules.RefillDelaySeconds;s.Progress=0; } else { s.Progress=format==2?r.ReadInt64():r.ReadDouble();s.Rules.ResetSeconds=r.ReadDouble();s.Rules.DeathSeconds=r.ReadDouble();s.Rules.HitsPerBar=r.ReadInt32();s.Rules.RefillDelaySeconds=r.ReadDouble();s.LastHitAt=r.ReadDouble(); } s.Rules.RefillDurationSeconds=format>=3?r.ReadDouble():migrationRules==null?3:migrationRules.RefillDurationSeconds;
   // Any out-of-range or non-finite field, or a progress above Bars×HitsPerBar, throws instead of
   // returning a partly valid state.
   int count=r.ReadInt32(); if(count<0||count>100000||s.Bars<0||s.Bars>3||!Enum.IsDefined(typeof(RescuePhase),s.Phase)||RescueRules.Positive(s.Rules.ResetSeconds,-1)<0||RescueRules.Positive(s.Rules.DeathSeconds,-1)<0||double.IsNaN(s.Progress)||double.IsInfinity(s.Progress)||RescueRules.Positive(s.Rules.RefillDurationSeconds,-1)<0||s.Rules.HitsPerBar<=0||s.Progress<0||s.Progress>(double)s.Bars*s.Rules.HitsPerBar||RescueRules.Positive(s.Rules.RefillDelaySeconds,-1)<0||double.IsNaN(s.LastHitAt)||double.IsInfinity(s.LastHitAt)||double.IsNaN(s.Deadline)||double.IsInfinity(s.Deadline)||double.IsNaN(s.ResetAt)||double.IsInfinity(s.ResetAt)||double.IsNaN(s.ImmuneUntil)||double.IsInfinity(s.ImmuneUntil))throw new InvalidDataException("Invalid rescue state");
   for(int i=0;i<count;i++)s.hits.Add(r.ReadString()); return s; }
  public byte[] Encode(){ using(var m=new MemoryStream()){using(var w=new BinaryWriter(m)){w.Write(3);Write(w);return m.ToArray();}} }
  /// <summary>
  /// Decode reads the format number that Encode writes first.
  /// </summary>
  public static RescueState Decode(byte[] data){using(var m=new MemoryStream(data)){using(var r=new BinaryReader(m)){return Read(r,r.ReadInt32());}}}
 }
 /// <summary>
 /// One file per player id. A missing file gives a fresh Alive state, and a file whose id does not
 /// match throws. Save writes and flushes a temp file, then swaps it in and keeps the previous file
 /// as .bak.
 /// </summary>
 public sealed class StateStore { readonly string directory; public StateStore(string directory){this.directory=directory;Directory.CreateDirectory(directory);} public RescueState Load(long id,RescueRules migrationRules=null){ string path=Path.Combine(directory,id+".bin"); if(!File.Exists(path))return new RescueState{PlayerId=id}; using(var f=File.OpenRead(path))using(var r=new BinaryReader(f)){int version=r.ReadInt32(); var s=RescueState.Read(r,version,migrationRules);if(s.PlayerId!=id)throw new InvalidDataException("Rescue player ID mismatch");return s;}} public void Save(RescueState state){ string path=Path.Combine(directory,state.PlayerId+".bin"),temp=path+".tmp"; using(var f=new FileStream(temp,FileMode.Create,FileAccess.Write,FileShare.None))using(var w=new BinaryWriter(f)){w.Write(3);state.Write(w);w.Flush();f.Flush(true);} if(File.Exists(path))File.Replace(temp,path,path+".bak"); else File.Move(temp,path); } }
}
