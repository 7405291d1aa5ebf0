// Stand-in for the game's own classes that the plug-in patches or calls (namespaces Aggro,
// Aggro.Core, Aggro.Core.Networking, Aggro.Core.Saving, and PlayerLiftVisual in the global
// namespace). Not the game: a world of entities, the fields that the patches use, and plain
// bodies for the methods that the patches replace.
using System;
using System.Collections.Generic;
using Aggro;
using Aggro.Core;
using Mirror;
using UnityEngine;

namespace Aggro
{
    public enum RoomType { None, Lobby, Level }

    public static class GameUtil
    {
        /// <summary>The room the host is in; the host sets it.</summary>
        public static RoomType currentRoom = RoomType.Level;

        public static RoomType GetCurrentRoomType() => currentRoom;
    }

    public static class AudioManager
    {
        public static string lastSfx;
        public static Vector3 lastSfxPosition;

        /// <summary>Plays nothing: remembers the last sound and where it played.</summary>
        public static void PlaySfx(string sfx, Vector3 position)
        {
            lastSfx = sfx;
            lastSfxPosition = position;
        }
    }
}

namespace Aggro.Core.Saving
{
    /// <summary>Only here so that the namespace exists.</summary>
    internal static class SavingNamespace { }
}

namespace Aggro.Core.Networking
{
    public static class EntityNetworkExtensions
    {
        public static void WriteEntity(this NetworkWriter writer, Entity entity) => writer.WriteVarUInt(entity.id);
        public static Entity ReadEntity(this NetworkReader reader) => new(reader.ReadVarUInt());
    }
}

namespace Aggro.Core
{
    /// <summary>A handle on one object of the world; its id is the object's net id.</summary>
    public readonly struct Entity : IEquatable<Entity>
    {
        public static readonly Entity invalid = default;
        static readonly Dictionary<uint, GameObject> World = new();
        static uint _nextId = 1;

        public readonly uint id;

        public Entity(uint id) => this.id = id;

        /// <summary>The host's spawn: a networked object in the world, which the client sees as spawned.</summary>
        public static Entity Spawn(string name)
        {
            var gameObject = new GameObject(name);
            var identity = gameObject.AddComponent<NetworkIdentity>();
            identity.netId = _nextId++;
            World[identity.netId] = gameObject;
            NetworkClient.spawned[identity.netId] = identity;
            return new Entity(identity.netId);
        }

        public static void Despawn(Entity entity)
        {
            World.Remove(entity.id);
            NetworkClient.spawned.Remove(entity.id);
        }

        public bool Exists(bool suppressNotFoundError = true)
        {
            if (World.ContainsKey(id))
                return true;
            if (!suppressNotFoundError)
                Debug.LogError($"Entity {id} does not exist");
            return false;
        }

        public Transform transform => World[id].transform;
        public Rigidbody rigidbody => GetObject<Rigidbody>();
        public PredictedRigidbodyGroup predictedRigidbodyGroup => GetObject<PredictedRigidbodyGroup>();

        public T GetObject<T>() => World[id].GetComponent<T>();

        public bool TryGetObject<T>(out T component)
        {
            component = default;
            return World.TryGetValue(id, out var gameObject) && gameObject.TryGetComponent(out component);
        }

        public void GetObjects<T>(List<T> results) => World[id].GetComponents(results);

        public static bool operator ==(Entity a, Entity b) => a.id == b.id;
        public static bool operator !=(Entity a, Entity b) => a.id != b.id;
        public bool Equals(Entity other) => id == other.id;
        public override bool Equals(object obj) => obj is Entity other && id == other.id;
        public override int GetHashCode() => (int)id;
        public override string ToString() => $"Entity({id})";
    }

    public class EntityBehaviour : NetworkBehaviour
    {
        public Entity entity => new(netId);
        public Entity GetEntity() => entity;
    }

    public struct RigidbodyGroupEntryState
    {
        public Entity entity;
        public Vector3 position, positionDelta;
        public Quaternion rotation, rotationDelta;
        public Vector3 velocity, velocityDelta;
        public Vector3 angularVelocity, angularVelocityDelta;

        public static RigidbodyGroupEntryState Interpolate(ref RigidbodyGroupEntryState a, ref RigidbodyGroupEntryState b, float t) => new()
        {
            entity = a.entity,
            position = Vector3.Lerp(a.position, b.position, t),
            positionDelta = Vector3.Lerp(a.positionDelta, b.positionDelta, t),
            rotation = Quaternion.Slerp(a.rotation, b.rotation, t),
            rotationDelta = Quaternion.Slerp(a.rotationDelta, b.rotationDelta, t),
            velocity = Vector3.Lerp(a.velocity, b.velocity, t),
            velocityDelta = Vector3.Lerp(a.velocityDelta, b.velocityDelta, t),
            angularVelocity = Vector3.Lerp(a.angularVelocity, b.angularVelocity, t),
            angularVelocityDelta = Vector3.Lerp(a.angularVelocityDelta, b.angularVelocityDelta, t)
        };
    }

    public static class PhysicsUtil
    {
        public static bool IsConstrainingRotation(RigidbodyConstraints constraints) => (constraints & RigidbodyConstraints.FreezeRotation) != 0;

        /// <summary>Removes from the rotation its turn about each frozen axis.</summary>
        public static Quaternion Constrain(Quaternion rotation, RigidbodyConstraints constraints)
        {
            bool[] frozen =
            {
                (constraints & RigidbodyConstraints.FreezeRotationX) != 0,
                (constraints & RigidbodyConstraints.FreezeRotationY) != 0,
                (constraints & RigidbodyConstraints.FreezeRotationZ) != 0
            };
            int frozenCount = (frozen[0] ? 1 : 0) + (frozen[1] ? 1 : 0) + (frozen[2] ? 1 : 0);
            if (frozenCount == 0)
                return rotation;
            if (frozenCount == 3)
                return Quaternion.identity;
            // One free axis: keep the twist about it. One frozen axis: take its twist away.
            int axis = Array.IndexOf(frozen, frozenCount == 1);
            var twist = Twist(rotation.normalized, axis);
            return frozenCount == 2 ? twist : (rotation.normalized * Quaternion.Inverse(twist)).normalized;
        }

        static Quaternion Twist(Quaternion q, int axis) => new Quaternion(axis == 0 ? q.x : 0, axis == 1 ? q.y : 0, axis == 2 ? q.z : 0, q.w).normalized;
    }

    public class GrabbableHolder : EntityBehaviour
    {
        public int maximumStackHeight = 4;
        public int id;
        /// <summary>The item the holder holds; the host sets it when it places one.</summary>
        public Entity heldItem;

        public Transform container => transform;

        public void ServerRemoveItem() => heldItem = Entity.invalid;
        public void OnEntityCreated() { }
    }

    public class PlayerGrabber : EntityBehaviour
    {
        /// <summary>The stack the player holds; the host sets it when the player grabs one.</summary>
        public Entity heldItem;

        public Transform grabbedContainer => transform;

        public void ServerDropBoxesSimple() => heldItem = Entity.invalid;
    }

    public class Grabbable : EntityBehaviour
    {
        [Serializable]
        public struct SpringData
        {
            public float angularFrequency;
            public float dampingRatio;
            public float distanceMultiplier;
            public float lerpMultiplier;
        }

        public static readonly List<GrabbableHolder> _holders = new();
        public static readonly List<Entity> _entities = new();

        public SpringData[] springs;
        public int Network_stackSlotsRemaining;
        public Grabbable Network_baseGrabbable;
        public readonly List<Entity> _stack = new();
        public bool _isInteractable = true;
        public bool _serverIsOutbounding;
        public Entity serverHolderEntity;
        public int serverHolderId;
        public Entity serverPlayerEntity;
        public float breakStackForceAmount = 2f;
        public bool tutorialStackBroken;
        public string pickUpSfx = "pick_up";

        public void OnInitializeBehaviour() { }

        /// <summary>
        /// The game's stacking update; 4 is its hard-coded stack limit. The locals before it put the
        /// limit in slot 4, so that it is stored with stloc.s as in the game's build.
        /// </summary>
        public void OnUpdateSimulation()
        {
            var stack = new List<Entity>();
            GetStack(stack);
            int stackHeight = stack.Count;
            bool server = isServer;
            int level = 0;
            int maximumHeight = 4;
            if (server)
                Network_stackSlotsRemaining = Math.Max(level, maximumHeight - stackHeight);
        }

        /// <summary>Its own entity first, then the items stacked on it.</summary>
        public void GetStack(List<Entity> into)
        {
            into.Add(entity);
            into.AddRange(_stack);
        }

        public void SetPhysics(Entity other, RoomType room)
        {
            other.rigidbody.isKinematic = false;
            other.rigidbody.WakeUp();
        }

        /// <summary>Pins the item to the container at its level of the stack, one unit a level.</summary>
        public void SetKinematic(Entity other, Transform container, int level, bool instant = false, bool inHolder = false)
        {
            var body = other.rigidbody;
            body.isKinematic = true;
            body.velocity = body.angularVelocity = Vector3.zero;
            PlaceAtLevel(other, container.position, container.rotation, level);
        }

        static void PlaceAtLevel(Entity item, Vector3 position, Quaternion rotation, int level) =>
            item.transform.SetPositionAndRotation(position + rotation * new Vector3(0, level, 0), rotation);

        public void ServerFixStack(Vector3 position, Quaternion rotation) => ServerFixStack(position, Vector3.zero, rotation);

        /// <summary>Stands the stack at the pose, one unit a level; free bodies take the velocity.</summary>
        public void ServerFixStack(Vector3 position, Vector3 velocity, Quaternion rotation)
        {
            var stack = new List<Entity>();
            GetStack(stack);
            for (int i = 0; i < stack.Count; i++)
            {
                PlaceAtLevel(stack[i], position, rotation, i);
                if (!stack[i].rigidbody.isKinematic)
                    stack[i].rigidbody.velocity = velocity;
            }
        }

        public bool TryGetHolder(Entity holderEntity, int holderId, out GrabbableHolder holder)
        {
            var holders = new List<GrabbableHolder>();
            if (holderEntity.Exists())
                holderEntity.GetObjects(holders);
            holder = holders.Find(h => h.id == holderId);
            return holder != null;
        }

        // The server transitions: the plug-in replaces each of them.
        public void ServerPlayerGrabbed(PlayerGrabber grabber) { }
        public void ServerPlaceInHolder(GrabbableHolder holder) { }
        public void ServerPlayerDropped(Vector3 position, Vector3 velocity, Quaternion rotation) { }
        public void ServerPlayerPrepareForStacked() { }
        public void ServerRemoveFromHolder() { }
        public void ServerReadyForOutboundTransition(GrabbableHolder holder) { }
        public void ServerBackFromOutbound() { }
        public void ServerBreakEntireStack() { }

        // The ClientRpcs: each queues a call of its UserCode_ method, which the plug-in replaces.
        public void RpcSetPlaceInPlayerGrabber(Entity player, Entity e2, Entity e3, Entity e4) =>
            SendRPC(() => UserCode_RpcSetPlaceInPlayerGrabber__Entity__Entity__Entity__Entity(player, e2, e3, e4));
        public void RpcPlaceInHolder(Entity holderEntity, int holderId, Entity e2, Entity e3, Entity e4, RoomType room) =>
            SendRPC(() => UserCode_RpcPlaceInHolder__Entity__Int32__Entity__Entity__Entity__RoomType(holderEntity, holderId, e2, e3, e4, room));
        public void RpcPlayerDropped(Entity e2, Entity e3, Entity e4, RoomType room) =>
            SendRPC(() => UserCode_RpcPlayerDropped__Entity__Entity__Entity__RoomType(e2, e3, e4, room));
        public void RpcPlayerPrepareForStacked(Entity e2, Entity e3, Entity e4, RoomType room) =>
            SendRPC(() => UserCode_RpcPlayerPrepareForStacked__Entity__Entity__Entity__RoomType(e2, e3, e4, room));
        public void RpcRemoveFromHolder(Entity e2, Entity e3, Entity e4, RoomType room) =>
            SendRPC(() => UserCode_RpcRemoveFromHolder__Entity__Entity__Entity__RoomType(e2, e3, e4, room));
        public void RpcReadyForOutboundTransition(Entity holderEntity, int holderId, Entity e2, Entity e3, Entity e4) =>
            SendRPC(() => UserCode_RpcReadyForOutboundTransition__Entity__Int32__Entity__Entity__Entity(holderEntity, holderId, e2, e3, e4));
        public void RpcReadyFromInbound(Entity e2, Entity e3, Entity e4, RoomType room) =>
            SendRPC(() => UserCode_RpcReadyFromInbound__Entity__Entity__Entity__RoomType(e2, e3, e4, room));
        public void RpcBreakStack(Entity e1, Entity e2, Entity e3, Entity e4, RoomType room) =>
            SendRPC(() => UserCode_RpcBreakStack__Entity__Entity__Entity__Entity__RoomType(e1, e2, e3, e4, room));
        public void RpcQueueEvBrokeEntireStack() => SendRPC(UserCode_RpcQueueEvBrokeEntireStack);

        public void UserCode_RpcSetPlaceInPlayerGrabber__Entity__Entity__Entity__Entity(Entity player, Entity e2, Entity e3, Entity e4) { }
        public void UserCode_RpcPlaceInHolder__Entity__Int32__Entity__Entity__Entity__RoomType(Entity holderEntity, int holderId, Entity e2, Entity e3, Entity e4, RoomType room) { }
        public void UserCode_RpcPlayerDropped__Entity__Entity__Entity__RoomType(Entity e2, Entity e3, Entity e4, RoomType room) { }
        public void UserCode_RpcPlayerPrepareForStacked__Entity__Entity__Entity__RoomType(Entity e2, Entity e3, Entity e4, RoomType room) { }
        public void UserCode_RpcRemoveFromHolder__Entity__Entity__Entity__RoomType(Entity e2, Entity e3, Entity e4, RoomType room) { }
        public void UserCode_RpcReadyForOutboundTransition__Entity__Int32__Entity__Entity__Entity(Entity holderEntity, int holderId, Entity e2, Entity e3, Entity e4) { }
        public void UserCode_RpcReadyFromInbound__Entity__Entity__Entity__RoomType(Entity e2, Entity e3, Entity e4, RoomType room) { }
        public void UserCode_RpcBreakStack__Entity__Entity__Entity__Entity__RoomType(Entity e1, Entity e2, Entity e3, Entity e4, RoomType room) { }
        public void UserCode_RpcQueueEvBrokeEntireStack() { }
    }

    public class PredictedRigidbodyGroup : EntityBehaviour
    {
        public Rigidbody predictedRigidbody;
        public Transform predictedRigidbodyTransform;
        public Transform tf;

        public float motionSmoothingVelocityThreshold = 0.1f;
        public float motionSmoothingVelocityThresholdSqr;
        public float motionSmoothingAngularVelocityThreshold = 5f;
        public float motionSmoothingAngularVelocityThresholdSqr;
        public float positionCorrectionThreshold = 0.1f;
        public float positionCorrectionThresholdSqr;
        public float rotationCorrectionThreshold = 5f;
        public float snapThreshold = 2f;

        public bool onlyRecordChanges = true;
        public bool compareLastFirst = true;
        public bool oneFrameAhead = true;
        public bool reduceSendsWhileIdle = true;
        public bool constrainedUpRight;
        public float dynamicMinSyncInterval = 0.05f;
        public double recordInterval = 0.01;
        public double lastRecordTime;
        public int stateHistoryLimit = 32;

        public bool _wasMovingLastFrame;
        public bool _serverSendRpc;
        /// <summary>Starts at 1, so that a client's 0 means that no tick has arrived yet.</summary>
        public uint _serverTick = 1;
        public uint _lastTick;

        public bool IsMoving() =>
            predictedRigidbody.velocity.sqrMagnitude >= motionSmoothingVelocityThresholdSqr ||
            predictedRigidbody.angularVelocity.sqrMagnitude >= motionSmoothingAngularVelocityThresholdSqr;

        /// <summary>The game's own teleport moves the root alone: the group lives in the plug-in.</summary>
        public void ServerTeleport(List<Vector3> positions, List<Quaternion> rotations) => entity.transform.SetPositionAndRotation(positions[0], rotations[0]);
        public void ServerTeleport(List<Vector3> positions, Quaternion rotation) => entity.transform.SetPositionAndRotation(positions[0], rotation);
        public void ServerTeleport(List<Vector3> positions, Vector3 velocity, Quaternion rotation) => entity.transform.SetPositionAndRotation(positions[0], rotation);

        // Replaced by the plug-in.
        public void OnEntityCreated() { }
        public void ServerAddToGroup(Entity e) { }
        public void ServerRemoveFromGroup(Entity e) { }
        public void ServerResetGroup() { }
        public void ServerClearGroup() { }
        public void OnUpdateSimulationLate() { }
        public void RecordState() { }
        public void UpdateServer() { }
        public void OnUpdatePresentationLate() { }
        public void OnSerialize(NetworkWriter writer, bool initialState) { }
        public void OnDeserialize(NetworkReader reader, bool initialState) { }
        public void ClientClearState() { }
    }
}

public class PlayerLiftVisual : MonoBehaviour
{
    public float stackPower = 1.1f;
    public float velRotOffset = 0.5f;

    public void OnEntityCreated() { }
}
