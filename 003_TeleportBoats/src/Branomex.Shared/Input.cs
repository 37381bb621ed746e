using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace Branomex.Shared.Input
{
    public enum ButtonQueryKind
    {
        Down,
        Held,
        Up
    }

    public sealed class ShortcutButtonQuery
    {
        public ShortcutButtonQuery(string buttonName, string mainKeyName, ButtonQueryKind kind, int frame, bool eligible = false,
            bool owner = false, bool keyDown = false, bool keyHeld = false, bool keyUp = false)
        {
            ButtonName = buttonName;
            MainKeyName = mainKeyName;
            Kind = kind;
            Frame = frame;
            Eligible = eligible;
            Owner = owner;
            KeyDown = keyDown;
            KeyHeld = keyHeld;
            KeyUp = keyUp;
        }

        public string ButtonName { get; }
        public string MainKeyName { get; }
        public ButtonQueryKind Kind { get; }
        public int Frame { get; }
        public bool Eligible { get; }
        public bool Owner { get; }
        public bool KeyDown { get; }
        public bool KeyHeld { get; }
        public bool KeyUp { get; }
    }

    /// <summary>
    /// One press of a shortcut's main key. An eligible Down query on a button bound to the key
    /// starts consuming; from then on every query on a button bound to the key is hidden, through
    /// the frame the key comes up, until a query sees the key fully released.
    /// </summary>
    public sealed class ShortcutConsumptionState
    {
        private bool _consuming;
        private int _activeFrame = -1;

        public bool IsConsuming => _consuming;

        public void Reset()
        {
            _consuming = false;
            _activeFrame = -1;
        }

        /// <summary>
        /// True while consuming, and for the rest of the last frame in which queries were hidden.
        /// </summary>
        public bool RequiresInspectionForFrame(int frame) => _consuming || frame == _activeFrame;

        public bool ShouldSuppress(ShortcutButtonQuery query)
        {
            if (!_consuming && query.Frame != _activeFrame)
            {
                if (query.Kind != ButtonQueryKind.Down || !query.Eligible || !query.Owner || !query.KeyDown) return false;
                _consuming = true;
                _activeFrame = query.Frame;
                return true;
            }

            if (_consuming && !query.KeyDown && !query.KeyHeld && !query.KeyUp)
            {
                _consuming = false;
                return query.Frame == _activeFrame && query.Owner;
            }

            if (_consuming) _activeFrame = query.Frame;
            return query.Owner;
        }
    }

    /// <summary>
    /// Lets a shortcut start once per physical press.
    /// </summary>
    public sealed class ShortcutPressGate
    {
        private bool _started;

        public void Reset() => _started = false;

        public bool ShouldStart(bool keyDown, bool keyHeld)
        {
            if (_started || !(keyDown || keyHeld)) return false;
            _started = true;
            return true;
        }
    }

    public static class ShortcutInputWorkGate
    {
        public static bool ShouldInspectBindings(bool canStart, bool startQuery, bool consuming, bool ownsConsumedFrame) =>
            (startQuery && canStart) || consuming || ownsConsumedFrame;

        public static bool ShouldCaptureContext(bool owner, bool keyDown, bool consuming) => owner && keyDown && !consuming;

        public static bool ShouldDiscoverTransport(bool hasPlayer, bool alive, bool enabled, bool transitionEnabled, bool targetAvailable,
            bool hotkeyConfigured) =>
            hasPlayer && alive && enabled && transitionEnabled && targetAvailable && hotkeyConfigured;
    }

    /// <summary>
    /// Reads a game button definition's control path: EffectivePath is the binding in force (a
    /// player's rebinding or the default); it is active while the definition is Enabled.
    /// </summary>
    public static class ZInputShortcutBindings
    {
        public static IReadOnlyList<string> GetEffectiveControlPaths(Func<string, object> getButtonDef, string buttonName) =>
            Paths(getButtonDef(buttonName), false);

        public static IReadOnlyList<string> GetActiveControlPaths(Func<string, object> getButtonDef, string buttonName) =>
            Paths(getButtonDef(buttonName), true);

        private static IReadOnlyList<string> Paths(object definition, bool activeOnly)
        {
            if (definition == null) return Array.Empty<string>();
            if (activeOnly && Read(definition, "Enabled") is bool enabled && !enabled) return Array.Empty<string>();
            return Read(definition, "EffectivePath") is string path && path.Length > 0 ? new[] { path } : Array.Empty<string>();
        }

        private static object Read(object target, string name)
        {
            const BindingFlags flags = BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance;
            Type type = target.GetType();
            return type.GetProperty(name, flags)?.GetValue(target) ?? type.GetField(name, flags)?.GetValue(target);
        }
    }

    public static class ShortcutBindingMatcher
    {
        /// <summary>
        /// True when the button is bound to the keyboard control of the main key in force and
        /// active, the key is active, and the modifiers are held (or ignored). Modifiers are read
        /// only when everything else matches.
        /// </summary>
        public static bool MatchesKeyboardShortcut(IReadOnlyList<string> effectivePaths, IReadOnlyList<string> activePaths, string mainKeyName,
            bool mainKeyActive, IEnumerable<bool> modifiersHeld, bool ignoreModifiers)
        {
            string control = "<Keyboard>/" + mainKeyName;
            bool bound = effectivePaths.Any(path => string.Equals(path, control, StringComparison.OrdinalIgnoreCase))
                && activePaths.Any(path => string.Equals(path, control, StringComparison.OrdinalIgnoreCase));
            return bound && mainKeyActive && (ignoreModifiers || modifiersHeld.All(held => held));
        }
    }
}
