/*
 * Turns the configured boat hotkey into a one-shot boat transport through the portal or dungeon
 * entrance the local player is hovering. TrySuppress runs from game button queries: it decides
 * whether a button bound to the same key should be suppressed, and it arms a captured target
 * context on a qualifying press. ProcessPlayerUpdate can also arm from raw key state, then
 * executes whatever was armed in the current frame. Arming and execution share _armedFrame,
 * _armedContext and _executedFrame, so an armed context runs at most once and only in its own
 * frame. Portal transport works with the TargetPortal plugin through reflection and keeps an open
 * picker's attempt id across updates.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using BepInEx.Bootstrap;
using BepInEx.Configuration;
using Branomex.Shared.Input;
using UnityEngine;

namespace TeleportBoats;

internal static class BoatShortcutInput
{
    /// <summary>
    /// Suppression state fed by every inspected button query; it is reset when no main key is
    /// bound.
    /// </summary>
    private static readonly ShortcutConsumptionState Consumption = new();
    /// <summary>
    /// Decides whether key state counts as a new press; reset when the main key is unbound, and in
    /// ProcessPlayerUpdate whenever the key is not held.
    /// </summary>
    private static readonly ShortcutPressGate PressGate = new();
    /// <summary>
    /// Frame in which a context was armed, or -1 when nothing is armed. ExecuteArmed acts only when
    /// this equals the current frame, so an arm left over from an earlier frame is dropped.
    /// </summary>
    private static int _armedFrame = -1;
    /// <summary>
    /// Frame in which the armed shortcut last ran; both arm sites and ExecuteArmed refuse to act
    /// again in that frame.
    /// </summary>
    private static int _executedFrame = -1;
    private static ShortcutContext _armedContext;
    /// <summary>
    /// Attempt id kept while TargetPortal's picker is open, so ProcessPlayerUpdate can clear the
    /// attempt once the picker's Teleporting flag reads false.
    /// </summary>
    private static string _targetPortalAttemptId;
    /// <summary>
    /// Cached reflected TargetPortal.Map.Teleporting field; while it stays null, the search runs
    /// again on every read.
    /// </summary>
    private static FieldInfo _targetPortalTeleportingField;

    /// <summary>
    /// Returns true when a game button query should be suppressed because the hotkey's main key
    /// owns that button. Ownership compares the button's effective and active control paths against
    /// the main key, and only Down queries check modifiers. A suppressed Down query that the press
    /// gate counts as a new press, with an eligible context, arms that context unless this frame
    /// has already armed or executed.
    /// </summary>
    public static bool TrySuppress(string buttonName, ButtonQueryKind kind)
    {
        KeyboardShortcut shortcut = TeleportBoatsPlugin.TeleportBoatHotkey;
        // An unbound main key turns the shortcut off and clears both gates, so no consumption
        // carries over after binding it to None.
        if (shortcut.MainKey == KeyCode.None)
        {
            Consumption.Reset();
            PressGate.Reset();
            return false;
        }

        int frame = Time.frameCount;
        bool keyDown = Input.GetKeyDown(shortcut.MainKey);
        bool keyHeld = Input.GetKey(shortcut.MainKey);
        bool keyUp = Input.GetKeyUp(shortcut.MainKey);
        bool startQuery = kind == ButtonQueryKind.Down && keyDown;
        bool ownsConsumedFrame = Consumption.RequiresInspectionForFrame(frame);
        bool consuming = Consumption.IsConsuming;

        // Nothing to inspect without a fresh Down press and with no consumption active or owned by
        // this frame.
        if (!startQuery && !consuming && !ownsConsumedFrame) return false;
        // Start work is requested only when nothing is being consumed and the local player could
        // start the shortcut now.
        if (!ShortcutInputWorkGate.ShouldInspectBindings(
            startQuery && !consuming && CanStartShortcut(),
            startQuery,
            consuming,
            ownsConsumedFrame))
            return false;
        // While consuming, if the key is no longer down, held or released, a minimal query is fed
        // in; the method stops unless this frame still needs full inspection.
        if (!keyDown && !keyHeld && !keyUp && consuming)
        {
            Consumption.ShouldSuppress(
                new ShortcutButtonQuery(buttonName, shortcut.MainKey.ToString(), kind, frame));
            if (!Consumption.RequiresInspectionForFrame(frame)) return false;
        }

        // The control paths come from ZInput's button definition through GetButtonDef, which
        // yields null while ZInput.instance is missing.
        IReadOnlyList<string> effectivePaths =
            ZInputShortcutBindings.GetEffectiveControlPaths(GetButtonDef, buttonName);
        IReadOnlyList<string> activePaths = ZInputShortcutBindings.GetActiveControlPaths(GetButtonDef, buttonName);
        // Down queries pass the current state of each modifier through ModifiersHeld; other query
        // kinds pass an empty sequence.
        bool owner = ShortcutBindingMatcher.MatchesKeyboardShortcut(
            effectivePaths,
            activePaths,
            shortcut.MainKey.ToString(),
            keyDown || keyHeld || keyUp,
            kind == ButtonQueryKind.Down ? ModifiersHeld(shortcut) : NoModifiersRequired(),
            kind != ButtonQueryKind.Down);
        // Capturing a context looks up the nearest boat and the hover target, so it happens only
        // for Down queries the work gate approves. Otherwise the default context, which is never
        // Eligible, cannot arm.
        ShortcutContext context = kind == ButtonQueryKind.Down
            && ShortcutInputWorkGate.ShouldCaptureContext(owner, keyDown, Consumption.IsConsuming)
            ? GetContext(frame)
            : default;
        bool suppressed = Consumption.ShouldSuppress(new ShortcutButtonQuery(
            buttonName,
            shortcut.MainKey.ToString(),
            kind,
            frame,
            context.Eligible,
            owner,
            keyDown,
            keyHeld,
            keyUp));
        // Because arming requires the frame to differ from _armedFrame and _executedFrame, several
        // buttons bound to the same key and queried in one frame arm only once.
        if (suppressed && kind == ButtonQueryKind.Down && PressGate.ShouldStart(keyDown, keyHeld)
            && context.Eligible
            && _armedFrame != frame
            && _executedFrame != frame)
        {
            Arm(frame, context);
        }

        return suppressed;
    }

    /// <summary>
    /// Called on each player update. It first clears an abandoned TargetPortal picker attempt, then
    /// arms from raw key state if the button path did not, and finally executes the armed context.
    /// </summary>
    public static void ProcessPlayerUpdate(Player player)
    {
        // TargetPortal does not invoke the option's false Prefix when an open
        // picker is closed with Escape or an outside click.
        if (_targetPortalAttemptId != null && !IsTargetPortalMapTeleporting())
        {
            BoatTransport.ClearUncompletedAttempt(_targetPortalAttemptId);
            _targetPortalAttemptId = null;
        }

        int frame = Time.frameCount;
        KeyboardShortcut shortcut = TeleportBoatsPlugin.TeleportBoatHotkey;
        // Releasing or unbinding the key resets the press gate, so the next press can start again.
        if (shortcut.MainKey == KeyCode.None || !Input.GetKey(shortcut.MainKey))
            PressGate.Reset();
        // Fallback arm: the main key must go down this frame with every modifier held, and frames
        // that TrySuppress already armed or executed are skipped.
        if (_armedFrame != frame && _executedFrame != frame && IsRawShortcutDown(shortcut)
            && PressGate.ShouldStart(Input.GetKeyDown(shortcut.MainKey), Input.GetKey(shortcut.MainKey)))
        {
            ShortcutContext context = GetContext(frame);
            if (context.Eligible) Arm(frame, context);
        }

        // Runs after arming, so a press armed above executes in the same update.
        ExecuteArmed(player);
    }

    /// <summary>
    /// Runs the armed context only in the frame it was armed and only for the same player. Clearing
    /// the arm and recording _executedFrame before dispatch means a second call in that frame does
    /// nothing, even if execution returns early. Dispatch follows Kind, and only when the matching
    /// portal or dungeon reference is present.
    /// </summary>
    private static void ExecuteArmed(Player player)
    {
        int frame = Time.frameCount;
        if (_armedFrame != frame || _armedContext.Player != player || _executedFrame == frame) return;
        ShortcutContext context = _armedContext;
        _armedFrame = -1;
        _armedContext = default;
        _executedFrame = frame;

        if (!context.Eligible || context.Boat == null) return;
        if (context.Kind == ShortcutTargetKind.Portal && context.Portal != null)
        {
            ExecutePortal(player, context.Boat, context.Portal);
            return;
        }

        if (context.Kind == ShortcutTargetKind.Dungeon && context.Dungeon != null)
            ExecuteDungeon(player, context.Boat, context.Dungeon);
    }

    /// <summary>
    /// Checks in order that the boat and portal are still the current shortcut target, that the
    /// boat's cargo may pass this portal, that policy enables portal transitions, and that the
    /// world does not block teleports. Each refusal after the first target check calls
    /// RejectAttempt with its own reason code. The target is checked again right before an attempt
    /// begins.
    /// </summary>
    private static void ExecutePortal(Player player, Ship boat, TeleportWorld portal)
    {
        if (!BoatTransport.IsCurrentShortcutTarget(player, boat, portal, transition: BoatTransitionKind.Portal))
            return;
        if (!BoatTransport.BoatIsTeleportable(boat, portal.m_allowAllItems))
        {
            BoatTransport.RejectAttempt(player, boat, BoatTransitionKind.Portal, portal.transform.position,
                "hotkey-blocked-cargo");
            TeleportBoatsPlugin.LogDiagnostic(BoatTransportDiagnostics.Event(
                player,
                BoatTransitionKind.Portal,
                "hotkey-blocked-cargo",
                boat));
            return;
        }

        if (!TeleportBoatsPlugin.Policy.IsTransitionEnabled(BoatTransitionKind.Portal))
        {
            BoatTransport.RejectAttempt(player, boat, BoatTransitionKind.Portal, portal.transform.position,
                "hotkey-skipped-policy");
            TeleportBoatsPlugin.LogDiagnostic(BoatTransportDiagnostics.Event(
                player,
                BoatTransitionKind.Portal,
                "hotkey-skipped-policy",
                boat));
            return;
        }

        if (BoatTransport.IsWorldTeleportBlocked())
        {
            BoatTransport.RejectAttempt(player, boat, BoatTransitionKind.Portal, portal.transform.position,
                "hotkey-blocked-world");
            ShowCenterMessage("$tboat_blocked_world");
            return;
        }

        // When TargetPortal's picker is already open, only an attempt is begun and its id is kept;
        // ProcessPlayerUpdate clears it once Teleporting reads false.
        if (IsTargetPortalMapTeleporting())
        {
            if (!BoatTransport.IsCurrentShortcutTarget(player, boat, portal, transition: BoatTransitionKind.Portal))
                return;
            _targetPortalAttemptId = BoatTransport.BeginExplicitAttempt(
                player,
                boat,
                BoatTransitionKind.Portal,
                portal.transform.position);
            return;
        }

        if (!BoatTransport.IsCurrentShortcutTarget(player, boat, portal, transition: BoatTransitionKind.Portal))
            return;
        string attemptId = BoatTransport.BeginExplicitAttempt(
            player,
            boat,
            BoatTransitionKind.Portal,
            portal.transform.position);
        // If TargetPortal's picker opened, the attempt stays open under _targetPortalAttemptId
        // instead of being cleared below.
        TargetPortalPrefixResult targetPortalResult = InvokeTargetPortalPrefix(player, portal);
        if (targetPortalResult == TargetPortalPrefixResult.PickerOpened)
        {
            _targetPortalAttemptId = attemptId;
            return;
        }

        // Both AllowVanilla and Unavailable fall through to the portal's own Teleport. The finally
        // calls ClearUncompletedAttempt with this id whether Teleport returns or throws.
        try
        {
            portal.Teleport(player);
        }
        finally
        {
            BoatTransport.ClearUncompletedAttempt(attemptId);
        }
    }

    /// <summary>
    /// Same gate order as ExecutePortal, without the cargo check. The dungeon target point's
    /// position is the position given to each rejection and to the attempt.
    /// </summary>
    private static void ExecuteDungeon(Player player, Ship boat, Teleport dungeon)
    {
        if (!BoatTransport.IsCurrentShortcutTarget(player, boat, transition: BoatTransitionKind.Dungeon, dungeon: dungeon))
            return;
        if (!TeleportBoatsPlugin.Policy.IsTransitionEnabled(BoatTransitionKind.Dungeon))
        {
            BoatTransport.RejectAttempt(player, boat, BoatTransitionKind.Dungeon,
                dungeon.m_targetPoint.transform.position, "hotkey-skipped-policy");
            TeleportBoatsPlugin.LogDiagnostic(BoatTransportDiagnostics.Event(
                player,
                BoatTransitionKind.Dungeon,
                "hotkey-skipped-policy",
                boat));
            return;
        }

        if (BoatTransport.IsWorldTeleportBlocked())
        {
            BoatTransport.RejectAttempt(player, boat, BoatTransitionKind.Dungeon,
                dungeon.m_targetPoint.transform.position, "hotkey-blocked-world");
            ShowCenterMessage("$tboat_blocked_world");
            return;
        }

        if (!BoatTransport.IsCurrentShortcutTarget(player, boat, transition: BoatTransitionKind.Dungeon,
                dungeon: dungeon))
            return;
        string attemptId = BoatTransport.BeginExplicitAttempt(
            player,
            boat,
            BoatTransitionKind.Dungeon,
            dungeon.m_targetPoint.transform.position);
        try
        {
            // The entrance's own Interact runs while the attempt is open; the finally clears the
            // attempt even if Interact throws.
            dungeon.Interact(player, false, false);
        }
        finally
        {
            BoatTransport.ClearUncompletedAttempt(attemptId);
        }
    }

    private static ShortcutContext GetContext(int frame)
    {
        return CaptureContext();
    }

    /// <summary>
    /// Returns the default, non-eligible context in any of these cases: the player is missing or
    /// dead, the plugin or hotkey is off, no hotkey transition is available and enabled, the UI
    /// blocks input, no boat is found, or nothing is hovered. A hover under a TeleportWorld whose
    /// target is found becomes a Portal context. Otherwise, a Teleport parent with a target point
    /// becomes a Dungeon context. For example, a portal whose TargetFound is false falls through to
    /// the Teleport lookup.
    /// </summary>
    private static ShortcutContext CaptureContext()
    {
        Player player = Player.m_localPlayer;
        if (player == null || player.IsDead() || !TeleportBoatsPlugin.IsEnabled
            || !TeleportBoatsPlugin.IsHotkeyConfigured)
            return default;

        bool transitionAvailable =
            BoatTransport.TryGetHotkeyTransition(player, out BoatTransitionKind transition);
        bool transitionEnabled = transitionAvailable
            && TeleportBoatsPlugin.Policy.IsTransitionEnabled(transition);
        if (!ShortcutInputWorkGate.ShouldDiscoverTransport(
                true,
                true,
                true,
                transitionEnabled,
                transitionAvailable,
                true) || IsUiBlocking())
            return default;

        if (!BoatTransport.TryGetNearestBoat(player, TeleportBoatsPlugin.Policy, out Ship boat)) return default;

        GameObject hovered = player.m_hovering;
        if (hovered == null) return default;

        TeleportWorld portal = hovered.GetComponentInParent<TeleportWorld>();
        if (portal != null && portal.TargetFound())
            return new ShortcutContext(ShortcutTargetKind.Portal, player, boat, portal, null);

        Teleport dungeon = hovered.GetComponentInParent<Teleport>();
        return dungeon != null && dungeon.m_targetPoint != null
            ? new ShortcutContext(ShortcutTargetKind.Dungeon, player, boat, null, dungeon)
            : default;
    }

    /// <summary>
    /// Cheaper pre-check than CaptureContext, used before bindings are inspected. It applies the
    /// player, plugin, transition and UI conditions but does no boat or hover lookup.
    /// </summary>
    private static bool CanStartShortcut()
    {
        Player player = Player.m_localPlayer;
        if (player == null || player.IsDead() || !TeleportBoatsPlugin.IsEnabled
            || !TeleportBoatsPlugin.IsHotkeyConfigured)
            return false;
        if (!BoatTransport.TryGetHotkeyTransition(player, out BoatTransitionKind transition))
            return false;

        bool transitionEnabled = TeleportBoatsPlugin.Policy.IsTransitionEnabled(transition);
        return ShortcutInputWorkGate.ShouldDiscoverTransport(
                true,
                true,
                true,
                transitionEnabled,
                true,
                true)
            && !IsUiBlocking();
    }

    private static object GetButtonDef(string buttonName)
    {
        return ZInput.instance == null ? null : ZInput.instance.GetButtonDef(buttonName);
    }

    /// <summary>
    /// Reads the static TargetPortal.Map.Teleporting flag; returns false when the field is not
    /// found or does not hold a bool.
    /// </summary>
    private static bool IsTargetPortalMapTeleporting()
    {
        _targetPortalTeleportingField ??= FindTargetPortalTeleportingField();
        object result = _targetPortalTeleportingField?.GetValue(null);
        return result is bool teleporting && teleporting;
    }

    /// <summary>
    /// Calls TargetPortal's OpenMapOnPortalEnter.Prefix as if the player had entered the portal
    /// trigger. A true result means the vanilla teleport should go ahead; otherwise the Teleporting
    /// flag chooses between PickerOpened and Unavailable. The flag is also read after the prefix
    /// throws, so a picker that opened before the exception is still tracked.
    /// </summary>
    private static TargetPortalPrefixResult InvokeTargetPortalPrefix(Player player, TeleportWorld portal)
    {
        if (!Chainloader.PluginInfos.ContainsKey("org.bepinex.plugins.targetportal"))
            return TargetPortalPrefixResult.Unavailable;

        Type mapType = FindTargetPortalMapType();
        MethodInfo prefix = FindTargetPortalPrefix(mapType);
        if (mapType == null || prefix == null || portal == null)
            return TargetPortalPrefixResult.Unavailable;

        if (!TryGetTargetPortalTriggerContext(player, portal, out TeleportWorldTrigger trigger, out Collider playerCollider))
            return TargetPortalPrefixResult.Unavailable;

        try
        {
            object result = prefix.Invoke(null, new object[] { trigger, playerCollider });
            if (result is bool allowVanilla && allowVanilla)
                return TargetPortalPrefixResult.AllowVanilla;

            return IsTargetPortalMapTeleporting()
                ? TargetPortalPrefixResult.PickerOpened
                : TargetPortalPrefixResult.Unavailable;
        }
        catch (TargetInvocationException exception)
        {
            TeleportBoatsPlugin.Log.LogWarning(
                $"Could not open TargetPortal's picker from the boat hotkey: {exception.InnerException ?? exception}");
            return IsTargetPortalMapTeleporting()
                ? TargetPortalPrefixResult.PickerOpened
                : TargetPortalPrefixResult.Unavailable;
        }
    }

    /// <summary>
    /// Scans the loaded assemblies and returns the first that defines TargetPortal.Map.
    /// </summary>
    private static Type FindTargetPortalMapType()
    {
        foreach (Assembly assembly in AppDomain.CurrentDomain.GetAssemblies())
        {
            Type type = assembly.GetType("TargetPortal.Map");
            if (type != null) return type;
        }

        return null;
    }

    /// <summary>
    /// Accepts only a static Prefix on a nested OpenMapOnPortalEnter that returns bool and takes
    /// (TeleportWorldTrigger, Collider), so a different signature yields null instead of a failing
    /// Invoke.
    /// </summary>
    private static MethodInfo FindTargetPortalPrefix(Type mapType)
    {
        if (mapType == null) return null;

        foreach (Type nested in mapType.GetNestedTypes(BindingFlags.Public | BindingFlags.NonPublic))
        {
            if (nested.Name != "OpenMapOnPortalEnter") continue;
            MethodInfo method = nested.GetMethod("Prefix", BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Static);
            ParameterInfo[] parameters = method?.GetParameters();
            if (method?.ReturnType == typeof(bool) && parameters is { Length: 2 }
                && parameters[0].ParameterType == typeof(TeleportWorldTrigger)
                && parameters[1].ParameterType == typeof(Collider))
                return method;
        }

        return null;
    }

    /// <summary>
    /// Builds the prefix arguments from two parts: the local player's first enabled, active
    /// collider on the Player's own GameObject, and the portal's first enabled trigger collider
    /// with a parented TeleportWorldTrigger belonging to this portal. Returns false if either is
    /// missing.
    /// </summary>
    private static bool TryGetTargetPortalTriggerContext(
        Player player,
        TeleportWorld portal,
        out TeleportWorldTrigger trigger,
        out Collider playerCollider)
    {
        trigger = null;
        playerCollider = null;

        if (player == null || player != Player.m_localPlayer || portal == null
            || !portal.gameObject.activeInHierarchy)
            return false;

        foreach (Collider collider in player.GetComponentsInChildren<Collider>(true))
        {
            if (collider == null || !collider.enabled || !collider.gameObject.activeInHierarchy)
                continue;
            // Colliders on child objects are skipped; only one on the Player's own GameObject
            // qualifies.
            if (collider.GetComponent<Player>() != player) continue;
            playerCollider = collider;
            break;
        }

        if (playerCollider == null) return false;

        foreach (TeleportWorldTrigger candidate in portal.GetComponentsInChildren<TeleportWorldTrigger>(true))
        {
            Collider collider = candidate != null ? candidate.GetComponent<Collider>() : null;
            if (candidate == null || collider == null || !collider.enabled || !collider.isTrigger
                || !candidate.gameObject.activeInHierarchy || candidate.transform.parent == null
                || candidate.GetComponentInParent<TeleportWorld>() != portal)
                continue;

            trigger = candidate;
            return true;
        }

        return false;
    }

    /// <summary>
    /// Same assembly scan as FindTargetPortalMapType, but only a public static bool field named
    /// Teleporting qualifies.
    /// </summary>
    private static FieldInfo FindTargetPortalTeleportingField()
    {
        foreach (Assembly assembly in AppDomain.CurrentDomain.GetAssemblies())
        {
            FieldInfo field = assembly.GetType("TargetPortal.Map")?.GetField(
                "Teleporting",
                BindingFlags.Public | BindingFlags.Static);
            if (field?.FieldType == typeof(bool))
                return field;
        }

        return null;
    }

    /// <summary>
    /// The sequence is lazy, so each modifier is read when the matcher enumerates it, not when the
    /// sequence is created.
    /// </summary>
    private static IEnumerable<bool> ModifiersHeld(KeyboardShortcut shortcut)
    {
        foreach (KeyCode modifier in shortcut.Modifiers)
            yield return Input.GetKey(modifier);
    }

    private static IEnumerable<bool> NoModifiersRequired()
    {
        yield break;
    }

    /// <summary>
    /// True only in the frame the main key goes down while every modifier is held; with no
    /// modifiers, the main key alone is enough.
    /// </summary>
    private static bool IsRawShortcutDown(KeyboardShortcut shortcut)
    {
        if (shortcut.MainKey == KeyCode.None || !Input.GetKeyDown(shortcut.MainKey)) return false;
        foreach (KeyCode modifier in shortcut.Modifiers)
            if (!Input.GetKey(modifier)) return false;

        return true;
    }

    /// <summary>
    /// Only records the arm; ExecuteArmed runs it only if called in this same frame.
    /// </summary>
    private static void Arm(int frame, ShortcutContext context)
    {
        _armedFrame = frame;
        _armedContext = context;
    }

    /// <summary>
    /// True when the shared configuration UI blocks input, chat has focus, the menu is visible, or
    /// any reflected inventory, console, text input or YAML editor check reports open or focused.
    /// Types that cannot be found count as not blocking.
    /// </summary>
    internal static bool IsUiBlocking()
    {
        if (Branomex.Shared.ConfigurationUi.WrapperUiInput.IsBlocking) return true;
        if (Chat.instance != null && Chat.instance.HasFocus()) return true;
        return Menu.IsVisible()
            || SingletonBool("InventoryGui", "instance", "IsVisible")
            || SingletonBool("Console", "instance", "IsVisible")
            || SingletonBool("TextInput", "instance", "IsVisible")
            || SingletonBool("TextInput", "instance", "HasFocus")
            || SingletonBool("Branomex.Shared.YamlEditor.YamlEditorRegistry", null, "IsOpen");
    }

    /// <summary>
    /// Looks up typeName in the game assembly, then in the shared input assembly. When instanceName
    /// is given, that static property or field supplies the instance, and a null instance returns
    /// false. The member is tried as a parameterless bool method, then as a bool property, then as
    /// a bool field. Example: ("TextInput", "instance", "HasFocus") reads TextInput.instance and
    /// calls HasFocus on it.
    /// </summary>
    private static bool SingletonBool(string typeName, string instanceName, string memberName)
    {
        Type type = typeof(Player).Assembly.GetType(typeName)
            ?? typeof(ShortcutConsumptionState).Assembly.GetType(typeName);
        if (type == null) return false;

        object instance = null;
        if (instanceName != null)
        {
            instance = type.GetProperty(instanceName, BindingFlags.Public | BindingFlags.NonPublic
                    | BindingFlags.Static | BindingFlags.Instance)
                ?.GetValue(null)
                ?? type.GetField(instanceName, BindingFlags.Public | BindingFlags.NonPublic
                    | BindingFlags.Static | BindingFlags.Instance)?.GetValue(null);
            if (instance == null) return false;
        }

        MethodInfo method = type.GetMethod(memberName, BindingFlags.Public | BindingFlags.NonPublic
            | BindingFlags.Static | BindingFlags.Instance, null, Type.EmptyTypes, null);
        if (method?.ReturnType == typeof(bool)) return (bool)method.Invoke(instance, null);

        PropertyInfo property = type.GetProperty(memberName, BindingFlags.Public | BindingFlags.NonPublic
            | BindingFlags.Static | BindingFlags.Instance);
        if (property?.PropertyType == typeof(bool)) return (bool)property.GetValue(instance);

        FieldInfo field = type.GetField(memberName, BindingFlags.Public | BindingFlags.NonPublic
            | BindingFlags.Static | BindingFlags.Instance);
        return field?.FieldType == typeof(bool) && (bool)field.GetValue(instance);
    }

    private static void ShowCenterMessage(string key)
    {
        // Does nothing while the HUD or localization is not ready.
        if (MessageHud.instance != null && Localization.instance != null)
            MessageHud.instance.ShowMessage(MessageHud.MessageType.Center,
                Localization.instance.Localize(key));
    }

    private enum ShortcutTargetKind
    {
        None,
        Portal,
        Dungeon
    }

    /// <summary>
    /// Result of calling TargetPortal's prefix. Only PickerOpened keeps the attempt open in
    /// ExecutePortal; the other two lead to the vanilla teleport.
    /// </summary>
    private enum TargetPortalPrefixResult
    {
        Unavailable,
        PickerOpened,
        AllowVanilla
    }

    /// <summary>
    /// Snapshot of what the hotkey targets when it is armed; default(ShortcutContext) has Kind None
    /// and is never Eligible.
    /// </summary>
    private readonly struct ShortcutContext
    {
        public ShortcutContext(ShortcutTargetKind kind, Player player, Ship boat, TeleportWorld portal,
            Teleport dungeon)
        {
            Kind = kind;
            Player = player;
            Boat = boat;
            Portal = portal;
            Dungeon = dungeon;
        }

        public ShortcutTargetKind Kind { get; }
        public Player Player { get; }
        public Ship Boat { get; }
        public TeleportWorld Portal { get; }
        public Teleport Dungeon { get; }
        /// <summary>
        /// Eligible does not cover the Portal and Dungeon references, so ExecuteArmed checks them
        /// separately.
        /// </summary>
        public bool Eligible => Kind != ShortcutTargetKind.None && Player != null && Boat != null;
    }
}
