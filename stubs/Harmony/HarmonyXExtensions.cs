// Stand-in for HarmonyX (the Harmony that BepInEx ships): its two members that src/ uses and Lib.Harmony lacks, handed on to Lib.Harmony.
using System.Reflection;

namespace HarmonyLib
{
    public static class HarmonyXExtensions
    {
        public static void UnpatchSelf(this Harmony harmony)
        {
            harmony.UnpatchAll(harmony.Id);
        }

        // Lib.Harmony has no IL manipulators; a non-null one is refused rather than silently dropped.
        public static MethodInfo Patch(this Harmony harmony, MethodBase original, HarmonyMethod prefix, HarmonyMethod postfix,
            HarmonyMethod transpiler, HarmonyMethod finalizer, HarmonyMethod ilmanipulator)
        {
            if (ilmanipulator != null)
            {
                throw new System.NotSupportedException("IL manipulators are not supported by Lib.Harmony.");
            }

            return harmony.Patch(original, prefix, postfix, transpiler, finalizer);
        }
    }
}
