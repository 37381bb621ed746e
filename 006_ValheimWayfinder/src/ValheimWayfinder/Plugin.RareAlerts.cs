/*
 * Three coroutines that read game state by reflection and spread their work across frames.
 * CapturePois walks the location registry one entry per frame and only re-encodes when the
 * readings differ from the last committed capture. CaptureRareAlerts samples raids and leviathans,
 * adds JSON rows to a bounded newest-first history and throttles one in-game message.
 * IndexServerConstruction walks host sectors and keeps its position in fields, so a later call
 * resumes where the last one stopped.
 */
using BepInEx;
using HarmonyLib;
using System;
using System.Collections.Generic;
using System.Collections;
using System.Linq;
using System.Reflection;
using System.Collections.Concurrent;
using System.IO;
using UnityEngine;
using UnityEngine.UI;

namespace ValheimWayfinder
{
    public sealed partial class Plugin : BaseUnityPlugin
    {
        /// <summary>
        /// Builds the location list, sets poiError, and commits new bytes through EncodeResponse
        /// only when the list, truncation or host flag changed since the last commit.
        /// </summary>
        private IEnumerator CapturePois()
        {
            var findings=new List<PoiReading>();
            var zoneSystem=Read(GameType("ZoneSystem"),"instance");
            // Uses GetLocationList when it returns an enumerable, otherwise the values of the
            // m_locationInstances dictionary.
            var locations=Call(zoneSystem,"GetLocationList") as System.Collections.IEnumerable
                          ??(Read(zoneSystem,"m_locationInstances") as IDictionary)?.Values;
            if(locations==null)
            {
                poiError="Location registry unavailable.";
                yield break;
            }

            var host=Call(Read(znetType,"instance"),"IsServer") is bool h && h;
            // Starts true only if poiData is still the committed buffer and the host flag matches,
            // and stays true only while every new reading matches the old one at the same index.
            var unchanged=poiData==lastPoiBytes && lastPoiReadings!=null && lastPoiHost==host;
            bool truncated=false;
            var cursor=locations.GetEnumerator();
            try
            {
                while(true)
                {
                    // Yields before each MoveNext, so a large registry is read over many frames
                    // and may change between steps.
                    yield return null;
                    bool more;
                    // A collection changed during enumeration throws here; leaving without
                    // encoding keeps the previously committed readings and bytes.
                    try{more=cursor.MoveNext();}
                    catch(InvalidOperationException)
                    {
                        poiError="Location registry is changing. Retaining the last completed capture.";
                        yield break;
                    }
                    if(!more) break;
                    var loc=cursor.Current;
                    var name=Convert.ToString(Read(Read(loc,"m_location"),"m_name"));
                    if(Read(loc,"m_position") is not Vector3 p || string.IsNullOrEmpty(name)) continue;
                    // The cap counts only readings that passed the name and position checks, so
                    // skipped entries never cause truncation.
                    if(findings.Count==50000){truncated=true;break;}
                    var placed=Read(loc,"m_placed") is bool b && b;
                    var reading=new PoiReading(name,p,placed);
                    // Example: with 3 old readings, a fourth new one fails Count<3 and clears the
                    // flag for good.
                    unchanged=unchanged&&findings.Count<lastPoiReadings.Count&&lastPoiReadings[findings.Count].Equals(reading);
                    findings.Add(reading);
                }
            }
            finally{(cursor as IDisposable)?.Dispose();}
            Coverage(TrackingGroup.Locations,findings.Count,truncated);
            poiError=truncated?"Showing the first 50,000 known game locations.":
                     (host?"":"Showing locations known to this client. The host may know additional locations.");
            // The count check catches a new list that is a strict prefix of the old one, which the
            // per-index comparison alone would accept.
            if(unchanged&&findings.Count==lastPoiReadings.Count&&lastPoiTruncated==truncated) yield break;
            // The lambda closes over these locals rather than the fields, so it uses the values as
            // of this point.
            var capturedWorld=worldId;
            var capturedSeed=seedName;
            // The second lambda commits all cached state together; poiData and lastPoiBytes get
            // the same reference, which the equality test above depends on.
            EncodeResponse("pois",()=>System.Text.Encoding.UTF8.GetBytes("{\"protocol\":1,\"worldId\":"+Q(capturedWorld)+",\"seed\":"+Q(capturedSeed)+",\"truncated\":"+Bool(truncated)
                +",\"host\":"+Bool(host)+",\"capturedAt\":"+UtcNow()+",\"locations\":["+string.Join(",",findings.Select(f=>f.Json()))+"]}"),
                v=>{lastPoiReadings=findings;lastPoiTruncated=truncated;lastPoiHost=host;poiData=lastPoiBytes=v;poiCount=findings.Count;poiRevision++;});
        }

        /// <summary>
        /// Adds the active raid and nearby leviathans to sightings, records every row in
        /// alertHistory, may show one in-game message, and publishes when anything visible changed.
        /// </summary>
        private System.Collections.IEnumerator CaptureRareAlerts(Component player,AlertBatch sightings,bool sampleCreatureEvents)
        {
            // Kept so the end of the method can tell whether the error or raid text changed and a
            // publish is needed.
            var previousAlertError=alertError;
            var previousRaidJson=alertRaidJson;
            var now=sightings.At;
            var settings=sightings.Settings;
            // Fields are reset only when creature events are sampled; otherwise the previous raid
            // text and error stay.
            if(sampleCreatureEvents){alertError="";alertRaidJson="null";}
            try
            {
                if(sampleCreatureEvents && tracking.Has(TrackingGroup.Creatures) && (HasRecentBrowserDemand || settings.enabled&&settings.raids))
                {
                    var randomEvents=Read(GameType("RandEventSystem"),"instance");
                    var raid=Call(randomEvents,"GetCurrentRandomEvent");
                    if(randomEvents==null) alertError="Raid event feed is unavailable.";
                    if(raid!=null)
                    {
                        var elapsed=Convert.ToSingle(Read(raid,"m_time")??0);
                        // A new raid object, or elapsed time falling back by more than 0.5, counts
                        // as a new raid: observedRaidTime 30 and elapsed 10 give a new raid:N id.
                        if(raid!=observedRaid||elapsed<observedRaidTime-0.5f) raidSequence++;
                        observedRaid=raid;observedRaidTime=elapsed;
                        // A missing overload throws, which the catch below turns into alertError.
                        var inside=randomEvents.GetType().GetMethod("IsInsideRandomEventArea",BindingFlags.Instance|BindingFlags.NonPublic|BindingFlags.Public|BindingFlags.Static,null,new[]{raid.GetType(),typeof(Vector3)},null)
                                   ?? throw new MissingMethodException("Raid area query unavailable.");
                        // The raid is reported only if it is the active event, the player is
                        // inside its area and it has a position.
                        if(Call(randomEvents,"GetActiveEvent")==raid && inside.Invoke(randomEvents,new object[]{raid,player.transform.position}) is true && Read(raid,"m_pos") is Vector3 position)
                        {
                            var prefab=AlertText(Convert.ToString(Read(raid,"m_name")));
                            var name=AlertText(Convert.ToString(Read(raid,"m_startMessage")));
                            // An empty start message or one beginning with $ falls back to the
                            // prefab name with underscores as spaces.
                            if(name.Length==0||name.StartsWith("$"))name="Raid: "+prefab.Replace('_',' ');
                            var here=player.transform.position;
                            // Distance is horizontal only; height is ignored.
                            var sighting=new AlertSighting{Id="raid:"+raidSequence,Kind="raid",Prefab=prefab,Name=name,X=position.x,Y=position.y,Z=position.z,Distance=(float)Math.Sqrt((here.x-position.x)*(here.x-position.x)+(here.z-position.z)*(here.z-position.z))};
                            sightings.Add(sighting);
                            alertRaidJson="{\"name\":"+Q(name)+",\"x\":"+N(position.x)+",\"z\":"+N(position.z)+"}";
                        }
                    }
                    else {observedRaid=null;observedRaidTime=0;}
                }
            }
            catch(Exception caught){alertError="Raid scan unavailable: "+caught.GetBaseException().Message;}
            // Rescans loaded leviathans at most once per ScanInterval for creatures; between scans
            // the cached list is reused.
            if(sampleCreatureEvents&&settings.enabled && settings.leviathans && tracking.Has(TrackingGroup.Creatures) && UnityEngine.Time.unscaledTime>=nextLeviathanScan)
            {
                loadedLeviathans.Clear();
                nextLeviathanScan=UnityEngine.Time.unscaledTime+ScanInterval(TrackingGroup.Creatures);
                if(GameType("Leviathan")!=null) foreach(var value in LoadedComponents("Leviathan"))
                {
                    yield return null;
                    var leviathan=value as Component;
                    if(!LiveInScope(leviathan)||Read(leviathan,"m_left") is true) continue;
                    var p=leviathan.transform.position;
                    loadedLeviathans.Add(new AlertSighting{Id="leviathan:"+StableCreatureId(leviathan),Kind="leviathan",Name="Leviathan",Prefab="Leviathan",X=p.x,Y=p.y,Z=p.z});
                }
            }
            var playerPosition=player.transform.position;
            // Distances are recomputed from the cached sightings against the current player
            // position on every call, so cached objects are mutated.
            if(sampleCreatureEvents&&settings.enabled && settings.leviathans) foreach(var leviathan in loadedLeviathans)
            {
                yield return null;
                leviathan.Distance=(float)Math.Sqrt((playerPosition.x-leviathan.X)*(playerPosition.x-leviathan.X)+(playerPosition.z-leviathan.Z)*(playerPosition.z-leviathan.Z));
                if(leviathan.Distance<=EntityRadius) sightings.Add(leviathan);
            }
            if(sampleCreatureEvents && entityError.Length>0) alertError+=" "+entityError;
            // Each row gets a unique id from alertSession and an ever-increasing alertSequence,
            // and is inserted at the front so the history is newest first.
            foreach(var sighting in sightings.Rows)
            {
                // Stars are Level minus one, floored at zero: Level 3 shows "2★".
                var display=sighting.Kind=="animal"?Math.Max(0,sighting.Level-1)+"★ "+sighting.Name:sighting.Name;
                var row="{\"id\":"+Q(alertSession+":"+(++alertSequence))+",\"kind\":"+Q(sighting.Kind)+",\"title\":"+Q(display)+",\"prefab\":"+Q(sighting.Prefab)+",\"createdAt\":"+now+",\"x\":"+N(sighting.X)+",\"y\":"+N(sighting.Y)+",\"z\":"+N(sighting.Z)+",\"distance\":"+N(sighting.Distance)+",\"stars\":"+Math.Max(0,sighting.Level-1)+"}";
                alertHistory.Insert(0,Tuple.Create(now,row));
            }
            // Keeps only the 40 newest rows.
            if(alertHistory.Count>40) alertHistory.RemoveRange(40,alertHistory.Count-40);
            if(settings.enabled&&settings.inGame&&sightings.Rows.Count>0)
            {
                pendingHudAlert=sightings.Rows[0];pendingHudCount+=sightings.Count;pendingHudAt=now;
                // Raid, watch and boat sightings clear the cooldown so the message can show on
                // this call.
                if(sightings.Rows[0].Kind is "raid"or"watch"or"boat")nextHudAlert=0;
            }
            if(pendingHudAlert!=null && UnityEngine.Time.unscaledTime>=nextHudAlert)
            {
                // Uses the current first row if it is the pending alert, otherwise
                // sightings.PendingObserved.
                var lead=sightings.Rows.Count>0&&ReferenceEquals(sightings.Rows[0],pendingHudAlert)?sightings.Rows[0]:sightings.PendingObserved;
                // Proximity kinds must be within settings.radius; the pending alert must be less
                // than 12000 units of At old.
                if(lead!=null && (lead.Kind is "raid"or"watch"or"boat"||lead.Distance<=settings.radius) && now-pendingHudAt<12000 && settings.enabled&&settings.inGame)
                {
                    var name=lead.Kind=="animal"?Math.Max(0,lead.Level-1)+"★ "+lead.Name:lead.Name;
                    if(lead.Kind!="raid")name+=" nearby · "+Math.Round(lead.Distance)+" m";
                    // Example: pendingHudCount 3 appends "(+2 more in Wayfinder)".
                    if(pendingHudCount>1)name+=" (+"+(pendingHudCount-1)+" more in Wayfinder)";
                    try
                    {
                        // Picks the first five-parameter Message method; the first parameter is an
                        // enum parsed from "Center".
                        var message=player.GetType().GetMethods(BindingFlags.Instance|BindingFlags.Public|BindingFlags.NonPublic|BindingFlags.Static)
                            .FirstOrDefault(m=>m.Name=="Message"&&m.GetParameters().Length==5)
                            ?? throw new MissingMethodException("Player.Message");
                        var parameters=message.GetParameters();
                        message.Invoke(player,new object[]{Enum.Parse(parameters[0].ParameterType,"Center"),"Wayfinder: "+name,0,null,false});
                    }
                    catch(Exception caught){alertError+=" In-game message unavailable: "+caught.GetBaseException().Message;}
                }
                // Pending state clears whether or not a message was shown, and the next one waits
                // at least 8 seconds of unscaled time.
                pendingHudAlert=null;pendingHudCount=0;nextHudAlert=UnityEngine.Time.unscaledTime+8;
            }
            if(sightings.Rows.Count>0 || alertError!=previousAlertError || alertRaidJson!=previousRaidJson){alertRevision++;PublishAlerts();}
        }

        /// <summary>
        /// Feeds host world records to IndexHostRecord, using the sector, offset and limit fields
        /// as a cursor that survives across calls.
        /// </summary>
        private IEnumerator IndexServerConstruction(VisibilityBook book)
        {
            var index=serverIndex;
            try
            {
                // Leaving here still runs the finally block and clears indexing.
                if(index.completed||book==null||!HostIndexWanted(book)) yield break;
                index.hosting=Call(Read(znetType,"instance"),"IsServer") is bool host&&host;
                if(!index.hosting) yield break;
                var zdoManager=Read(GameType("ZDOMan"),"instance");
                var rawSectors=Read(zdoManager,"m_objectsBySector") as System.Collections.IList;
                var scene=Read(GameType("ZNetScene"),"instance");
                if(rawSectors==null||rawSectors.Count==0||scene==null)
                {index.error=scene!=null?"Host sector index unavailable.":"Host prefab registry unavailable.";hostIndexRetryAt=UnityEngine.Time.unscaledTime+5;yield break;}
                index.indexing=true;index.error=hostRecordError;
                // The sector count is fixed when a survey starts, so sectors added later are not
                // visited.
                if(hostSectorCount<0)
                {
                    hostSectorCount=rawSectors.Count;
                    Logger.LogInfo("Host building survey started for world "+worldId+".");
                }
                const int recordsPerBudget=32;
                do
                {
                    // The budget limits steps, not records: the break after one record means at
                    // most one record is indexed per frame, while up to 32 empty-sector or
                    // null-entry steps can be skipped.
                    for(int processed=0;processed<recordsPerBudget;processed++)
                    {
                        if(hostSector>=hostSectorCount || hostSector>=rawSectors.Count)
                        {
                            index.completed=true;index.at=UtcNow();hostPieceTemplates.Clear();
                            Logger.LogInfo("Host building survey completed for world "+worldId+" after "+index.scanned+" records ("+index.skipped+" unreadable).");
                            yield break;
                        }
                        var objects=rawSectors[hostSector] as System.Collections.IList;
                        int count=objects?.Count??0;
                        // -1 marks a sector not yet entered; its size is then fixed so entries
                        // added mid-scan are not chased.
                        if(hostBucketLimit<0)hostBucketLimit=count;
                        // The count check also covers a sector that shrank below the fixed limit.
                        if(hostOffset>=hostBucketLimit || hostOffset>=count){hostSector++;hostOffset=0;hostBucketLimit=-1;continue;}
                        var value=objects[hostOffset++];
                        if(value==null) continue;
                        try
                        {
                            IndexHostRecord(book,scene,value);
                        }
                        catch(Exception failure)
                        {
                            // A failing record is counted and skipped; the survey goes on with the
                            // next one.
                            index.skipped++;
                            hostRecordError="Skipped host building records: "+index.skipped+". "+failure.GetBaseException().Message;
                            index.error=hostRecordError;
                        }
                        index.scanned++;
                        break;
                    }
                    yield return null;
                }
                while(HostIndexWanted(book));
            }
            finally
            {
                // Cleared on every exit path, so indexing is true only while the iterator is
                // running.
                index.indexing=false;
            }
        }
    }
}
