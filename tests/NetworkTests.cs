/*
 * Checks the plug-in's network messages through the test host. It covers which handlers a scene
 * load registers, the group payload's byte layout and precision, round trips of the teleport,
 * group-sync and stack-context messages, and how a server teleport moves a stack on the host and
 * then on a remote client. RoundTrip writes and reads through Mirror's generic Writer and Reader
 * and requires every written byte to be consumed. Teleport tests act on the server, then switch to
 * a remote client and drain the queue to see the same result applied from the message.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Aggro.Core;
using CrashoutCrew_SkysTheLimit;
using Mirror;
using UnityEngine;
using UnityEngine.SceneManagement;
using Xunit;

public class NetworkTests
{
    /// <summary>
    /// A 90° turn about the up axis: y and w are both sin 45°.
    /// </summary>
    static readonly Quaternion QuarterTurn = new(0, 0.70710677f, 0, 0.70710677f);

    static T RoundTrip<T>(T message)
    {
        var writer = new NetworkWriter();
        Writer<T>.write(writer, message);
        var reader = new NetworkReader(writer.ToArray());
        var result = Reader<T>.read(reader);
        Assert.Equal(0, reader.Remaining);
        return result;
    }

    /// <summary>
    /// Joins the arrays and extra values into one sequence, so a single assertion compares every
    /// field of a message.
    /// </summary>
    static object[] Flatten(Entity[] entities, Vector3[] positions, params object[] rest) =>
        entities.Cast<object>().Concat(positions.Cast<object>()).Concat(rest).ToArray();

    static ExtendedPredictedRigidbodyGroup History(Grabbable item) => item.gameObject.GetComponent<ExtendedPredictedRigidbodyGroup>();

    [Fact]
    public void ASceneLoadRegistersTheFiveHandlersOnlyWhileTheClientIsActive()
    {
        // While the client is inactive, a scene load registers nothing. Two loads while it is
        // active still leave exactly the five message types, one of each.
        Host.Start();
        NetworkClient.Shutdown();
        NetworkClient.active = false;
        SceneManager.LoadScene("menu");
        Assert.Empty(NetworkClient.registeredMessages);

        NetworkClient.active = true;
        SceneManager.LoadScene("level");
        SceneManager.LoadScene("level 2");
        Assert.Equal(
            new[] { "ExtendedRigidbodyGroupSyncMsg", "ServerTeleportMsg1", "ServerTeleportMsg2", "ServerTeleportMsg3", "StackContextMsg" },
            NetworkClient.registeredMessages.Select(t => t.Name).OrderBy(n => n));
    }

    [Fact]
    public void AGroupPayloadRoundTripsInItsCompressedForm()
    {
        Host.Start();
        // yaw turns 1 radian about y (half angle 0.5); tilted is a unit quaternion with x and z
        // parts as well.
        var yaw = new Quaternion(0, MathF.Sin(0.5f), 0, MathF.Cos(0.5f));
        var tilted = new Quaternion(0.3f, 0.1f, -0.4f, 0.8602325f);
        var payload = ExtendedRigidbodyGroupPayload.Create();
        payload.count = 4;
        payload.dt = 0.02f;
        payload.entities.AddRange(new Entity[] { new(5), new(6), new(7) });
        payload.flags.AddRange(new byte[] { 3, 1, 2, 0 });
        payload.positions.AddRange(new Vector3[] { new(1.234f, -5.5f, 300), new(600, -300, 0), new(7, 8, 9), new(-1, -2, -3) });
        payload.rotations.AddRange(new[] { yaw, tilted, yaw, tilted });
        payload.velocities.AddRange(Enumerable.Repeat(new Vector3(1.5f, -2, 0.25f), 4));
        payload.angularVelocities.AddRange(Enumerable.Repeat(new Vector3(0.5f, 0.75f, 3), 4));
        // Byte counts per member: the root (flags 3) uses 1 + 6 + 2 + 8 = 17, flags 1 uses 1 + 1 +
        // 6 + 4 + 12 = 24, flags 2 uses 10 and flags 0 uses 12. With 5 bytes for count and dt,
        // that is 68. So bit 1 adds the velocities, and bit 2 cuts the rotation to 2 bytes and the
        // spin to its y part.
        var writer = new NetworkWriter();
        writer.WriteExtendedRigidbodyGroupPayload(payload);
        var read = new NetworkReader(writer.ToArray()).ReadExtendedRigidbodyGroupPayload();

        // count, dt; then flags, entity (not for the root), position, rotation, velocities if moving
        Assert.Equal(1 + 4 + (1 + 6 + 2 + 8) + (1 + 1 + 6 + 4 + 12) + (1 + 1 + 6 + 2) + (1 + 1 + 6 + 4), writer.ToArray().Length);
        Assert.Equal((4, 0.02f), (read.count, read.dt));
        Assert.Equal(payload.entities, read.entities);
        Assert.Equal(payload.flags, read.flags);
        // The second position is clamped (x 600 to 500, y -300 to -200); the other positions are
        // in range.
        var expectedPositions = new Vector3[] { new(1.234f, -5.5f, 300), new(500, -200, 0), new(7, 8, 9), new(-1, -2, -3) };
        for (int i = 0; i < 4; i++)
        {
            // Each axis may be off by about 0.0054.
            Assert.True((read.positions[i] - expectedPositions[i]).sqrMagnitude < 3 * 0.0054f * 0.0054f);
            // Even indices are yaw-only rotations, held to 0.02°; the tilted 4-byte rotations are
            // held to 0.5°.
            Assert.True(Quaternion.Angle(payload.rotations[i], read.rotations[i]) < (i % 2 == 0 ? 0.02f : 0.5f));
        }
        // Flags 1 keeps both velocities whole, flags 3 keeps only the spin's y part, and members
        // without bit 1 read back zeros.
        Assert.Equal(new Vector3[] { new(1.5f, -2, 0.25f), new(1.5f, -2, 0.25f), Vector3.zero, Vector3.zero }, read.velocities);
        Assert.Equal(new Vector3[] { new(0, 0.75f, 0), new(0.5f, 0.75f, 3), Vector3.zero, Vector3.zero }, read.angularVelocities);

        // An empty payload is just the count byte 0, with no dt after it.
        var empty = new NetworkWriter();
        empty.WriteExtendedRigidbodyGroupPayload(ExtendedRigidbodyGroupPayload.Create());
        Assert.Equal(new byte[] { 0 }, empty.ToArray());
        Assert.Equal(0, new NetworkReader(empty.ToArray()).ReadExtendedRigidbodyGroupPayload().count);
    }

    [Fact]
    public void TheMessagesRoundTripAndACorruptLengthThrowsWithoutAllocating()
    {
        Host.Start();
        var entities = new Entity[] { new(5), new(300) };
        var positions = new Vector3[] { new(1, 2, 3), new(4, 5, 6) };
        var rotations = new[] { QuarterTurn, Quaternion.identity };

        var teleport1 = RoundTrip(new ServerTeleportMsg1 { entities = entities, positions = positions, rotations = rotations });
        Assert.Equal(entities, teleport1.entities);
        Assert.Equal(positions, teleport1.positions);
        Assert.Equal(rotations, teleport1.rotations);
        // Missing positions stay null after the round trip rather than becoming an empty array.
        Assert.Null(RoundTrip(new ServerTeleportMsg1 { entities = entities }).positions);
        var teleport2 = RoundTrip(new ServerTeleportMsg2 { entities = entities, positions = positions, rotation = QuarterTurn });
        Assert.Equal(Flatten(entities, positions, QuarterTurn), Flatten(teleport2.entities, teleport2.positions, teleport2.rotation));
        var teleport3 = RoundTrip(new ServerTeleportMsg3 { entities = entities, positions = positions, velocity = new(0, 1, 0), rotation = QuarterTurn });
        Assert.Equal(Flatten(entities, positions, new Vector3(0, 1, 0), QuarterTurn), Flatten(teleport3.entities, teleport3.positions, teleport3.velocity, teleport3.rotation));
        var sync = RoundTrip(new ExtendedRigidbodyGroupSyncMsg { netId = 9, tick = 300, payload = ExtendedRigidbodyGroupPayload.Create() });
        Assert.Equal((9u, 300u, (byte)0), (sync.netId, sync.tick, sync.payload.count));
        var context = RoundTrip(new StackContextMsg { netId = 7, stack = entities });
        Assert.Equal(7u, context.netId);
        Assert.Equal(entities, context.stack);

        var writer = new NetworkWriter();
        Writer<StackContextMsg>.write(writer, new StackContextMsg { netId = 7, stack = entities });
        // Four bytes from offset 4 are overwritten with a huge length and then a negative one.
        // Each read must throw EndOfStreamException and allocate under 100,000 bytes, so no
        // million-entry array is made.
        foreach (int length in new[] { 1_000_000, -1 })
        {
            var bytes = writer.ToArray();
            BitConverter.TryWriteBytes(bytes.AsSpan(4), length);
            long allocated = GC.GetAllocatedBytesForCurrentThread();
            Assert.Throws<EndOfStreamException>(() => Reader<StackContextMsg>.read(new NetworkReader(bytes)));
            Assert.True(GC.GetAllocatedBytesForCurrentThread() - allocated < 100_000);
        }
    }

    [Theory]
    [InlineData(1)]
    [InlineData(2)]
    [InlineData(3)]
    public void ServerTeleportMovesEveryMemberOnTheServerAndOnARemoteClient(int overload)
    {
        Host.Start();
        var items = Host.Stack(3);
        var bodies = items.Select(i => i.entity.rigidbody).ToArray();
        // The kinematic body keeps its own velocity and spin through every teleport; the others
        // get the overload's velocity and zero spin.
        bodies[2].isKinematic = true;
        var positions = new List<Vector3> { new(1, 1, 1), new(2, 2, 2), new(3, 3, 3) };
        var velocity = overload == 3 ? new Vector3(0, 5, 0) : Vector3.zero;
        void Teleport()
        {
            var group = items[0].entity.predictedRigidbodyGroup;
            if (overload == 1) group.ServerTeleport(positions, new List<Quaternion> { QuarterTurn, QuarterTurn, QuarterTurn });
            else if (overload == 2) group.ServerTeleport(positions, QuarterTurn);
            else group.ServerTeleport(positions, velocity, QuarterTurn);
        }
        void MoveAway()
        {
            foreach (var item in items)
            {
                var body = item.entity.rigidbody;
                (body.position, body.rotation, body.velocity, body.angularVelocity) = (new Vector3(-9, 0, 0), Quaternion.identity, new Vector3(0, 0, 7), new Vector3(1, 1, 1));
                // A history entry is added so that the empty-history check shows the teleport
                // cleared it.
                History(item).stateHistory.Add(1, new ExtendedRigidbodyGroupState());
            }
        }
        void AssertTeleported()
        {
            for (int i = 0; i < 3; i++)
            {
                Assert.Equal((positions[i], 0f), (bodies[i].position, Quaternion.Angle(QuarterTurn, bodies[i].rotation)));
                Assert.Equal(i == 2 ? (new Vector3(0, 0, 7), new Vector3(1, 1, 1)) : (velocity, Vector3.zero), (bodies[i].velocity, bodies[i].angularVelocity));
                Assert.Empty(History(items[i]).stateHistory);
            }
        }

        MoveAway();
        Teleport();
        AssertTeleported();
        MoveAway();
        // Draining the queue while still the host changes nothing: the bodies stay at x -9, so the
        // host's client does not apply the teleport message it sent itself.
        NetworkClient.Update();
        Assert.All(bodies, b => Assert.Equal(new Vector3(-9, 0, 0), b.position));

        Teleport();
        MoveAway();
        // Once the client plays a remote client, the queued message moves every body again and
        // clears the fresh history entries.
        Host.PlayRemoteClient();
        NetworkClient.Update();
        AssertTeleported();
    }

    [Fact]
    public void TeleportMessagesWithMissingOrMismatchedArraysAreDroppedWhole()
    {
        Host.Start();
        var items = Host.Stack(2);
        var entities = Host.Entities(items).ToArray();
        var one = new Vector3[] { new(1, 1, 1) };
        var two = new Vector3[] { new(1, 1, 1), new(2, 2, 2) };
        Host.PlayRemoteClient();
        // The messages have missing positions, two positions for one rotation, one position for
        // two entities, and no positions at all. Each is dropped whole, so the stack stays where
        // Stack placed it.
        NetworkServer.SendToAll(new ServerTeleportMsg1 { entities = entities, rotations = new[] { QuarterTurn, QuarterTurn } });
        NetworkServer.SendToAll(new ServerTeleportMsg1 { entities = entities, positions = two, rotations = new[] { QuarterTurn } });
        NetworkServer.SendToAll(new ServerTeleportMsg2 { entities = entities, positions = one, rotation = QuarterTurn });
        NetworkServer.SendToAll(new ServerTeleportMsg3 { entities = entities, rotation = QuarterTurn });
        NetworkClient.Update();

        Assert.Equal(new Vector3[] { new(0, 0, 0), new(1, 0, 0) }, items.Select(i => i.entity.transform.position));
    }

    [Fact]
    public void TeleportSkipsEntitiesThatNoLongerExistAndMovesTheOthers()
    {
        Host.Start();
        var items = Host.Stack(3);
        var positions = new List<Vector3> { new(1, 1, 1), new(2, 2, 2), new(3, 3, 3) };
        // The despawned middle item is skipped, while the root and the last item move: on the
        // server here, and from the message on a remote client below.
        Entity.Despawn(items[1].entity);
        items[0].entity.predictedRigidbodyGroup.ServerTeleport(positions, QuarterTurn);
        Assert.Equal((new Vector3(1, 1, 1), new Vector3(3, 3, 3)), (items[0].entity.transform.position, items[2].entity.transform.position));

        items[2].entity.transform.position = Vector3.zero;
        Host.PlayRemoteClient();
        NetworkClient.Update();
        Assert.Equal(new Vector3(3, 3, 3), items[2].entity.transform.position);
    }

    [Theory]
    [InlineData(false)]
    [InlineData(true)]
    public void WithoutAServerOrWithAnEmptyGroupTheGamesOwnTeleportRuns(bool emptyGroup)
    {
        Host.Start();
        var items = Host.Stack(2);
        var group = items[0].entity.predictedRigidbodyGroup;
        // An empty group or an inactive server falls back to the game's own teleport, which moves
        // only the root, so the follower stays at x 1.
        if (emptyGroup)
            group.ServerClearGroup();
        else
            NetworkServer.active = false;
        group.ServerTeleport(new List<Vector3> { new(5, 5, 5), new(6, 6, 6) }, QuarterTurn);

        Assert.Equal(new Vector3[] { new(5, 5, 5), new(1, 0, 0) }, items.Select(i => i.entity.transform.position));
    }
}
