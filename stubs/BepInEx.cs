// Stand-in for the plug-in loader (BepInEx) and for the maker's lobby-enforcer plug-in that this
// plug-in depends on. The loader's part is played by the host: it gives a GameObject the plug-in's
// component, which runs Awake. The enforcer only records what each plug-in requires.
using System;
using System.Collections.Generic;
using UnityEngine;

namespace BepInEx
{
    public abstract class BaseUnityPlugin : MonoBehaviour { }

    [AttributeUsage(AttributeTargets.Class)]
    public class BepInPlugin : Attribute
    {
        public BepInPlugin(string GUID, string Name, string Version) { }
    }

    [AttributeUsage(AttributeTargets.Class, AllowMultiple = true)]
    public class BepInDependency : Attribute
    {
        public enum DependencyFlags { HardDependency = 1 }

        public BepInDependency(string DependencyGUID, DependencyFlags Flags) { }
    }
}

namespace CrashoutCrew_LobbyEnforcer
{
    public enum EnforcementDirection { Both }

    public static class Enforcer
    {
        /// <summary>What each plug-in requires every lobby member to run, by its GUID.</summary>
        public static readonly Dictionary<string, (string version, EnforcementDirection direction)> requirements = new();

        public static void Enforce(string guid, string version, EnforcementDirection direction) => requirements[guid] = (version, direction);
    }
}
