/*
 * Holds the plugin's shared state. This covers the nested job, reading and receipt types, the
 * cached JSON payloads served to the browser API, queues for work handed between threads, scan
 * bookkeeping per tracking group, and reflection caches. The byte-array payloads are volatile and
 * replaced whole, so a reader on another thread sees either the old array or the new one.
 * CaptureEntities is a coroutine that walks the loaded characters with one yield per item. It
 * collects alert sightings within 400 units, keeps the nearest creatures for the browser feed, and
 * passes JSON building to EncodeResponse with a callback that swaps in the new entity payload.
 */
using System;
using System.Collections;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Net.Sockets;
using System.Reflection;
using System.Text;
using BepInEx;
using BepInEx.Bootstrap;
using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;

namespace ValheimWayfinder
{
  public sealed partial class Plugin:BaseUnityPlugin{
    /// <summary>
    /// A queued pin import. Id is its key in pinJobs, and Result is volatile because it is written
    /// on one thread and read on another.
    /// </summary>
    sealed class PinJob{
      public string Id;
      public string Body;
      public PinImportRequest Request;
      public volatile string Result;
    }
    /// <summary>
    /// Cache entry for one (type, name) pair in readers: either a field, or a property that is
    /// looked up only when first needed.
    /// </summary>
    sealed class ReadMember{
      public FieldInfo Field;
      public Lazy<PropertyInfo> Property;
    }
    sealed class SaveReceipt{
      public long Revision;
      public Action<string> Complete;
    }
    /// <summary>
    /// Value snapshot of one point of interest. Equality compares the prefab, exact x and z, and
    /// the placed flag; height is not stored, so a change only in y does not count as different.
    /// </summary>
    readonly struct PoiReading:IEquatable<PoiReading>{
      readonly string prefab;
      readonly float x;
      readonly float z;
      readonly bool placed;
      public PoiReading(string prefab,Vector3 pos,bool placed){
        this.prefab=prefab;
        x=pos.x;
        z=pos.z;
        this.placed=placed;
      }
      public bool Equals(PoiReading other){
        return prefab==other.prefab&&x==other.x&&z==other.z&&placed==other.placed;
      }
      public string Json(){
        return "{\"prefab\":"+Q(prefab)+",\"x\":"+N(x)+",\"z\":"+N(z)+",\"placed\":"+Bool(placed)+"}";
      }
    }
    sealed class ScanIssue{
      public string Text;
      public long FirstAt;
      public long LastAt;
      public int Count;
      public bool SeenThisPass;
    }
    sealed class ResourceFrame{
      /// <summary>
      /// A shared frame with no samples, time 0 and not truncated. resourceFrame starts out as this
      /// frame.
      /// </summary>
      public static readonly ResourceFrame Empty=new ResourceFrame(Array.Empty<Observation>(),0,false);
      public readonly Observation[] Samples;
      public readonly long CapturedAt;
      public readonly bool Truncated;
      public ResourceFrame(Observation[] samples,long capturedAt,bool truncated){
        Samples=samples;
        CapturedAt=capturedAt;
        Truncated=truncated;
      }
    }
    sealed class VisibilityJob{
      public string Id;
      public string Body;
      public volatile string Result;
    }
    readonly RareAlertDetector rareDetector=new RareAlertDetector();
    readonly List<Tuple<long,string>> alertHistory=new List<Tuple<long,string>>();
    readonly ConcurrentQueue<Tuple<string,string>> alertSettingsQueue=new ConcurrentQueue<Tuple<string,string>>();
    /// <summary>
    /// Starting payload with an empty event list and blank world and seed, so a request before the
    /// first update still gets well-formed JSON. The other byte payloads below start the same way.
    /// </summary>
    volatile byte[] alertData=Encoding.UTF8.GetBytes("{\"protocol\":1,\"worldId\":\"\",\"seed\":\"\",\"events\":[]}");
    string alertPlayerId="";
    string alertLastRequest="";
    string alertSettingsError="";
    string alertError="";
    string alertRaidJson="null";
    /// <summary>
    /// A new random id for each plugin instance.
    /// </summary>
    string alertSession=Guid.NewGuid().ToString("N");
    readonly List<AlertSighting> loadedLeviathans=new List<AlertSighting>();
    readonly Dictionary<VisibilityBook,List<SaveReceipt>> saveReceipts=new Dictionary<VisibilityBook,List<SaveReceipt>>();
    readonly BoatDamageDetector boatDamageDetector=new BoatDamageDetector();
    string markVersion="";
    /// <summary>
    /// Six counter arrays, all indexed like metricRoutes, so index i holds the request, byte and
    /// tick counts for metricRoutes[i]. The prior arrays have the same layout.
    /// </summary>
    readonly long[] routeRequests=new long[metricRoutes.Length],routeBytes=new long[metricRoutes.Length],priorRequests=new long[metricRoutes.Length],priorBytes=new long[metricRoutes.Length],routeTicks=new long[metricRoutes.Length],priorTicks=new long[metricRoutes.Length];
    /// <summary>
    /// Starts at the gen-0 collection count when the plugin is constructed.
    /// </summary>
    int lastCollections=GC.CollectionCount(0);
    string fishingError="";
    readonly int[] frameTimes=new int[252];
    string localScopeError="";
    readonly Dictionary<ScanZone,object> engineScanZones=new Dictionary<ScanZone,object>();
    readonly Dictionary<int,string> resourcePrefabs=new Dictionary<int,string>();
    readonly Dictionary<string,int> registryCursors=new Dictionary<string,int>();
    readonly Dictionary<string,(ScanZone Zone,int Index)> sectorCursors=new Dictionary<string,(ScanZone Zone,int Index)>();
    readonly string pinToken=Guid.NewGuid().ToString("N");
    readonly ConcurrentQueue<PinJob> pinQueue=new ConcurrentQueue<PinJob>();
    readonly ConcurrentDictionary<string,PinJob> pinJobs=new ConcurrentDictionary<string,PinJob>();
    string trackedPlayerId="";
    string trackedPlayerName="";
    string trackedBiome="";
    string trackedPlayerState="alive";
    volatile byte[] state=Encoding.UTF8.GetBytes("{\"protocol\":1,\"connected\":false}");
    volatile byte[] poiData=Encoding.UTF8.GetBytes("{\"worldId\":\"\",\"seed\":\"\",\"locations\":[]}");
    string poiError="";
    volatile byte[] entityData=Encoding.UTF8.GetBytes("{\"protocol\":1,\"worldId\":\"\",\"seed\":\"\",\"entities\":[]}");
    string entityError="";
    string worldId="";
    string worldName="";
    string seedName="";
    string mapError="";
    readonly Dictionary<string,Type> types=new Dictionary<string,Type>();
    /// <summary>
    /// The bytes are built only when the Lazy is first read. The field is volatile, so a newly
    /// assigned Lazy is visible to readers on other threads.
    /// </summary>
    volatile Lazy<byte[]> resourceData=EmptyResourceFeed("","",0);
    ResourceFrame resourceFrame=ResourceFrame.Empty;
    string resourceError="";
    readonly FrameWorkQueue frameWork=new FrameWorkQueue();
    readonly Dictionary<TrackingGroup,ScanGate> scanGates=new Dictionary<TrackingGroup,ScanGate>();
    readonly HashSet<TrackingGroup> pendingScans=new HashSet<TrackingGroup>();
    readonly Dictionary<TrackingGroup,ConfigEntry<float>> scanIntervals=new Dictionary<TrackingGroup,ConfigEntry<float>>();
    readonly ConcurrentQueue<Action> workerResults=new ConcurrentQueue<Action>();
    /// <summary>
    /// Maps boat prefab names to display names; VikingShip is shown as Longship and
    /// VikingShip_Ashlands as Drakkar.
    /// </summary>
    static readonly Dictionary<string,string> boatNames=new Dictionary<string,string>{{"Raft","Raft"},{"Karve","Karve"},{"VikingShip","Longship"},{"VikingShip_Ashlands","Drakkar"}};
    /// <summary>
    /// The position of each route sets its index into the counter arrays above.
    /// </summary>
    static readonly string[] metricRoutes={"/api/state","/api/visibility","/api/entities","/api/resources","/api/pois","/api/alerts","/api/map.png","/api/resource-marks","/api/pins/import","/api/visibility/command","/api/pins/jobs","/api/visibility/jobs","/api/alerts/settings","other"};
    static readonly Dictionary<string,string> StaticContent=new Dictionary<string,string>{["index.html"]="text/html; charset=utf-8",["style.css"]="text/css; charset=utf-8",["app.mjs"]="text/javascript; charset=utf-8",["core.mjs"]="text/javascript; charset=utf-8",["pois.mjs"]="text/javascript; charset=utf-8",["fflate.mjs"]="text/javascript; charset=utf-8",["Wayfinder-Mod.zip"]="application/zip"};
    float slowSince=-1;
    List<AlertSighting> lastCreatureSightings=new List<AlertSighting>(),lastBoatSightings=new List<AlertSighting>();
    readonly Dictionary<TrackingGroup,(int Count,bool Truncated)> scanCoverage=new Dictionary<TrackingGroup,(int,bool)>();
    readonly Dictionary<TrackingGroup,long> scanCaptured=new Dictionary<TrackingGroup,long>();
    readonly Dictionary<TrackingGroup,ScanIssue> groupStatus=new Dictionary<TrackingGroup,ScanIssue>();
    readonly Dictionary<TrackingGroup,List<Observation>> watchRecords=new Dictionary<TrackingGroup,List<Observation>>();
    readonly HashSet<TrackingGroup> watchSources=new HashSet<TrackingGroup>();
    readonly Queue<Component> spawnerQueue=new Queue<Component>();
    readonly HashSet<Component> queuedSpawners=new HashSet<Component>();
    string spawnerHookError="";
    readonly Dictionary<object,(EventInfo Event,Delegate Handler)> terrainConfigSubscriptions=new Dictionary<object,(EventInfo,Delegate)>();
    readonly Dictionary<TrackingGroup,ConfigEntry<bool>> trackingToggles=new Dictionary<TrackingGroup,ConfigEntry<bool>>();
    /// <summary>
    /// Replaced as a whole rather than changed in place; volatile makes each new plan visible
    /// across threads.
    /// </summary>
    volatile TrackingPlan tracking=new TrackingPlan(TrackingPreset.PositionOnly,TrackingGroup.None);
    static readonly string[] resourceComponentTypes={"MineRock","MineRock5","Destructible"};
    readonly CustomWatchEngine customWatchEngine=new CustomWatchEngine();
    /// <summary>
    /// Case-insensitive. CaptureEntities checks the part of the prefab name before the first
    /// underscore, so a prefab named "Boar_A" also counts as an animal.
    /// </summary>
    static readonly HashSet<string> AnimalNames=new HashSet<string>(new[]{"Boar","Deer","Wolf","Lox","Hare","Hen","Chicken","Asksvin","Bjorn","Bear","Seal","Neck","Moose","Crow","Seagal","AshCrow"},StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// Reflection caches keyed by type and member name, shared by all instances.
    /// ConcurrentDictionary lets lookups from different threads use one cache.
    /// </summary>
    static readonly ConcurrentDictionary<(Type,string),ReadMember> readers=new ConcurrentDictionary<(Type,string),ReadMember>();
    static readonly ConcurrentDictionary<(Type,string),MethodInfo> calls=new ConcurrentDictionary<(Type,string),MethodInfo>();
    readonly List<VisibilityCreature> visibilityCreatures=new List<VisibilityCreature>();
    readonly List<CrewMember> visibilityCrew=new List<CrewMember>();
    readonly List<SharedPing> sharedPings=new List<SharedPing>();
    readonly Dictionary<string,Tuple<float,float,float>> pingTimers=new Dictionary<string,Tuple<float,float,float>>();
    SailingState sailingState=new SailingState();
    ServerIndexState serverIndex=new ServerIndexState();
    volatile byte[] visibilityData=EmptyVisibility("","");
    readonly string observationSession=Guid.NewGuid().ToString("N");
    string visibilityError="";
    string observationError="";
    int hostSectorCount=-1;
    int hostBucketLimit=-1;
    string hostRecordError="";
    readonly Dictionary<int,(string Prefab,string Name,float Health)> hostPieceTemplates=new Dictionary<int,(string,string,float)>();
    readonly ConcurrentQueue<VisibilityJob> visibilityQueue=new ConcurrentQueue<VisibilityJob>();
    readonly ConcurrentDictionary<string,VisibilityJob> visibilityJobs=new ConcurrentDictionary<string,VisibilityJob>();

    /// <summary>
    /// Reads a map pin through reflection. If it is a saved pin with a position, its exact position
    /// is stored under a key made of name, type and the floored x and z. Example: a pin at (10.7,
    /// 30, -2.2) goes under cell x 10, z -3, so saved pins with the same name and type in the same
    /// 1x1 cell share one bucket.
    /// </summary>
    static void CaptureBlip(object point,ref BlipCapture acc){
      // A missing or non-bool m_save counts as not saved, and the pin is skipped.
      bool isSave=Read(point,"m_save") is bool s&&s;
      if(!isSave||!(Read(point,"m_pos") is Vector3 pos)) return;
      string label=Convert.ToString(Read(point,"m_name"));
      string type=Convert.ToString(Read(point,"m_type"));
      var cell=(label,type,(int)Math.Floor(pos.x),(int)Math.Floor(pos.z));
      if(!acc.existing.TryGetValue(cell,out var bucket))acc.existing[cell]=bucket=new List<Vector3>();
      bucket.Add(pos);
    }

    struct BlipCapture{ public Dictionary<(string,string,int,int),List<Vector3>> existing; }

    static void RememberPin(object point,Dictionary<(string,string,int,int),List<Vector3>> existing){ var acc=new BlipCapture{existing=existing}; CaptureBlip(point,ref acc); }

    void RequestVisibility(){ visibilityRequested=true; }

    /// <summary>
    /// Records the failure and stops indexing. It sets the next retry to five seconds of unscaled
    /// time from now and requests another visibility pass.
    /// </summary>
    void RequestVisibilityRetry(Exception error){
      serverIndex.indexing=false;
      serverIndex.error=error.GetBaseException().Message;
      hostIndexRetryAt=Time.unscaledTime+5f;
      visibilityRequested=true;
    }

    struct IndexCapture{ public VisibilityBook book; }

    /// <summary>
    /// Keeps the full index only when all four hold: the book is the observation book itself, the
    /// setting is on, Buildings are tracked, and there is recent browser demand. Any other book
    /// gets false.
    /// </summary>
    bool ShouldKeepFullIndex(ref IndexCapture capture){
      return ReferenceEquals(capture.book,observationBook)&&fullWorldIndex.Value&&tracking.Has(TrackingGroup.Buildings)&&HasRecentBrowserDemand;
    }

    bool HostIndexWanted(VisibilityBook book){ var capture=new IndexCapture{book=book}; return ShouldKeepFullIndex(ref capture); }

    /// <summary>
    /// A coroutine that yields once per loaded item, so a large registry is spread over many frames
    /// and objects can change between steps.
    /// </summary>
    IEnumerator CaptureEntities(Component player,List<AlertSighting> alertSightings){
      // Instance ids already handled, so a creature listed twice is read only once.
      var seen=new HashSet<int>();
      // The browser feed is built only when there is recent demand or an enabled creature watch.
      // Alert sightings are collected either way.
      bool wantFeed=HasRecentBrowserDemand||observationBook.Watches.Any((CustomWatch w)=>w.enabled&&w.kind=="creature");
      var capturedCreatures=new List<VisibilityCreature>();
      IEnumerable loaded=LoadedComponents("Character");
      // Because iterator bodies run lazily, this is thrown on the coroutine's first step, not when
      // CaptureEntities is called.
      if(loaded==null) throw new InvalidOperationException("Loaded creature registry is unavailable in this game version.");
      Vector3 origin=player.transform.position;
      // Holds at most 768 rows ranked by squared distance. Its Truncated flag becomes the feed's
      // truncated field.
      var nearest=new NearestSamples<(Component Creature,string Prefab,string Name,bool Animal,bool Tamed,int Level)>(768);
      Type animalAi=GameType("AnimalAI");
      int failed=0;
      foreach(object item in loaded){
        yield return null;
        Component creature=item as Component;
        // Skips objects out of scope and instance ids that have already been seen.
        if(!LiveInScope(creature)||!seen.Add(creature.GetInstanceID())) continue;
        try{
          // Players and dead characters are left out. A reflective call that returns something
          // other than a bool counts as false.
          if(Call(item,"IsPlayer") is bool isPlayer&&isPlayer) continue;
          if(Call(item,"IsDead") is bool isDead&&isDead) continue;
          Vector3 pos=creature.transform.position;
          float dx=pos.x-origin.x;
          float dz=pos.z-origin.z;
          float distanceSquared=dx*dx+dz*dz;
          // Only horizontal distance is used. 160000 is 400 squared, matching the radius 400
          // written into the feed, and NaN positions are dropped.
          if(float.IsNaN(distanceSquared)||distanceSquared>160000f) continue;
          // Removing Unity's "(Clone)" suffix leaves the prefab name; if nothing is left, the
          // creature is skipped.
          string prefab=creature.gameObject.name.Replace("(Clone)","").Trim();
          if(prefab.Length==0) continue;
          string faction=Convert.ToString(Call(item,"GetFaction"));
          // A creature is an animal if its name before the first underscore is listed, its faction
          // is AnimalsVeg, or it has an AnimalAI component when that type exists.
          bool animal=AnimalNames.Contains(prefab.Split('_')[0])||faction=="AnimalsVeg"||(animalAi!=null&&creature.GetComponent(animalAi)!=null);
          string name=Convert.ToString(Call(item,"GetHoverName"));
          bool tamed=Call(item,"IsTamed") is bool t&&t;
          // The level is clamped to 1..100, and a missing value is taken as 1. For example 0
          // becomes 1 and 250 becomes 100.
          int level=Math.Max(1,Math.Min(100,Convert.ToInt32(Call(item,"GetLevel")??1)));
          if(wantFeed) nearest.Add(distanceSquared,(creature,prefab,name,animal,tamed,level));
          // Sightings get the true distance, the square root of the stored value; a null result
          // adds nothing.
          AlertSighting sighting=CreatureSighting(creature,prefab,name,animal,tamed,level,(float)Math.Sqrt(distanceSquared));
          if(sighting!=null) alertSightings.Add(sighting);
        }catch{
          failed++;
        }
      }
      // Without a feed, the visibility list and the entity payload keep their previous contents.
      if(!wantFeed) yield break;
      foreach(var sample in nearest.Rows){
        yield return null;
        var row=sample.Value;
        // During earlier yields a kept creature may have been destroyed, deactivated or left the
        // local scan area, and the player may be gone, so each row is checked again.
        if(!row.Creature||!player||!row.Creature.gameObject.activeInHierarchy||!InLocalScanArea(row.Creature.transform.position)) continue;
        try{
          // The distance passed here is the one measured when the creature was collected, not a
          // new measurement.
          capturedCreatures.Add(ReadVisibilityCreature(row.Creature,player,row.Prefab,row.Name,row.Animal,row.Tamed,row.Level,(float)Math.Sqrt(sample.DistanceSquared)));
        }catch{
          failed++;
        }
      }
      // The shared list is replaced in one step after all yields, so no frame ever sees it half
      // filled.
      visibilityCreatures.Clear();
      visibilityCreatures.AddRange(capturedCreatures);
      Coverage(TrackingGroup.Creatures,capturedCreatures.Count,nearest.Truncated);
      entityError=failed>0?failed+" loaded creatures could not be read.":"";
      // World, seed and time are copied into locals, so the encoder uses this pass's values even
      // if the fields change before it runs.
      string capturedWorld=worldId;
      string capturedSeed=seedName;
      long at=UtcNow();
      bool truncated=nearest.Truncated;
      creatureFeedTruncated=truncated;
      creatureFeedAt=at;
      EncodeResponse("entities",()=>{
        // The feed level is stars plus one, so a creature with 0 stars is reported as level 1.
        IEnumerable<string> rows=capturedCreatures.Select((VisibilityCreature c)=>"{\"id\":"+Q(c.id)+",\"prefab\":"+Q(c.prefab)+",\"name\":"+Q(c.name)+",\"animal\":"+Bool(c.animal)+",\"tamed\":"+Bool(c.tamed)+",\"level\":"+(c.stars+1)+",\"x\":"+N(c.x)+",\"y\":"+N(c.y)+",\"z\":"+N(c.z)+"}");
        return Encoding.UTF8.GetBytes("{\"protocol\":1,\"source\":\"live\",\"worldId\":"+Q(capturedWorld)+",\"seed\":"+Q(capturedSeed)+",\"capturedAt\":"+at+",\"radius\":400,\"truncated\":"+Bool(truncated)+",\"entities\":["+string.Join(",",rows)+"]}");
      },bytes=>{
        // Runs after encoding: it publishes the bytes, then updates the count and increments the
        // revision.
        entityData=bytes;
        entityCount=capturedCreatures.Count;
        entityRevision++;
      });
    }
  }
}
