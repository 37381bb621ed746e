/*
 * Runs a BepInEx plugin that automatically feeds smelting stations from nearby chests and ground
 * drops, and stores the output they produce into nearby chests. Update runs at most every 0.05 s
 * on a time budget: it advances pending ownership handoffs, then alternates between pumping
 * stations (eject, then feed one unit) and pumping tracked outputs (store after a delay). Chests,
 * wards and ground drops are found through spatial grids and paged with per-station cursors. Each
 * transfer is a one-step commit guarded by the shared `committing` flag and rolled back on
 * exception, and any exception in Update stops automation for good through Fault. Counters are
 * summed into a report every 60 seconds.
 */
using BepInEx; using HarmonyLib; using System; using System.Collections.Generic; using System.Diagnostics; using System.Reflection; using System.Reflection.Emit; using UnityEngine;
namespace SELDAZO.Autosmelter {
 /// <summary>
 /// Declared incompatible with three other plugin ids, so the loader will not run it next to them.
 /// Instance points at the single loaded copy and is cleared in OnDestroy.
 /// </summary>
 [BepInPlugin(Id,Id,"1.0.9"),BepInIncompatibility("SELDAZO.AutoSmelter"),BepInIncompatibility("SELDAZO.AutosmelterTest"),BepInIncompatibility("examplemodder.AutoFuel")] public sealed class Plugin:BaseUnityPlugin {
  /// <summary>
  /// The three grids are spatial indexes queried by position. StationsById lets ResumeOutput map a
  /// drop's stored station id back to a live station. `stations` is the work rotation and
  /// `diagnosticStations` a separate rotation used only for reporting. `nearby`, `nearbyGround`,
  /// `wards` and `choices` are scratch collections reused on every call, so they hold only the
  /// current search's results. Blocked prefab names match without regard to case.
  /// </summary>
  public const string Id="Autosmelter"; internal static Plugin Instance; Harmony harmony; BepInEx.Configuration.ConfigEntry<bool> enabledSetting,diagnostics,groundInput; BepInEx.Configuration.ConfigEntry<float> outputDelay,inputRange,outputRange; internal readonly Grid<ChestEntry> Chests=new Grid<ChestEntry>(); internal readonly Grid<WardEntry> Wards=new Grid<WardEntry>(); internal readonly Grid<GroundEntry> Ground=new Grid<GroundEntry>(); internal float InputRange{get{return Policy.Radius(inputRange.Value);}} internal float OutputRange{get{return Policy.Radius(outputRange.Value);}} internal readonly Dictionary<ZDOID,StationEntry> StationsById=new Dictionary<ZDOID,StationEntry>(); internal readonly Dictionary<ZDOID,GroundEntry> DropsById=new Dictionary<ZDOID,GroundEntry>(); internal readonly Dictionary<ZNetView,OwnerHandoff> Endpoints=new Dictionary<ZNetView,OwnerHandoff>(); readonly DueQueue<OwnerHandoff> maintenance=new DueQueue<OwnerHandoff>(); internal readonly HashSet<WardEntry> UnsafeWards=new HashSet<WardEntry>(), LargeWards=new HashSet<WardEntry>(); readonly Queue<StationEntry> stations=new Queue<StationEntry>(),diagnosticStations=new Queue<StationEntry>(); readonly DueQueue<Output> outputs=new DueQueue<Output>(); internal readonly Dictionary<ItemDrop,Output> Tracked=new Dictionary<ItemDrop,Output>(); readonly HashSet<ChestEntry> nearby=new HashSet<ChestEntry>(); readonly HashSet<WardEntry> wards=new HashSet<WardEntry>(); readonly HashSet<GroundEntry> nearbyGround=new HashSet<GroundEntry>(); readonly List<Choice> choices=new List<Choice>(); readonly HashSet<string> blocked=new HashSet<string>(StringComparer.OrdinalIgnoreCase);
  /// <summary>
  /// The counters are cumulative since start. The report* fields hold their values at the last
  /// report, so each report prints only the difference for the last 60 s. `networkWindow` and
  /// `networkRequests` form a one-second rate window, and `networkErrorAt` throttles warnings.
  /// </summary>
  bool outputFirst,ready,failed,committing; float nextFrame,nextReport; long fed,groundFed,stored,ownerSkips,busySkips,cancelled,overflows,grants,timeouts,accessSkips,sourceWait,noDestination,reportFed,reportStored,reportWait,reportBusy,reportAccess,reportTimeout,reportOverflow,reportDest,reportOwner; float networkWindow,networkErrorAt; int networkRequests;
  /// <summary>
  /// Clamps the configured delay to 3–15 s, so 20 becomes 15 and 1 becomes 3. NaN or infinity falls
  /// back to Policy.Delay.
  /// </summary>
  internal double OutputDelay{get{float d=outputDelay.Value;return float.IsNaN(d)||float.IsInfinity(d)?Policy.Delay:Math.Max(3,Math.Min(15,d));}}
  internal static bool Server{get{return ZNet.instance&&ZNet.instance.IsServer();}}
  /// <summary>
  /// `ready` is set only after every patch is installed, and `failed` never resets. After a Fault,
  /// automation therefore stays off until restart.
  /// </summary>
  internal static bool Running{get{return Instance&&Instance.ready&&!Instance.failed&&Instance.enabledSetting.Value&&ZNet.instance;}}
  /// <summary>
  /// Strips the "(Clone)" suffix so spawned instances compare equal to prefab names, for example
  /// "IronOre(Clone)" becomes "IronOre". A null object gives "".
  /// </summary>
  internal static string Prefab(GameObject go){return go==null?"":go.name.Replace("(Clone)","").Trim();}
  /// <summary>
  /// Writes are only made through views this peer owns and whose objects are active.
  /// </summary>
  internal static bool Owned(ZNetView view){return view&&view.IsValid()&&view.IsOwner()&&view.gameObject.activeInHierarchy;}
  /// <summary>
  /// Imports old settings before binding, so the imported values are the ones read. Both ranges are
  /// limited to 1–30 m.
  /// </summary>
  void Awake(){Instance=this;try{string imported=ConfigMigration.Import(Config);inputRange=Config.Bind("Input","RangeMeters",Policy.Range,new BepInEx.Configuration.ConfigDescription("Container and ground input radius from the station, in meters. Default 10. Set the same value on server and all clients; restart after editing.",new BepInEx.Configuration.AcceptableValueRange<float>(1,30)));outputRange=Config.Bind("Output","RangeMeters",Policy.Range,new BepInEx.Configuration.ConfigDescription("Output storage chest radius from the station, in meters. Default 10. Set the same value on server and all clients; restart after editing.",new BepInEx.Configuration.AcceptableValueRange<float>(1,30)));
enabledSetting=Config.Bind("General","Enabled",true,"Automation on the current station owner. Same version required on server and clients; restart after configuration changes.");
diagnostics=Config.Bind("General","Diagnostics",true,"Print aggregate counters once per 60 seconds. No-progress reports are always printed.");
groundInput=Config.Bind("Input","GroundInput",true,"Consume matching ore/wood/fuel on the ground within Input.RangeMeters, after at least 2 seconds. Does not store arbitrary player drops into chests.");
outputDelay=Config.Bind("Output","StorageDelaySeconds",5f,new BepInEx.Configuration.ConfigDescription("Minimum output age before storage. Default 5 seconds, allowed 3-15. Ownership and work budgets can add delay.",new BepInEx.Configuration.AcceptableValueRange<float>(3,15)));
// Entries are trimmed and empty ones dropped, so "FineWood, ,RoundLog" yields two names.
string list=Config.Bind("Input","BlockedPrefabs","FineWood,RoundLog","Input prefabs to preserve. Comma separated; restart required.").Value;foreach(string id in list.Split(',')) if(id.Trim().Length>0)blocked.Add(id.Trim());
// The backup is archived only when the import actually found something.
Config.Save();if(imported!=null)Logger.LogInfo("Imported previous settings into Autosmelter.cfg; original configuration retained as backup at "+ConfigMigration.Archive(imported));
Logger.LogInfo("Configuration: "+Config.ConfigFilePath);
// Api.Validate runs before patching, so a missing game member throws before any patch exists. If
// anything throws, patches already applied are removed and `failed` keeps Running false.
Api.Validate();harmony=new Harmony(Id);harmony.PatchAll(typeof(Plugin).Assembly);ready=true;Logger.LogInfo("Autosmelter 1.0.9 ready: native-owner recovery; produced-output handoff; paged sources; input radius "+InputRange+"m; output radius "+OutputRange+"m; ground input 2s; output storage "+OutputDelay+"s. Install 1.0.9 on server AND clients. No portal/world-loading/clock patches.");}catch(Exception e){if(harmony!=null)harmony.UnpatchSelf();failed=true;Logger.LogError("Automation disabled; patch installation rolled back. "+e);}}
  /// <summary>
  /// Only the first fault is logged. Setting `failed` turns Running off for every entry point.
  /// </summary>
  internal void Fault(Exception e){if(failed)return;failed=true;Logger.LogError("Automation stopped after an unexpected error; restart after investigating. "+e);}
  /// <summary>
  /// The station joins both rotations. It is indexed by ZDO id only when its view is valid at this
  /// moment.
  /// </summary>
  internal void Add(StationEntry s){stations.Enqueue(s);diagnosticStations.Enqueue(s);if(s.View&&s.View.IsValid())StationsById[s.View.GetZDO().m_uid]=s;}
  /// <summary>
  /// A scheduled handoff is ticked by Update no sooner than 0.5 s later.
  /// </summary>
  internal void HandoffTimeout(){timeouts++;} internal void HandoffGranted(){grants++;} internal void ScheduleHandoff(OwnerHandoff h){maintenance.Enqueue(h,Time.realtimeSinceStartup+.5d);}
  /// <summary>
  /// Warnings are limited to one per 10 s. NetworkBudget allows 8 requests per one-second window,
  /// so a ninth call in the same second returns false until the window rolls over.
  /// </summary>
  internal void NetworkError(Exception e){if(Time.realtimeSinceStartup<networkErrorAt)return;networkErrorAt=Time.realtimeSinceStartup+10;Logger.LogWarning("Handoff request rejected: "+e.Message);} internal bool NetworkBudget(){float n=Time.realtimeSinceStartup;if(n>=networkWindow){networkWindow=n+1;networkRequests=0;} if(networkRequests>=8)return false;networkRequests++;return true;}
  internal void Capture(ItemDrop drop,Smelter station){Capture(drop,station==null?null:station.GetComponent<StationEntry>());}
  /// <summary>
  /// Both the station and the drop must be locally owned, and the stack must be positive.
  /// OutputProof.Mark ties the drop to the station's ZDO id, and ResumeOutput then starts tracking
  /// it.
  /// </summary>
  internal void Capture(ItemDrop drop,StationEntry entry){if(!Running||drop==null||entry==null||Tracked.ContainsKey(drop))return; if(!entry||!Owned(entry.View)||!Owned(drop.GetComponent<ZNetView>())||drop.m_itemData.m_stack<=0)return; OutputProof.Mark(drop,entry.View.GetZDO().m_uid); ResumeOutput(drop);}
  /// <summary>
  /// Also reached for drops that already carry a marker, so tracking can resume for outputs
  /// produced earlier.
  /// </summary>
  internal void ResumeOutput(ItemDrop drop){
   if(!Running||drop==null||Tracked.ContainsKey(drop))return;ZNetView dropView=drop.GetComponent<ZNetView>();
   if(dropView==null||!dropView.IsValid())return;ZDO marker=dropView.GetZDO();ZDOID stationId=marker.GetZDOID("as108_output");
   // A missing station id or a non-positive marker count means the drop is not a recorded output.
   if(stationId.IsNone()||marker.GetInt("as108_count",0)<=0)return;StationEntry entry;
   if(!StationsById.TryGetValue(stationId,out entry)||entry==null||!entry.Produces(Prefab(drop.m_itemData.m_dropPrefab)))return;
   GroundEntry ground;
   // A drop owned elsewhere is not tracked here. When the station is safe and the drop is within
   // output range, its ground handoff is asked to get ready instead.
   if(!Owned(dropView)){
    ground=drop.GetComponent<GroundEntry>();if(entry.Safe()&&ground!=null&&ground.Handoff!=null)if(Policy.InRange((drop.transform.position-entry.transform.position).sqrMagnitude,OutputRange))ground.Handoff.Ready(entry,drop);return;
   }
   // The drop is loaded first so the proof is checked against the current stack. The caps of 2048
   // tracked and 4096 queued drop extra outputs and count them as overflows.
   drop.Load();if(!OutputProof.Matches(drop,drop.m_itemData.m_stack,true))return;if(Tracked.Count>=2048||outputs.Count>=4096){overflows++;return;}
   Output o=new Output(drop,entry,dropView);Tracked.Add(drop,o);outputs.Enqueue(o,o.Next);
  }
  /// <summary>
  /// Cancellation is lazy. The Output stays in the queue, and PumpOutputs throws it away when it
  /// comes due.
  /// </summary>
  internal void Cancel(ItemDrop d){Output o;if(!ReferenceEquals(d,null)&&Tracked.TryGetValue(d,out o)){o.Cancelled=true;Tracked.Remove(d);cancelled++;}}
  /// <summary>
  /// Skipped while a commit is in progress, so game hooks fired during a commit cannot start a
  /// second commit. Runs at most 20 times per second.
  /// </summary>
  void Update(){if(!Running||committing||Time.realtimeSinceStartup<nextFrame)return;float now=Time.realtimeSinceStartup;nextFrame=now+.05f;Stopwatch budget=Stopwatch.StartNew();try{
   // At most 4 handoffs per frame, and only within the first 0.5 ms of the budget.
   OwnerHandoff handoff;int hi=0;while(hi<4&&budget.Elapsed.TotalMilliseconds<.5d&&maintenance.TryTake(now,out handoff)){handoff.Tick(now);hi++;}
   // Alternating which pump runs first keeps either one from always taking the shared 2 ms budget.
   outputFirst=!outputFirst;
   if(outputFirst){PumpOutputs(now,budget);PumpStations(now,budget);} else {PumpStations(now,budget);PumpOutputs(now,budget);}
   if(now>=nextReport){nextReport=now+60;
    long f=fed-reportFed,s=stored-reportStored,w=sourceWait-reportWait,t=timeouts-reportTimeout;
    // With diagnostics off, a report is still printed for an interval that fed and stored nothing
    // while waits or timeouts occurred.
    if(diagnostics.Value||(f+s==0&&(w>0||t>0)))Logger.LogInfo(string.Format("interval: role={0}; stations={1}; fed={2}; stored={3}; sourceWaitChecks={4}; busyChecks={5}; accessDenials={6}; handoffTimeouts={7}; limitSkips={8}; noDestinationPages={9}; tracked={10}; abnormalWards={11}; local Input/Output={12}/{13}m. Wait/check counts are not seconds or RPC counts.",Server?"server":"client-owner",StationsById.Count,f,s,w,busySkips-reportBusy,accessSkips-reportAccess,t,overflows-reportOverflow,noDestination-reportDest,Tracked.Count,UnsafeWards.Count,InputRange,OutputRange));
    reportFed=fed;reportStored=stored;reportWait=sourceWait;reportBusy=busySkips;reportAccess=accessSkips;reportTimeout=timeouts;reportOverflow=overflows;reportDest=noDestination;
    // Up to 4 stations are rotated through per report. A null entry is dequeued and not put back,
    // which prunes it.
    if(diagnostics.Value){Logger.LogInfo("station/source authority skips this interval="+(ownerSkips-reportOwner)+"; these include normal non-owner peers.");int n=Math.Min(4,diagnosticStations.Count);for(int i=0;i<n;i++){StationEntry st=diagnosticStations.Dequeue();if(st==null)continue;diagnosticStations.Enqueue(st);Logger.LogInfo("station="+Prefab(st.gameObject)+"; id="+((st.View&&st.View.IsValid())?st.View.GetZDO().m_uid.ToString():"unavailable")+"; lastInput="+st.LastInput+"; input/output range="+InputRange+"/"+OutputRange+"m");}}reportOwner=ownerSkips;
   }}catch(Exception e){Fault(e);}
  }
  /// <summary>
  /// Checks up to 4 stations per frame and rotates each to the back. Ejecting runs only when the
  /// station and its position pass access, but Feed always runs. The next check comes 0.5 s after
  /// progress, 0.25 s while cursor pages remain, and 2 s otherwise.
  /// </summary>
  void PumpStations(float now,Stopwatch budget){int max=Math.Min(4,stations.Count);for(int i=0;i<max&&Running&&budget.Elapsed.TotalMilliseconds<2;i++){StationEntry s=stations.Dequeue();if(s==null)continue;stations.Enqueue(s);if(now<s.Next)continue;bool changed=(s.Safe()&&AccessAt(null,s.transform.position,s)&&s.TryEject());changed=Feed(s)||changed;s.Next=now+(changed?.5f:s.SearchPending?.25f:2f);}}
  /// <summary>
  /// Before Born+Delay, an output is just requeued for that moment. After a store attempt, retry
  /// comes 0.25 s later while more pages remain, 1 s later while waiting on a handoff, and 2 s
  /// after a success. Each plain failure doubles the wait (2, 4, 8) up to 8 s. An output cancelled
  /// during Store is not requeued.
  /// </summary>
  void PumpOutputs(float now,Stopwatch budget){for(int i=0;i<4&&Running&&budget.Elapsed.TotalMilliseconds<2;i++){Output o;if(!outputs.TryTake(now,out o))return;if(o.Cancelled)continue;if(!o.Valid()){Cancel(o.Drop);continue;}if(Policy.Due(o.Born,now,o.Delay)){bool stored=Store(o);o.Retry=o.MoreCandidates?.25f:o.WaitingHandoff?1f:stored?2f:Math.Min(8f,Math.Max(1f,o.Retry)*2f);o.Next=now+o.Retry;}else o.Next=(float)(o.Born+o.Delay);if(!o.Cancelled)outputs.Enqueue(o,o.Next);}}
  /// <summary>
  /// Any abnormal ward denies all access. A station with no creator id is denied. Large wards are
  /// added to the grid results, but more than 64 of them, or a failed grid query, means deny. A
  /// ward that contains the point and belongs to another creator must permit the station's creator.
  /// </summary>
  bool AccessAt(Container chest,Vector3 position,StationEntry s){if(UnsafeWards.Count>0)return false;var stationPiece=s.GetComponent<Piece>();long creator=stationPiece==null?0:stationPiece.GetCreator();if(creator==0||chest!=null&&!(bool)Api.ChestAccess.Invoke(chest,new object[]{creator}))return false;Vector3 p=position;if(!Wards.Query(p.x,p.z,0,wards,64))return false;if(LargeWards.Count>64)return false;foreach(WardEntry w in LargeWards)wards.Add(w);foreach(WardEntry w in wards)if(w&&w.Ward&&(bool)Api.WardEnabled.Invoke(w.Ward,null)&&(bool)Api.WardInside.Invoke(w.Ward,new object[]{p,0f})){var wp=w.Ward.GetComponent<Piece>();if(wp==null||wp.GetCreator()!=creator)if(!(bool)Api.WardPermitted.Invoke(w.Ward,new object[]{creator}))return false;}return true;}
  /// <summary>
  /// Checks a handoff request against the current state. Input uses the input radius and output
  /// uses the output radius. A chest must be idle and hold an eligible item for input, or have
  /// capacity for the output. A ground drop qualifies only as the marked output itself, or as aged,
  /// eligible ground input.
  /// </summary>
  internal bool CanRequest(ZNetView v,Container c,ItemDrop d,StationEntry s,ItemDrop output){if(s==null||!s.Available||!s.gameObject.activeInHierarchy||v==null||!v.IsValid())return false;Vector3 pos=c!=null?c.transform.position:d.transform.position;if(!Policy.InRange((pos-s.transform.position).sqrMagnitude,output==null?InputRange:OutputRange)||!AccessAt(c,pos,s))return false;if(c!=null){if(c.IsInUse()||v.GetZDO().GetInt("InUse",0)!=0||(c.m_wagon!=null&&c.m_wagon.InUse()))return false;Inventory inv=c.GetInventory();if(!InventorySize(inv))return false;if(output==null){foreach(ItemDrop.ItemData it in inv.GetAllItems())if(Kind(s,it)!=0)return true;return false;}if(!Policy.InRange((output.transform.position-s.transform.position).sqrMagnitude,OutputRange)||!s.Produces(Prefab(output.m_itemData.m_dropPrefab))||output.m_itemData.m_stack<=0)return false;bool p,q;return Capacity(inv,output.m_itemData,out p,out q)>0;}GroundEntry g=d==null?null:d.GetComponent<GroundEntry>();if(output!=null)return d==output&&s.View&&s.View.IsValid()&&v.GetZDO().GetZDOID("as108_output")==s.View.GetZDO().m_uid&&s.Produces(Prefab(d.m_itemData.m_dropPrefab))&&OutputProof.Matches(d,d.m_itemData.m_stack,false);return groundInput.Value&&output==null&&g!=null&&Policy.GroundDue(g.Born,Time.realtimeSinceStartup)&&!d.IsPiece()&&Kind(s,d.m_itemData)!=0;}
  /// <summary>
  /// Rejects zero sizes and more than 4096 cells or items. The multiplication is done in long so
  /// large sizes cannot overflow.
  /// </summary>
  static bool InventorySize(Inventory inv){return inv!=null&&inv.GetWidth()>0&&inv.GetHeight()>0&&(long)inv.GetWidth()*inv.GetHeight()<=4096&&inv.GetAllItems().Count<=4096;}
  /// <summary>
  /// Each rejection adds to a different counter (owner, busy, access, source wait), and the reason
  /// is recorded only for input searches. The chest is reloaded after its handoff is ready, so the
  /// size and ownership checks that follow see fresh data.
  /// </summary>
  bool Safe(ChestEntry c,StationEntry s,ItemDrop output=null){if(c==null||c.Chest==null||!s.Safe()||c.View==null||!c.View.IsValid()){ownerSkips++;return false;}if(c.Chest.IsInUse()||c.View.GetZDO().GetInt("InUse",0)!=0||(c.Chest.m_wagon!=null&&c.Chest.m_wagon.InUse())){busySkips++;return false;}if(!Policy.InRange((c.transform.position-s.transform.position).sqrMagnitude,output==null?InputRange:OutputRange))return false;if(!AccessAt(c.Chest,c.transform.position,s)){accessSkips++;if(output==null)s.LastInput="source access denied";return false;}if(!c.Handoff.Ready(s,output)){sourceWait++;if(output==null)s.LastInput="waiting for source authority";return false;}Api.ChestLoad.Invoke(c.Chest,null);return InventorySize(c.Chest.GetInventory()) && !c.Chest.IsInUse()&&Owned(c.View);}
  /// <summary>
  /// Loads up to 8 chests from this station's cursor into `nearby`. When the visit count does not
  /// change, the input search is marked pending so PumpStations comes back in 0.25 s.
  /// </summary>
  bool Nearby(StationEntry s,bool output=false){Vector3 p=s.transform.position;Grid<ChestEntry>.Cursor c=output?s.OutputCursor:s.InputCursor;int v=c.Visits;Chests.Page(p.x,p.z,output?OutputRange:InputRange,c,nearby,8);if(!output&&c.Visits==v)s.SearchPending=true;return true;}
  /// <summary>
  /// 0 means the item is not usable here. Callers treat 1 as material input and 2 as fuel. Blocked
  /// prefabs and empty or prefab-less items are always 0.
  /// </summary>
  int Kind(StationEntry s,ItemDrop.ItemData item){if(item==null||item.m_stack<=0||item.m_dropPrefab==null||blocked.Contains(Prefab(item.m_dropPrefab)))return 0;ZDO z=s.View.GetZDO();string id=Prefab(item.m_dropPrefab);return Policy.InputKind(s.HasInputSpace,s.Accepts(id),s.FuelItem!=null&&Prefab(s.FuelItem.gameObject)==id,z.GetFloat("fuel",0f),s.MaxFuel);}
  /// <summary>
  /// Needs either input space or room for one more fuel unit. For example, fuel 19 with a maximum
  /// of 20 still passes. Chests are tried before the ground, and the first eligible item commits
  /// exactly one unit. Ground drops are paged 16 at a time, reloaded, and checked for kind again
  /// before committing.
  /// </summary>
  bool Feed(StationEntry s){s.SearchPending=false;if(!s.Safe()){ownerSkips++;s.LastInput="station not locally owned/stable";return false;}ZDO z=s.View.GetZDO();if(!s.HasInputSpace&&(s.FuelItem==null||z.GetFloat("fuel",0f)+1>s.MaxFuel)){s.LastInput="input and fuel full/not needed";return false;}s.LastInput="no eligible supply found in current page/range";if(!Nearby(s))nearby.Clear();foreach(ChestEntry e in nearby){if(!Safe(e,s))continue;foreach(ItemDrop.ItemData item in e.Chest.GetInventory().GetAllItems()){int kind=Kind(s,item);if(kind!=0)return InputCommit(s,e,item,kind);}}if(!groundInput.Value)return false;Vector3 sp=s.transform.position;int gv=s.GroundCursor.Visits;Ground.Page(sp.x,sp.z,InputRange,s.GroundCursor,nearbyGround,16);if(s.GroundCursor.Visits==gv)s.SearchPending=true;foreach(GroundEntry g in nearbyGround){if(g!=null&&g.Drop!=null&&g.View!=null&&g.View.IsValid()&&Policy.GroundDue(g.Born,Time.realtimeSinceStartup)&&!g.Drop.IsPiece()&&Policy.InRange((g.transform.position-sp).sqrMagnitude,InputRange)&&AccessAt(null,g.transform.position,s)&&Kind(s,g.Drop.m_itemData)!=0){if(g.Handoff==null||!g.Handoff.Ready(s,null))sourceWait++;else if(g.Drop.CanPickup(true)){g.Drop.Load();int kind=Kind(s,g.Drop.m_itemData);if(kind!=0)return GroundCommit(s,g,kind);}}}return false;}
  /// <summary>
  /// Rechecks every condition, because time passes between Feed's scan and this call. The station's
  /// queue count, the slot string under "item"+queued (item3 when queued is 3), fuel and the
  /// cheated flag are saved so a failed step can be undone before the exception is rethrown. A
  /// marked output keeps a refreshed proof after losing a unit, while a plain ground drop has its
  /// marker cleared. An emptied drop is untracked and destroyed.
  /// </summary>
  bool GroundCommit(StationEntry s,GroundEntry g,int kind){if(!Running||committing||!s.Safe()||!Owned(g.View)||!g.Drop.CanPickup(true)||g.Drop.IsPiece()||Kind(s,g.Drop.m_itemData)!=kind||!Policy.InRange((g.transform.position-s.transform.position).sqrMagnitude,InputRange)||!AccessAt(null,g.transform.position,s))return false;ItemDrop.ItemData item=g.Drop.m_itemData;int old=item.m_stack;bool matchedMarker=OutputProof.Matches(g.Drop,old,true);System.Action restoreInput=s.SnapshotInput();ZDO z=s.View.GetZDO();int queued=z.GetInt("queued",0);string key="item"+queued;string old_data=z.GetString(key,"");float oldFuel=z.GetFloat("fuel",0f);bool cheated=z.GetBool("cheatedQueued",false);committing=true;try{try{item.m_stack--;if(kind==1)s.AddInput(item);else z.Set("fuel",oldFuel+1);ItemDrop.SaveToZDO(item,g.View.GetZDO());}catch{restoreInput();item.m_stack=old;z.Set(key,old_data);z.Set("queued",queued);z.Set("fuel",oldFuel);z.Set("cheatedQueued",cheated);ItemDrop.SaveToZDO(item,g.View.GetZDO());throw;}}finally{committing=false;}fed++;groundFed++;s.LastInput=kind==2?"fed fuel from ground":"fed material/template from ground";if(matchedMarker)OutputProof.Refresh(g.Drop);else OutputProof.Clear(g.Drop);Output o;if(Tracked.TryGetValue(g.Drop,out o))o.Expected=item.m_stack;if(item.m_stack==0){Cancel(g.Drop);g.View.Destroy();}return true;}
  /// <summary>
  /// Same one-unit commit as from the ground, but the whole chest inventory is snapshotted. An item
  /// whose stack reaches zero is removed from the list before the chest is saved.
  /// </summary>
  bool InputCommit(StationEntry s,ChestEntry c,ItemDrop.ItemData item,int kind){if(!Running||committing||!Safe(c,s)||Kind(s,item)!=kind||!c.Chest.GetInventory().ContainsItem(item))return false;Inventory inv=c.Chest.GetInventory();InventorySnapshot snapshot=new InventorySnapshot(inv);System.Action restoreInput=s.SnapshotInput();ZDO z=s.View.GetZDO();int queued=z.GetInt("queued",0);string key="item"+queued;string old=z.GetString(key,"");bool cheated=z.GetBool("cheatedQueued",false);float oldFuel=z.GetFloat("fuel",0f);committing=true;try{try{item.m_stack--;if(item.m_stack==0)inv.GetAllItems().Remove(item);if(kind==1)s.AddInput(item);else z.Set("fuel",oldFuel+1);Api.ChestSave.Invoke(c.Chest,null);}catch{restoreInput();snapshot.Restore(inv);z.Set(key,old);z.Set("queued",queued);z.Set("cheatedQueued",cheated);z.Set("fuel",oldFuel);Api.ChestSave.Invoke(c.Chest,null);throw;}}finally{committing=false;}fed++;s.LastInput=kind==2?"fed fuel from container":"fed material/template from container";Notify(inv);return true;}
  /// <summary>
  /// Returns 0 unless the chest already holds that prefab, so outputs only go to chests already
  /// seeded with it.
  /// </summary>
  static int Capacity(Inventory inv,ItemDrop.ItemData incoming,out bool partial,out bool seeded){
   // Room is space left in stacks that match exactly, plus empty in-grid cells times the max
   // stack. With 10 cells, 3 occupied, a matching stack at 40/50 and a max of 50, the result is 10
   // + 7×50 = 360. A prefab match with different quality seeds the chest without counting that
   // stack. The total is capped at int.MaxValue.
   partial=false;seeded=false;int free=0;var occupied=new HashSet<int>();foreach(ItemDrop.ItemData it in inv.GetAllItems()){if(it.m_gridPos.x>=0&&it.m_gridPos.x<inv.GetWidth()&&it.m_gridPos.y>=0&&it.m_gridPos.y<inv.GetHeight())occupied.Add(it.m_gridPos.y*inv.GetWidth()+it.m_gridPos.x);if(it.m_dropPrefab!=null&&incoming.m_dropPrefab!=null&&Prefab(it.m_dropPrefab)==Prefab(incoming.m_dropPrefab))seeded=true;if(Same(it,incoming)){seeded=true;int space=Math.Max(0,it.m_shared.m_maxStackSize-it.m_stack);if(space>0){partial=true;free=(int)Math.Min(int.MaxValue,(long)free+space);}}}if(!seeded)return 0;free=(int)Math.Min(int.MaxValue,free+((long)inv.GetWidth()*inv.GetHeight()-occupied.Count)*incoming.m_shared.m_maxStackSize);return free;
  }
  /// <summary>
  /// An unchanged cursor visit count means more pages remain. Chests that fail only because a
  /// handoff is pending mark the output as waiting. Candidates are ranked by Policy.Rank on partial
  /// stacks, distance and instance id, and are tried in order until one commit succeeds.
  /// </summary>
  bool Store(Output o){o.WaitingHandoff=false;o.MoreCandidates=false;int before=o.Station.OutputCursor.Visits;if(!o.Valid()||!o.Station.Safe()||!Nearby(o.Station,true))return false;o.MoreCandidates=o.Station.OutputCursor.Visits==before;choices.Clear();foreach(ChestEntry c in nearby){if(!Safe(c,o.Station,o.Drop)){if(c!=null&&c.Handoff!=null&&c.Handoff.Pending)o.WaitingHandoff=true;continue;}bool partial,seeded;int free=Capacity(c.Chest.GetInventory(),o.Drop.m_itemData,out partial,out seeded);if(free<=0)continue;choices.Add(new Choice{Chest=c,Partial=partial,Distance=(c.transform.position-o.Station.transform.position).sqrMagnitude});} choices.Sort((a,b)=>Policy.Rank(a.Partial,a.Distance,a.Chest.GetInstanceID(),b.Partial,b.Distance,b.Chest.GetInstanceID()));foreach(Choice c in choices)if(OutputCommit(o,c.Chest))return true;noDestination++;return false;}
  /// <summary>
  /// The accepted amount is first poured into matching stacks, then into empty cells in row-major
  /// order as clones. If any amount is left over, the chest changed since Capacity ran, and the
  /// throw rolls back both the chest and the drop's stack.
  /// </summary>
  bool OutputCommit(Output o,ChestEntry c){if(!Running||committing||!o.Valid()||!Safe(c,o.Station,o.Drop))return false;Inventory inv=c.Chest.GetInventory();ItemDrop.ItemData it=o.Drop.m_itemData;bool part,seed;int accepted=Policy.Accepted(it.m_stack,Capacity(inv,it,out part,out seed));if(accepted==0)return false;InventorySnapshot snapshot=new InventorySnapshot(inv);int oldStack=it.m_stack;committing=true;try{try{it.m_stack-=accepted;int remaining=accepted;HashSet<int> occupied=new HashSet<int>();foreach(ItemDrop.ItemData ex in inv.GetAllItems()){occupied.Add(ex.m_gridPos.y*inv.GetWidth()+ex.m_gridPos.x);if(Same(ex,it)){int space=Policy.Accepted(remaining,ex.m_shared.m_maxStackSize-ex.m_stack);ex.m_stack+=space;remaining-=space;}}for(int y=0;y<inv.GetHeight()&&remaining>0;y++)for(int x=0;x<inv.GetWidth()&&remaining>0;x++){int cell=y*inv.GetWidth()+x;if(occupied.Contains(cell))continue;ItemDrop.ItemData copy=it.Clone();copy.m_stack=Math.Min(remaining,it.m_shared.m_maxStackSize);copy.m_gridPos=new Vector2i(x,y);inv.GetAllItems().Add(copy);remaining-=copy.m_stack;}if(remaining!=0)throw new InvalidOperationException("Destination capacity changed during commit");ItemDrop.SaveToZDO(it,o.View.GetZDO());Api.ChestSave.Invoke(c.Chest,null);}catch{snapshot.Restore(inv);it.m_stack=oldStack;ItemDrop.SaveToZDO(it,o.View.GetZDO());Api.ChestSave.Invoke(c.Chest,null);throw;}}finally{committing=false;}stored+=accepted;OutputProof.Refresh(o.Drop);o.Expected=it.m_stack;if(it.m_stack==0){Cancel(o.Drop);o.View.Destroy();}Notify(inv);return true;}
  /// <summary>
  /// The change event is raised while `committing` is set, so handlers reacting to it cannot start
  /// another commit.
  /// </summary>
  void Notify(Inventory inv){committing=true;try{Api.Changed.Invoke(inv,new object[]{false,false});}catch(Exception e){Fault(e);}finally{committing=false;}}
  /// <summary>
  /// Two items stack only if prefab, quality, variant, world level, cheated flag, durability,
  /// crafter and every custom-data pair match.
  /// </summary>
  internal static bool Same(ItemDrop.ItemData a,ItemDrop.ItemData b){if(a==null||b==null||a.m_dropPrefab==null||b.m_dropPrefab==null||Prefab(a.m_dropPrefab)!=Prefab(b.m_dropPrefab)||a.m_quality!=b.m_quality||a.m_variant!=b.m_variant||a.m_worldLevel!=b.m_worldLevel||a.m_cheated!=b.m_cheated||a.m_durability!=b.m_durability||a.m_crafterID!=b.m_crafterID||a.m_crafterName!=b.m_crafterName||a.m_customData.Count!=b.m_customData.Count)return false;foreach(KeyValuePair<string,string> p in a.m_customData){string other;if(!b.m_customData.TryGetValue(p.Key,out other)||other!=p.Value)return false;}return true;}
  /// <summary>
  /// Clears all queues, indexes and the singleton, so nothing survives into a reloaded instance.
  /// </summary>
  void OnDestroy(){ready=false;if(harmony!=null)harmony.UnpatchSelf();stations.Clear();diagnosticStations.Clear();outputs.Clear();maintenance.Clear();Tracked.Clear();Chests.Clear();Wards.Clear();UnsafeWards.Clear();LargeWards.Clear();Ground.Clear();StationsById.Clear();DropsById.Clear();Endpoints.Clear();Instance=null;}
  /// <summary>
  /// Holds one candidate output chest, with the fields Store sorts on.
  /// </summary>
  sealed class Choice{internal ChestEntry Chest;internal bool Partial;internal float Distance;}}}
