// The host's part for the tests: the plug-in started once as the loader starts it, a level's
// objects spawned as the game spawns them, and the client's side of the queue.
using System.Collections.Generic;
using System.Linq;
using Aggro.Core;
using CrashoutCrew_SkysTheLimit;
using Mirror;
using UnityEngine;
using UnityEngine.SceneManagement;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

static class Host
{
    public static PluginMain Plugin { get; private set; }

    /// <summary>A host (server and client active) on a newly loaded scene, the queue empty.</summary>
    public static void Start(int stackLimit = 32)
    {
        NetworkClient.Shutdown();
        NetworkServer.active = NetworkClient.active = true;
        NetworkTime.time = NetworkTime.predictedTime = 0;
        SkysTheLimitAPI.SetStackLimit(stackLimit);
        Plugin ??= new GameObject("plugin").AddComponent<PluginMain>();
        SceneManager.LoadScene("level");
    }

    public static T Spawn<T>(string name, Vector3 position = default) where T : Component, new()
    {
        var entity = Entity.Spawn(name);
        entity.transform.position = position;
        return entity.transform.gameObject.AddComponent<T>();
    }

    /// <summary>A grabbable with its body and group, initialised as the game does at spawn.</summary>
    public static Grabbable Grabbable(Vector3 position = default)
    {
        var body = Spawn<Rigidbody>("grabbable", position);
        var group = body.gameObject.AddComponent<PredictedRigidbodyGroup>();
        group.OnEntityCreated();
        var grabbable = body.gameObject.AddComponent<Grabbable>();
        grabbable.OnInitializeBehaviour();
        return grabbable;
    }

    /// <summary>Items stacked on the first as the game stacks them: _stack, base link and group.</summary>
    public static Grabbable[] Stack(int count)
    {
        var items = Enumerable.Range(0, count).Select(i => Grabbable(new Vector3(i, 0, 0))).ToArray();
        foreach (var item in items.Skip(1))
        {
            items[0]._stack.Add(item.entity);
            item.Network_baseGrabbable = items[0];
            items[0].entity.predictedRigidbodyGroup.ServerAddToGroup(item.entity);
        }
        return items;
    }

    /// <summary>From here on the client plays a remote client: no server, no object is the server's.</summary>
    public static void PlayRemoteClient()
    {
        NetworkServer.active = false;
        foreach (var identity in NetworkClient.spawned.Values)
        {
            var behaviours = new List<NetworkBehaviour>();
            identity.gameObject.GetComponents(behaviours);
            behaviours.ForEach(b => b.isServer = false);
        }
    }

    public static List<Entity> Entities(IEnumerable<Grabbable> items) => items.Select(i => i.entity).ToList();
}
