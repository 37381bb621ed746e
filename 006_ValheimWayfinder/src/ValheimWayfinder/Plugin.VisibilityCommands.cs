/*
 * Gathers creature, grave, sailing and server-side building data from the running game through
 * reflection, and serves an HTTP command channel that changes the shared observation book. Graves
 * arrive in two ways: Harmony postfixes on TombStone setup and start forward to an instance
 * delegate, and a coroutine walks the loaded TombStone components. RespondVisibility checks and
 * queues each HTTP command. ProcessVisibilityCommands later takes one job per call, runs it with
 * the live player and writes a JSON result into the job, which clients poll by id. Commands that
 * change saved state finish only when the checkpoint callback fires, and manualWritePending holds
 * back further jobs until then.
 */
using System;using System.Collections;using System.Collections.Generic;using System.Globalization;using System.IO;using System.Linq;using System.Net;using System.Reflection;using System.Text;using HarmonyLib;using UnityEngine;

namespace ValheimWayfinder {
 public sealed partial class Plugin{
 /// <summary>
 /// Builds a snapshot of one character relative to the player. Each optional game member is probed
 /// by reflection, and a missing one leaves its field at the default. stars is level minus one, so
 /// a level-3 creature shows 2 stars.
 /// </summary>
 VisibilityCreature ReadVisibilityCreature(Component character,Component player,string prefab,string name,bool animal,bool tamed,int level,float distance){
  var pos=character.transform.position;var creature=new VisibilityCreature{id=StableCreatureId(character),prefab=prefab,name=VisibilityName(name,prefab),x=pos.x,y=pos.y,z=pos.z,distance=distance,stars=level-1,animal=animal,tamed=tamed};
  // Health is stored as a fraction only when max health is positive; for example, 150 of 200 gives
  // Fraction(0.75).
  object max=Call(character,"GetMaxHealth"),health=Call(character,"GetHealth");if(max!=null&&health!=null&&Convert.ToSingle(max)>0)creature.health=Fraction(Convert.ToSingle(health)/Convert.ToSingle(max));
  // The AI is read through the character's own method first, and looked up as a component only if
  // that returns null.
  var ai=Call(character,"GetBaseAI")??ComponentOf(character,"BaseAI");var characterType=GameType("Character");
  // IsEnemy is looked up by its Character parameter signature. hostilityKnown is set only when the
  // call really returns a bool, so consumers can tell "not hostile" apart from "unknown".
  if(ai!=null&&characterType!=null){var isEnemy=ai.GetType().GetMethod("IsEnemy",BindingFlags.Public|BindingFlags.NonPublic|BindingFlags.Instance|BindingFlags.Static,null,new[]{characterType},null);if(isEnemy!=null&&isEnemy.Invoke(ai,new object[]{player}) is bool hostile){creature.hostilityKnown=true;creature.hostile=hostile;}creature.alerted=Call(ai,"IsAlerted") is bool alerted&&alerted;
   // targetingYou is a reference comparison against the player component passed in by the caller.
   var targetCharacter=Call(ai,"GetTargetCreature");var targetStructure=Call(ai,"GetStaticTarget");creature.targetingYou=ReferenceEquals(targetCharacter,player);
   // A creature target takes precedence over a static structure target. A structure is named from
   // m_name, falling back to its GameObject name with "(Clone)" stripped, and it gets an
   // observation id so the target can be linked to a recorded object.
   if(targetCharacter!=null){creature.target=VisibilityName(Convert.ToString(Call(targetCharacter,"GetHoverName")),"Creature");creature.targetKind="creature";}else if(targetStructure is Component structure){creature.target=VisibilityName(Convert.ToString(Read(targetStructure,"m_name")),structure.gameObject.name.Replace("(Clone)",""));creature.targetKind="structure";creature.targetId=ObservationId(structure);}
  }
  // Hunger is filled only when the character has a Tameable that reports a bool.
  var tameable=ComponentOf(character,"Tameable");if(Call(tameable,"IsHungry") is bool hungry){creature.hungerKnown=true;creature.hungry=hungry;}
  return creature;
 }
 /// <summary>
 /// Patches both TombStone.Setup(string,long) and TombStone.Start() with the same postfix.
 /// graveReady is assigned last, so the static postfix forwards only after every patch has
 /// succeeded. On any failure the patches are removed and a warning is logged instead of throwing.
 /// </summary>
 void ConfigureGraveObservation(){
  try{var graveType=GameType("TombStone");var setup=graveType?.GetMethod("Setup",BindingFlags.Public|BindingFlags.NonPublic|BindingFlags.Instance|BindingFlags.Static,null,new[]{typeof(string),typeof(long)},null);var start=graveType?.GetMethod("Start",BindingFlags.Public|BindingFlags.NonPublic|BindingFlags.Instance|BindingFlags.Static,null,Type.EmptyTypes,null);if(setup==null||start==null)throw new MissingMethodException("TombStone.Setup or Start");graveHarmony=new Harmony("local.modder.valheimwayfinder.graves");var postfix=new HarmonyMethod(typeof(Plugin),nameof(OnGraveReady));graveHarmony.Patch(setup,postfix:postfix);graveHarmony.Patch(start,postfix:postfix);graveReady=CaptureNewGrave;
  }catch(Exception error){DisposeGraveObservation();Logger.LogWarning("Grave creation hook unavailable: "+error.GetBaseException().Message);}
 }
 /// <summary>
 /// Clearing the delegate first stops the static postfix from forwarding while the patches are
 /// being undone.
 /// </summary>
 void DisposeGraveObservation(){graveReady=null;graveHarmony?.UnpatchSelf();graveHarmony=null;}
 /// <summary>
 /// Harmony requires a static postfix, so this method relays the patched TombStone instance to
 /// whichever plugin instance set graveReady.
 /// </summary>
 static void OnGraveReady(Component __instance){graveReady?.Invoke(__instance);}
 /// <summary>
 /// Records a grave only when grave tracking is on and the current world matches the world the book
 /// was opened for. The world key is m_uid, or "name:seed" when the uid is empty, and both the key
 /// and the seed must equal the book's values. Setup and Start both fire for one grave, so the same
 /// ZDO id can reach RecordGrave twice.
 /// </summary>
 void CaptureNewGrave(Component grave){if(!tracking.Has(TrackingGroup.Graves)||observationBook==null||!grave)return;try{var instance=Read(znetType,"instance");var world=Call(instance,"GetWorld")??Read(instance,"m_world");if(world==null)return;var seed=Convert.ToString(Read(world,"m_seedName"));var uid=Convert.ToString(Read(world,"m_uid"),CultureInfo.InvariantCulture);if(uid.Length==0)uid=Convert.ToString(Read(world,"m_name"))+":"+seed;if(observationBook.WorldId==uid&&observationBook.Seed==seed)RecordGrave(grave);}catch(Exception error){Logger.LogWarning("Grave event skipped: "+error.GetBaseException().Message);}}

 /// <summary>
 /// Yields one frame before each loaded TombStone so a large scan is spread over frames. Components
 /// that fail LiveInScope are skipped.
 /// </summary>
 IEnumerator ScanGraves(Vector3 origin){if(GameType("TombStone")==null)yield break;if(observationBook==null)yield break;foreach(var item in LoadedComponents("TombStone")){yield return null;var grave=item as Component;if(!LiveInScope(grave))continue;RecordGrave(grave);}
 }
 /// <summary>
 /// Skips graves with no ZDO id, ids already marked removed in the book, and owners that are empty
 /// or "0". The name becomes "Grave: &lt;owner&gt;" when the cleaned owner name is non-empty. A
 /// failure is reported as a Graves scan status rather than thrown.
 /// </summary>
 void RecordGrave(Component grave){try{var id=ZdoId(ObjectZdo(grave));if(id==null||observationBook.Records.TryGetValue(id,out var existing)&&existing.removed)return;var owner=Convert.ToString(Call(grave,"GetOwner"),CultureInfo.InvariantCulture);if(string.IsNullOrEmpty(owner)||owner=="0")return;var position=grave.transform.position;var ownerName=AlertText(Convert.ToString(Call(grave,"GetOwnerName")));observationBook.Observe(new Observation{id=id,kind="grave",prefab=grave.gameObject.name.Replace("(Clone)",""),name=ownerName.Length>0?"Grave: "+ownerName:"Grave",owner=owner,x=position.x,y=position.y,z=position.z},UtcNow());visibilityRequested=true;}catch(Exception error){SetScanStatus(TrackingGroup.Graves,"Grave unavailable: "+error.GetBaseException().Message);}}
 /// <summary>
 /// Returns -1 when health can't be read or max is not positive; the negated comparison also treats
 /// a NaN max as unreadable.
 /// </summary>
 float ReadHealth(object character){object max=Call(character,"GetMaxHealth"),health=Call(character,"GetHealth");if(max==null||health==null||!(Convert.ToSingle(max)>0))return -1;return Fraction(Convert.ToSingle(health)/Convert.ToSingle(max));}
 void ScanSailing(){
  // The state is rebuilt on every call, so boat or weather fields from an earlier scan never
  // survive into one where they are unavailable.
  sailingState=new SailingState();Component boat=null;
  var envManager=Read(GameType("EnvMan"),"instance");
  // Wind is kept only when both horizontal components are numbers, and intensity is clamped to at
  // least 0.
  if(Call(envManager,"GetWindDir") is Vector3 wind&&!float.IsNaN(wind.x)&&!float.IsNaN(wind.z)){sailingState.windKnown=true;sailingState.windX=wind.x;sailingState.windZ=wind.z;sailingState.intensity=Math.Max(0,Fraction(Call(envManager,"GetWindIntensity")));}
       var current=Call(envManager,"GetCurrentEnvironment");if(current!=null){sailingState.weatherKnown=true;sailingState.weather=AlertText(Convert.ToString(Read(current,"m_name")));}
  // The boat fields are filled only when the game reports a local ship. Unity's bool check also
  // rejects a destroyed component.
  var localShip=Call(GameType("Ship"),"GetLocalShip") as Component;
  // heading is the Y Euler angle in degrees. A missing, NaN or infinite speed becomes 0.
  if(localShip){boat=localShip;sailingState.boat=true;sailingState.x=boat.transform.position.x;sailingState.z=boat.transform.position.z;sailingState.heading=boat.transform.eulerAngles.y;sailingState.speed=Convert.ToSingle(Call(boat,"GetSpeed")??(object)0);if(float.IsNaN(sailingState.speed)||float.IsInfinity(sailingState.speed))sailingState.speed=0;sailingState.speedSetting=Convert.ToString(Call(boat,"GetSpeedSetting"));sailingState.sailFactor=Fraction(Call(boat,"GetWindAngleFactor"));}
 }
 /// <summary>
 /// Sector and offset restart at 0, the sector count and bucket limit go to -1, and the per-prefab
 /// template cache is emptied.
 /// </summary>
 void ResetHostIndex(){serverIndex=new ServerIndexState();hostSector=hostOffset=0;hostSectorCount=hostBucketLimit=-1;hostIndexRetryAt=0;hostRecordError="";hostPieceTemplates.Clear();}
 /// <summary>
 /// Starts the server-side construction index only when all of these hold: the browser is
 /// connected, the full-world index setting is on, building tracking is on, no index has completed
 /// or is running, and the retry time has passed.
 /// </summary>
 void ScheduleHostIndex(bool browser){
  if(!browser||!fullWorldIndex.Value||!tracking.Has(TrackingGroup.Buildings)||serverIndex.completed||serverIndex.indexing||Time.unscaledTime<hostIndexRetryAt)return;
  // A client that is not hosting checks again after 5 seconds of unscaled time.
  serverIndex.hosting=Call(Read(znetType,"instance"),"IsServer") is bool hosting&&hosting;if(!serverIndex.hosting){hostIndexRetryAt=Time.unscaledTime+5;return;}
  // indexing is set before the job is enqueued so repeated calls never queue a second job. On
  // error it is cleared, the message is kept for display and the next attempt waits 5 seconds.
  serverIndex.indexing=true;frameWork.Enqueue(IndexServerConstruction(observationBook),()=>visibilityRequested=true,error=>{serverIndex.indexing=false;serverIndex.error=error.GetBaseException().Message;hostIndexRetryAt=Time.unscaledTime+5;visibilityRequested=true;},TrackingGroup.Buildings);
 }
 /// <summary>
 /// Returns "zdo:&lt;id&gt;" for a portal's linked ZDO, or null when the portal is unconnected or
 /// the connection API can't be found.
 /// </summary>
 string PortalTarget(object zdo){
  if(zdo==null)return null;
  // The Portal enum value and the lookup method are resolved once and cached in fields, using the
  // type of the first ZDO passed in.
  if(portalConnectionType==null){var connectionEnum=GameType("ZDOExtraData+ConnectionType");if(connectionEnum==null||!Enum.IsDefined(connectionEnum,"Portal"))return null;portalConnectionType=Enum.Parse(connectionEnum,"Portal");
   portalConnectionMethod=zdo.GetType().GetMethod("GetConnectionZDOID",BindingFlags.Public|BindingFlags.NonPublic|BindingFlags.Instance|BindingFlags.Static,null,new[]{connectionEnum},null);}
  // A connection whose ID is 0 or unreadable counts as unconnected.
  var connection=portalConnectionMethod?.Invoke(zdo,new[]{portalConnectionType});return connection==null||Convert.ToUInt32(Read(connection,"ID")??(object)0)==0?null:"zdo:"+Convert.ToString(connection,CultureInfo.InvariantCulture);
 }
 /// <summary>
 /// Turns one server-side ZDO into a "piece" observation with source "server-record".
 /// </summary>
 void IndexHostRecord(VisibilityBook book,object scene,object zdo){
  // Cached by prefab hash. A prefab with a Piece component stores its object name, display name
  // and WearNTear max health. Any other prefab stores a null-name entry so later records are
  // rejected without more reflection. A prefab the scene can't resolve is not cached.
  int prefab=Convert.ToInt32(Call(zdo,"GetPrefab")??(object)0);if(!hostPieceTemplates.TryGetValue(prefab,out var template)){var getPrefab=scene.GetType().GetMethod("GetPrefab",BindingFlags.Public|BindingFlags.NonPublic|BindingFlags.Instance|BindingFlags.Static,null,new[]{typeof(int)},null);var gameObject=getPrefab?.Invoke(scene,new object[]{prefab}) as GameObject;if(!gameObject)return;var pieceType=GameType("Piece");var piece=pieceType==null?null:gameObject.GetComponent(pieceType);hostPieceTemplates[prefab]=template=piece?(gameObject.name,VisibilityName(Convert.ToString(Read(piece,"m_name")),gameObject.name),Convert.ToSingle(Read(ComponentOf(piece,"WearNTear"),"m_health")??(object)0)):(null,null,0f);}
  // Skips non-pieces and names that SpawnerName recognises.
  if(template.Item1==null||SpawnerName(template.Item1).Item1!=null)return;
  // Only player-built pieces (creator above 0) are indexed. Health is current over template max,
  // so 400 of 1000 gives 0.4; an unknown max or missing current value gives -1. A portal gets
  // portal=1 when it has a target and -1 when it has none.
  var key=ZdoId(zdo);if(key==null||!(Call(zdo,"GetPosition") is Vector3 position))return;long creator=Convert.ToInt64(ZdoValue(zdo,"s_creator","GetLong",0L));if(creator<=0)return;float health=Convert.ToSingle(ZdoValue(zdo,"s_health","GetFloat",-1f));var observation=new Observation{id=key,kind="piece",prefab=template.Item1,name=template.Item2,owner=creator.ToString(),x=position.x,y=position.y,z=position.z,source="server-record",health=template.Item3>0&&health>=0?Fraction(health/template.Item3):-1};if(template.Item1.StartsWith("portal_",StringComparison.OrdinalIgnoreCase)){observation.portalTarget=PortalTarget(zdo);observation.portal=observation.portalTarget==null?-1:1;}
  book.Observe(observation,UtcNow());
 }
 /// <summary>
 /// Returns false only for paths outside the visibility routes, so other handlers can try them.
 /// Polling a job needs no token. Posting a command must pass these checks in order: method, then
 /// origin and token, then content type, then size, then request id.
 /// </summary>
 bool RespondVisibility(HttpListenerContext c,string origin,string localOrigin){
  string path=c.Request.Url.AbsolutePath;if(path.StartsWith("/api/visibility/jobs/",StringComparison.Ordinal)&&c.Request.HttpMethod=="GET"){VisibilityJob found;if(visibilityJobs.TryGetValue(path.Substring("/api/visibility/jobs/".Length),out found))JsonReply(c,200,found.Result);else JsonReply(c,404,"{\"error\":\"Command not found.\"}");return true;}
  if(path!="/api/visibility/command")return false;
  if(c.Request.HttpMethod!="POST"){JsonReply(c,405,"{\"error\":\"Use POST.\"}");return true;}
  if(!AllowedMapOrigin(origin,localOrigin)||c.Request.Headers["X-Wayfinder-Token"]!=pinToken){JsonReply(c,403,"{\"error\":\"Reconnect the authorized Wayfinder map.\"}");return true;}
  if(!(c.Request.ContentType??"").StartsWith("application/json",StringComparison.OrdinalIgnoreCase)){JsonReply(c,415,"{\"error\":\"JSON required.\"}");return true;}
  // ContentLength64 is -1 when the length is unknown, so chunked bodies are refused as well as
  // bodies over 32768 bytes.
  if(c.Request.ContentLength64<1||c.Request.ContentLength64>32768){JsonReply(c,413,"{\"error\":\"Command exceeds 32 KB.\"}");return true;}
  if(!Guid.TryParse(c.Request.Headers["X-Wayfinder-Request"],out var requestId)){JsonReply(c,400,"{\"error\":\"Request ID required.\"}");return true;}
  // The decoder throws on invalid UTF-8 instead of replacing characters. The "N" format makes the
  // job id 32 hex digits without dashes.
  string body;using(var reader=new StreamReader(c.Request.InputStream,new UTF8Encoding(false,true)))body=reader.ReadToEnd();var jobId=requestId.ToString("N");
  // Makes posting idempotent: a repeated id with an identical body returns the stored status, and
  // a repeated id with a different body is a 409 conflict.
  if(visibilityJobs.TryGetValue(jobId,out var existing)){JsonReply(c,existing.Body==body?202:409,existing.Body==body?existing.Result:"{\"error\":\"Request ID already used.\"}");return true;}
  // At most 4 jobs wait in the queue at once.
  if(visibilityQueue.Count>=4){JsonReply(c,429,"{\"error\":\"Command queue busy.\"}");return true;}
  // Once 32 jobs are held, up to 16 whose result is no longer queued are dropped. Queued jobs are
  // kept so their results stay pollable.
  if(visibilityJobs.Count>=32)foreach(var stale in visibilityJobs.Where(p=>!p.Value.Result.Contains("\"queued\"")).Take(16))visibilityJobs.TryRemove(stale.Key,out _);
  // If TryAdd loses a race, this job is not enqueued and the reply shows the stored job.
  var job=new VisibilityJob{Id=jobId,Body=body};job.Result="{\"id\":"+Q(jobId)+",\"status\":\"queued\"}";if(visibilityJobs.TryAdd(jobId,job))visibilityQueue.Enqueue(job);JsonReply(c,202,visibilityJobs[jobId].Result);return true;
 }
 /// <summary>
 /// status is "done" for an empty error and "error" otherwise. Every field is always present, as an
 /// empty string when unused.
 /// </summary>
 void CompleteVisibilityCommand(VisibilityJob job,string error="",string code="",string version=""){job.Result="{\"id\":"+Q(job.Id)+",\"status\":"+Q(error.Length==0?"done":"error")+",\"error\":"+Q(error)+",\"code\":"+Q(code)+",\"version\":"+Q(version)+"}";}
 /// <summary>
 /// Holds the queue until the checkpoint reports back, then finishes the job. The mark version is
 /// returned only for resource marks, and only if the book was not replaced meanwhile. If
 /// scheduling throws, the flag is reset and the exception reaches the caller's catch.
 /// </summary>
 void AwaitDurableCommand(VisibilityJob job,bool marks){var book=observationBook;manualWritePending=true;try{ScheduleCheckpoint(book,error=>{manualWritePending=false;CompleteVisibilityCommand(job,error,error.Length==0?"":"storageError",marks&&ReferenceEquals(book,observationBook)?markVersion:"");});}catch{manualWritePending=false;throw;}}
 bool ApplyResourceReports(ResourceMark[] reports,bool legacy){
  // Any InvalidOperationException thrown here is reported by the caller as an "invalid" result.
  if(reports==null||reports.Length==0||reports.Length>64)throw new InvalidOperationException("Choose between one and 64 resource reports.");
  var resolved=new Observation[reports.Length];var buckets=new Dictionary<(int X,int Z),List<int>>();
  // Each report is first looked up by id, and a known record that is not a resource is an error.
  // An unknown report is validated, and a non-zdo id may be swapped for a stored descriptor.
  // Otherwise, in legacy mode or when a Y is given, its index is registered in the 3x3 one-metre
  // cells around its floored x,z. For example, x=10.9 and z=-0.2 give cells x 9..11 and z -2..0.
  for(int i=0;i<reports.Length;i++){var report=reports[i]??throw new InvalidOperationException("Missing resource report.");report.mined=false;observationBook.Records.TryGetValue(report.id??"",out resolved[i]);if(resolved[i]!=null&&resolved[i].kind!="resource")throw new InvalidOperationException("Choose a resource observation.");if(resolved[i]==null){ResourceMarks.Validate(report);if(!(report.id??"").StartsWith("zdo:",StringComparison.Ordinal)){var resolvedId=observationBook.ResourceMarks.StoredDescriptor(report);if(resolvedId!=null)report.id=resolvedId;else if(legacy||report.hasY){var bx=(int)Math.Floor(report.x);var bz=(int)Math.Floor(report.z);for(int dx=-1;dx<=1;dx++)for(int dz=-1;dz<=1;dz++){var key=(bx+dx,bz+dz);if(!buckets.TryGetValue(key,out var list))buckets[key]=list=new List<int>();list.Add(i);}}}}}
  // One pass over all records. A match needs a horizontal distance within 0.25 m (0.0625 squared),
  // the same location when Y is known, and the same mineral kind. A second match for one report
  // throws as ambiguous.
  if(buckets.Count>0)foreach(var candidate in observationBook.Records.Values){if(candidate.kind!="resource"||!buckets.TryGetValue(((int)Math.Floor(candidate.x),(int)Math.Floor(candidate.z)),out var list))continue;foreach(var index in list){var report=reports[index];var dx=candidate.x-report.x;var dz=candidate.z-report.z;if(dx*dx+dz*dz>0.0625f||report.hasY&&!ResourceMarks.SameLocation(candidate.x,candidate.y,candidate.z,report.x,report.y,report.z)||MineralKind(candidate.prefab)!=MineralKind(report.prefab))continue;if(resolved[index]!=null)throw new InvalidOperationException("Ambiguous resource coordinates. Choose a specific game deposit.");resolved[index]=candidate;}}
  // Resolved reports are rewritten with the record's id, prefab and coordinates (with hasY set),
  // keeping only depleted from the player.
  for(int i=0;i<reports.Length;i++)if(resolved[i]!=null)reports[i]=new ResourceMark{id=resolved[i].id,prefab=resolved[i].prefab,x=resolved[i].x,y=resolved[i].y,hasY=true,z=resolved[i].z,depleted=reports[i].depleted};
  var changed=observationBook.ResourceMarks.SetBatch(reports,legacy);
  // When nothing changed, no record is touched and the book is not marked dirty.
  if(!changed.Any(x=>x))return false;
  // Each changed, resolved report replaces its record with a copy marked as reported and not
  // removed, and adds a change entry to the history.
  for(int i=0;i<reports.Length;i++)if(changed[i]&&resolved[i]!=null){var record=resolved[i].Copy();record.state=reports[i].depleted?"depleted (reported)":"present (reported)";record.source="player-report";record.removed=false;record.changedAt=UtcNow();observationBook.Records[record.id]=record;observationBook.Change(record,"reported",record.name,reports[i].depleted?"Resource refresh paused.":"Resource refresh enabled.","player-report",record.changedAt);}
  // The revision counters let later code tell that marks are newer than the last save.
  observationBook.Dirty=true;resourcePolicyRevision++;unsavedMarks=true;unsavedMarkRevision=observationBook.Revision;
  // A legacy single mark with ore tracking on clears cached resources and drops the ore scan gate,
  // so the next scan runs again.
  if(tracking.Has(TrackingGroup.Ore)){if(legacy){ClearResources();scanGates.Remove(TrackingGroup.Ore);}}
  visibilityRequested=true;return true;
 }
 void RejectVisibilityCommands(string reason){while(visibilityQueue.TryDequeue(out var job))CompleteVisibilityCommand(job,reason);}
 /// <summary>
 /// Runs at most one queued command per call, with the live player. Every path fills job.Result,
 /// either at once or from the checkpoint callback.
 /// </summary>
 void ProcessVisibilityCommands(Component player){
  // Nothing is taken from the queue while a durable write is pending, so commands apply in order
  // after the previous save.
  if(manualWritePending||!visibilityQueue.TryDequeue(out var job))return;
  try{var command=BridgeJson.Read<VisibilityCommand>(job.Body);var currentPlayer=Convert.ToString(Call(player,"GetPlayerID"),CultureInfo.InvariantCulture);
   // The command must use protocol 1 and match the current world, seed and player. A player id
   // that is empty or "0" is also rejected.
   if(command==null||command.protocol!=1||command.worldId!=worldId||command.seed!=seedName||command.playerId!=currentPlayer||string.IsNullOrEmpty(currentPlayer)||currentPlayer=="0")throw new InvalidOperationException("The active world or character changed. Retry in the correct world.");
   // While storage is blocked, only ping and boatOptions still run.
   if(observationBook.StorageBlocked&&command.action!="ping"&&command.action!="boatOptions")throw new IOException("Saved history needs recovery. The original files are protected.");
   // The watch list is replaced as a whole: at most 20 watches, each Valid, with no control
   // characters in names and no duplicate ids.
   if(command.action=="saveWatches"){if(command.watches==null||command.watches.Length>20||command.watches.Any(w=>w==null||!w.Valid()||w.name.Any(char.IsControl))||command.watches.Select(w=>w.id).Distinct().Count()!=command.watches.Length)throw new InvalidOperationException("Choose up to 20 valid watches: 25–400 m range and 60–3600 sec cooldown.");observationBook.Watches=command.watches;observationBook.Dirty=true;visibilityRequested=true;AwaitDurableCommand(job,false);return;
   }else if(command.action=="trackBoat"){if(!string.IsNullOrEmpty(command.id)&&(!observationBook.Records.TryGetValue(command.id,out var boat)||boat.kind!="boat"||boat.removed))throw new InvalidOperationException("Choose an observed boat still in the world.");observationBook.TrackedBoatId=command.id??"";observationBook.Dirty=true;visibilityRequested=true;AwaitDurableCommand(job,false);return;
   }else if(command.action=="boatOptions"){boatHudEnabled.Value=command.showBoatHud;boatDamageAlerts.Value=command.boatDamageAlerts;
   }else if(command.action=="ping"){if(!VisibilityBook.Point(command.x,command.z))throw new InvalidOperationException("Ping coordinates are outside the world.");if(Time.unscaledTime<nextSharedPing)throw new InvalidOperationException("Wait two seconds between shared pings.");var chat=Read(GameType("Chat"),"instance");var send=chat?.GetType().GetMethod("SendPing",BindingFlags.Public|BindingFlags.NonPublic|BindingFlags.Instance|BindingFlags.Static,null,new[]{typeof(Vector3)},null);if(send==null)throw new MissingMethodException("Native game ping is unavailable.");send.Invoke(chat,new object[]{new Vector3(command.x,player.transform.position.y,command.z)});nextSharedPing=Time.unscaledTime+2;
   }else if(command.action=="markResource"||command.action=="markResources"){var legacy=command.action=="markResource";
    // Batch marks are guarded by version: expectedVersion must equal markVersion, otherwise a
    // versionConflict result returns the current version.
    if(!legacy&&command.expectedVersion!=markVersion){CompleteVisibilityCommand(job,"Resource statuses changed. Fetch current marks before retrying.","versionConflict",markVersion);return;}
    // The legacy form wraps the single command as one report, with cleared used as depleted. Even
    // when nothing changed, a save is awaited while earlier marks are unsaved, so a success means
    // they are on disk.
    var reports=legacy?new[]{new ResourceMark{id=command.id,prefab=command.prefab,x=command.x,y=command.y,hasY=command.hasY,z=command.z,depleted=command.cleared}}:command.marks;bool changed;try{changed=ApplyResourceReports(reports,legacy);}catch(InvalidOperationException error){CompleteVisibilityCommand(job,error.Message,"invalid",markVersion);return;}if(changed||unsavedMarks)AwaitDurableCommand(job,true);else CompleteVisibilityCommand(job,"",version:markVersion);return;
   }else if(command.action=="setCleared"){if(!VisibilityBook.Point(command.x,command.z)||string.IsNullOrWhiteSpace(command.name)||command.name.Length>100||string.IsNullOrWhiteSpace(command.prefab)||command.prefab.Length>120)throw new InvalidOperationException("A valid dungeon and position are required.");var key="dungeon:"+command.prefab+":"+Math.Floor(command.x+.5).ToString()+":"+Math.Floor(command.z+.5).ToString();var report=new Observation{id=key,kind="dungeon",prefab=command.prefab,name=AlertText(command.name),x=command.x,z=command.z,state=command.cleared?"cleared (reported)":"not cleared (reported)",source="player-report"};observationBook.Observe(report,UtcNow());observationBook.Change(report,"reported",report.name,"Player marked this dungeon "+report.state+". Visiting alone does not clear it.","player-report",UtcNow());visibilityRequested=true;AwaitDurableCommand(job,false);return;
   }else throw new InvalidOperationException("Unknown visibility action.");CompleteVisibilityCommand(job);
  }catch(Exception error){CompleteVisibilityCommand(job,error.GetBaseException().Message);}
 }
}}
