/*
 * Plain data holders for visibility tracking: snapshots, commands, observed objects, world
 * changes, creatures, crew, pings, sailing state, custom watches and a stored archive. Most types
 * offer a Copy built on MemberwiseClone, which copies only the top level, so lists, arrays and
 * nested objects stay shared between original and copy. Field initializers give the values used
 * when something is unknown, often -1 for numbers and empty strings for text.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Xml.Serialization;
namespace ValheimWayfinder;
/// <summary>
/// Every field is a value type or a string, so Copy gives a fully independent object.
/// </summary>
public sealed class ServerIndexState { public bool hosting,indexing,completed,truncated; public long at; public int scanned,skipped; public string error=""; public ServerIndexState Copy()=>(ServerIndexState)MemberwiseClone(); }
public sealed class VisibilitySnapshot {
  public int protocol=1,revision,radius=400; public bool delta; public string worldId,seed,playerId,cursor="",baseCursor="",error,observationError,creatureError; public long capturedAt,creatureCapturedAt,resourceCapturedAt; public bool resourceTruncated,deletionSupport,creatureTruncated;
  public List<Observation> records;
  public string[] reuseFields=Array.Empty<string>(),removedIds=Array.Empty<string>(); public ObservationTouch[] touches=Array.Empty<ObservationTouch>(); public string[] liveResourceIds=Array.Empty<string>();
  public List<WorldChange> changes; public List<VisibilityCreature> creatures; public List<CrewMember> crew; public List<SharedPing> pings; public bool boatSupport=true;
  public SailingState sailing; public CustomWatch[] watches; public string trackedBoatId; public bool boatHudEnabled,boatDamageAlerts;
  public bool fishingSupport,fishingTruncated; public string fishingError; public ServerIndexState serverIndex;
  /// <summary>
  /// The copy shares records, changes, creatures, crew, pings, arrays and nested state with the
  /// original; assigning a new list to the copy leaves the original alone, but editing a shared
  /// list changes both.
  /// </summary>
  public VisibilitySnapshot ShallowCopy()=>(VisibilitySnapshot)MemberwiseClone();
}
public sealed class VisibilityCommand { public int protocol; public string worldId,seed,playerId,action,id,name,prefab,expectedVersion; public ResourceMark[] marks; public float x,y,z; public bool hasY,cleared,showBoatHud,boatDamageAlerts; public CustomWatch[] watches; }
[System.Runtime.Serialization.DataContract] public sealed class Observation {
  [System.Runtime.Serialization.DataMember] public string id,kind,prefab,name;
  [System.Runtime.Serialization.DataMember] public float x,y,z,heading,speed,damageDrop; [System.Runtime.Serialization.DataMember] public long damageAt; [System.Runtime.Serialization.DataMember] public bool aboard;
  [System.Runtime.Serialization.DataMember] public int quality; [System.Runtime.Serialization.DataMember] public bool removed;
  /// <summary>
  /// EmitDefaultValue=false leaves the member out of output when it is false; when it is absent on
  /// reading, it stays false.
  /// </summary>
  [System.Runtime.Serialization.DataMember(EmitDefaultValue=false)] public bool verifiedSpawnerName;
  [System.Runtime.Serialization.DataMember] public long firstSeen,lastSeen,changedAt;
  [System.Runtime.Serialization.DataMember] public string owner="",state="present",source="loaded"; [System.Runtime.Serialization.DataMember] public float health=-1,fuel=-1;
  [System.Runtime.Serialization.DataMember] public int portal=-1,burning=-1,sections=-1,totalSections=-1;
  [System.Runtime.Serialization.DataMember(EmitDefaultValue=false)] public string portalTarget;
  public Observation Copy()=>(Observation)MemberwiseClone();
  /// <summary>
  /// Data contract deserialization runs no constructors or field initializers, so this hook sets
  /// the same defaults before members are read, and any member missing from the input keeps them.
  /// </summary>
  [System.Runtime.Serialization.OnDeserializing] void RestoreDefaults(System.Runtime.Serialization.StreamingContext context){ owner=""; state="present"; source="loaded"; health=fuel=-1; portal=burning=sections=totalSections=-1; }
}
public sealed class WorldChange { public string id,subjectId,kind,title,detail,source; public float x,z; public long at; public WorldChange Copy()=>(WorldChange)MemberwiseClone(); }
public sealed class VisibilityCreature { public string id,prefab,name,target="",targetKind="",targetId=""; public float x,y,z,distance,health=-1; public int stars; public bool hostilityKnown,hostile,alerted,targetingYou,tamed,animal,hungerKnown,hungry; public VisibilityCreature Copy()=>(VisibilityCreature)MemberwiseClone(); }
public sealed class CrewMember { public string id,name,source; public float health=-1,x,z; public bool you,dead,conditionKnown; public CrewMember Copy()=>(CrewMember)MemberwiseClone(); }
public sealed class SharedPing { public string id,name; public float x,z; public long at; }
public sealed class SailingState { public bool windKnown,weatherKnown,boat; public float sailFactor=-1,windX,windZ,intensity,speed,heading,x,z; public string weather="",speedSetting="",boatId=""; public SailingState Copy()=>(SailingState)MemberwiseClone(); }
/// <summary>
/// Valid needs a nonblank id of up to 64 characters and a name of up to 80, a listed kind and
/// anchor, a pattern of up to 100 letters, digits, underscores, asterisks or spaces, stars 0 to 20,
/// radius 25 to 400, cooldown 60 to 3600, a point VisibilityBook.Point accepts, and a threshold
/// from 0 to 1. The defaults (radius 200, cooldown 600, threshold .25) fit these ranges, but a
/// fresh watch has no id or name and fails.
/// </summary>
public sealed class CustomWatch { public string id,name,kind="creature",pattern="*",anchor="player"; public bool enabled=true; public int minStars,radius=200,cooldown=600; public float x,z,threshold=.25f; public CustomWatch Copy()=>(CustomWatch)MemberwiseClone(); public bool Valid()=>!string.IsNullOrWhiteSpace(id)&&id.Length<=64&&!string.IsNullOrWhiteSpace(name)&&name.Length<=80&&new[]{"creature","baseDamage","fuelLow","portalDisconnected","resourcePresent"}.Contains(kind)&&new[]{"player","point","ship"}.Contains(anchor)&&pattern!=null&&pattern.Length<=100&&pattern.All(c=>Char.IsLetterOrDigit(c)||c=='_'||c=='*'||c==' ')&&minStars>=0&&minStars<=20&&radius>=25&&radius<=400&&cooldown>=60&&cooldown<=3600&&VisibilityBook.Point(x,z)&&!float.IsNaN(threshold)&&threshold>=0&&threshold<=1; }
public sealed class OreFracture { public string childId; public ResourceMark parent; }
/// <summary>
/// The archive's lists and watches start empty, but oreFractures has no initializer and can be
/// null.
/// </summary>
public sealed class VisibilityArchive { public int protocol=1; public string worldId,seed,trackedBoatId=""; public List<Observation> records=new List<Observation>(); public List<WorldChange> changes=new List<WorldChange>(); public CustomWatch[] watches=Array.Empty<CustomWatch>(); public List<ResourceMark> resourceMarks=new List<ResourceMark>(); public List<OreFracture> oreFractures; }
