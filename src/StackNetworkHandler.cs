/*
 * Client-side wire layer: installs Mirror serializers for three teleport message shapes, a
 * compressed rigidbody-group sync message and a stack context message, and binds a client handler
 * for each. Init runs after every scene load; the _init flag makes the first call with an active
 * client register serializers and handlers, and later calls only replace the handlers. Each writer
 * and reader pair must emit and consume fields in the same order, or every later field in the
 * message is misread. Teleport handlers check array lengths, move each existing entity's rigidbody
 * and transform, then pass the entities to ClientClearState.
 */
using System;
using System.IO;
using Mirror;
using System.Linq;
using UnityEngine;
using Aggro.Core;
using Aggro.Core.Networking;
using static Unity.Mathematics.math;
using CrashoutCrew_SkysTheLimit.Patches;
using static CrashoutCrew_SkysTheLimit.Patches.Grabbable_Patches;
using static CrashoutCrew_SkysTheLimit.Patches.PredictedRigidbodyGroup_Patches;

namespace CrashoutCrew_SkysTheLimit;

public static class StackNetworkHandler
{
    /// <summary>
    /// Set by the first Init that sees an active client and never reset, so serializers are
    /// installed only once.
    /// </summary>
    static bool _init = false;
    public static void Init()
    {
        // only register handlers when running as a client
        if (!NetworkClient.active)
            return;

        // RegisterHandler is used only the first time; later scene loads go through
        // ReplaceHandler, which overwrites the handler held for that message type.
        if (!_init)
        {
            _init = true;
            
            // Assigning Mirror's static Writer<T>.write and Reader<T>.read delegates is what lets
            // these message types be encoded and decoded.
            RegisterSerializers();
            NetworkClient.RegisterHandler<ServerTeleportMsg1>(OnClientReceiveTeleport1);
            NetworkClient.RegisterHandler<ServerTeleportMsg2>(OnClientReceiveTeleport2);
            NetworkClient.RegisterHandler<ServerTeleportMsg3>(OnClientReceiveTeleport3);
            NetworkClient.RegisterHandler<ExtendedRigidbodyGroupSyncMsg>(OnSyncMsg);
            NetworkClient.RegisterHandler<StackContextMsg>(OnStackContext);
        }
        else
        {
            NetworkClient.ReplaceHandler<ServerTeleportMsg1>(OnClientReceiveTeleport1);
            NetworkClient.ReplaceHandler<ServerTeleportMsg2>(OnClientReceiveTeleport2);
            NetworkClient.ReplaceHandler<ServerTeleportMsg3>(OnClientReceiveTeleport3);
            NetworkClient.ReplaceHandler<ExtendedRigidbodyGroupSyncMsg>(OnSyncMsg);
            NetworkClient.ReplaceHandler<StackContextMsg>(OnStackContext);
        }
    }

    static void RegisterSerializers()
    {
        Writer<ServerTeleportMsg1>.write = WriteServerTeleportMsg1;
        Reader<ServerTeleportMsg1>.read = ReadServerTeleportMsg1;
        Writer<ServerTeleportMsg2>.write = WriteServerTeleportMsg2;
        Reader<ServerTeleportMsg2>.read = ReadServerTeleportMsg2;
        Writer<ServerTeleportMsg3>.write = WriteServerTeleportMsg3;
        Reader<ServerTeleportMsg3>.read = ReadServerTeleportMsg3;
        // Layout: 4-byte netId, variable-length tick, then the compressed group payload; the
        // reader below consumes the same three fields in this order.
        Writer<ExtendedRigidbodyGroupSyncMsg>.write = (writer, msg) =>
        {
            writer.WriteUInt(msg.netId);
            writer.WriteVarUInt(msg.tick);
            writer.WriteExtendedRigidbodyGroupPayload(msg.payload);
        };
        Reader<ExtendedRigidbodyGroupSyncMsg>.read = reader => new ExtendedRigidbodyGroupSyncMsg
        {
            netId = reader.ReadUInt(),
            tick = reader.ReadVarUInt(),
            payload = reader.ReadExtendedRigidbodyGroupPayload()
        };
        // netId followed by an int length and the entities, read back by ReadEntityArray with its
        // length check.
        Writer<StackContextMsg>.write = (writer, msg) =>
        {
            writer.WriteUInt(msg.netId);
            writer.WriteEntityArray(msg.stack);
        };
        Reader<StackContextMsg>.read = reader => new StackContextMsg
        {
            netId = reader.ReadUInt(),
            stack = reader.ReadEntityArray()
        };
    }

    // custom compression on positions, rotations, velocity, angular velocity
    public static void WriteExtendedRigidbodyGroupPayload(this NetworkWriter writer, ExtendedRigidbodyGroupPayload payload)
    {
        // Count is one byte, so a payload carries at most 255 entries; an empty payload is just
        // this byte, with no dt.
        writer.WriteByte(payload.count);
        if (payload.count == 0)
            return;
        writer.WriteFloat(payload.dt);
        for (int i = 0; i < payload.count; i++)
        {
            // Per entry: flags byte, entity, three position ushorts, then a rotation and optional
            // velocities sized by the flags. The flags, positions, rotations, velocities and
            // angularVelocities lists are indexed by i, while entities is indexed by i - 1 and so
            // holds one fewer item.
            byte flags = payload.flags[i];
            bool shouldWriteVelocity = (flags & ExtendedRigidbodyGroupPayload.MovingBit) != 0;
            bool atUprightState = (flags & ExtendedRigidbodyGroupPayload.UprightBit) != 0;
            writer.WriteByte(flags);
            if (i > 0) // 0 is server root and guaranteed to be head group entity so doesn't need to be written
                writer.WriteEntity(payload.entities[i - 1]);
            Vector3 position = payload.positions[i];
            // Each axis maps -200..500 onto 0..65535, about 0.0107 units per step (700 / 65535).
            writer.WriteUShort(Compression.ScaleFloatToUShort(position.x, -200f, 500f, ushort.MinValue, ushort.MaxValue));
            writer.WriteUShort(Compression.ScaleFloatToUShort(position.y, -200f, 500f, ushort.MinValue, ushort.MaxValue));
            writer.WriteUShort(Compression.ScaleFloatToUShort(position.z, -200f, 500f, ushort.MinValue, ushort.MaxValue));
            // Upright entries send only a yaw angle in 2 bytes instead of a 4-byte compressed
            // quaternion, and only the Y component of angular velocity.
            if (atUprightState)
            {
                var rotation = payload.rotations[i];
                rotation.Normalize();
                // For a yaw-only quaternion (0, sin(θ/2), 0, cos(θ/2)), acos(w)·2 gives |θ| and
                // the sign of y restores direction; e.g. a 90° turn (0, 0.7071, 0, 0.7071) gives
                // acos(0.7071)·2 = π/2. Any X or Z tilt is not encoded.
                writer.WriteUShort(Compression.ScaleFloatToUShort(Mathf.Sign(rotation.y) * Mathf.Acos(rotation.w) * 2, -6.2831855f, 6.2831855f, ushort.MinValue, ushort.MaxValue));
                if (shouldWriteVelocity)
                {
                    var velocity = payload.velocities[i];
                    // Velocities go out as half floats via f32tof16, 2 bytes per component, so a
                    // moving upright entry adds 8 bytes and a moving non-upright entry 12.
                    writer.WriteUShort((ushort)f32tof16(velocity.x));
                    writer.WriteUShort((ushort)f32tof16(velocity.y));
                    writer.WriteUShort((ushort)f32tof16(velocity.z));
                    writer.WriteUShort((ushort)f32tof16(payload.angularVelocities[i].y));
                }
            }
            else
            {
                // Non-upright entries keep full orientation through Mirror's 4-byte quaternion
                // compression.
                writer.WriteUInt(Compression.CompressQuaternion(payload.rotations[i]));
                if (shouldWriteVelocity)
                {
                    var velocity = payload.velocities[i];
                    writer.WriteUShort((ushort)f32tof16(velocity.x));
                    writer.WriteUShort((ushort)f32tof16(velocity.y));
                    writer.WriteUShort((ushort)f32tof16(velocity.z));
                    var angularVelocity = payload.angularVelocities[i];
                    writer.WriteUShort((ushort)f32tof16(angularVelocity.x));
                    writer.WriteUShort((ushort)f32tof16(angularVelocity.y));
                    writer.WriteUShort((ushort)f32tof16(angularVelocity.z));
                }
            }
        }
    }

    public static ExtendedRigidbodyGroupPayload ReadExtendedRigidbodyGroupPayload(this NetworkReader reader)
    {
        byte count = reader.ReadByte();
        ExtendedRigidbodyGroupPayload payload = ExtendedRigidbodyGroupPayload.Create();
        payload.count = count;
        if (count == 0)
            return payload;
        // dt is present only when count is non-zero, matching the writer's early return.
        payload.dt = reader.ReadFloat();
        for (int i = 0; i < count; i++)
        {
            byte flags = reader.ReadByte();
            bool shouldReadVelocity = (flags & ExtendedRigidbodyGroupPayload.MovingBit) != 0;
            bool atUprightState = (flags & ExtendedRigidbodyGroupPayload.UprightBit) != 0;
            payload.flags.Add(flags);
            if (i > 0) // entity is only written for non-root entries
                payload.entities.Add(reader.ReadEntity());
            Vector3 position = new Vector3(
                Compression.ScaleUShortToFloat(reader.ReadUShort(), ushort.MinValue, ushort.MaxValue, -200f, 500f),
                Compression.ScaleUShortToFloat(reader.ReadUShort(), ushort.MinValue, ushort.MaxValue, -200f, 500f),
                Compression.ScaleUShortToFloat(reader.ReadUShort(), ushort.MinValue, ushort.MaxValue, -200f, 500f));
            payload.positions.Add(position);
            if (atUprightState)
            {
                // Decodes the same ±2π range the writer used; e.g. π/2 becomes (0, sin(π/4), 0,
                // cos(π/4)) = (0, 0.7071, 0, 0.7071), a pure yaw.
                float angle2pi = Compression.ScaleUShortToFloat(reader.ReadUShort(), ushort.MinValue, ushort.MaxValue, -6.2831855f, 6.2831855f);
                payload.rotations.Add(new Quaternion(0, Mathf.Sin(angle2pi / 2), 0, Mathf.Cos(angle2pi / 2)));
                if (shouldReadVelocity)
                {
                    payload.velocities.Add(new Vector3(
                        f16tof32(reader.ReadUShort()),
                        f16tof32(reader.ReadUShort()),
                        f16tof32(reader.ReadUShort())));
                    // Only the yaw rate was sent, so X and Z angular velocity come back as 0.
                    payload.angularVelocities.Add(new Vector3(0, f16tof32(reader.ReadUShort()), 0));
                }
                else
                {
                    // Entries without the moving bit still get zero velocities, so every per-entry
                    // list ends with count items and index i stays aligned across them.
                    payload.velocities.Add(Vector3.zero);
                    payload.angularVelocities.Add(Vector3.zero);
                }
            }
            else
            {
                payload.rotations.Add(Compression.DecompressQuaternion(reader.ReadUInt()));
                if (shouldReadVelocity)
                {
                    payload.velocities.Add(new Vector3(
                        f16tof32(reader.ReadUShort()),
                        f16tof32(reader.ReadUShort()),
                        f16tof32(reader.ReadUShort())));
                    payload.angularVelocities.Add(new Vector3(
                        f16tof32(reader.ReadUShort()),
                        f16tof32(reader.ReadUShort()),
                        f16tof32(reader.ReadUShort())));
                }
                else
                {
                    payload.velocities.Add(Vector3.zero);
                    payload.angularVelocities.Add(Vector3.zero);
                }
            }
        }

        return payload;
    }
    
    // serializers for my structs
    static void WriteEntityArray(this NetworkWriter writer, Entity[] entities)
    {
        // Length goes out as a fixed 4-byte int, followed by each entity through WriteEntity.
        writer.WriteInt(entities.Length);
        foreach (var entity in entities)
            writer.WriteEntity(entity);
    }

    static Entity[] ReadEntityArray(this NetworkReader reader)
    {
        int length = reader.ReadInt();
        // every entity takes at least one byte, so the length can never exceed the remaining data
        if (length < 0 || length > reader.Remaining)
            throw new EndOfStreamException($"ReadEntityArray: invalid length {length} with {reader.Remaining} bytes remaining");
        var entities = new Entity[length];
        for (int i = 0; i < length; i++)
            entities[i] = reader.ReadEntity();
        return entities;
    }

    /// <summary>
    /// Teleport message 1 carries one rotation per entity, message 2 shares one rotation, message 3
    /// shares one rotation and one velocity; each reader mirrors its writer's field order.
    /// </summary>
    static void WriteServerTeleportMsg1(this NetworkWriter writer, ServerTeleportMsg1 msg)
    {
        writer.WriteEntityArray(msg.entities);
        writer.WriteArray(msg.positions);
        writer.WriteArray(msg.rotations);
    }

    static ServerTeleportMsg1 ReadServerTeleportMsg1(this NetworkReader reader) => new()
    {
        entities = reader.ReadEntityArray(),
        positions = reader.ReadArray<Vector3>(),
        rotations = reader.ReadArray<Quaternion>()
    };

    static void WriteServerTeleportMsg2(this NetworkWriter writer, ServerTeleportMsg2 msg)
    {
        writer.WriteEntityArray(msg.entities);
        writer.WriteArray(msg.positions);
        writer.WriteQuaternion(msg.rotation);
    }

    static ServerTeleportMsg2 ReadServerTeleportMsg2(this NetworkReader reader) => new()
    {
        entities = reader.ReadEntityArray(),
        positions = reader.ReadArray<Vector3>(),
        rotation = reader.ReadQuaternion()
    };

    static void WriteServerTeleportMsg3(this NetworkWriter writer, ServerTeleportMsg3 msg)
    {
        writer.WriteEntityArray(msg.entities);
        writer.WriteArray(msg.positions);
        writer.WriteVector3(msg.velocity);
        writer.WriteQuaternion(msg.rotation);
    }

    static ServerTeleportMsg3 ReadServerTeleportMsg3(this NetworkReader reader) => new()
    {
        entities = reader.ReadEntityArray(),
        positions = reader.ReadArray<Vector3>(),
        velocity = reader.ReadVector3(),
        rotation = reader.ReadQuaternion(),
    };

    // used for teleport handlers
    public static void TeleportInternal(in Entity[] entities, in Vector3[] positions, in Quaternion[] rotations, in Vector3[] velocities)
    {
        // Loops over entities, so positions, rotations and velocities must each be at least
        // entities.Length long; every handler checks or builds them to that length.
        for (int i = 0; i < entities.Length; i++)
        {
            var entity = entities[i];
            var position = positions[i];
            var rotation = rotations[i];
            // Entities for which Exists returns false are skipped and the rest of the batch is
            // still applied.
            if (entity.Exists(suppressNotFoundError: false))
            {
                var rb = entity.rigidbody;
                rb.position = position;
                // The rigidbody gets the rotation filtered by PhysicsUtil.Constrain with its
                // constraints, while the transform below gets the rotation as received.
                rb.rotation = PhysicsUtil.Constrain(rotation, rb.constraints);
                // Velocity is written only to non-kinematic bodies; angular velocity is cleared
                // and WakeUp is called so a sleeping body takes the new state.
                if (!rb.isKinematic)
                {
                    rb.velocity = velocities[i];
                    rb.angularVelocity = Vector3.zero;
                    rb.WakeUp();
                }

                // rb.position only reaches the transform on the next physics step, so the
                // transform is set directly as well.
                entity.transform.SetPositionAndRotation(position, rotation);
            }
        }
    }
    
    static void OnClientReceiveTeleport1(ServerTeleportMsg1 msg)
    {
        // server-side receivers will double-teleport and cause jitter for host
        if (NetworkServer.active)
            return;

        // Missing or mismatched arrays drop the whole message, since TeleportInternal indexes all
        // three by the entity index.
        if (msg.entities == null || msg.positions == null || msg.rotations == null ||
            msg.positions.Length != msg.entities.Length || msg.rotations.Length != msg.entities.Length)
            return;

        // A new Vector3 array is all zeros, so the bodies arrive with no velocity.
        TeleportInternal(in msg.entities, in msg.positions, in msg.rotations, velocities: new Vector3[msg.entities.Length]);
        
        ClientClearState(msg.entities);
    }

    static void OnClientReceiveTeleport2(ServerTeleportMsg2 msg)
    {
        // server-side receivers will double-teleport and cause jitter for host
        if (NetworkServer.active)
            return;

        if (msg.entities == null || msg.positions == null || msg.positions.Length != msg.entities.Length)
            return;

        // The single rotation is copied once per entity; e.g. 3 entities give a 3-element array of
        // that rotation.
        var rotations = Enumerable.Repeat(msg.rotation, msg.entities.Length).ToArray();

        TeleportInternal(in msg.entities, in msg.positions, in rotations, velocities: new Vector3[msg.entities.Length]);

        ClientClearState(msg.entities);
    }

    static void OnClientReceiveTeleport3(ServerTeleportMsg3 msg)
    {
        // server-side receivers will double-teleport and cause jitter for host
        if (NetworkServer.active)
            return;

        if (msg.entities == null || msg.positions == null || msg.positions.Length != msg.entities.Length)
            return;

        var rotations = Enumerable.Repeat(msg.rotation, msg.entities.Length).ToArray();
        // Message 3 gives every entity the same velocity as well as the same rotation.
        var velocities = Enumerable.Repeat(msg.velocity, msg.entities.Length).ToArray();
        
        TeleportInternal(in msg.entities, in msg.positions, in rotations, in velocities);
        
        // ClientClearState gets the same entity array only after all bodies have been moved.
        ClientClearState(msg.entities);
    }
}
