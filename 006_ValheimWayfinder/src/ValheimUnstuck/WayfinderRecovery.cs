/*
 * Adds an Unstuck entry to the game's pause menu and, when it is clicked, moves the local player
 * to a clear spot nearby and then checks that the player landed there. Update polls for the menu
 * and clones its continue button, and LateUpdate wires that clone into keyboard and gamepad
 * navigation. A click passes state checks and starts the Recover coroutine, which builds a
 * capsule-shaped request, asks RecoveryPlanner for a destination through the LiveWorld adapter,
 * starts a teleport, and then verifies the landing. The game's types and members are reached by
 * name through the GameType, Read, Write and Call helpers. The recovering flag and the
 * nextRecovery timestamp are shared by the button state, the click handler and the coroutine, so
 * only one attempt runs at a time and a cooldown follows each attempt.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using BepInEx;
using BepInEx.Configuration;
using BepInEx.Logging;
using UnityEngine;
using UnityEngine.UI;
using Object = UnityEngine.Object;

namespace ValheimUnstuck;

/// <summary>Adds an Unstuck recovery action to Valheim's existing pause menu.</summary>
internal sealed class RecoveryMenu : MonoBehaviour
{
    /// <summary>
    /// Includes static and non-public members so the same flags reach private game fields and
    /// static singletons such as Player.m_localPlayer.
    /// </summary>
    private const BindingFlags Flags = BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Static;
    /// <summary>
    /// Only successful lookups are cached, so a type that is not loaded yet is searched for again
    /// on the next call.
    /// </summary>
    private readonly Dictionary<string, Type> gameTypes = new Dictionary<string, Type>();
    private Button recoveryButton;
    private Component menuOwner;
    /// <summary>
    /// Unscaled time keeps this throttle and the cooldowns below running whatever Time.timeScale is
    /// set to.
    /// </summary>
    private float nextMenuCheck;
    /// <summary>
    /// Cooldown deadline: set 5 s ahead after a confirmed landing and 1 s ahead after any other
    /// finished attempt.
    /// </summary>
    private float nextRecovery;
    /// <summary>
    /// True from a click until Recover finishes; it refuses new requests and makes the button
    /// non-interactable.
    /// </summary>
    private bool recovering;

    private ConfigEntry<bool> recoveryEnabled;
    private ConfigEntry<float> searchRadius;
    private ConfigEntry<float> maxLift;
    private ManualLogSource Logger;

    /// <summary>
    /// Must run before Update does real work, because Update and the click handler read these
    /// entries and the logger.
    /// </summary>
    internal void Initialize(ConfigFile Config, ManualLogSource logger)
    {
        Logger = logger;
        // Values from an older settings file, when present, become the defaults.
        var migratedPath = Path.Combine(Paths.ConfigPath, "local.bram.valheimunstuck.cfg");
        // The old file is only read: SaveOnConfigSet is off, and its values feed only the defaults
        // of the new entries. For example, an old NearbySearchMeters of 5 becomes the default when
        // the current file has no such key.
        var migrated = File.Exists(migratedPath)
            ? new ConfigFile(migratedPath, false) { SaveOnConfigSet = false }
            : null;
        recoveryEnabled = Config.Bind("Recovery", "Enabled", migrated?.Bind("Recovery", "Enabled", true).Value ?? true,
            "Add Unstuck to the in-game pause menu.");
        searchRadius = Config.Bind("Recovery", "NearbySearchMeters", migrated?.Bind("Recovery", "NearbySearchMeters", 3f).Value ?? 3f,
            "Prefer the same X/Z; if blocked, look within this radius (0 to 6 m).");
        maxLift = Config.Bind("Recovery", "MaximumLiftMeters", migrated?.Bind("Recovery", "MaximumLiftMeters", 2048f).Value ?? 2048f,
            "Maximum upward correction (5 to 4096 m); interiors are excluded.");
        Logger.LogInfo("Built-in Unstuck ready. Enter a world, press Esc, and choose Unstuck.");
    }

    /// <summary>
    /// Searches every loaded assembly for the full type name and caches the first match. It returns
    /// null when no assembly has the type.
    /// </summary>
    private Type GameType(string name)
    {
        if (gameTypes.TryGetValue(name, out var cached)) return cached;
        foreach (var assembly in AppDomain.CurrentDomain.GetAssemblies())
        {
            var type = assembly.GetType(name, false);
            if (type != null) return gameTypes[name] = type;
        }
        return null;
    }

    /// <summary>
    /// The owner can be a Type, for a static member, or an instance. Walking the base types with
    /// DeclaredOnly finds private members declared on base classes, and a field wins over a
    /// property at each level. A null owner or a missing member gives null, so nested calls like
    /// Read(Read(x, "a"), "b") do not throw.
    /// </summary>
    private static object Read(object owner, string name)
    {
        if (owner == null) return null;
        var type = owner as Type ?? owner.GetType();
        var instance = owner is Type ? null : owner;
        for (; type != null; type = type.BaseType)
        {
            var field = type.GetField(name, Flags | BindingFlags.DeclaredOnly);
            if (field != null) return field.GetValue(instance);
            var property = type.GetProperty(name, Flags | BindingFlags.DeclaredOnly);
            if (property != null) return property.GetValue(instance, null);
        }
        return null;
    }

    /// <summary>
    /// Sets only fields, only on instances, and silently does nothing when no field by that name
    /// exists.
    /// </summary>
    private static void Write(object owner, string name, object value)
    {
        if (owner == null) return;
        for (var type = owner.GetType(); type != null; type = type.BaseType)
        {
            var field = type.GetField(name, Flags | BindingFlags.DeclaredOnly);
            if (field != null) { field.SetValue(owner, value); return; }
        }
    }

    /// <summary>
    /// Matches only a parameterless overload. A missing method gives null, but an exception thrown
    /// by the invoked method still propagates, wrapped by reflection.
    /// </summary>
    private static object Call(object owner, string name)
    {
        if (owner == null) return null;
        var type = owner as Type ?? owner.GetType();
        var method = type.GetMethod(name, Flags, null, Type.EmptyTypes, null);
        return method?.Invoke(owner is Type ? null : owner, null);
    }

    private Component LocalPlayer() => Read(GameType("Player"), "m_localPlayer") as Component;

    /// <summary>
    /// A null or non-bool result counts as false, so a missing IsDead method reads as alive.
    /// </summary>
    private static bool Is(object owner, string method) => Call(owner, method) is bool value && value;

    private void Update()
    {
        // Limits menu polling to four times a second.
        if (Time.unscaledTime < nextMenuCheck) return;
        nextMenuCheck = Time.unscaledTime + 0.25f;
        try
        {
            var menu = Read(GameType("Menu"), "instance") as Component;
            if (menu == null)
                return;
            // A different Menu instance means the old clone belongs to a stale menu, so the button
            // is rebuilt for the new one.
            if (recoveryButton == null || menuOwner != menu) CreateMenuButton(menu);
            if (recoveryButton != null)
            {
                // The entry stays hidden when disabled in config or when no local player exists,
                // for example outside a world.
                recoveryButton.gameObject.SetActive(recoveryEnabled.Value && LocalPlayer() != null);
                recoveryButton.interactable = !recovering && Time.unscaledTime >= nextRecovery;
            }
        }
        catch (Exception ex)
        {
            // After a failure, polling backs off to one attempt every 5 s so the log is not
            // flooded.
            nextMenuCheck = Time.unscaledTime + 5f;
            Logger.LogWarning("Unstuck menu unavailable: " + ex.GetBaseException().Message);
        }
    }

    /// <summary>
    /// Clones the continue button so the new entry inherits its look and layout. Without a template
    /// it returns early, and because recoveryButton stays null, Update tries again on the next
    /// poll.
    /// </summary>
    private void CreateMenuButton(Component menu)
    {
        var template = Read(menu, "m_continueButton") as Button;
        if (template == null) return;
        // Destroys the previous clone first, so a menu change never leaves two Unstuck entries.
        if (recoveryButton != null) Object.Destroy(recoveryButton.gameObject);
        recoveryButton = Object.Instantiate(template, template.transform.parent);
        recoveryButton.name = "WayfinderUnstuckButton";
        menuOwner = menu;
        // Places the entry directly below the continue button.
        recoveryButton.transform.SetSiblingIndex(template.transform.GetSiblingIndex() + 1);
        // A fresh event drops listeners copied from the template, so a click does not also resume
        // the game.
        recoveryButton.onClick = new Button.ButtonClickedEvent();
        recoveryButton.onClick.AddListener(RequestRecovery);

        // Use Valheim's existing labels and visuals. Localization refreshes the displayed
        // text, so do not set the source label while that Localize component remains.
        foreach (var component in recoveryButton.GetComponentsInChildren<Component>(true))
        {
            // Skips destroyed components, which compare equal to null in Unity.
            if (component == null) continue;
            if (component.GetType().Name == "Localize")
            {
                // Destroy takes effect only at the end of the frame, so the component is disabled
                // first to stop it rewriting the text in the meantime.
                if (component is Behaviour behaviour) behaviour.enabled = false;
                Object.Destroy(component);
            }
            if (component.GetType().Name == "TextMeshProUGUI" || component is Text)
                component.GetType().GetProperty("text", Flags)?.SetValue(component, "Unstuck", null);
        }
        // Sets the menu's rebuild flag and forces an immediate layout pass so the new entry has a
        // position straight away.
        Write(menu, "m_rebuildLayout", true);
        var parent = Read(menu, "menuEntriesParent") as RectTransform;
        if (parent != null)
            LayoutRebuilder.ForceRebuildLayoutImmediate(parent);
        Logger.LogInfo("Unstuck button added to pause menu.");
    }

    private void LateUpdate()
    {
        // Link the menu's existing entries into one cyclic chain.
        if (recoveryButton == null || !recoveryButton.gameObject.activeInHierarchy ||
            menuOwner == null || !Is(menuOwner, "IsVisible")) return;
        // Collects the active buttons that are direct siblings of the entry, in on-screen order.
        // Buttons nested deeper are left out.
        var entries = recoveryButton.transform.parent.GetComponentsInChildren<Button>(true)
            .Where(b => b.transform.parent == recoveryButton.transform.parent && b.gameObject.activeInHierarchy)
            .OrderBy(b => b.transform.GetSiblingIndex()).ToList();
        var index = entries.IndexOf(recoveryButton);
        // Navigation needs the entry itself plus at least one other button.
        if (index < 0 || entries.Count < 2) return;
        // Neighbours wrap around: with three entries and Unstuck at index 0, previous is
        // entries[(0+3-1)%3], which is entries[2].
        var previous = entries[(index + entries.Count - 1) % entries.Count];
        var next = entries[(index + 1) % entries.Count];

        var nav = recoveryButton.navigation;
        nav.mode = Navigation.Mode.Explicit;
        nav.selectOnUp = previous;
        nav.selectOnDown = next;
        recoveryButton.navigation = nav;
        var previousNav = previous.navigation;
        previousNav.mode = Navigation.Mode.Explicit;
        // While the entry is on cooldown, its neighbours point past it, so selection never lands
        // on a disabled button. Reapplying this every visible frame picks up interactable changes
        // at once.
        previousNav.selectOnDown = recoveryButton.interactable ? recoveryButton : next;
        previous.navigation = previousNav;
        var nextNav = next.navigation;
        nextNav.mode = Navigation.Mode.Explicit;
        nextNav.selectOnUp = recoveryButton.interactable ? recoveryButton : previous;
        next.navigation = nextNav;
    }

    private void RequestRecovery()
    {
        // The same gates as the button state, checked again because a click can arrive in the same
        // frame as a state change.
        if (!recoveryEnabled.Value || recovering || Time.unscaledTime < nextRecovery) return;
        var player = LocalPlayer();
        // With a null player, Tell only writes to the log.
        if (player == null || Is(player, "IsDead"))
        { Tell(player, "Unstuck needs a living character in a world."); return; }
        if (Is(player, "InInterior"))
        { Tell(player, "Surface recovery is disabled inside dungeons and interiors."); return; }
        if (Is(player, "IsAttached"))
        { Tell(player, "Stand up or dismount before using Unstuck."); return; }

        try
        {
            // Set before hiding the menu and starting the coroutine, so a second click is refused
            // even if these steps throw.
            recovering = true;
            // Close the pause menu; recovering blocks further requests until this attempt ends.
            Call(menuOwner, "Hide");
            StartCoroutine(Recover(player));
        }
        catch (Exception ex)
        {
            recovering = false;
            Logger.LogWarning(ex.GetBaseException().Message);
            Tell(player, "Unstuck could not start. Check the BepInEx log.");
        }
    }

    /// <summary>
    /// Runs in two phases: a search of up to 30 s that polls every 0.25 s until a teleport starts,
    /// then a check of up to 10 s that the landing is clear. Every exit goes through the finally
    /// block.
    /// </summary>
    private IEnumerator Recover(Component originalPlayer)
    {
        try
        {
        var until = Time.unscaledTime + 30f;
        var original = originalPlayer.transform.position;
        var world = WorldIdentity();
        // Without a world id the attempt stops; nextRecovery is not advanced, so it can be retried
        // at once.
        if (string.IsNullOrEmpty(world))
        {
            Tell(originalPlayer, "World metadata is not ready. Try Unstuck again in a moment.");
            yield break;
        }
        // Waits one frame so the menu hide takes effect before the first checks.
        yield return null;
        string failure = "No recovery was started.";
        // The watch is fed on every poll, with teleporting false and default spots when idle, so
        // its judgement spans successive polls.
        var watch = new TeleportWatch();
        bool started = false;
        var landing = original;
        RecoveryRequest landingBody = null;

        Tell(originalPlayer, "Checking the landing area. A stalled teleport may take up to 16 seconds to recover.");
        while (Time.unscaledTime <= until)
        {
            var currentPlayer = LocalPlayer();
            // Any change of character, world, death, interior or seating cancels the attempt.
            if (currentPlayer == null || currentPlayer != originalPlayer || WorldIdentity() != world ||
                Is(currentPlayer, "IsDead") || Is(currentPlayer, "InInterior") || Is(currentPlayer, "IsAttached"))
            { failure = "Recovery canceled because your character, world, or movement state changed."; break; }
            var position = currentPlayer.transform.position;
            // Only X/Z is the user's movement signal.
            if (new Vector2(position.x - original.x, position.z - original.z).magnitude > 4f)
            { failure = "You moved away; choose Unstuck again at your current position."; break; }

            RecoveryResult result = null;
            Exception failed = null;
            bool teleporting = false;
            try
            {
                teleporting = Is(currentPlayer, "IsTeleporting");
                bool repairable = false;
                if (teleporting)
                {
                    // Unreadable teleport fields throw, which ends the search as a failed API
                    // call.
                    if (!(Read(currentPlayer, "m_teleportTargetPos") is Vector3 target) || !(Read(currentPlayer, "m_teleportTimer") is float timer))
                        throw new MissingFieldException("Player teleport state is unavailable.");
                    repairable = watch.CanRepair(true, timer,
                        new Spot(target.x, target.y, target.z),
                        new Spot(position.x, position.y, position.z),
                        Time.unscaledTime);
                    if (!repairable)
                        failure = "Teleport still active. Recovery waits for a stable nearby destination before correcting it.";
                }
                else watch.CanRepair(false, 0f, default(Spot), default(Spot), Time.unscaledTime);
                // Planning runs when idle, or during a teleport only when the watch judges it
                // repairable.
                if (!teleporting || repairable)
                {
                    if (!AreaReady(position))
                    {
                        failure = "The game has not finished loading nearby objects. No recovery was started.";
                    }
                    else
                    {
                        // Movement is refused unless this client owns the player's network view.
                        if (!(Call(Read(currentPlayer, "m_nview"), "IsOwner") is bool isOwner && isOwner))
                            throw new InvalidOperationException("This client does not own the local player.");
                        var capsule = Read(currentPlayer, "m_collider") as CapsuleCollider ??
                            currentPlayer.GetComponent<CapsuleCollider>();
                        // Direction 1 is a capsule along its local Y axis; the height and offset
                        // math below assumes that orientation.
                        if (capsule == null || capsule.direction != 1)
                            throw new InvalidOperationException("Player capsule is unavailable.");
                        // Capsule extents are defined along its own transform before the
                        // GameObject scale is applied. Keep that distinction explicit when
                        // converting into Valheim's world coordinates.
                        var liveScale = capsule.transform.lossyScale;
                        // BottomOffset in the request is this center minus half the height minus
                        // the root height. For example, root y 10, center y 10.9 and height 1.8
                        // give 0, so the capsule's lowest point is at the feet.
                        var liveCenter = capsule.transform.TransformPoint(capsule.center);
                        // Height scales with Y and radius with the larger horizontal scale. A
                        // height of 1.8 at scale y 1 stays 1.8, and a radius of 0.35 at scale x
                        // 1.2 becomes 0.42.
                        var liveHeight = capsule.height * Math.Abs(liveScale.y);
                        var liveRadius = capsule.radius * Math.Max(
                            Math.Abs(liveScale.x), Math.Abs(liveScale.z));
                        // Lossy scale keeps the planner in the same coordinate space as
                        // Valheim's correction.
                        var request = new RecoveryRequest
                        {
                            Position = new Spot(position.x, position.y, position.z),
                            Height = liveHeight,
                            Radius = liveRadius,
                            BottomOffset = liveCenter.y - liveHeight / 2f - position.y,
                            MaxLift = maxLift.Value, SearchRadius = searchRadius.Value,
                            WaterLevel = WaterLevel()
                        };
                        // Flushes pending transform changes so the planner's raycasts and overlap
                        // tests see current positions.
                        Physics.SyncTransforms();
                        result = RecoveryPlanner.Find(request, new LiveWorld(this, currentPlayer));
                        // During a repairable stalled teleport, a current spot that is already
                        // clear is accepted, and that position becomes the destination.
                        if (result.Success || (teleporting && result.AlreadyClear))
                        {
                            var destination = result.AlreadyClear
                                ? position
                                : new Vector3(result.Position.X, result.Position.Y, result.Position.Z);
                            // The destination must also be loaded. If not, or if the game declines
                            // the teleport, the loop polls again.
                            if (!AreaReady(destination))
                                failure = "The landing area is still loading. No recovery was started.";
                            else if (RecoveryTeleport.Begin(currentPlayer, destination, currentPlayer.transform.rotation, repairable))
                            { Logger.LogInfo("Unstuck " + (teleporting ? "repaired stalled teleport" : "requested") + ": " + position + " -> " + destination + " (" + result.Kind + ")."); started = true; landing = destination; landingBody = request; }
                            else failure = "The game declined the recovery teleport; waiting for its cooldown.";
                        }
                    }
                }
            }
            catch (Exception ex) { failed = ex; }
            // Any exception from the game calls ends the search, with its root message logged.
            if (failed != null)
            {
                failure = "Unstuck could not complete the game API call. Check the BepInEx log.";
                Logger.LogWarning(failed.GetBaseException().Message);
                break;
            }
            if (started) break;
            // Already clear releases the overlay and stops; missing terrain keeps polling because
            // terrain may still be loading; any other failed result stops with the planner's
            // message.
            if (result != null && !result.Success && !(teleporting && result.AlreadyClear))
            {
                failure = result.Message;
                if (result.AlreadyClear) ReleaseRecoveredOverlay(currentPlayer);
                if (result.AlreadyClear || !result.MissingTerrain) break;
            }
            // Real-time waits keep polling independent of the game's time scale.
            yield return new WaitForSecondsRealtime(0.25f);
        }
        if (started)
        {
            // The landing check gets its own 10 s window.
            var verifyUntil = Time.unscaledTime + 10f;
            // This message stays as the result if the window ends without a confirmed landing.
            failure = "The recovery destination was set, but the game did not confirm a clear landing. Check the BepInEx log.";
            while (Time.unscaledTime <= verifyUntil)
            {
                var currentPlayer = LocalPlayer();
                if (currentPlayer == null || currentPlayer != originalPlayer || WorldIdentity() != world ||
                    Is(currentPlayer, "IsDead") || Is(currentPlayer, "InInterior") || Is(currentPlayer, "IsAttached"))
                { failure = "Recovery canceled because your character, world, or movement state changed."; break; }
                bool clear = false;
                try
                {
                    var position = currentPlayer.transform.position;
                    Physics.SyncTransforms();
                    // A landing counts only when the teleport is over, the player is within 2 m of
                    // the chosen spot, the area is loaded, and the same capsule used for planning
                    // overlaps nothing.
                    clear = !Is(currentPlayer, "IsTeleporting") && Vector3.Distance(position, landing) <= 2f && AreaReady(position) &&
                        new LiveWorld(this, currentPlayer).Clear(new Spot(position.x, position.y, position.z), landingBody);
                }
                catch (Exception ex) { Logger.LogWarning(ex.GetBaseException().Message); break; }
                if (clear)
                {
                    ReleaseRecoveredOverlay(currentPlayer);
                    Tell(currentPlayer, "Recovered to a clear surface.");
                    // Success sets the longer cooldown; yield break still runs the finally block.
                    nextRecovery = Time.unscaledTime + 5f; yield break;
                }
                yield return new WaitForSecondsRealtime(0.25f);
            }
        }
        // Uses the current local player, which may differ from the original or be null, in which
        // case the message is only logged.
        Tell(LocalPlayer(), failure);
        // Any unconfirmed end gets a 1 s cooldown.
        recovering = false; nextRecovery = Time.unscaledTime + 1f;
        }
        finally
        {
            // Always release the lock, so an exception or early stop cannot lock the menu.
            recovering = false;
        }
    }

    /// <summary>
    /// A component that is not a Player casts to null, which Release rejects.
    /// </summary>
    private void ReleaseRecoveredOverlay(Component player)
    {
        if (RecoveryOverlay.Release(player as Player))
            Logger.LogInfo("Released the loading overlay after confirming a clear landing.");
    }

    /// <summary>
    /// Throws when the scene or its IsAreaReady method is missing, which Recover reports as a
    /// failed API call.
    /// </summary>
    private bool AreaReady(Vector3 position)
    {
        var scene = Read(GameType("ZNetScene"), "instance");
        var method = scene?.GetType().GetMethod("IsAreaReady", Flags, null,
            new[] { typeof(Vector3) }, null);
        if (method == null) throw new MissingMethodException("ZNetScene.IsAreaReady");
        return method.Invoke(scene, new object[] { position }) is bool value && value;
    }

    /// <summary>
    /// Convert.ToString gives an empty string for a null uid, which Recover treats as world data
    /// not ready.
    /// </summary>
    private string WorldIdentity()
    {
        // Prefer ZNet's live world, falling back to its stored world field.
        var net = Read(GameType("ZNet"), "instance");
        var active = Call(net, "GetWorld") ?? Read(net, "m_world");
        return Convert.ToString(Read(active, "m_uid"));
    }

    private float WaterLevel()
    {
        var zone = Read(GameType("ZoneSystem"), "instance");
        var value = Read(zone, "m_waterLevel");
        // Falls back to 30, the request's own default, when the zone system is not available.
        return value == null ? 30f : Convert.ToSingle(value);
    }

    /// <summary>
    /// Always logs the message. The on-screen message is best effort: it finds a five-parameter
    /// Message overload whose first parameter is an enum, passes that enum's Center value, and
    /// swallows any failure.
    /// </summary>
    private void Tell(Component player, string message)
    {
        Logger.LogInfo(message);
        if (player == null) return;
        try
        {
            var method = player.GetType().GetMethods(Flags).FirstOrDefault(m =>
                m.Name == "Message" && m.GetParameters().Length == 5 && m.GetParameters()[0].ParameterType.IsEnum);
            if (method == null) return;
            method.Invoke(player, new object[] { Enum.Parse(method.GetParameters()[0].ParameterType, "Center"), message, 0, null, false });
        }
        catch { }
    }

    private void OnDestroy()
    {
        if (recoveryButton != null) Object.Destroy(recoveryButton.gameObject);
    }

    /// <summary>
    /// The planner's live view of the scene. One instance serves one player, and the overlap buffer
    /// is reused across Clear calls.
    /// </summary>
    private sealed class LiveWorld : IRecoveryWorld
    {
        private readonly RecoveryMenu menu;
        private readonly Component player;
        /// <summary>
        /// Capacity for capsule overlaps; a full buffer is treated as blocked.
        /// </summary>
        private readonly Collider[] overlaps = new Collider[128];
        private readonly int mask = LayerMask.GetMask("Default", "static_solid", "Default_small", "piece", "terrain", "blocker", "vehicle");

        public LiveWorld(RecoveryMenu menu, Component player) { this.menu = menu; this.player = player; }

        /// <summary>
        /// Returns false unless a heightmap at the coordinate has an enabled, active collider with
        /// a mesh and reports a height.
        /// </summary>
        public bool Terrain(float x, float z, out float height)
        {
            height = 0;
            // Only accept Valheim heightmaps whose visible geometry participates in collision.
            // That avoids answering for a coordinate merely covered by an inactive heightmap.
            var heightmapType = menu.GameType("Heightmap");
            if (heightmapType == null) return false;
            var find = heightmapType.GetMethod("FindHeightmap", Flags, null,
                new[] { typeof(Vector3) }, null);
            var map = find?.Invoke(null, new object[] { new Vector3(x, 0, z) });
            if (map == null) return false;
            var collider = Read(map, "m_collider") as MeshCollider;
            if (collider == null || !collider.enabled || collider.sharedMesh == null ||
                !collider.gameObject.activeInHierarchy) return false;
            var get = heightmapType.GetMethod("GetHeight", Flags, null,
                new[] { typeof(Vector3), typeof(float).MakeByRefType() }, null);
            var result = new object[] { new Vector3(x, 0, z), 0f };
            // Reflection writes the out height back into the argument array, so it is read from
            // result[1].
            if (get?.Invoke(map, result) is bool found && found) { height = (float)result[1]; return true; }
            return false;
        }

        public IEnumerable<Surface> Surfaces(float x, float z, float top, float bottom)
        {
            // Casts down from top toward bottom over at least 1 m and ignores trigger colliders.
            foreach (var hit in Physics.RaycastAll(new Vector3(x, top, z), Vector3.down,
                Math.Max(1, top - bottom), mask, QueryTriggerInteraction.Ignore))
            {
                // All hits at this coordinate feed the shared solver. This keeps acceptance
                // order-independent even though RaycastAll does not sort its results.
                if (hit.collider && !hit.collider.transform.IsChildOf(player.transform))
                    yield return new Surface(hit.point.y, hit.normal.y,
                        hit.collider.gameObject.layer == LayerMask.NameToLayer("terrain") ? "terrain" : "solid");
            }
        }

        /// <summary>
        /// The radius is shrunk by 2.5 cm, down to no less than 0.08, so surfaces the body only
        /// touches do not count as blocking. With root y 10, offset 0, height 1.8 and radius 0.35,
        /// the sphere centers sit at 10.35 and 11.45 with radius 0.325, leaving 2.5 cm clearance at
        /// both ends.
        /// </summary>
        public bool Clear(Spot root, RecoveryRequest body)
        {
            var radius = Math.Max(0.08f, body.Radius - 0.025f);
            var extremity = root.Y + body.BottomOffset;
            var a = new Vector3(root.X, extremity + body.Radius, root.Z);
            var b = new Vector3(root.X, extremity + body.Height - body.Radius, root.Z);
            var count = Physics.OverlapCapsuleNonAlloc(a, b, radius, overlaps, mask, QueryTriggerInteraction.Ignore);
            // Never guess when a pathological nearby object exhausts the buffer.
            if (count >= overlaps.Length) return false;
            // Any overlap with a collider outside the player's own hierarchy blocks the spot.
            for (var i = 0; i < count; i++)
                if (overlaps[i] && !overlaps[i].transform.IsChildOf(player.transform)) return false;
            return true;
        }
    }
}

/// <summary>
/// Hides the loading overlay that can remain visible after the local player has landed.
/// </summary>
internal static class RecoveryOverlay
{
    /// <summary>
    /// Acts only for the live local player while alive, not teleporting or sleeping, and when the
    /// game is neither waiting for a respawn nor shutting down. It returns true only if it actually
    /// hid an active overlay.
    /// </summary>
    internal static bool Release(Player player)
    {
        var game = Game.instance;
        var hud = Hud.instance;
        if (player == null || player != Player.m_localPlayer || game == null || hud == null ||
            player.IsDead() || player.IsTeleporting() || player.IsSleeping() ||
            game.WaitingForRespawn() || game.IsShuttingDown()) return false;
        var overlay = hud.m_loadingScreen;
        if (overlay == null || !overlay.gameObject.activeSelf) return false;
        // Clears the fade as well as deactivating the overlay, so a later reactivation does not
        // start from the old alpha.
        overlay.alpha = 0f;
        overlay.gameObject.SetActive(false);
        return true;
    }
}
