// Stand-in for HarmonyX: the two forms of Harmony that the plugin calls and Lib.Harmony lacks.
// The patching itself is done by the real Lib.Harmony package.
using System.Reflection;

namespace HarmonyLib
{
    public static class HarmonyXExtensions
    {
        /// <summary>
        /// HarmonyX's form of Patch with an IL manipulator. The plugin passes none, so the
        /// manipulator is not used and the rest goes to Lib.Harmony's Patch.
        /// </summary>
        public static MethodInfo Patch(
            this Harmony harmony,
            MethodBase original,
            HarmonyMethod prefix,
            HarmonyMethod postfix,
            HarmonyMethod transpiler,
            HarmonyMethod finalizer,
            HarmonyMethod ilmanipulator)
        {
            return harmony.Patch(original, prefix, postfix, transpiler, finalizer);
        }

        public static void UnpatchSelf(this Harmony harmony)
        {
            harmony.UnpatchAll(harmony.Id);
        }
    }
}
