/*
 * Gathers crew positions, map pings and nearby fish as coroutines, then turns snapshots into full
 * or incremental JSON payloads. Each scan copies its source collection to an array, caps it at 256
 * entries and yields once per element, so work is spread over frames and entries are checked again
 * after a yield. Boat hull readings go through a per-id detector that tracks health drops and
 * decides when to raise warnings. Publications compare each snapshot with the one before and serve
 * a full, changes-only or compact payload, depending on the cursor the reader already holds. Scan
 * scope code maps world positions to 64-unit zones and limits display to a 400-unit radius.
 */
using System;
using System.Collections.Generic;
using System.Collections.Concurrent;
using System.IO;
using System.Text;
using System.Linq;
using System.Runtime.Serialization.Json;
using System.Runtime.InteropServices;
using System.Globalization;
using BepInEx;
using UnityEngine;
using HarmonyLib;
namespace ValheimWayfinder {
 public sealed partial class Plugin:BaseUnityPlugin{
/// <summary>
/// Builds the crew list with the local player first and always marked as known condition; remote
/// peers are listed only when they publish their position and have a nonzero character ID.
/// </summary>
System.Collections.IEnumerator ScanCrewAndPings(Component player){var crew=new List<CrewMember>();
var znet=Read(znetType,"instance");var peers=Call(znet,"GetPlayerList") as System.Collections.IEnumerable;
var unityPlayers=Call(playerType,"GetAllPlayers") as System.Collections.IEnumerable;
// Loaded player objects are indexed by id so a remote peer that is also loaded locally can report
// health and death; peers that are not loaded keep conditionKnown false.
var locals=new Dictionary<string,Component>();if(unityPlayers!=null)foreach(var p in unityPlayers.Cast<object>().Take(256).ToArray()){yield return null;var c=p as Component;if(c)locals[StableCreatureId(c)]=c;}
string localId=StableCreatureId(player);crew.Add(new CrewMember{id="you",name=AlertText(Convert.ToString(Call(player,"GetPlayerName"))),x=player.transform.position.x,z=player.transform.position.z,you=true,source="local",dead=Call(player,"IsDead") is bool d&&d,conditionKnown=true,health=ReadHealth(player)});
if(peers!=null)foreach(var peer in peers.Cast<object>().Take(256).ToArray()){yield return null;if(!(Read(peer,"m_publicPosition") is bool open)||!open)continue;
if(!(Read(peer,"m_position") is Vector3 pos))continue;var characterId=Read(peer,"m_characterID");if(characterId==null||Convert.ToUInt32(Read(characterId,"ID")??0U)==0U)continue;
// The local player's own peer entry is skipped because it is already listed as "you"; the loop
// stops once 100 members have passed the visibility filter.
string id=Convert.ToString(characterId,CultureInfo.InvariantCulture);if(id==localId)continue;var item=new CrewMember{id=id,name=AlertText(Convert.ToString(Read(peer,"m_name"))),x=pos.x,z=pos.z,source="server-public"};if(locals.TryGetValue(id,out var local)&&local){item.conditionKnown=true;item.dead=Call(local,"IsDead") is bool dead&&dead;item.health=ReadHealth(local);}if(VisibilityBook.Point(item.x,item.z))crew.Add(item);if(crew.Count>=100)break;}
var pings=new List<SharedPing>();var nextTimers=new Dictionary<string,Tuple<float,float,float>>();var chat=Read(GameType("Chat"),"instance");var texts=(Read(chat,"WorldTexts")??Read(chat,"m_worldTexts")) as System.Collections.IEnumerable;
if(texts!=null)foreach(var text in texts.Cast<object>().Take(256).ToArray()){yield return null;if(Convert.ToString(Read(text,"m_type"))!="Ping")continue;if(!(Read(text,"m_position") is Vector3 pos))continue;
string owner=Convert.ToString(Read(text,"m_talkerID"));float timer=Convert.ToSingle(Read(text,"m_timer")??0);if(!pingTimers.TryGetValue(owner,out var previous)||timer<previous.Item1-0.1f||Math.Abs(pos.x-previous.Item2)>0.1f||Math.Abs(pos.z-previous.Item3)>0.1f)pings.Add(new SharedPing{id="ping:"+(++pingSequence),name=AlertText(Convert.ToString(Read(text,"m_name"))),x=pos.x,z=pos.z,at=UtcNow()});
nextTimers[owner]=Tuple.Create(timer,pos.x,pos.z);}
// New pings are reversed and placed at the front, so the last ping read this pass comes first. The
// timers are replaced with only this pass's owners, so an owner whose ping vanished counts as new
// next time.
visibilityCrew.Clear();visibilityCrew.AddRange(crew);pings.Reverse();sharedPings.InsertRange(0,pings);pingTimers.Clear();foreach(var pair in nextTimers)pingTimers.Add(pair.Key,pair.Value);
// Pings older than 120000 ms are dropped, and the list is then cut to the 30 at the front.
sharedPings.RemoveAll(p=>UtcNow()-p.at>120000);if(sharedPings.Count>30)sharedPings.RemoveRange(30,sharedPings.Count-30);}
/// <summary>
/// The first pass keeps only valid, visible fish with a finite height within 400 units in 3D,
/// comparing squared distances to avoid square roots; NearestSamples keeps at most 256 and reports
/// truncation.
/// </summary>
System.Collections.IEnumerator ScanFishing(Component player){fishingError="";fishingTruncated=false;var type=GameType("Fish");if(type==null){fishingError="Fish API unavailable.";yield break;}var origin=player.transform.position;var scan=new NearestSamples<Component>(256);foreach(var loaded in LoadedComponents("Fish")){yield return null;var c=loaded as Component;if(LiveInScope(c)&&Call(NetworkView(c),"IsValid") is bool valid&&valid){var p=c.transform.position;if(VisibilityBook.Point(p.x,p.z)&&!float.IsNaN(p.y)&&!float.IsInfinity(p.y)){float dx=p.x-origin.x,dy=p.y-origin.y,dz=p.z-origin.z,distance=dx*dx+dy*dy+dz*dz;if(distance<=400f*400f)scan.Add(distance,c);}}}
// Each kept fish is checked again because frames have passed since it was sampled. A quality
// outside 1..5 is stored as 0.
fishingTruncated|=scan.Truncated;foreach(var sample in scan.Rows){yield return null;var c=sample.Value;if(c&&c.gameObject.activeInHierarchy&&InLocalScanArea(c.transform.position)&&Call(NetworkView(c),"IsValid") is bool valid&&valid){var p=c.transform.position;var prefab=c.gameObject.name.Replace("(Clone)","");var quality=Convert.ToInt32(Read(Read(Read(c,"m_itemDrop"),"m_itemData"),"m_quality")??0);if(quality<1||quality>5)quality=0;var observation=new Observation{id=ObservationId(c),kind="fish",prefab=prefab,name=VisibilityName(Convert.ToString(Call(c,"GetHoverName")??Read(c,"m_name")),prefab),x=p.x,y=p.y,z=p.z,quality=quality,state=Call(c,"IsOutOfWater") is bool outOfWater&&outOfWater?"out of water":"observed"};observationBook.Observe(observation,UtcNow());}}
// Coverage reports how many fish were seen, capped at 256, plus whether the sample overflowed.
Coverage(TrackingGroup.Fish,Math.Min(256,scan.CountSeen),fishingTruncated);}
}
#region Support Models
/// <summary>
/// Drop is the most recent health loss as a fraction of full hull, and DamageAt is its time; Notice
/// is null when no warning is due.
/// </summary>
public sealed class BoatDamageReading{public float Drop;public long DamageAt;public string Notice;}
public sealed class BoatDamageDetector{
 readonly Dictionary<string,State> states=new Dictionary<string,State>();
 /// <summary>
 /// Health -1 means no valid previous reading. NoticeAt starts at -8000 so a first notice is not
 /// held back by either cooldown when the clock starts at zero.
 /// </summary>
 sealed class State{public float Health=-1,Drop;public long At,DamageAt,NoticeAt=-8000;public int Warned,Instance;}
 public void Clear(){states.Clear();}
 public BoatDamageReading Observe(string id,float health,long now,bool notify,long readingWindowMs=6000,int instanceId=0){
  // State is reset when the same id reports a different instance id, so a replaced object does not
  // inherit old readings.
  State state;if(!states.TryGetValue(id,out state)||state.Instance!=instanceId)states[id]=state=new State{Instance=instanceId};
  bool valid=!float.IsNaN(health)&&!float.IsInfinity(health)&&health>=0&&health<=1;
  // Loss is measured only against a valid reading taken no more than readingWindowMs earlier and
  // not in the future; otherwise it is 0.
  float loss=valid&&state.Health>=0&&now>=state.At&&now-state.At<=readingWindowMs?state.Health-health:0;
  // A rise of more than 0.005, for example from repair, clears the recorded drop.
  if(valid&&state.Health>=0&&health>state.Health+0.005f){state.Drop=0;state.DamageAt=0;}
  if(loss>=0.005f){state.Drop=loss;state.DamageAt=now;}
  int level=valid?(health<=0.15f?2:(health<=0.3f?1:0)):0;string notice=null;
  // A notice fires when the warning level rises (at most once per 2 s) or on a fresh loss (at most
  // once per 8 s). Example: 0.5 at t=0 then 0.12 at t=1000 gives "Critical hull · 12% (-38%)".
  if(valid&&notify&&((level>state.Warned&&now-state.NoticeAt>=2000)||(loss>=0.005f&&now-state.NoticeAt>=8000))){
   notice=(level==2?"Critical hull":(level==1?"Low hull":"Boat damaged"))+" · "+Math.Round(health*100)+"%"+(loss>=0.005f?" (-"+Math.Round(loss*100)+"%)":"");
   state.NoticeAt=now;state.Warned=level;}
  // Hysteresis: level 2 steps down to 1 only above 0.2, and clears fully only above 0.35, so
  // health hovering near a threshold does not repeat warnings.
  if(valid&&health>0.2f&&state.Warned==2)state.Warned=1;
  if(valid&&health>0.35f)state.Warned=0;
  state.Health=valid?health:-1;state.At=now;
  // Above 512 tracked ids, the ones with the oldest readings are evicted.
  if(states.Count>512)foreach(string key in states.OrderBy(p=>p.Value.At).Take(states.Count-512).Select(p=>p.Key).ToArray())states.Remove(key);
  return new BoatDamageReading{Drop=valid?state.Drop:0,DamageAt=valid?state.DamageAt:0,Notice=notice};
 }
}
public static class BridgeJson{
 /// <summary>
 /// A new serializer is built on each call; the large item cap allows big snapshot graphs.
 /// </summary>
 static DataContractJsonSerializer Codec<T>(){return new DataContractJsonSerializer(typeof(T),new DataContractJsonSerializerSettings{MaxItemsInObjectGraph=1000000});}
 public static void WriteTo<T>(Stream stream,T value){Codec<T>().WriteObject(stream,value);}
 /// <summary>
 /// On seekable streams a leading UTF-8 byte order mark is skipped; if the three bytes do not
 /// match, the position is restored.
 /// </summary>
 public static T ReadFrom<T>(Stream stream){if(stream.CanSeek){long position=stream.Position;if(stream.ReadByte()!=0xef||stream.ReadByte()!=0xbb||stream.ReadByte()!=0xbf)stream.Position=position;}return (T)Codec<T>().ReadObject(stream);}
 public static string Write<T>(T value){using(var stream=new MemoryStream()){Codec<T>().WriteObject(stream,value);return Encoding.UTF8.GetString(stream.ToArray());}}
 public static byte[] WriteBytes<T>(T value){using(var stream=new MemoryStream()){Codec<T>().WriteObject(stream,value);return stream.ToArray();}}
 public static T Read<T>(string json){using(var stream=new MemoryStream(Encoding.UTF8.GetBytes(json)))return (T)Codec<T>().ReadObject(stream);}
}
/// <summary>
/// Reports an observation whose contents are unchanged and whose lastSeen alone moved, so a delta
/// need not resend the whole record.
/// </summary>
public sealed class ObservationTouch{
 public string id;
 public long lastSeen;
}
sealed class VisibilityPublication {
 public readonly VisibilitySnapshot Snapshot;
 readonly string baseCursor;
 readonly Lazy<byte[]> full;
 readonly Lazy<byte[]> changes;
 readonly Lazy<byte[]> compact;
 public VisibilityPublication(VisibilitySnapshot current, VisibilityPublication previous) {
  // Gives the snapshot a fresh cursor; this mutates the caller's object, and readers send the
  // cursor back as "since".
  current.cursor=Guid.NewGuid().ToString("N");
  Snapshot=current;
  full=new Lazy<byte[]>(()=>BridgeJson.WriteBytes(current));
  // With no previous publication, or a different world, seed or player, only the full payload
  // exists.
  if (previous == null || previous.Snapshot.worldId != current.worldId ||
      previous.Snapshot.seed != current.seed || previous.Snapshot.playerId != current.playerId) return;
  var delta=current.ShallowCopy();delta.delta=true;delta.baseCursor=baseCursor=previous.Snapshot.cursor;delta.records=new List<Observation>();
  var touches=new List<ObservationTouch>();
  // ToDictionary throws if the previous records repeat an id.
  var old=previous.Snapshot.records.ToDictionary(row=>row.id);
  foreach (var row in current.records) {
   Observation before;
   // SameContents ignores lastSeen, so a record that differs only there becomes a touch instead of
   // a full record.
   if (!old.TryGetValue(row.id,out before) || !SameContents(row,before)) delta.records.Add(row);
   else if (row.lastSeen!=before.lastSeen) touches.Add(new ObservationTouch{id=row.id,lastSeen=row.lastSeen});
   old.Remove(row.id);
  }delta.touches=touches.ToArray();delta.removedIds=old.Keys.ToArray();
  changes=new Lazy<byte[]>(()=>BridgeJson.WriteBytes(delta));
  // The compact payload starts from the delta and nulls each list equal to the previous one,
  // naming it in reuseFields so the reader keeps its copy.
  var compactSnap=delta.ShallowCopy();var inherited=new List<string>(5);var previousSnapshot=previous.Snapshot;
  if (SameItems(current.changes,previousSnapshot.changes)) {compactSnap.changes=null;inherited.Add("changes");}
  if (SameItems(current.watches,previousSnapshot.watches)) {compactSnap.watches=null;inherited.Add("watches");}
  if (SameItems(current.pings,previousSnapshot.pings)) {compactSnap.pings=null;inherited.Add("pings");}
  if (SameItems(current.crew,previousSnapshot.crew,SameCrew)) {compactSnap.crew=null;inherited.Add("crew");}
  if (SameItems(current.creatures,previousSnapshot.creatures,SameCreature)) {compactSnap.creatures=null;inherited.Add("creatures");}
  compactSnap.reuseFields=inherited.ToArray();
  compact=new Lazy<byte[]>(()=>BridgeJson.WriteBytes(compactSnap));
 }
 /// <summary>
 /// Full data is returned unless a delta exists and since equals the previous cursor; reuse then
 /// selects the compact form.
 /// </summary>
 public byte[] Get(string since,bool reuse=false){ return changes==null || since!=baseCursor ? full.Value : (reuse ? compact.Value : changes.Value); }
 static bool SameItems<T>(IReadOnlyList<T> next,IReadOnlyList<T> previous,Func<T,T,bool> equal=null)where T:class{
  // Null lists never compare equal, so they are never marked as reused.
  if(next==null||previous==null||next.Count!=previous.Count) return false;
  // Items match when they are the same object or, when a comparer is given, it reports them equal.
  for(int i=0;i<next.Count;i++)if(!ReferenceEquals(next[i],previous[i])&&(equal==null||!equal(next[i],previous[i])))return false;
  return true;
 }
 static bool SameCrew(CrewMember a,CrewMember b){
  return a.id==b.id&&a.name==b.name&&a.source==b.source&&a.x==b.x&&a.z==b.z&&a.health==b.health
   &&a.you==b.you&&a.dead==b.dead&&a.conditionKnown==b.conditionKnown;
 }
 static bool SameCreature(VisibilityCreature a,VisibilityCreature b){
  return a.id==b.id&&a.prefab==b.prefab&&a.name==b.name&&a.x==b.x&&a.y==b.y&&a.z==b.z&&a.target==b.target
   &&a.targetKind==b.targetKind&&a.targetId==b.targetId&&a.health==b.health&&a.distance==b.distance
   &&a.stars==b.stars&&a.hostilityKnown==b.hostilityKnown&&a.hostile==b.hostile&&a.alerted==b.alerted
   &&a.targetingYou==b.targetingYou&&a.tamed==b.tamed&&a.animal==b.animal
   &&a.hungerKnown==b.hungerKnown&&a.hungry==b.hungry;
 }
 static bool SameContents(Observation a,Observation b){
  return ReferenceEquals(a,b)||
   a.kind==b.kind&&a.prefab==b.prefab&&a.name==b.name&&a.owner==b.owner&&a.state==b.state&&a.source==b.source&&a.x==b.x&&a.y==b.y&&a.z==b.z&&a.health==b.health&&a.fuel==b.fuel&&a.heading==b.heading&&a.speed==b.speed&&a.damageDrop==b.damageDrop&&a.damageAt==b.damageAt&&a.aboard==b.aboard&&a.quality==b.quality&&a.portal==b.portal&&a.portalTarget==b.portalTarget&&a.burning==b.burning&&a.sections==b.sections&&a.totalSections==b.totalSections&&a.removed==b.removed&&a.firstSeen==b.firstSeen&&a.changedAt==b.changedAt;
 }
}
public sealed class ResourceMarksFeed {
 public string worldId;
 public string seed;
 public string version;
 public bool ready;
 public ResourceMark[] marks;
}
#endregion
#region Scan Scope Composition Models
/// <summary>
/// A grid cell 64 units wide, centred on multiples of 64.
/// </summary>
public readonly struct ScanZone:IEquatable<ScanZone> {
    public readonly int X,Z;
    public ScanZone(int x,int z){X=x;Z=z;}
    public bool Equals(ScanZone other){return X==other.X&&Z==other.Z;}
    public override bool Equals(object other){return other is ScanZone&&Equals((ScanZone)other);}
    public override int GetHashCode(){return unchecked(X*397)^Z;}
    /// <summary>
    /// Offsetting by 32 before flooring makes x in [-32,32) map to cell 0; for example x=100 gives
    /// floor(2.06)=2 and x=-40 gives floor(-0.125)=-1.
    /// </summary>
    public static ScanZone At(float x,float z){return new ScanZone((int)Math.Floor((float)((x+32d)/64d)),(int)Math.Floor((float)((z+32d)/64d)));}
}
public sealed class LocalScanScope {
    public const float DisplayRadius=400f;
    readonly HashSet<ScanZone> zones;float originX,originZ;readonly Func<ScanZone,bool> ready;
    public void MoveOrigin(float x,float z){originX=x;originZ=z;}
    public IReadOnlyList<ScanZone> Zones{get;}
    /// <summary>
    /// Only loaded zones near the focus are kept, ordered nearest first by squared cell distance
    /// computed in long to avoid overflow.
    /// </summary>
    public LocalScanScope(IEnumerable<ScanZone> loaded,ScanZone focus,int near,bool classic,float originX,float originZ,Func<ScanZone,bool> ready=null) {
        this.ready=ready;this.originX=originX;this.originZ=originZ;
        zones=new HashSet<ScanZone>(loaded.Where(z=>IsNear(z,focus,near,classic)));
        Zones=zones.OrderBy(z=>(long)(z.X-focus.X)*(z.X-focus.X)+(long)(z.Z-focus.Z)*(z.Z-focus.Z)).ToArray();
    }
    public static bool IsNear(ScanZone zone,ScanZone focus,int near,bool classic) {
        long dx=(long)zone.X-focus.X,dz=(long)zone.Z-focus.Z;
        if(near<0||Math.Abs(dx)>near||Math.Abs(dz)>near)return false;
        // Classic mode accepts the full square; otherwise the disc has radius near+0.5. With
        // near=2, offset (2,1) gives 5<6.25 and is kept, while (2,2) gives 8 and is not. A
        // negative near admits nothing.
        return classic || dx*dx + dz*dz < (near + .5d) * (near + .5d);
    }
    // Composite readiness is an allocation-free predicate, never an enumerable zone list.
    internal bool ReadyZone(ScanZone zone) { return zones.Contains(zone) && (ready == null || ready(zone)); }
    public bool Contains(float x,float z) {
        if(float.IsNaN(x)||float.IsNaN(z)||float.IsInfinity(x)||float.IsInfinity(z))return false;
        double dx=x-originX,dz=z-originZ;ScanZone zone=ScanZone.At(x,z);
        // A point must be finite, within 400 units of the current origin, inside a kept zone and,
        // when a predicate is supplied, in a ready zone.
        return dx*dx+dz*dz<=DisplayRadius*DisplayRadius&&zones.Contains(zone)&&(ready==null||ready(zone));
    }
}
#endregion
}
