// Plays the host's part: starts a host, loads the plug-in as the loader does, loads a scene,
// spawns a level and plays one stack, then prints what the plug-in made of it.
using System;
using System.Collections.Generic;
using System.Linq;
using Aggro.Core;
using CrashoutCrew_LobbyEnforcer;
using CrashoutCrew_SkysTheLimit;
using Mirror;
using UnityEngine;
using UnityEngine.SceneManagement;

NetworkServer.active = NetworkClient.active = true;
new GameObject("plugin loader").AddComponent<PluginMain>();
SceneManager.LoadScene("level");

T Spawn<T>(string name, Vector3 position) where T : Component, new()
{
    var entity = Entity.Spawn(name);
    entity.transform.position = position;
    return entity.transform.gameObject.AddComponent<T>();
}

var holder = Spawn<GrabbableHolder>("holder", new Vector3(10, 0, 0));
holder.OnEntityCreated();
var grabber = Spawn<PlayerGrabber>("player", new Vector3(0, 1, 5));
var liftVisual = grabber.gameObject.AddComponent<PlayerLiftVisual>();
liftVisual.OnEntityCreated();
var items = new List<Grabbable>();
for (int i = 0; i < 7; i++)
{
    var body = Spawn<Rigidbody>($"box {i}", new Vector3(2 * i, 0, 0));
    body.gameObject.AddComponent<PredictedRigidbodyGroup>().OnEntityCreated();
    var grabbable = body.gameObject.AddComponent<Grabbable>();
    grabbable.OnInitializeBehaviour();
    items.Add(grabbable);
}

// The game's own stacking: each box goes onto the first.
var first = items[0];
foreach (var item in items.Skip(1))
{
    first._stack.Add(item.entity);
    item.Network_baseGrabbable = first;
    first.entity.predictedRigidbodyGroup.ServerAddToGroup(item.entity);
}
first.OnUpdateSimulation();
NetworkClient.Update();
first.ServerPlayerGrabbed(grabber);
NetworkClient.Update();
first.ServerPlaceInHolder(holder);
NetworkClient.Update();

var (version, direction) = Enforcer.requirements["crashout_crew_skys_the_limit"];
Console.WriteLine($"enforced: crashout_crew_skys_the_limit {version} ({direction})");
Console.WriteLine($"holder maximumStackHeight: {holder.maximumStackHeight}");
Console.WriteLine($"first box: {first.springs.Length} springs, {first.Network_stackSlotsRemaining} stack slots remaining");
Console.WriteLine($"client handlers: {string.Join(", ", NetworkClient.registeredMessages.Select(t => t.Name))}");
foreach (var item in items)
    Console.WriteLine($"{item.name}: kinematic {item.entity.rigidbody.isKinematic}, at {item.entity.transform.position}");
