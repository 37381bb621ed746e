/*
 * Reads Valheim's world state through reflection and spreads each job across frames as Unity
 * coroutines that yield after small units of work. LocalSectorInstances walks the network objects
 * of each zone in localScanScope and can resume where an earlier walk stopped by keeping a cursor
 * in sectorCursors. RunPinImport copies a request's points onto the game minimap and skips any
 * that would duplicate a pin already there. ScanConstruction records the player-built pieces near
 * the player in observationBook. Each of them stops or reports through its own status path when
 * the game objects it needs are missing or change underneath it.
 */
using BepInEx;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Reflection;
using UnityEngine;

namespace ValheimWayfinder
{
    public sealed partial class Plugin : BaseUnityPlugin
    {
        /// <summary>
        /// Yields one tuple per step, and a default tuple wherever a step produces nothing, so each
        /// record or unready zone still returns control to the caller. Non-resource walks leave
        /// prefab, id and mark null. When continuation is given, the walk resumes from the cursor
        /// saved under that key and updates it as it goes.
        /// </summary>
        IEnumerable<(Component, string, string, ResourceMark)> LocalSectorInstances(bool resources, string continuation)
        {
            // The scope is captured once, and it is compared with the field again later so that
            // the walk stops as soon as a new scope replaces it.
            LocalScanScope scope = localScanScope;
            if (scope == null)
                yield break;
            IList sectors = Read(Read(GameType("ZDOMan"), "instance"), "m_objectsBySector") as IList;
            object scene = Read(GameType("ZNetScene"), "instance");
            // Any missing reflection hook ends the walk with this exception instead of an empty
            // sequence.
            if (sectors == null || sectorToIndex == null || findLoadedInstance == null || scene == null)
                throw new InvalidOperationException("Local sector index unavailable; scanner paused.");
            if (resources)
                oreSectorWalks = oreSectorWalks + 1L;
            int startZone = 0;
            int startIndex = 0;
            (ScanZone, int) cursor;
            // If the saved zone is no longer in the scope, the walk starts again from zone 0, item
            // 0.
            if (continuation != null && sectorCursors.TryGetValue(continuation, out cursor))
            {
                for (int i = 0; i < scope.Zones.Count; i++)
                {
                    if (scope.Zones[i].Equals(cursor.Item1))
                    {
                        startZone = i;
                        startIndex = cursor.Item2;
                        break;
                    }
                }
            }
            // A non-zero startIndex adds one step that wraps back to the starting zone to cover
            // the items skipped at first. Example: with 3 zones, startZone 1 and startIndex 4,
            // steps 0 to 3 visit zones 1, 2, 0 and 1, where step 0 takes items 4 onward and step 3
            // takes items 0 to 3.
            for (int step = 0; step < scope.Zones.Count + (startIndex > 0 ? 1 : 0); step++)
            {
                ScanZone zone = scope.Zones[(startZone + step) % scope.Zones.Count];
                if (scope != localScanScope)
                    yield break;
                if (!ReadyZone(zone))
                {
                    yield return default((Component, string, string, ResourceMark));
                    continue;
                }
                object index = sectorToIndex.Invoke(null, new object[] { engineScanZones[zone] });
                // The sector number goes through UInt32 and a checked cast, so a negative value or
                // one above int.MaxValue throws OverflowException instead of wrapping.
                int sector = checked((int)Convert.ToUInt32(Read(index, "Sector")));
                IList objects = sector >= 0 && sector < sectors.Count ? sectors[sector] as IList : null;
                if (objects == null)
                {
                    yield return default((Component, string, string, ResourceMark));
                    continue;
                }
                // Only the wrap-around step is capped at startIndex. Every other step runs to the
                // end of the sector's list.
                int end = step == scope.Zones.Count ? Math.Min(startIndex, objects.Count) : objects.Count;
                for (int i = step == 0 ? startIndex : 0; i < end && i < objects.Count; i++)
                {
                    // The walk stops this zone if the scope changed, the zone stopped being ready,
                    // or the sector's list object was replaced while the iterator was suspended.
                    if (scope != localScanScope || !ReadyZone(zone) || (object)objects != sectors[sector])
                        break;
                    // The cursor is saved before the yield and points past this item, so a resumed
                    // walk does not return the same record again.
                    if (continuation != null)
                        sectorCursors[continuation] = (zone, i + 1);
                    object record = objects[i];
                    if (record == null)
                    {
                        yield return default((Component, string, string, ResourceMark));
                        continue;
                    }
                    string prefab = null;
                    string id = null;
                    ResourceMark mark = null;
                    if (resources)
                    {
                        oreCandidates = oreCandidates + 1L;
                        // An empty prefab name excludes the record before any id, depletion or
                        // position work is done.
                        prefab = PrefabForRecord(record, scene);
                        if (prefab == "")
                        {
                            yield return default((Component, string, string, ResourceMark));
                            continue;
                        }
                        id = ZdoId(record);
                        mark = observationBook.OreFractureOrigin(id);
                        // A record that traces back to a fracture origin takes that origin's id.
                        // Otherwise it keeps its own network id.
                        id = (mark != null ? mark.id : null) ?? id;
                        bool inArea = false;
                        // Depleted ids are never given a position check, so they always fall
                        // through to the skip below.
                        if (!observationBook.ResourceMarks.IsDepleted(id))
                        {
                            object position = Call(record, "GetPosition");
                            inArea = position is Vector3 && InLocalScanArea((Vector3)position);
                        }
                        if (!inArea)
                        {
                            yield return default((Component, string, string, ResourceMark));
                            continue;
                        }
                        oreInstanceLookups = oreInstanceLookups + 1L;
                    }
                    // Only an instance that is loaded, active in the hierarchy and inside the scan
                    // area is returned. A record that passed the earlier position check can still
                    // be dropped here.
                    Component instance = findLoadedInstance.Invoke(scene, new object[] { record }) as Component;
                    if (instance == null || !instance.gameObject.activeInHierarchy || !InLocalScanArea(instance.transform.position))
                        yield return default((Component, string, string, ResourceMark));
                    else
                        yield return (instance, prefab, id, mark);
                }
            }
        }

        /// <summary>
        /// Runs the import over many frames. It indexes the pins already on the map, then adds each
        /// requested point unless a same-named pin with the same icon lies within 1 unit. Leaving
        /// early for any reason goes through the finally block, which reports the job as an error.
        /// </summary>
        IEnumerator RunPinImport(PinJob job, Component player)
        {
            PinImportRequest request = job.Request;
            int added = 0;
            int duplicates = 0;
            int failed = 0;
            bool finished = false;
            object map = null;
            try
            {
                object minimap = Read(GameType("Minimap"), "instance");
                IEnumerable pins = Read(minimap, "m_pins") as IEnumerable;
                bool ready = false;
                if (minimap != null && pins != null)
                {
                    object generated = Read(minimap, "m_hasGenerated");
                    // A missing or non-bool m_hasGenerated counts as ready. Only an explicit false
                    // blocks the import.
                    ready = !(generated is bool) || (bool)generated;
                }
                if (!ready)
                    throw new InvalidOperationException("Valheim's map is not ready. Enter a world and retry.");
                MethodInfo addPin = minimap.GetType()
                    .GetMethods(BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public | BindingFlags.Static)
                    .FirstOrDefault(IsAddPinMethod);
                if (addPin == null)
                    throw new MissingMethodException("This game version has no supported AddPin method.");
                // Pins are grouped by name, icon and the floored x and z cell, so the duplicate
                // check only looks at nearby positions.
                Dictionary<(string, string, int, int), List<Vector3>> existing = new Dictionary<(string, string, int, int), List<Vector3>>();
                ParameterInfo[] parameters = addPin.GetParameters();
                map = minimap;
                IList list = pins as IList;
                if (list != null)
                {
                    int count = list.Count;
                    // The count is taken once, and the live Count is checked as well, so a list
                    // that shrinks between frames does not index past its end.
                    for (int i = 0; i < count && i < list.Count; i++)
                    {
                        // Returning here skips the success path, and the finally block then
                        // reports the import as interrupted.
                        if (!CurrentPinContext(request, player))
                            yield break;
                        RememberPin(list[i], existing);
                        yield return null;
                    }
                }
                else
                {
                    foreach (object pin in pins)
                    {
                        if (!CurrentPinContext(request, player))
                            yield break;
                        RememberPin(pin, existing);
                        yield return null;
                    }
                }
                foreach (ImportedPoint point in request.pins)
                {
                    yield return null;
                    if (!CurrentPinContext(request, player))
                        yield break;
                    string name = PinName(point.name);
                    string icon = PinIcon(point.type);
                    // An icon name that is not a member of the game's pin enum throws here,
                    // outside the per-pin try, so the whole import ends as interrupted.
                    object type = Enum.Parse(parameters[1].ParameterType, icon);
                    float x = (float)point.position[0];
                    float z = (float)point.position[1];
                    bool duplicate = false;
                    // Example: a point at x 10.4 and z -2.7 falls in cell (10, -3), so cells 9 to
                    // 11 by -4 to -2 are searched. A pin at x 11.2 sits in cell 11 and is still
                    // found.
                    for (int dx = -1; dx <= 1 && !duplicate; dx++)
                    {
                        for (int dz = -1; dz <= 1 && !duplicate; dz++)
                        {
                            List<Vector3> nearby;
                            if (existing.TryGetValue((name, icon, (int)Math.Floor((double)x) + dx, (int)Math.Floor((double)z) + dz), out nearby))
                                duplicate = nearby.Any(p => PinNear(p, x, z));
                        }
                    }
                    if (duplicate)
                    {
                        duplicates++;
                        continue;
                    }
                    try
                    {
                        object[] args = new object[parameters.Length];
                        // Pins are placed at height 0, and only x and z come from the request.
                        args[0] = new Vector3(x, 0f, z);
                        args[1] = type;
                        args[2] = name;
                        // Slot 3 is the save flag and slot 4 the checked state, the order
                        // IsAddPinMethod requires.
                        args[3] = true;
                        args[4] = point.isChecked;
                        // Extra parameters in newer AddPin signatures get default values: zero for
                        // value types and null for the rest.
                        for (int i = 5; i < args.Length; i++)
                            args[i] = parameters[i].ParameterType.IsValueType ? Activator.CreateInstance(parameters[i].ParameterType) : null;
                        object pinData = addPin.Invoke(minimap, args);
                        if (pinData == null)
                            throw new InvalidOperationException("Game refused a pin.");
                        // The new pin is indexed straight away, so a repeated point later in the
                        // same request counts as a duplicate.
                        RememberPin(pinData, existing);
                        added++;
                    }
                    catch (Exception)
                    {
                        failed++;
                    }
                }
                // Map data is saved only when something was added.
                if (added > 0)
                    Call(minimap, "SaveMapData");
                finished = true;
                FinishPins(job, "done", added, duplicates, failed,
                    failed <= 0 ? "" : "Some pins could not be added; the rest were imported.");
                Logger.LogInfo("Wayfinder pin import: " + added + " added, " + duplicates + " duplicates skipped, " + failed + " failed.");
            }
            finally
            {
                // The running flag is cleared on every exit, including exceptions and yield break.
                pinImportRunning = false;
                if (!finished)
                {
                    try
                    {
                        // Pins that were added before an interruption are saved, but only while
                        // the same minimap instance is current and the context still matches. Any
                        // error here is swallowed, so the error status is still reported.
                        if (added > 0 && Read(GameType("Minimap"), "instance") == map && CurrentPinContext(request, player))
                            Call(map, "SaveMapData");
                    }
                    catch { }
                    FinishPins(job, "error", added, duplicates, failed, "Import interrupted. Preview again to add remaining pins.");
                }
            }
        }

        /// <summary>
        /// Uses the player's position at the start of the pass for the whole scan, even though the
        /// scan yields once for every loaded piece.
        /// </summary>
        IEnumerator ScanConstruction(Component player, List<Observation> watched)
        {
            Vector3 origin = player.transform.position;
            if (GameType("Piece") == null)
            {
                SetScanStatus(TrackingGroup.Buildings, "Construction API unavailable.");
                yield break;
            }
            int count = 0;
            foreach (object item in LoadedComponents("Piece"))
            {
                yield return null;
                Component piece = item as Component;
                if (!LiveInScope(piece))
                    continue;
                object placed = Call(piece, "IsPlacedByPlayer");
                if (!(placed is bool) || !(bool)placed)
                    continue;
                Vector3 position = piece.transform.position;
                // 160000 is 400 squared, so only pieces within 400 units horizontally are kept,
                // and height is ignored.
                if ((position.x - origin.x) * (position.x - origin.x) + (position.z - origin.z) * (position.z - origin.z) > 160000f)
                    continue;
                try
                {
                    string prefab = piece.gameObject.name.Replace("(Clone)", "");
                    object view = NetworkView(piece);
                    object zdo = Call(view, "GetZDO");
                    // Pieces that SpawnerName recognises are skipped here.
                    if (SpawnerName(prefab).Item1 != null)
                        continue;
                    Observation observation = new Observation();
                    observation.id = ObservationId(piece);
                    observation.kind = "piece";
                    observation.prefab = prefab;
                    observation.name = VisibilityName(Convert.ToString(Read(piece, "m_name")), prefab);
                    observation.owner = Convert.ToString(Call(piece, "GetCreator"), CultureInfo.InvariantCulture);
                    observation.x = position.x;
                    observation.y = position.y;
                    observation.z = position.z;
                    object wear = ComponentOf(piece, "WearNTear");
                    if (wear != null)
                    {
                        object valid = Call(view, "IsValid");
                        if (valid is bool && (bool)valid)
                            observation.health = Fraction(Call(wear, "GetHealthPercentage"));
                    }
                    object fire = ComponentOf(piece, "Fireplace");
                    if (fire != null)
                    {
                        float maxFuel = Convert.ToSingle(Read(fire, "m_maxFuel") ?? 0);
                        // A fuel value of -1 stands for a missing ZDO value, and it leaves fuel
                        // unset unless the fireplace has infinite fuel.
                        float fuel = Convert.ToSingle(ZdoValue(zdo, "s_fuel", "GetFloat", -1f));
                        object infinite = Read(fire, "m_infiniteFuel");
                        // Infinite fuel always reports as full, whatever the stored amount.
                        if (infinite is bool && (bool)infinite)
                            observation.fuel = 1f;
                        else if (maxFuel > 0f && fuel >= 0f)
                            observation.fuel = Fraction(fuel / maxFuel);
                        object burning = Call(fire, "IsBurning");
                        if (burning is bool)
                            observation.burning = (bool)burning ? 1 : 0;
                    }
                    object portal = ComponentOf(piece, "TeleportWorld");
                    object hasTarget = Call(portal, "HaveTarget");
                    // Portal fields are filled only when HaveTarget gives a bool.
                    if (hasTarget is bool)
                    {
                        bool linked = (bool)hasTarget;
                        observation.portal = linked ? 1 : 0;
                        string tag = AlertText(Convert.ToString(Call(portal, "GetText")));
                        // A non-empty portal tag replaces the display name set earlier.
                        if (!string.IsNullOrEmpty(tag))
                            observation.name = "Portal · " + tag;
                        if (linked)
                            observation.portalTarget = PortalTarget(zdo);
                    }
                    observationBook.Observe(observation, UtcNow());
                    if (watched != null)
                        watched.Add(observation);
                    // Stops after 2,500 recorded pieces. The count only rises for pieces that were
                    // actually observed.
                    if (++count >= 2500)
                    {
                        SetScanStatus(TrackingGroup.Buildings, "Coverage limit reached: 2,500 pieces this pass.");
                        break;
                    }
                }
                catch (Exception ex)
                {
                    // One failing piece ends the whole pass with its base exception message as the
                    // status.
                    SetScanStatus(TrackingGroup.Buildings, "Piece observation skipped: " + ex.GetBaseException().Message);
                    break;
                }
            }
            // Reports the final count and whether the 2,500 cap was hit.
            Coverage(TrackingGroup.Buildings, count, count >= 2500);
        }

        /// <summary>
        /// The map's AddPin that takes at least position, pin type, name, save and checked, in that
        /// order, and returns the new pin.
        /// </summary>
        static bool IsAddPinMethod(MethodInfo method)
        {
            // The first five parameters are checked by position, and any further parameters are
            // allowed, which RunPinImport fills with defaults.
            ParameterInfo[] p = method.GetParameters();
            return method.Name == "AddPin" && !method.IsStatic && method.ReturnType != typeof(void) && p.Length >= 5
                && p[0].ParameterType == typeof(Vector3) && p[1].ParameterType.IsEnum && p[2].ParameterType == typeof(string)
                && p[3].ParameterType == typeof(bool) && p[4].ParameterType == typeof(bool);
        }

        /// <summary>
        /// A pin within 1 unit horizontally counts as the same spot. The 3x3 block of cells around a
        /// point holds every such pin.
        /// </summary>
        static bool PinNear(Vector3 pin, float x, float z)
        {
            // Example: a pin at (10.6, 5) and a point at (10, 5.8) give 0.36 + 0.64 = 1. The limit
            // is inclusive, so they match.
            float dx = pin.x - x, dz = pin.z - z;
            return dx * dx + dz * dz <= 1f;
        }
    }
}
