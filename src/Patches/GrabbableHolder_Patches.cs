using Aggro.Core;
using Aggro.Core.Networking;
using Aggro.Core.Saving;
using HarmonyLib;
using Mirror;
using UnityEngine;

namespace CrashoutCrew_SkysTheLimit.Patches;

[HarmonyPatch(typeof(GrabbableHolder))]
public class GrabbableHolder_Patches
{
    [HarmonyPatch("OnEntityCreated")]
    [HarmonyPrefix]
    public static void OnEntityCreated(GrabbableHolder __instance)
    {
        // this value can't be serialized so we have to set it manually on entity creation
        __instance.maximumStackHeight = SkysTheLimitAPI.StackLimit;
    }
}
