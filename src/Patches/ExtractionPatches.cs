using HarmonyLib;

namespace PleaseTheMoon.Patches
{
    /// <summary>
    /// Base Harmony patches
    /// </summary>
    public static class ExtractionPatches
    {
        /// <summary>
        /// Static methods have a null instance and are not counted. Finalizer checks the same
        /// condition, so Enter and Exit stay paired.
        /// </summary>
        public static void Prefix(object __instance)
        {
            // Only track calls on an object instance
            if (__instance != null)
                PleaseTheMoonPlugin.TrackedExecutionContext.Enter();
        }

        public static void Finalizer(object __instance)
        {
            if (__instance != null)
                PleaseTheMoonPlugin.TrackedExecutionContext.Exit();
        }
    }

    [HarmonyPatch(typeof(SemiFunc), "GameEventIsHalloween")]
    public static class HalloweenEventPatch
    {
        [HarmonyPostfix]
        public static void Postfix(ref bool __result)
        {
            // Only override the result while inside one of the tracked
            // types; leave it normal otherwise.
            if (PleaseTheMoonPlugin.TrackedExecutionContext.IsActive)
                __result = PleaseTheMoonPlugin.canSpawn;
        }
    }
}
