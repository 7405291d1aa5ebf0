/*
 * Plugin entry point: Awake runs the lobby enforcer check with this plugin's id and version,
 * applies every Harmony patch in the assembly, keeps this object across scene loads, and calls
 * StackNetworkHandler.Init after each scene load.
 */
using BepInEx;
using CrashoutCrew_LobbyEnforcer;
using HarmonyLib;
using UnityEngine;
using UnityEngine.SceneManagement;

namespace CrashoutCrew_SkysTheLimit;

[BepInPlugin("crashout_crew_skys_the_limit", "CrashoutCrew_SkysTheLimit",
    Version)]
[BepInDependency("crashout_crew_lobby_enforcer", BepInDependency.DependencyFlags.HardDependency)]
public class PluginMain : BaseUnityPlugin
{
    public const string GameName = "CrashoutCrew";
    
    const string Version = "1.0.0";

    readonly Harmony _harmony = new("crashout_crew_skys_the_limit");

    void Awake()
    {
        Enforcer.Enforce("crashout_crew_skys_the_limit", Version, EnforcementDirection.Both);
        
        _harmony.PatchAll();

        DontDestroyOnLoad(gameObject);
        SceneManager.sceneLoaded += (scene, mode) => { StackNetworkHandler.Init(); };
    }
}
