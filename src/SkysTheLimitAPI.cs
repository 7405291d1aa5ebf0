using Aggro.Core;
using Aggro.Core.Networking;
using Aggro.Core.Saving;
using HarmonyLib;
using Mirror;
using UnityEngine;
using static CrashoutCrew_SkysTheLimit.StackNetworkHandler;

namespace CrashoutCrew_SkysTheLimit;

// a method of modifying stack limit
// call before loading scene.
public static class SkysTheLimitAPI
{
    /// <summary>
    /// The value is read only when a GrabbableHolder is created, so existing holders keep their old
    /// cap.
    /// </summary>
    public static void SetStackLimit(int limit) => StackLimit = limit;
    internal static int StackLimit = 32;
}
