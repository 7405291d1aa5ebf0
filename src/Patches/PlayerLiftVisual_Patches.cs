/*
 * A Harmony prefix sets two PlayerLiftVisual tuning fields each time OnEntityCreated is called.
 */
using HarmonyLib;

namespace CrashoutCrew_SkysTheLimit.Patches
{
    [HarmonyPatch(typeof(PlayerLiftVisual))]
    public static class PlayerLiftVisual_Patches
    {
        [HarmonyPatch(nameof(PlayerLiftVisual.OnEntityCreated))]
        [HarmonyPrefix]
        public static void OnEntityCreated(PlayerLiftVisual __instance)
        {
            // The prefix runs before the original method, so that method can still read or
            // overwrite these values.
            __instance.stackPower = 1.03f;
            
            __instance.velRotOffset = 0.9f;
        }
    }
}
