// Stand-in for the members that the mod loader's Harmony fork adds to Harmony and that this
// repository calls; each hands on to Lib.Harmony.
using System;

namespace HarmonyLib
{
    public static class HarmonyXExtensions
    {
        /// <summary>Applies the patches declared by one class.</summary>
        public static void PatchAll(this Harmony harmony, Type type) => harmony.CreateClassProcessor(type).Patch();

        /// <summary>Removes this instance's own patches, never another owner's.</summary>
        public static void UnpatchSelf(this Harmony harmony) => harmony.UnpatchAll(harmony.Id);

        /// <summary>The fork's Patch with an IL manipulator as sixth patch kind; Lib.Harmony has none, so only null is taken.</summary>
        public static System.Reflection.MethodInfo Patch(this Harmony harmony, System.Reflection.MethodBase original, HarmonyMethod prefix, HarmonyMethod postfix,
            HarmonyMethod transpiler, HarmonyMethod finalizer, HarmonyMethod ilmanipulator)
        {
            if (ilmanipulator != null) throw new NotSupportedException("IL manipulators are not supported.");
            return harmony.Patch(original, prefix, postfix, transpiler, finalizer);
        }
    }
}
