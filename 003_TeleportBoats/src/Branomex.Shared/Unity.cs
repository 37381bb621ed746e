using System;
using System.Linq;
using BepInEx.Configuration;

namespace Branomex.Shared.Unity
{
    public static class ShortcutHoverText
    {
        /// <summary>
        /// Modifiers first, then the main key, e.g. "LeftShift + B", each key name localized.
        /// </summary>
        public static string Format(KeyboardShortcut shortcut, Func<string, string> localize) =>
            string.Join(" + ", shortcut.Modifiers.Concat(new[] { shortcut.MainKey }).Select(key => localize(key.ToString())));
    }
}
